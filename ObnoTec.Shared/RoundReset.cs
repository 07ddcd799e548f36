using System;
using System.Collections.Generic;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Named handlers per RoundPoint, raised by RoundResetPatches. A point runs its handlers in
    /// registration order; a throwing handler is reported by name and the rest still run.
    /// </summary>
    internal static class RoundReset
    {
        /// <summary>
        /// The points a round-and-session handler runs at: after the dead are revived between
        /// rounds, and as a session starts and ends.
        /// </summary>
        internal static readonly RoundPoint[] RoundAndSessionPoints =
        {
            RoundPoint.PlayersRevived,
            RoundPoint.SessionStarting,
            RoundPoint.SessionEnding,
        };

        private readonly struct Handler
        {
            internal Handler(RoundPoint point, string name, Action action)
            {
                Point = point;
                Name = name;
                Action = action;
            }

            internal RoundPoint Point { get; }
            internal string Name { get; }
            internal Action Action { get; }
        }

        private static readonly List<Handler> Handlers = new List<Handler>();
        private static Action<string> _reportFailure;

        /// <summary>
        /// Adds a handler for one point. The same name and handler at the same point is kept
        /// once, so a repeated registration does not run it twice.
        /// </summary>
        internal static void Register(RoundPoint point, string name, Action handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }

            foreach (Handler existing in Handlers)
            {
                if (existing.Point == point
                    && string.Equals(existing.Name, name, StringComparison.Ordinal)
                    && existing.Action.Equals(handler))
                {
                    return;
                }
            }

            Handlers.Add(new Handler(point, name, handler));
        }

        /// <summary>
        /// Adds the handler at every point of RoundAndSessionPoints.
        /// </summary>
        internal static void RegisterRoundAndSession(string name, Action handler)
        {
            foreach (RoundPoint point in RoundAndSessionPoints)
            {
                Register(point, name, handler);
            }
        }

        /// <summary>
        /// Where handler failures go; each call replaces the previous sink.
        /// </summary>
        internal static void ReportFailuresTo(Action<string> sink)
        {
            _reportFailure = sink;
        }

        internal static void Raise(RoundPoint point)
        {
            // A copy, so a handler that registers another does not disturb this pass.
            Handler[] handlers = Handlers.ToArray();
            foreach (Handler handler in handlers)
            {
                if (handler.Point != point)
                {
                    continue;
                }

                try
                {
                    handler.Action();
                }
                catch (Exception exception)
                {
                    Report($"Round reset '{handler.Name}' failed at {point}: {exception}");
                }
            }
        }

        private static void Report(string message)
        {
            Action<string> sink = _reportFailure;
            if (sink == null)
            {
                UnityEngine.Debug.LogError(message);
                return;
            }

            // A throwing sink must not stop the remaining handlers.
            try
            {
                sink(message);
            }
            catch (Exception)
            {
            }
        }
    }
}
