/*
 * Stand-in for Photon PUN and its cloud. Offline when no room is joined: RPCs then run on this game
 * alone. With a room, two games on this machine talk over a loopback TCP port: the one that creates
 * the room is the master client, the other joins it. RPCs go by method name to All, Others or
 * MasterClient (with PhotonMessageInfo where the method takes one); the master's network
 * instantiations (with their data and OnPhotonInstantiate), destroys, observed components' streams
 * and PhotonNetwork.Time reach the other game, which runs each of the master's frames with it and
 * answers each before the master goes on. Only the members the plug-in, the other stand-ins and
 * the example call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Photon.Realtime;
using Stubs;
using UnityEngine;

namespace Photon.Realtime
{
    public sealed class Player
    {
        public int ActorNumber { get; }
        /// <summary>
        /// The master here is always actor 1. In PUN the room's master client can change, for
        /// example when the master leaves, and IsMasterClient follows that change.
        /// </summary>
        public bool IsMasterClient => ActorNumber == 1;
        internal Player(int actorNumber) { ActorNumber = actorNumber; }
        public override string ToString() => $"player {ActorNumber}";
    }
}

namespace Photon.Pun
{
    /// <summary>
    /// PUN also has buffered and via-server targets, such as AllBuffered and AllViaServer, which
    /// this stub leaves out.
    /// </summary>
    public enum RpcTarget { All, Others, MasterClient }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    public interface IPunInstantiateMagicCallback
    {
        void OnPhotonInstantiate(PhotonMessageInfo info);
    }

    public struct PhotonMessageInfo
    {
        public Player Sender;
        public PhotonView photonView;
    }

    public sealed class PhotonStream
    {
        internal readonly List<object> values;
        private int _next;

        internal PhotonStream(bool writing, List<object> values)
        {
            IsWriting = writing;
            this.values = values;
        }

        public bool IsWriting { get; }
        public void SendNext(object value) => values.Add(value);
        public object ReceiveNext() => values[_next++];
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public sealed class PhotonView : MonoBehaviour
    {
        private static readonly SortedDictionary<int, PhotonView> Views = new SortedDictionary<int, PhotonView>();
        private int _viewId;

        public int ViewID
        {
            get => _viewId;
            set
            {
                if (_viewId != 0 && Views.TryGetValue(_viewId, out PhotonView old) && old == this) Views.Remove(_viewId);
                _viewId = value;
                if (value != 0) Views[value] = this;
            }
        }

        /// <summary>
        /// PUN gives IsMine to the view's owner, so a player's own view is its own. Here only the
        /// master owns any view, so on the joining game every view reports false, even one for its
        /// own player.
        /// </summary>
        public bool IsMine => PhotonNetwork.IsMasterClient;
        public object[] InstantiationData { get; internal set; }

        internal static IEnumerable<PhotonView> All => Views.Values.ToArray();

        public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out PhotonView view) && view != null ? view : null;

        private void OnDestroy() => ViewID = 0;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool local = target == RpcTarget.All || target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient;
            bool remote = target == RpcTarget.Others || target == RpcTarget.All || target == RpcTarget.MasterClient && !PhotonNetwork.IsMasterClient;
            if (remote && PhotonNetwork.InRoom) PhotonNetwork.SendRpc(this, methodName, parameters);
            if (local) Execute(methodName, parameters, PhotonNetwork.LocalPlayer);
        }

        internal void Execute(string methodName, object[] parameters, Player sender)
        {
            var info = new PhotonMessageInfo { Sender = sender, photonView = this };
            foreach (MonoBehaviour b in GetComponents<MonoBehaviour>())
                foreach (MethodInfo m in b.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name != methodName || !m.IsDefined(typeof(PunRPC))) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    bool takesInfo = ps.Length > 0 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo);
                    int count = ps.Length - (takesInfo ? 1 : 0);
                    // Only the argument count is matched here. PUN also checks the argument types
                    // against the method's parameters before it invokes the method.
                    if (count != parameters.Length) continue;
                    var args = new object[ps.Length];
                    parameters.CopyTo(args, 0);
                    if (takesInfo) args[count] = info;
                    try { m.Invoke(b, args); }
                    catch (TargetInvocationException e) { Engine.Show($"exception in RPC {methodName}: {e.InnerException}"); }
                    return;
                }
            Engine.Show($"RPC {methodName} has no method on view {ViewID}");
        }
    }

    public sealed class PhotonTransformView : MonoBehaviourPun, IPunObservable
    {
        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            if (stream.IsWriting)
            {
                stream.SendNext(transform.position);
                stream.SendNext(transform.rotation);
            }
            else
            {
                transform.position = (Vector3)stream.ReceiveNext();
                transform.rotation = (Quaternion)stream.ReceiveNext();
            }
        }
    }

    public static class PhotonNetwork
    {
        private enum Kind : byte { Event = 1, Rpc, Instantiate, Destroy, Serialize, FrameStart, FrameEnd, Ack, Bye }

        private static readonly Player Master = new Player(1);
        private static readonly Player Joiner = new Player(2);
        private static TcpClient _connection;
        private static BinaryReader _in;
        private static BinaryWriter _out;
        private static bool _awaitingAck;
        private static double _masterTime;
        private static int _nextViewId;

        /// <summary>Prefabs that network instantiation can spawn, by name.</summary>
        internal static readonly Dictionary<string, GameObject> PrefabPool = new Dictionary<string, GameObject>();

        /// <summary>Content of each event the other game raised, as it arrives.</summary>
        public static event Action<object> EventReceived;

        public static bool InRoom => _connection != null;
        public static Player LocalPlayer { get; private set; } = Master;
        public static Player MasterClient => Master;
        public static bool IsMasterClient => LocalPlayer.IsMasterClient;
        public static double Time => InRoom && !IsMasterClient ? _masterTime : UnityEngine.Time.time;

        /// <summary>Hosts a room on the loopback port and waits until a second game joins it.</summary>
        public static void CreateRoom(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            try { Open(listener.AcceptTcpClient(), Master); }
            finally { listener.Stop(); }
            _nextViewId = 1000;
        }

        /// <summary>Joins the room hosted on the loopback port, waiting up to 30 s for it to open.</summary>
        public static void JoinRoom(int port)
        {
            for (int attempt = 0; ; attempt++)
            {
                var client = new TcpClient();
                try
                {
                    client.Connect(IPAddress.Loopback, port);
                    Open(client, Joiner);
                    return;
                }
                catch (SocketException) when (attempt < 300)
                {
                    client.Dispose();
                    Thread.Sleep(100);
                }
            }
        }

        private static void Open(TcpClient connection, Player local)
        {
            connection.NoDelay = true;
            _connection = connection;
            NetworkStream stream = connection.GetStream();
            _in = new BinaryReader(new BufferedStream(stream));
            _out = new BinaryWriter(new BufferedStream(stream));
            LocalPlayer = local;
            _awaitingAck = false;
        }

        /// <summary>The master waits for the other game to finish its last frame, then leaves the room.</summary>
        public static void Disconnect()
        {
            if (!InRoom) return;
            if (IsMasterClient)
            {
                BeforeFrame();
                if (InRoom) Send(Kind.Bye);
            }
            Close();
        }

        private static void Close()
        {
            _connection?.Dispose();
            _connection = null;
            _in = null;
            _out = null;
            LocalPlayer = Master;
        }

        /// <summary>
        /// PUN's RaiseEvent takes an event code and raise and send options, and delivers through an
        /// OnEvent callback. Here only the content goes, to the EventReceived listeners of the
        /// other game.
        /// </summary>
        public static void RaiseEvent(object content) => Send(Kind.Event, content);

        /// <summary>
        /// The joining game's loop: it applies what the master sends and runs a frame for each of the
        /// master's, until the master leaves.
        /// </summary>
        public static void FollowMaster()
        {
            while (InRoom && Receive() != Kind.Bye) { }
            Close();
        }

        internal static void BeforeFrame()
        {
            while (InRoom && _awaitingAck)
                if (Receive() == Kind.Bye) Close();
        }

        internal static void FrameStarted()
        {
            if (InRoom && IsMasterClient) Send(Kind.FrameStart, Time);
        }

        internal static void AfterFrame()
        {
            if (!InRoom || !IsMasterClient) return;
            // Observed views are written every frame here. PUN writes them at
            // PhotonNetwork.SerializationRate, which is 10 times a second by default.
            foreach (PhotonView view in PhotonView.All)
            {
                if (view == null || !view.gameObject.activeInHierarchy) continue;
                IPunObservable[] observed = view.GetComponents<IPunObservable>();
                if (observed.Length == 0) continue;
                var stream = new PhotonStream(true, new List<object>());
                var info = new PhotonMessageInfo { Sender = Master, photonView = view };
                foreach (IPunObservable o in observed) o.OnPhotonSerializeView(stream, info);
                Send(Kind.Serialize, view.ViewID, stream.values.ToArray());
            }
            Send(Kind.FrameEnd);
            _awaitingAck = true;
        }

        internal static void SendRpc(PhotonView view, string methodName, object[] parameters) =>
            Send(Kind.Rpc, view.ViewID, methodName, parameters);

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            // PUN lets only the master client instantiate room objects and refuses other clients
            // with an error. This stub has no such check.
            int firstId = _nextViewId;
            _nextViewId += PrefabPool[prefabName].GetComponentsInChildren<PhotonView>(true).Length;
            if (InRoom) Send(Kind.Instantiate, prefabName, firstId, position, rotation, data);
            return Spawn(prefabName, firstId, position, rotation, data);
        }

        private static GameObject Spawn(string prefabName, int firstId, Vector3 position, Quaternion rotation, object[] data)
        {
            GameObject go = UnityEngine.Object.Instantiate(PrefabPool[prefabName], position, rotation);
            PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
            for (int i = 0; i < views.Length; i++)
            {
                views[i].ViewID = firstId + i;
                views[i].InstantiationData = data;
            }
            var info = new PhotonMessageInfo { Sender = Master, photonView = views.FirstOrDefault() };
            foreach (IPunInstantiateMagicCallback callback in go.GetComponentsInChildren<IPunInstantiateMagicCallback>(true))
                callback.OnPhotonInstantiate(info);
            return go;
        }

        public static void Destroy(GameObject target)
        {
            PhotonView view = target.GetComponent<PhotonView>();
            // PUN refuses a network destroy from a client that is neither the owner nor the
            // master. This stub always destroys locally, and only the master's destroy reaches the
            // other game.
            if (InRoom && IsMasterClient && view != null) Send(Kind.Destroy, view.ViewID);
            UnityEngine.Object.Destroy(target);
        }

        private static void Send(Kind kind, params object[] values)
        {
            try
            {
                _out.Write((byte)kind);
                foreach (object value in values) Wire.Write(_out, value);
                if (kind == Kind.FrameEnd || kind == Kind.Ack || kind == Kind.Bye || kind == Kind.Event) _out.Flush();
            }
            catch (IOException)
            {
                Engine.Show("the other game has left the room");
                Close();
            }
        }

        private static Kind Receive()
        {
            Kind kind;
            try { kind = (Kind)_in.ReadByte(); }
            catch (IOException) { return Kind.Bye; }
            Player other = IsMasterClient ? Joiner : Master;
            switch (kind)
            {
                case Kind.Event:
                    EventReceived?.Invoke(Wire.Read(_in));
                    break;
                case Kind.Rpc:
                    var id = (int)Wire.Read(_in);
                    var method = (string)Wire.Read(_in);
                    var args = (object[])Wire.Read(_in);
                    PhotonView target = PhotonView.Find(id);
                    if (target != null) target.Execute(method, args, other);
                    break;
                case Kind.Instantiate:
                    Spawn((string)Wire.Read(_in), (int)Wire.Read(_in), (Vector3)Wire.Read(_in), (Quaternion)Wire.Read(_in), (object[])Wire.Read(_in));
                    break;
                case Kind.Destroy:
                    PhotonView gone = PhotonView.Find((int)Wire.Read(_in));
                    if (gone != null) UnityEngine.Object.Destroy(gone.gameObject);
                    break;
                case Kind.Serialize:
                    PhotonView view = PhotonView.Find((int)Wire.Read(_in));
                    var values = (object[])Wire.Read(_in);
                    if (view == null) break;
                    var stream = new PhotonStream(false, values.ToList());
                    var info = new PhotonMessageInfo { Sender = other, photonView = view };
                    foreach (IPunObservable o in view.GetComponents<IPunObservable>()) o.OnPhotonSerializeView(stream, info);
                    break;
                case Kind.FrameStart:
                    _masterTime = (double)Wire.Read(_in);
                    Engine.Advance();
                    break;
                case Kind.FrameEnd:
                    Engine.Play();
                    Send(Kind.Ack);
                    break;
                case Kind.Ack:
                    _awaitingAck = false;
                    break;
            }
            return kind;
        }
    }

    /// <summary>Writes and reads the values that RPCs, instantiation data and streams carry.</summary>
    internal static class Wire
    {
        internal static void Write(BinaryWriter w, object value)
        {
            switch (value)
            {
                case null: w.Write((byte)0); break;
                case int i: w.Write((byte)1); w.Write(i); break;
                case float f: w.Write((byte)2); w.Write(f); break;
                case double d: w.Write((byte)3); w.Write(d); break;
                case bool b: w.Write((byte)4); w.Write(b); break;
                case string s: w.Write((byte)5); w.Write(s); break;
                case Vector3 v: w.Write((byte)6); w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
                case Quaternion q: w.Write((byte)7); w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); break;
                case object[] array:
                    w.Write((byte)8);
                    w.Write(array.Length);
                    foreach (object item in array) Write(w, item);
                    break;
                // PUN can serialize more types, such as byte, short, long, typed arrays and
                // hashtables. Any value not listed above throws here.
                default: throw new ArgumentException($"cannot send a {value.GetType().Name}");
            }
        }

        internal static object Read(BinaryReader r)
        {
            switch (r.ReadByte())
            {
                case 0: return null;
                case 1: return r.ReadInt32();
                case 2: return r.ReadSingle();
                case 3: return r.ReadDouble();
                case 4: return r.ReadBoolean();
                case 5: return r.ReadString();
                case 6: return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                case 7: return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                default:
                    var array = new object[r.ReadInt32()];
                    for (int i = 0; i < array.Length; i++) array[i] = Read(r);
                    return array;
            }
        }
    }
}
