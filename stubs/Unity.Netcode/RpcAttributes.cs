// Stand-in for Netcode for GameObjects' RPC attributes and parameter structs: RPCs are plain method calls on the host.
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum RpcDelivery
    {
        Unreliable = 0,
        Reliable = 1,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcDelivery Delivery = RpcDelivery.Reliable;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : RpcAttribute
    {
        /// <summary>Whether only the owner may call the RPC (true by default, as in Netcode).</summary>
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : RpcAttribute
    {
    }

    public struct ServerRpcSendParams
    {
    }

    public struct ServerRpcReceiveParams
    {
        /// <summary>The sender; the host (client 0) on this one machine.</summary>
        public ulong SenderClientId;
    }

    public struct ServerRpcParams
    {
        public ServerRpcSendParams Send;
        public ServerRpcReceiveParams Receive;
    }

    public struct ClientRpcSendParams
    {
        /// <summary>Clients to send to; null means every client.</summary>
        public IReadOnlyList<ulong> TargetClientIds;
    }

    public struct ClientRpcReceiveParams
    {
    }

    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
        public ClientRpcReceiveParams Receive;
    }
}
