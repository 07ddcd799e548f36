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

        public TextureCurve(Keyframe[] keys, float zeroValue, bool loop, in Vector2 bounds)
        {
            _curve = new AnimationCurve(keys);
            _zeroValue = zeroValue;
            _loop = loop;
            _range = bounds;
        }

        /// <summary>Replaces the key at index and answers its (sorted) index.</summary>
        public int MoveKey(int index, in Keyframe key)
        {
            Keyframe[] keys = _curve.keys;
            keys[index] = key;
            _curve.keys = keys;
            Keyframe moved = key;
            return Array.FindIndex(_curve.keys, k => k.time == moved.time && k.value == moved.value);
        }

        /// <summary>Frees the curve's texture (none here).</summary>
        public void Release()
        {
        }

        public void Dispose() => Release();
    }
}
