// Stand-in for Unity's player loop (Unity engine): the stand-in's own driver, StandInLoop, that steps time and calls Start/Update/LateUpdate.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class StandInLoop
    {
        private struct PendingDestroy
        {
            public Object Target;
            public float Due;
        }

        private static readonly List<PendingDestroy> s_Destroys = new List<PendingDestroy>();

        /// <summary>Game time one Step advances (seconds, before Time.timeScale).</summary>
        public static float FrameTime { get; set; } = 0.02f;

        /// <summary>Exceptions thrown by messages (Awake, Update...) so far; each is also logged, as Unity does.</summary>
        public static int ExceptionCount { get; private set; }

        /// <summary>The last exception a message threw (null if none).</summary>
        public static Exception LastException { get; private set; }

        /// <summary>One frame: advance Time, Start what has not started, Update, LateUpdate, then run due Destroy calls.</summary>
        public static void Step()
        {
            Time.Advance(FrameTime);
            Behaviour[] behaviours = Lifecycle.TickedSnapshot();
            foreach (Behaviour b in behaviours)
            {
                if (!b.m_Destroyed && b.m_Live && !b.m_Started)
                {
                    b.m_Started = true;
                    Lifecycle.CallMessage(b, "Start");
                }
            }
            foreach (Behaviour b in behaviours)
            {
                if (!b.m_Destroyed && b.m_Live && b.m_Started) Lifecycle.CallMessage(b, "Update");
            }
            foreach (Behaviour b in behaviours)
            {
                if (!b.m_Destroyed && b.m_Live && b.m_Started) Lifecycle.CallMessage(b, "LateUpdate");
            }
            ProcessDestroys();
        }

        /// <summary>Steps frames until the given span of game time has passed.</summary>
        public static void Run(float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end - 1E-6f) Step();
        }

        /// <summary>Runs the Destroy calls already due (Step does this at the end of every frame).</summary>
        public static void ProcessDestroys()
        {
            while (true)
            {
                PendingDestroy? due = null;
                for (int i = 0; i < s_Destroys.Count; i++)
                {
                    if (s_Destroys[i].Due <= Time.time)
                    {
                        due = s_Destroys[i];
                        s_Destroys.RemoveAt(i);
                        break;
                    }
                }
                if (due == null) return;
                Object target = due.Value.Target;
                if (!target.m_Destroyed && !target.m_Destroying) target.DestroyNow();
            }
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (delay <= 0f)
            {
                if (obj.m_DestroyQueued) return;
                obj.m_DestroyQueued = true;
            }
            s_Destroys.Add(new PendingDestroy { Target = obj, Due = Time.time + Math.Max(0f, delay) });
        }

        internal static void ReportException(Exception e, Object context)
        {
            ExceptionCount++;
            LastException = e;
            Debug.LogException(e, context);
        }
    }
}
