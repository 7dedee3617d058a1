using System;

namespace InstaPort.Core {
    /// <summary>
    /// Tracks destination object readiness and how long it has been stable.
    /// </summary>
    public sealed class PreparationState {
        double readySince = double.NaN, lastReady = double.NegativeInfinity;
        public PreparationPath Path { get; private set; } = PreparationPath.RemoteManifest;
        public bool LocalArea => Path != PreparationPath.RemoteManifest;
        public bool Ready { get; private set; }
        public bool ObjectsReady { get; private set; }

        // The host has authority when nearby or when it holds a full snapshot.
        // Full remote manifests accept replies up to 2.5 s old; readiness
        // regained within 2 s of the last ready moment counts at once.
        public static bool HasHostAuthority(bool host, bool nearby, bool fullSnapshot)
            => host && (nearby || fullSnapshot);

        public void Assess(double now, bool authoritativeHost, bool nativeCoverage,
            bool objectsReady, bool fullManifest, bool receivedObjects, double replyAge) {
            // A host-loaded area wins over mesh coverage; the remote manifest is the fallback.
            Path = authoritativeHost && objectsReady ? PreparationPath.HostLoadedArea
                : nativeCoverage ? PreparationPath.MeshCoverage : PreparationPath.RemoteManifest;
            ObjectsReady = objectsReady && (LocalArea
                || fullManifest && receivedObjects && !double.IsNaN(replyAge) && !double.IsInfinity(replyAge) && replyAge >= 0d && replyAge <= 2.5);
            if (!ObjectsReady) {
                Ready = false;
                readySince = double.NaN;
                return;
            }
            // Local paths, or a remote one regaining readiness within 2 s, are backdated 0.5 s so
            // Ready holds on this call; otherwise Ready waits for a later now.
            if (double.IsNaN(readySince)) readySince = now - ((LocalArea || now - lastReady <= 2d) ? 0.5 : 0d);
            else if (LocalArea) readySince = Math.Min(readySince, now - 0.5);
            Ready = now > readySince;
            if (Ready) lastReady = now;
        }

        public double StableSeconds(double now) => !double.IsNaN(readySince) ? Math.Max(0, now - readySince) : 0;

        // Records now as the last ready moment, so readiness regained within
        // two seconds is granted immediately.
        public void RememberVerifiedResidency(double now) => lastReady = now;

        public void Clear() {
            Path = PreparationPath.RemoteManifest;
            Ready = ObjectsReady = false;
            readySince = double.NaN;
            lastReady = double.NegativeInfinity;
        }
    }
}
