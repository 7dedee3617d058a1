namespace InstaPort.Core
{
    internal sealed class SpawnQueueOrder<T> { }
}
