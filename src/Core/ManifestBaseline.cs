namespace InstaPort.Core
{
    /// <summary>
    /// Reuse gate for a previously built baseline.
    ///
    /// The predecessor must have used the same subscription, type, prefab and persistence setting.
    /// </summary>
    public static class ManifestBaseline
    {
        /// <summary>
        /// Reuse is refused if any of subscription, type, prefab or persistence differs; nothing
        /// else is compared.
        /// </summary>
        public static bool Reuse(bool sameSubscription, int oldType, int newType, int oldPrefab, int newPrefab, bool oldPersistent, bool newPersistent)
        { return sameSubscription && oldType == newType && oldPrefab == newPrefab && oldPersistent == newPersistent; }
    }
}
