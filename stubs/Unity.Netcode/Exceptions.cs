// Stand-in for Netcode for GameObjects' exception types (NotServerException, SpawnStateException).
using System;

namespace Unity.Netcode
{
    public class NotServerException : Exception
    {
        public NotServerException() { }
        public NotServerException(string message) : base(message) { }
    }

    public class SpawnStateException : Exception
    {
        public SpawnStateException() { }
        public SpawnStateException(string message) : base(message) { }
    }
}
