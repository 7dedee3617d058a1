namespace InstaPort
{
    internal static class JoinPrefabs { }
}
