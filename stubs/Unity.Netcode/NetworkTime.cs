// Stand-in for Unity.Netcode.NetworkTime (Netcode for GameObjects): a time value in seconds with its tick.
namespace Unity.Netcode
{
    public struct NetworkTime
    {
        public const uint DefaultTickRate = 30;

        private readonly uint m_TickRate;
        private readonly double m_Time;

        public NetworkTime(uint tickRate, double timeSec)
        {
            m_TickRate = tickRate == 0 ? DefaultTickRate : tickRate;
            m_Time = timeSec;
        }

        public double Time => m_Time;
        public uint TickRate => m_TickRate == 0 ? DefaultTickRate : m_TickRate;
        public int Tick => (int)System.Math.Floor(m_Time * TickRate);
    }
}
