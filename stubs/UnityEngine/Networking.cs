// Stand-in for Unity's networking (UNet, UnityEngine.Networking): one listen server in this
// process. [Command] and [ClientRpc] methods run where they are called; NetworkWriter and
// NetworkReader write and read real bytes; a hand-written command goes to the delegate
// registered for its hash, on the object with its netId, as the server receives it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.Networking
{
    /// <summary>
    /// One process plays both ends: the flags are just set, ids come from a counter, and a sent
    /// command is parsed back from its own bytes and run at once.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)] public class Command : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class ClientRpc : Attribute { }

    /// <summary>
    /// Both flags start true here, whereas Unity's are false until a server or client is started.
    /// </summary>
    public static class NetworkServer { public static bool active = true; }
    public static class NetworkClient { public static bool active = true; }
    public static class NetworkCRC { public static void RegisterBehaviour(string name, int channel) { } }

    public struct NetworkInstanceId
    {
        public uint Value;
        public NetworkInstanceId(uint value) => Value = value;
    }

    public class NetworkIdentity : Behaviour
    {
        static uint lastId;
        internal static readonly Dictionary<uint, NetworkIdentity> spawned = new();
        public NetworkInstanceId netId { get; private set; }
        /// <summary>Whether this peer owns the object; the host's player owns it by default.</summary>
        public bool hasAuthority = true;
        void Awake()
        {
            // The id comes from a counter when the component wakes; Unity gives an object its
            // netId only when it is spawned on the network.
            netId = new NetworkInstanceId(++lastId);
            spawned[netId.Value] = this;
        }
    }

    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public delegate void CmdDelegate(NetworkBehaviour obj, NetworkReader reader);
        static readonly Dictionary<int, (Type type, CmdDelegate call)> commands = new();

        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public bool isServer => NetworkServer.active;
        public virtual void OnStartAuthority() { }
        public virtual void OnStopAuthority() { }
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }

        protected static void RegisterCommandDelegate(Type invokeClass, int cmdHash, CmdDelegate func) => commands[cmdHash] = (invokeClass, func);

        protected void SendCommandInternal(NetworkWriter writer, int channelId, string cmdName)
        {
            var reader = new NetworkReader(writer);
            reader.ReadInt16();
            reader.ReadInt16();
            var (type, call) = commands[(int)reader.ReadPackedUInt32()];
            var target = NetworkIdentity.spawned[reader.ReadNetworkId().Value].gameObject.GetComponent(type);
            bool wasServer = NetworkServer.active;
            NetworkServer.active = true;
            try { call((NetworkBehaviour)target, reader); }
            finally { NetworkServer.active = wasServer; }
        }
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new();
        readonly BinaryWriter writer;
        public NetworkWriter() => writer = new BinaryWriter(stream);
        public byte[] ToArray() => stream.ToArray();
        public void Write(short value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
        public void Write(Quaternion value) { Write(value.x); Write(value.y); Write(value.z); Write(value.w); }
        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);
        public void Write(MessageBase message) => message.Serialize(this);
        /// <summary>Seven bits a byte, the high bit set while more follow.</summary>
        public void WritePackedUInt32(uint value)
        {
            // Plain seven-bit groups, low bits first; UNet packs integers with a different
            // variable-length layout, so these bytes match only this reader.
            do
            {
                byte b = (byte)(value & 0x7f);
                value >>= 7;
                writer.Write((byte)(value != 0 ? b | 0x80 : b));
            } while (value != 0);
        }
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) => reader = new BinaryReader(new MemoryStream(buffer));
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }
        public short ReadInt16() => reader.ReadInt16();
        public float ReadSingle() => reader.ReadSingle();
        public bool ReadBoolean() => reader.ReadBoolean();
        public Vector3 ReadVector3() => new(ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new(ReadPackedUInt32());
        public T ReadMessage<T>() where T : MessageBase, new()
        {
            var message = new T();
            message.Deserialize(this);
            return message;
        }
        public uint ReadPackedUInt32()
        {
            uint value = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = reader.ReadByte();
                value |= (uint)(b & 0x7f) << shift;
                if ((b & 0x80) == 0) return value;
            }
        }
        public GameObject FindLocalObject(NetworkInstanceId id) => NetworkIdentity.spawned.GetValueOrDefault(id.Value)?.gameObject;
    }
}
