namespace InstaPort
{
    internal static class TerrainWorkerSchedule { }
}
