// Stand-in for the network library: whether this machine is in a room and its master client, and
// RPCs, which reach the components of the view's own object (this machine is the only client).
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        // Set by the host: offline, host (master client) or client.
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }
    }

    public enum RpcTarget
    {
        All
    }

    public class PhotonView : MonoBehaviour
    {
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (var part in gameObject.components.ToArray())
                part.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(part, parameters);
        }
    }
}
