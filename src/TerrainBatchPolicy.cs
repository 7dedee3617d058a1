namespace InstaPort
{
    internal static class TerrainBatchPolicy { }
}
