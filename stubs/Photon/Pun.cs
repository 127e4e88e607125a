// Stand-in for Photon PUN: views with a view-ID registry, RPCs run locally when the target includes
// this client, events printed on send. HostRoom/JoinAsClient/LeaveRoom/AddPlayer/Receive are
// stand-in room controls for the example and tests (not in real PUN).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public struct PhotonMessageInfo
    {
        public Player Sender;

        public PhotonMessageInfo(Player sender)
        {
            Sender = sender;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        // Live views by ID: the first view to claim an ID keeps it until it gives it up or dies.
        internal static readonly Dictionary<int, PhotonView> Registry = new Dictionary<int, PhotonView>();

        private int viewIdField;
        private int sceneViewIdField;

        public int ViewID
        {
            get => viewIdField;
            set
            {
                Unregister();
                viewIdField = value;
                if (value > 0) Registry[value] = this;
            }
        }

        public int sceneViewId
        {
            get => sceneViewIdField;
            set
            {
                sceneViewIdField = value;
                ViewID = value;
            }
        }

        // A copy carrying an ID already held by a live view does not take it over.
        private void Awake()
        {
            if (viewIdField > 0 && PhotonNetwork.GetPhotonView(viewIdField) == null) Registry[viewIdField] = this;
        }

        private void OnDestroy() => Unregister();

        private void Unregister()
        {
            if (Registry.TryGetValue(viewIdField, out var v) && ReferenceEquals(v, this)) Registry.Remove(viewIdField);
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            parameters ??= new object[0];
            Console.WriteLine($"[Photon] RPC {methodName}({PhotonNetwork.FormatPayload(parameters)}) -> {target}");
            // Only the local call is made. Nothing reaches other clients, so Others and
            // OthersBuffered just print, and AllBuffered is not kept for actors who join later.
            // PUN sends these calls to the other actors and replays buffered ones to newcomers.
            bool local = target == RpcTarget.All || target == RpcTarget.AllBuffered
                         || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient);
            if (!local) return;
            bool found = false;
            foreach (var c in GetComponents<MonoBehaviour>())
            {
                var m = FindRpc(c.GetType(), methodName, parameters, out bool wantsInfo);
                if (m == null) continue;
                found = true;
                var args = wantsInfo
                    ? parameters.Append(new PhotonMessageInfo(PhotonNetwork.LocalPlayer)).ToArray()
                    : parameters;
                m.Invoke(c, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            if (!found) Console.WriteLine($"[Photon] RPC {methodName} not found on {name}");
        }

        /// <summary>An instance method of that name, declared on the type or a base, whose parameters
        /// take the arguments (plus an optional trailing PhotonMessageInfo).</summary>
        private static MethodInfo FindRpc(Type type, string methodName, object[] args, out bool wantsInfo)
        {
            wantsInfo = false;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; t != null; t = t.BaseType)
                foreach (var m in t.GetMethods(flags))
                {
                    // The [PunRPC] attribute is never checked here, so any instance method of this
                    // name whose parameters fit the arguments is called, whereas PUN only invokes
                    // methods that carry that attribute.
                    if (m.Name != methodName) continue;
                    var ps = m.GetParameters();
                    bool info = ps.Length > 0 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo);
                    if (ps.Length - (info ? 1 : 0) != args.Length) continue;
                    bool fits = true;
                    for (int i = 0; i < args.Length && fits; i++)
                        fits = args[i] == null ? !ps[i].ParameterType.IsValueType : ps[i].ParameterType.IsInstanceOfType(args[i]);
                    if (!fits) continue;
                    wantsInfo = info;
                    return m;
                }
            return null;
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);

        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

        public virtual void OnPlayerEnteredRoom(Player newPlayer)
        {
        }
    }

    public static class PhotonNetwork
    {
        private static readonly List<object> Targets = new List<object>();
        private static readonly List<Player> Players = new List<Player> { new Player(1, true) };
        private static bool _inRoom;
        private static int _masterActor = 1;

        public static bool InRoom => _inRoom;
        /// <summary>
        /// Here this is a plain flag with no other effect, whereas in PUN turning it on replaces
        /// the network connection with a local offline one.
        /// </summary>
        public static bool OfflineMode { get; set; }
        /// <summary>
        /// Outside a room this gives true, whereas PUN gives false there unless OfflineMode is on.
        /// </summary>
        public static bool IsMasterClient => !_inRoom || LocalPlayer.ActorNumber == _masterActor;
        public static Player MasterClient => _inRoom ? Players.FirstOrDefault(p => p.ActorNumber == _masterActor) : null;
        public static Player LocalPlayer => Players.First(p => p.IsLocal);
        public static Player[] PlayerList => Players.ToArray();

        public static void AddCallbackTarget(object target)
        {
            if (!Targets.Contains(target)) Targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target) => Targets.Remove(target);

        public static PhotonView GetPhotonView(int viewID)
        {
            if (!PhotonView.Registry.TryGetValue(viewID, out var view)) return null;
            if (view != null) return view;
            PhotonView.Registry.Remove(viewID); // destroyed without OnDestroy
            return null;
        }

        /// <summary>Prints what would be sent; the other clients' side is not rebuilt.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!_inRoom) return false;
            var options = raiseEventOptions ?? new RaiseEventOptions();
            string to = options.TargetActors != null
                ? "actors " + string.Join(",", options.TargetActors)
                : options.Receivers.ToString();
            string payload = eventContent is object[] data ? FormatPayload(data) : FormatPayload(new[] { eventContent });
            // The local client's IOnEventCallback targets never get the event, even with
            // ReceiverGroup.All, which in PUN also delivers it back to the sender.
            Console.WriteLine($"[Photon] Event {eventCode} to {to}: {payload}");
            return true;
        }

        // ---------------------------------------------------------------- stand-in room controls

        /// <summary>Local actor 1 hosts a room of the given size (actors 2..players are the others).</summary>
        public static void HostRoom(int players)
        {
            SetRoom(1, 1, Enumerable.Range(1, Math.Max(1, players)));
        }

        /// <summary>Local actor 2 joins a room hosted by actor 1.</summary>
        public static void JoinAsClient()
        {
            SetRoom(2, 1, new[] { 1, 2 });
        }

        public static void LeaveRoom()
        {
            _inRoom = false;
            _masterActor = 1;
            Players.Clear();
            Players.Add(new Player(1, true));
        }

        /// <summary>A new actor joins; every callback target hears OnPlayerEnteredRoom.</summary>
        public static Player AddPlayer()
        {
            var player = new Player(Players.Max(p => p.ActorNumber) + 1, false);
            Players.Add(player);
            foreach (var t in Live().OfType<MonoBehaviourPunCallbacks>()) t.OnPlayerEnteredRoom(player);
            return player;
        }

        /// <summary>Delivers an event from another actor to every IOnEventCallback target.</summary>
        public static void Receive(int sender, byte code, object[] payload)
        {
            Console.WriteLine($"[Photon] Event {code} from #{sender:00}: {FormatPayload(payload)}");
            var ev = new EventData { Code = code, Sender = sender, CustomData = payload };
            foreach (var t in Live().OfType<IOnEventCallback>()) t.OnEvent(ev);
        }

        private static void SetRoom(int local, int master, IEnumerable<int> actors)
        {
            _inRoom = true;
            _masterActor = master;
            Players.Clear();
            Players.AddRange(actors.Select(a => new Player(a, a == local)));
        }

        private static List<object> Live()
            => Targets.Where(t => !(t is UnityEngine.Object o) || o != null).ToList();

        // ---------------------------------------------------------------- payload text

        /// <summary>Writes byte as (byte)N, string quoted with \" and \\ escapes, int, bool, int[] as [1,2,3].</summary>
        public static string FormatPayload(object[] data)
        {
            return string.Join(", ", (data ?? new object[0]).Select(FormatValue));
        }

        private static string FormatValue(object v) => v switch
        {
            null => "null",
            byte b => "(byte)" + b,
            string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
            bool b => b ? "true" : "false",
            int[] a => "[" + string.Join(",", a) + "]",
            _ => Convert.ToString(v, CultureInfo.InvariantCulture),
        };

        /// <summary>Reads back exactly what FormatPayload writes, keeping element types.</summary>
        public static object[] ParsePayload(string text)
        {
            var list = new List<object>();
            int i = 0;
            while (true)
            {
                while (i < text.Length && text[i] == ' ') i++;
                if (i >= text.Length) break;
                if (text[i] == '"')
                {
                    var sb = new StringBuilder();
                    for (i++; text[i] != '"'; i++)
                        sb.Append(text[i] == '\\' ? text[++i] : text[i]);
                    i++;
                    list.Add(sb.ToString());
                }
                else
                {
                    int end = text[i] == '[' ? text.IndexOf(']', i) + 1 : text.IndexOf(',', i);
                    if (end <= 0) end = text.Length;
                    list.Add(ParseToken(text.Substring(i, end - i).Trim()));
                    i = end;
                }
                while (i < text.Length && text[i] == ' ') i++;
                if (i < text.Length && text[i] == ',') i++;
            }
            return list.ToArray();
        }

        private static object ParseToken(string token)
        {
            if (token.StartsWith("(byte)")) return byte.Parse(token.Substring(6), CultureInfo.InvariantCulture);
            if (token.StartsWith("["))
            {
                var inner = token.Substring(1, token.Length - 2);
                return inner.Length == 0 ? new int[0] : inner.Split(',').Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            }
            if (token == "true" || token == "false") return token == "true";
            if (token == "null") return null;
            return int.Parse(token, CultureInfo.InvariantCulture);
        }
    }
}
