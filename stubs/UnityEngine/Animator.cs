// Stand-in for UnityEngine.Animator (Unity engine): keeps parameters and the current state per layer; draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        // Stand-in only: each state's clip counts as this many seconds long when normalizedTime advances.
        public const float StandInStateLength = 1f;

        // A struct in an array, so an instantiated copy gets its own states.
        private struct LayerState
        {
            public int shortNameHash;
            public int fullPathHash;
            public string stateName;
            public float anchorNormalizedTime;
            public float anchorTime;
            public float anchorSpeed;
        }

        private readonly Dictionary<int, object> _parameters = new Dictionary<int, object>();
        private LayerState[] _layers = new LayerState[0];
        private float _speed = 1f;

        // Stand-in only: the layer names, separated by ';' or ',' (a bundle line can set it as Animator(layerNames=Base Layer;Speak)).
        public string layerNames { get; set; } = "Base Layer";

        public float speed
        {
            get => _speed;
            set
            {
                // Time already run is kept at the old speed; the new speed counts from now.
                for (int i = 0; i < _layers.Length; i++) Reanchor(ref _layers[i]);
                _speed = value;
                for (int i = 0; i < _layers.Length; i++) _layers[i].anchorSpeed = value;
            }
        }

        private string[] LayerNameList()
        {
            return (layerNames ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int GetLayerIndex(string layerName)
        {
            string[] names = LayerNameList();
            for (int i = 0; i < names.Length; i++)
            {
                if (string.Equals(names[i].Trim(), layerName, StringComparison.Ordinal)) return i;
            }
            return -1;
        }

        private string GetLayerName(int layerIndex)
        {
            string[] names = LayerNameList();
            return layerIndex >= 0 && layerIndex < names.Length ? names[layerIndex].Trim() : null;
        }

        private ref LayerState Layer(int layer)
        {
            // A layer of -1 becomes layer 0 here, while Unity's -1 plays the first state of that
            // name on any layer.
            if (layer < 0) layer = 0;
            if (_layers.Length <= layer)
            {
                int old = _layers.Length;
                Array.Resize(ref _layers, layer + 1);
                for (int i = old; i < _layers.Length; i++) _layers[i] = new LayerState { anchorTime = Time.time, anchorSpeed = _speed };
            }
            return ref _layers[layer];
        }

        private static void Reanchor(ref LayerState layer)
        {
            layer.anchorNormalizedTime = CurrentNormalizedTime(layer);
            layer.anchorTime = Time.time;
        }

        private static float CurrentNormalizedTime(in LayerState layer)
        {
            return layer.anchorNormalizedTime + (Time.time - layer.anchorTime) * layer.anchorSpeed / StandInStateLength;
        }

        private void Enter(int layer, int shortNameHash, string stateName, float normalizedTime)
        {
            ref LayerState state = ref Layer(layer);
            string layerName = GetLayerName(layer < 0 ? 0 : layer) ?? "Base Layer";
            bool sameState = state.shortNameHash == shortNameHash;
            state.shortNameHash = shortNameHash;
            state.stateName = stateName ?? (sameState ? state.stateName : null);
            // A state entered by hash alone has no name here, so its full path hash is its short
            // hash and IsName with "Layer.State" fails; Unity knows the path.
            state.fullPathHash = state.stateName != null ? StringToHash(layerName + "." + state.stateName) : shortNameHash;
            state.anchorTime = Time.time;
            state.anchorSpeed = _speed;
            // Unity's default (negative infinity) restarts a new state and keeps a playing one where it is.
            if (float.IsNegativeInfinity(normalizedTime))
            {
                state.anchorNormalizedTime = sameState ? CurrentNormalizedTime(state) : 0f;
            }
            else
            {
                state.anchorNormalizedTime = normalizedTime;
            }
        }

        /// <summary>
        /// Any name is entered here, even one that no state has; Unity warns and does not play it.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
            => Enter(layer, StringToHash(stateName), stateName, normalizedTime);

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
            => Enter(layer, stateNameHash, null, normalizedTime);

        /// <summary>
        /// Switches at once, ignoring the transition duration and normalizedTransitionTime, where
        /// Unity blends from the old state over that time.
        /// </summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f)
            => Enter(layer, StringToHash(stateName), stateName, fixedTimeOffset / StandInStateLength);

        /// <summary>Advances every layer by deltaTime at the current speed (Unity's manual evaluation).</summary>
        public void Update(float deltaTime)
        {
            for (int i = 0; i < _layers.Length; i++)
            {
                _layers[i].anchorNormalizedTime += deltaTime * _speed / StandInStateLength;
            }
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            LayerState state = Layer(layerIndex);
            return new AnimatorStateInfo(state.shortNameHash, state.fullPathHash, CurrentNormalizedTime(state), StandInStateLength);
        }

        /// <summary>Unity's hash of a name: CRC-32 of its UTF-8 bytes.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? string.Empty))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
                }
            }
            return unchecked((int)~crc);
        }

        private T GetParameter<T>(int id)
        {
            return _parameters.TryGetValue(id, out object value) && value is T typed ? typed : default;
        }

        /// <summary>
        /// Any id is stored here, declared or not; Unity's animator warns on parameters its
        /// controller does not define.
        /// </summary>
        public void SetBool(string name, bool value) => _parameters[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => _parameters[id] = value;
        public bool GetBool(string name) => GetParameter<bool>(StringToHash(name));
        public bool GetBool(int id) => GetParameter<bool>(id);

        public void SetFloat(string name, float value) => _parameters[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => _parameters[id] = value;
        public float GetFloat(string name) => GetParameter<float>(StringToHash(name));
        public float GetFloat(int id) => GetParameter<float>(id);

        public void SetInteger(string name, int value) => _parameters[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => _parameters[id] = value;
        public int GetInteger(string name) => GetParameter<int>(StringToHash(name));
        public int GetInteger(int id) => GetParameter<int>(id);

        // A trigger stays set until ResetTrigger (nothing here consumes it).
        public void SetTrigger(string name) => _parameters[StringToHash(name)] = true;
        public void SetTrigger(int id) => _parameters[id] = true;
        public void ResetTrigger(string name) => _parameters[StringToHash(name)] = false;
        public void ResetTrigger(int id) => _parameters[id] = false;
    }

    /// <summary>Stand-in for UnityEngine.AnimatorStateInfo.</summary>
    public struct AnimatorStateInfo
    {
        internal AnimatorStateInfo(int shortNameHash, int fullPathHash, float normalizedTime, float length)
        {
            this.shortNameHash = shortNameHash;
            this.fullPathHash = fullPathHash;
            this.normalizedTime = normalizedTime;
            this.length = length;
        }

        public int shortNameHash { get; }
        public int fullPathHash { get; }
        public float normalizedTime { get; }
        public float length { get; }

        public bool IsName(string name)
        {
            int hash = Animator.StringToHash(name);
            return hash == shortNameHash || hash == fullPathHash;
        }
    }
}
