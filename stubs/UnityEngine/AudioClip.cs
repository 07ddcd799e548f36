// Stand-in for UnityEngine.AudioClip (Unity engine): sample count, channels, frequency and the sample data set on it.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] _data;

        private AudioClip()
        {
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream flag is ignored here, so the whole sample buffer is always allocated; Unity
        /// instead streams such clips through a read callback.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[System.Math.Max(0, lengthSamples) * System.Math.Max(1, channels)]
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || _data == null) return false;
            int start = offsetSamples * System.Math.Max(1, channels);
            for (int i = 0; i < data.Length && start + i < _data.Length; i++)
            {
                _data[start + i] = data[i];
            }
            return true;
        }
    }
}
