/*
 * Lists four outcomes, from doing nothing to a full teardown.
 */
namespace ObnoTec.Shared;

internal enum PluginDestroyAction
{
    Nothing,
    HostOwnsShutdown,
    WarnHostAlive,
    TearDown,
}
