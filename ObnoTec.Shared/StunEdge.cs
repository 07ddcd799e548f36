/*
 * Has three values: no stun change, a stun starting, or a stun ending.
 */
namespace ObnoTec.Shared;

internal enum StunEdge
{
    None,
    Started,
    Ended,
}
