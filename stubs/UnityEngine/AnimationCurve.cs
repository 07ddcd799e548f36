// Stand-in for UnityEngine.AnimationCurve and UnityEngine.Keyframe (Unity engine): keys and Hermite evaluation.
using System;

namespace UnityEngine
{
    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = 0f;
            outTangent = 0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }

        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    public class AnimationCurve
    {
        private Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            _keys = keys != null ? (Keyframe[])keys.Clone() : new Keyframe[0];
            Array.Sort(_keys, (a, b) => a.time.CompareTo(b.time));
        }

        public AnimationCurve() : this(new Keyframe[0])
        {
        }

        public Keyframe[] keys
        {
            get => (Keyframe[])_keys.Clone();
            set
            {
                _keys = value != null ? (Keyframe[])value.Clone() : new Keyframe[0];
                Array.Sort(_keys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public int length => _keys.Length;

        public Keyframe this[int index] => _keys[index];

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return new AnimationCurve(new Keyframe(timeStart, value, 0f, 0f), new Keyframe(timeEnd, value, 0f, 0f));
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        /// <summary>Cubic Hermite between the two keys around time; clamped outside the keys.</summary>
        public float Evaluate(float time)
        {
            if (_keys.Length == 0) return 0f;
            // Times outside the keys always clamp to the end values here, while Unity's curve
            // follows its preWrapMode and postWrapMode, which can also loop or ping-pong.
            if (time <= _keys[0].time) return _keys[0].value;
            Keyframe last = _keys[_keys.Length - 1];
            if (time >= last.time) return last.value;
            for (int i = 0; i < _keys.Length - 1; i++)
            {
                Keyframe a = _keys[i];
                Keyframe b = _keys[i + 1];
                if (time > b.time) continue;
                float span = b.time - a.time;
                if (span <= 0f) return b.value;
                float t = (time - a.time) / span;
                float t2 = t * t;
                float t3 = t2 * t;
                float h00 = 2f * t3 - 3f * t2 + 1f;
                float h10 = t3 - 2f * t2 + t;
                float h01 = -2f * t3 + 3f * t2;
                float h11 = t3 - t2;
                // Tangents are always used unweighted here; Unity's Keyframe also carries weights
                // and a weighted mode that reshape a segment.
                return h00 * a.value + h10 * span * a.outTangent + h01 * b.value + h11 * span * b.inTangent;
            }
            return last.value;
        }
    }
}
