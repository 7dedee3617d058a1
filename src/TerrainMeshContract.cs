namespace InstaPort
{
    internal static class TerrainMeshContract { }
}
