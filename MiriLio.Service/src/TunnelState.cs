/*
 * Lifecycle states of the tunnel service, from stopped through running.
 */
namespace MiriLio.Service;

public enum TunnelState
{
    Stopped,
    Starting,
    Running,
    Stopping
}
