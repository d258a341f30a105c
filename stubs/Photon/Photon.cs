// Stand-in for Photon PUN and Realtime (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): an in-process room.
// What the plugin sends to others is recorded for the host; an event from another player arrives when the host delivers it.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using RealtimePlayer = Photon.Realtime.Player;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }

    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public string NickName { get; internal set; }
        public int ActorNumber { get; internal set; }
        public Player(string nickName, int actorNumber) { NickName = nickName; ActorNumber = actorNumber; }
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public int[] TargetActors;
        public ReceiverGroup Receivers;
    }

    public class Room
    {
        internal readonly List<Player> players = new();
        /// <summary>
        /// The findMaster argument is ignored here.
        /// </summary>
        public Player GetPlayer(int actorNumber, bool findMaster = false) => players.FirstOrDefault(p => p.ActorNumber == actorNumber);
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Receive(EventData ev) => EventReceived?.Invoke(ev);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Room CurrentRoom { get; internal set; }
        public static RealtimePlayer LocalPlayer { get; internal set; }
        public static bool InRoom => CurrentRoom != null;
        public static RealtimePlayer[] PlayerListOthers =>
            CurrentRoom == null ? new RealtimePlayer[0] : CurrentRoom.players.Where(p => p != LocalPlayer).ToArray();

        public static bool RaiseEvent(byte code, object content, RaiseEventOptions options, SendOptions send)
        {
            // The event is only recorded; SendOptions is ignored, and nothing is raised back on
            // this client even for ReceiverGroup.All. Photon, by contrast, also delivers an All
            // event to its sender.
            if (!InRoom) return false;
            string to = options.TargetActors != null ? "actors " + string.Join(",", options.TargetActors) : options.Receivers.ToString();
            StandIn.PhotonHost.Sent.Add($"event {code} to {to}: {StandIn.PhotonHost.Show(content)}");
            return true;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public RealtimePlayer Owner;

        public static PhotonView Find(int viewId) => FindObjectsOfType<PhotonView>().FirstOrDefault(v => v.ViewID == viewId);

        // Only calls to others are sent; this client has already done its part.
        public void RPC(string method, RpcTarget target, params object[] args) =>
            StandIn.PhotonHost.Sent.Add($"rpc {method} on view {ViewID} to {target}");
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}

namespace StandIn
{
    // The room's host side: joining, what went out, and delivering another player's event. Not Photon API.
    public static class PhotonHost
    {
        public static readonly List<string> Sent = new();

        public static void Join(RealtimePlayer local, params RealtimePlayer[] others)
        {
            Photon.Pun.PhotonNetwork.LocalPlayer = local;
            var room = new Room();
            room.players.Add(local);
            room.players.AddRange(others);
            Photon.Pun.PhotonNetwork.CurrentRoom = room;
        }

        public static void Deliver(int sender, byte code, object content) =>
            Photon.Pun.PhotonNetwork.NetworkingClient.Receive(new EventData { Code = code, CustomData = content, Sender = sender });

        internal static string Show(object o) => o switch
        {
            string[] a => "[" + string.Join(" ", a) + "]",
            object[] a => "(" + string.Join(" ", a.Select(Show)) + ")",
            _ => Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture)
        };
    }
}
