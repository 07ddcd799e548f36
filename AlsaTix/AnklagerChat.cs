using Unity.Netcode;

namespace AlsaTix;

// The Anklager's lines go into everyone's chat, sent by the host only and only while ChatMessages is on.

internal static class AnklagerChat
{
    internal static void Send(string line)
    {
        NetworkManager net = NetworkManager.Singleton;
        HUDManager hud = HUDManager.Instance;
        // Clients and empty lines return without sending. ChatMessages is read from the host's own
        // config.
        if (string.IsNullOrEmpty(line) || net == null || !net.IsServer || hud == null ||
            !Plugin.ModConfig.ChatMessages.Value)
        {
            return;
        }

        hud.AddTextToChatOnServer(line, -1);
    }
}
