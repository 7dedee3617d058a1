/*
 * Three preparation paths, as plain enum values with no behaviour attached.
 */
namespace InstaPort.Core {
    public enum PreparationPath { RemoteManifest, MeshCoverage, HostLoadedArea }
}
