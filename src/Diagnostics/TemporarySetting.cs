namespace InstaPort
{
    internal sealed class TemporarySetting<T> { }
}
