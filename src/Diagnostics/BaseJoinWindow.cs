namespace InstaPort
{
    internal sealed class BaseJoinWindow { }
}
