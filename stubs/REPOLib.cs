/*
 * Stand-in for REPOLib's network prefabs: prefabs are registered by name, and spawned over the
 * network (as Photon room objects) when multiplayer, or as a local copy in single-player. Only the
 * members the plug-in calls.
 */
using Photon.Pun;
using UnityEngine;

namespace REPOLib.Modules
{
    public sealed class PrefabRef
    {
        public string PrefabName { get; }
        public GameObject Prefab { get; }

        internal PrefabRef(GameObject prefab)
        {
            Prefab = prefab;
            PrefabName = prefab.name;
        }
    }

    public static class NetworkPrefabs
    {
        public static bool HasNetworkPrefab(string prefabName) => PhotonNetwork.PrefabPool.ContainsKey(prefabName);

        public static PrefabRef GetNetworkPrefabRef(string prefabName) =>
            PhotonNetwork.PrefabPool.TryGetValue(prefabName, out GameObject prefab) ? new PrefabRef(prefab) : null;

        public static PrefabRef RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab == null || HasNetworkPrefab(prefab.name)) return null;
            PhotonNetwork.PrefabPool[prefab.name] = prefab;
            return new PrefabRef(prefab);
        }

        public static GameObject SpawnNetworkPrefab(PrefabRef prefabRef, Vector3 position, Quaternion rotation, byte group = 0, object[] instantiationData = null)
        {
            if (!SemiFunc.IsMultiplayer()) return Object.Instantiate(prefabRef.Prefab, position, rotation);
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return null;
            return PhotonNetwork.InstantiateRoomObject(prefabRef.PrefabName, position, rotation, group, instantiationData);
        }
    }
}
