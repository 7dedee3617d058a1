namespace InstaPort
{
    internal static class CompactLocationVisuals { internal sealed class PendingBuild { } }
}
