/*
 * Lists three reasons a teardown can run.
 */
namespace ObnoTec.Shared;

internal enum TeardownReason
{
    ApplicationQuit,
    HostDestroyedMidSession,
    PluginDestroyedWithoutActiveHost,
}
