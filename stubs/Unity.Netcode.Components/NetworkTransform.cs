// Stand-in for Unity.Netcode.Components.NetworkTransform (Netcode for GameObjects): on one machine the transform is already where it is.
namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
    }
}
