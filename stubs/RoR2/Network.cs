// Stand-in for the game's body networking (RoR2, RoR2.Networking): the snapshots of a body's
// transform, the message that carries one, and the network manager's round-trip time.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterNetworkTransform : MonoBehaviour
    {
        public struct Snapshot
        {
            public float serverTime;
            public Vector3 position, moveVector, aimDirection, groundNormal;
            public Quaternion rotation;
            public bool isGrounded;
        }

        public Snapshot newestNetSnapshot;
        public readonly List<Snapshot> snapshots = new();

        /// <summary>
        /// The ground normal is always up and isGrounded stays false. The game takes both from the
        /// character motor.
        /// </summary>
        public Snapshot BuildSnapshot()
        {
            var input = GetComponent<InputBankTest>();
            return new Snapshot
            {
                serverTime = Time.time,
                position = transform.position,
                rotation = transform.rotation,
                aimDirection = input ? input.aimDirection : transform.forward,
                moveVector = input ? input.moveVector : Vector3.zero,
                groundNormal = Vector3.up,
            };
        }

        public void PushSnapshot(Snapshot snapshot)
        {
            snapshots.Add(snapshot);
            newestNetSnapshot = snapshot;
        }
    }

    public class NetworkManagerSystem
    {
        public float filteredClientRttFixed;
    }

    public static class PlatformSystems
    {
        public static NetworkManagerSystem networkManager = new();
    }
}

namespace RoR2.Networking
{
    public static class CharacterNetworkTransformManager
    {
        public class CharacterUpdateMessage : MessageBase
        {
            public GameObject gameObject;
            public Vector3 newPosition, aimDirection, moveVector, groundNormal;
            public Quaternion rotation;
            public bool isGrounded;
            public float timestamp;

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(gameObject.GetComponent<NetworkIdentity>().netId);
                writer.Write(newPosition);
                writer.Write(aimDirection);
                writer.Write(moveVector);
                writer.Write(rotation);
                writer.Write(isGrounded);
                writer.Write(timestamp);
                writer.Write(groundNormal);
            }

            public override void Deserialize(NetworkReader reader)
            {
                gameObject = reader.FindLocalObject(reader.ReadNetworkId());
                newPosition = reader.ReadVector3();
                aimDirection = reader.ReadVector3();
                moveVector = reader.ReadVector3();
                rotation = reader.ReadQuaternion();
                isGrounded = reader.ReadBoolean();
                timestamp = reader.ReadSingle();
                groundNormal = reader.ReadVector3();
            }
        }
    }
}
