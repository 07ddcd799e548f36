/*
 * Holds two integer scan ranges: 15 for indoors and 27 for outdoors.
 */
namespace ObnoTec.Shared;

internal static class ScanRange
{
    internal const int Indoor = 15;
    internal const int Outdoor = 27;
}
