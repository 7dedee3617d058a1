namespace InstaPort
{
    internal sealed class TerrainInputWave<T> { }
}
