/*
 * Declares enums for a connection's state and a port scan's outcome.
 */
namespace PiHeadTracker.Core
{
    public enum ConnectionState
    {
        Searching,
        Connected,
    }

    public enum ScanResult
    {
        NotScanned,
        NoPicoPort,
        PortBusy,
        NoResponse,
    }
}
