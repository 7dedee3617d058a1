/*
 * Kinds of saved object the login roster can list, None meaning unlisted.
 */
namespace InstaPort.Core
{
    internal enum JoinKind { None = 0, Bird, Livestock, Stand }
}
