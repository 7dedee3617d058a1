namespace InstaPort
{
    internal static class StreamLimits { }
}
