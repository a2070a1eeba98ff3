// Stand-in for Photon PUN (Photon.Pun) in one process: the room and master-client flags are state
// the host part sets, and an RPC runs here when this machine is among its targets.
using System.Reflection;

namespace Photon.Pun;

public enum RpcTarget { All, Others, MasterClient }

[AttributeUsage(AttributeTargets.Method)]
public sealed class PunRPC : Attribute
{
}

public sealed class Player
{
    public bool IsMasterClient => PhotonNetwork.IsMasterClient;
}

public struct PhotonMessageInfo
{
    public Player Sender;
}

public static class PhotonNetwork
{
    public static bool InRoom { get; set; }
    public static bool IsMasterClient { get; set; }
    public static Player LocalPlayer { get; } = new();
}

public sealed class PhotonView : UnityEngine.MonoBehaviour
{
    /// <summary>Every RPC this view sent, in order, for the host part to read.</summary>
    public readonly List<(string Method, RpcTarget Target)> Sent = new();

    public void RPC(string methodName, RpcTarget target, params object[] parameters)
    {
        Sent.Add((methodName, target));
        var here = target == RpcTarget.All || (target == RpcTarget.MasterClient && (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient));
        if (!here)
        {
            return;
        }
        foreach (var component in GetComponents<UnityEngine.MonoBehaviour>())
        {
            var method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method?.GetCustomAttribute<PunRPC>() == null)
            {
                continue;
            }
            // The receiver learns who sent it through a trailing PhotonMessageInfo.
            var args = method.GetParameters().Length > parameters.Length
                ? parameters.Append(new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer }).ToArray()
                : parameters;
            method.Invoke(component, args);
        }
    }
}
