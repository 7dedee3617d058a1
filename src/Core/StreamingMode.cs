/*
 * Four streaming modes; Suspended is the default zero value.
 */
namespace InstaPort.Core {
    public enum StreamingMode { Suspended, Playing, PortalTransit, InitialLoading }
}
