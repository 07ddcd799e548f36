using System;
using System.Globalization;

namespace AlsaTix;

// A move that keeps failing for more than 2.5 s counts as stuck.
internal struct AnklagerWatcherStuck
{
    private float _failing;

    internal bool Update(bool failing, float dt)
    {
        // Any frame that is not failing clears the count.
        if (!failing)
        {
            _failing = 0f;
            return false;
        }

        _failing += dt;
        if (_failing <= 2.5f)
        {
            return false;
        }

        // The count resets after reporting, so a move that keeps failing is reported again every
        // further 2.5 s.
        _failing = 0f;
        return true;
    }
}

// The ship-rule watch: the judge holding its point while the accused is in the ship, and the
// two lines this stands for. Note- and line-building only: the point and the standing tests
// are the machine's.
internal sealed class AnklagerWatcherShipWatch
{
    // How long the judge must keep standing before the watch counts as settled, so a brief walk
    // past does not count.
    internal const float SettleSeconds = 1.5f;

    /// <summary>
    /// Starting at int.MinValue makes the first note count as fresh in practice.
    /// </summary>
    private int _frame = int.MinValue;

    private AnklagerState _state;

    private AnklagerActor _accused;

    private float _stood;

    private bool _settled;

    internal AnklagerShipWatchNote Note(
        int frame, AnklagerState state, AnklagerActor accused, bool standing, float dt)
    {
        // A second call in the same frame returns None and does not add dt twice.
        if (frame == _frame)
        {
            return AnklagerShipWatchNote.None;
        }

        // A skipped frame, a change of state or a new accused restarts the watch with a Start
        // note.
        bool fresh = frame != _frame + 1 || state != _state || accused != _accused;
        _frame = frame;
        _state = state;
        _accused = accused;
        if (fresh)
        {
            _stood = 0f;
            _settled = false;
            return AnklagerShipWatchNote.Start;
        }

        // A single frame not standing drops the count back to 0. Negative dt adds nothing.
        _stood = standing ? _stood + Math.Max(0f, dt) : 0f;
        if (_settled || _stood < SettleSeconds)
        {
            return AnklagerShipWatchNote.None;
        }

        // Settled is reported only once per watch, until something makes the watch fresh again.
        _settled = true;
        return AnklagerShipWatchNote.Settled;
    }

    // The settled line carries the heading's angle off from the accused: a judge looking the other
    // way has not been watching.
    internal static string StartLine(
        AnklagerState state, AnklagerActor accused, float pointX, float pointY, float pointZ, float distance) =>
        string.Format(
            CultureInfo.InvariantCulture,
            "{0} watches {1} in the ship from outside: the ship rule's point {2}, {3:0.0} m away.",
            state, accused, Point(pointX, pointY, pointZ), distance);

    internal static string SettledLine(
        AnklagerState state, AnklagerActor accused, float x, float y, float z,
        float pointDistance, float heading, float bearing)
    {
        heading = Degrees(heading);
        bearing = Degrees(bearing);
        // The difference is folded into 0–180. Heading 350 and bearing 10 give -160, which wraps
        // to 200, and 200 - 180 = 20 degrees off.
        float off = Math.Abs(Degrees(bearing - heading + 180f) - 180f);
        return string.Format(
            CultureInfo.InvariantCulture,
            "{0} stands at {1}, {2:0.0} m from the ship rule's point: heading {3:0.0}, bearing to {4} {5:0.0}, off by {6:0.0} degrees.",
            state, Point(x, y, z), pointDistance, heading, accused, bearing, off);
    }

    private static string Point(float x, float y, float z) =>
        string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);

    private static float Degrees(float angle)
    {
        // In C#, % keeps the sign of the dividend, so negative results are shifted up into 0–360.
        float wrapped = angle % 360f;
        return wrapped < 0f ? wrapped + 360f : wrapped;
    }
}
