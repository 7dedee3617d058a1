/*
 * An onward route counts as reachable only for a valid, distinct source whose two squared
 * distances pass Rules.ValidDistance with limits 64 and ExitRange.
 */
namespace InstaPort.Core
{
    public static class OnwardPreparation
    {
        public const int MaximumRoutes = 2;
        public const float ExitRange = 24f;
        public static bool Reachable(bool rootValid, bool distinctSource,
            float playerToRootSquared, float exitToSourceSquared)
        {
            return rootValid && distinctSource
                && Rules.ValidDistance(playerToRootSquared, 64f)
                && Rules.ValidDistance(exitToSourceSquared, ExitRange);
        }
    }
}
