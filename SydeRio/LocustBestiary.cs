/*
 * Holds the creature's bestiary entry as a single constant string that ends with a blank line.
 */
namespace SydeRio;

internal static class LocustBestiary
{
    internal const string Text = "The Locust\n\nDanger level: high\n\nA tall black figure has been seen on television sets left running inside the facility, speaking in a child's voice to anyone who stops to watch. Staff who watched for too long report that the screen did not hold it. Keep the sets turned off, and watch the ship monitors.\n\n";
}
