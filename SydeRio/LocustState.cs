/*
 * Five behaviour states, from idle through to catch.
 */
namespace SydeRio;

internal enum LocustState
{
    Idle,
    Crouched,
    Roam,
    Chase,
    Catch,
}
