namespace InstaPort
{
    internal static class CpuBreakdown { }
    internal static class CpuPhase { }
}
