namespace InstaPort.Core
{
    internal static class WorldPreparation { }
}
