// Stand-in for UnityEngine.Rendering.TextureCurve (SRP core): a curve of keys over a bounded range; no texture is uploaded.
using System;

namespace UnityEngine.Rendering
{
    public class TextureCurve : IDisposable
    {
        private readonly AnimationCurve _curve;
        private readonly float _zeroValue;
        private readonly bool _loop;
        private readonly Vector2 _range;

        public TextureCurve(AnimationCurve baseCurve, float zeroValue, bool loop, in Vector2 bounds)
            : this(baseCurve != null ? baseCurve.keys : new Keyframe[0], zeroValue, loop, bounds)
        {
        }

        public TextureCurve(Keyframe[] keys, float zeroValue, bool loop, in Vector2 bounds)
        {
            _curve = new AnimationCurve(keys);
            _zeroValue = zeroValue;
            _loop = loop;
            _range = bounds;
        }

        public int length => _curve.length;

        public Keyframe this[int index] => _curve[index];

        /// <summary>Stand-in only: true once Release (or Dispose) has been called.</summary>
        public bool released { get; private set; }

        /// <summary>The curve's value at time; the zero value when there are no keys.</summary>
        public float Evaluate(float time) => _curve.length == 0 ? _zeroValue : _curve.Evaluate(time);

        public int AddKey(float time, float value) => _curve.AddKey(time, value);

        /// <summary>Replaces the key at index and answers its (sorted) index.</summary>
        public int MoveKey(int index, in Keyframe key)
        {
            Keyframe[] keys = _curve.keys;
            keys[index] = key;
            _curve.keys = keys;
            Keyframe moved = key;
            return Array.FindIndex(_curve.keys, k => k.time == moved.time && k.value == moved.value);
        }

        public void RemoveKey(int index)
        {
            var keys = new System.Collections.Generic.List<Keyframe>(_curve.keys);
            keys.RemoveAt(index);
            _curve.keys = keys.ToArray();
        }

        public void SetDirty()
        {
        }

        public void Release() => released = true;

        public void Dispose() => Release();
    }
}
