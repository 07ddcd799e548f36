// Stand-in for Unity.Netcode.Components.NetworkTransform (Netcode for GameObjects): on one machine the transform is already where it is.
namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        public bool SyncPositionX = true;
        public bool SyncPositionY = true;
        public bool SyncPositionZ = true;
        public bool SyncRotAngleX = true;
        public bool SyncRotAngleY = true;
        public bool SyncRotAngleZ = true;
        public bool SyncScaleX = true;
        public bool SyncScaleY = true;
        public bool SyncScaleZ = true;
        public bool InLocalSpace;
        public bool Interpolate = true;
    }
}
