// Stand-in for the game's own classes (global namespace), not the game or its server: the scene of
// prefabs and live network objects (ZDOs), players on the network, zones, spawners and raids.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    /// <summary>Live network objects; each ZNetView enters itself when it wakes in the world.</summary>
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public GameObject GetPrefab(string name) => m_prefabs.Find(o => o && o.name == name);
}

/// <summary>
/// A network object's view. Prefabs are built before the scene exists, so only objects placed in
/// the world get a ZDO, owned by this client until given to another.
/// </summary>
public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;

    void Awake()
    {
        if (ZNetScene.instance == null) return;
        m_zdo = new ZDO(Utils.GetPrefabName(gameObject).GetStableHashCode(), ZDOMan.GetSessionID());
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo.GetOwner() == ZDOMan.GetSessionID();
}

public class ZDO
{
    readonly int m_prefab;
    long m_owner;
    readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
    readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();

    public ZDO(int prefab, long owner)
    {
        m_prefab = prefab;
        m_owner = owner;
    }

    public int GetPrefab() => m_prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public void Set(string key, string value) => m_strings[key] = value;
    public void Set(string key, int value) => m_ints[key] = value;
    public string GetString(string key, string defaultValue = "") => m_strings.TryGetValue(key, out string v) ? v : defaultValue;
    public int GetInt(string key, int defaultValue = 0) => m_ints.TryGetValue(key, out int v) ? v : defaultValue;
}

public static class ZDOMan
{
    static readonly long SessionId = new System.Random().Next(1, int.MaxValue);

    /// <summary>This client's user id, new in every run.</summary>
    public static long GetSessionID() => SessionId;
}

public struct ZDOID
{
    public static readonly ZDOID None = default;

    public ZDOID(long userID) { UserID = userID; }

    public long UserID { get; }

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID;
    public static bool operator !=(ZDOID a, ZDOID b) => a.UserID != b.UserID;
    public override bool Equals(object o) => o is ZDOID z && z == this;
    public override int GetHashCode() => UserID.GetHashCode();
}

public class ZNetPeer
{
    public long m_uid;
}

public class ZNet
{
    public static ZNet instance;
    public string m_worldName = "";
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    /// <summary>The server this client is connected to, or null when it is the server.</summary>
    public ZNetPeer m_serverPeer;

    public string GetWorldName() => m_worldName;
    public List<PlayerInfo> GetPlayerList() => m_players;
    public ZNetPeer GetServerPeer() => m_serverPeer;

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }
}

public class Heightmap
{
    [System.Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    /// <summary>Carries the SpawnSystem with the natural spawn lists.</summary>
    public GameObject m_zoneCtrlPrefab;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();

    public class ZoneVegetation
    {
        public bool m_enable = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
    }
}

public class SpawnSystem : MonoBehaviour
{
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    public class SpawnData
    {
        public GameObject m_prefab;
        public bool m_enabled = true, m_devDisabled;
        public Heightmap.Biome m_biome;
        public string m_requiredGlobalKey = "", m_requiredPersistentEvent = "";
    }
}

public class SpawnSystemList
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class RandEventSystem
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();
}

public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public Heightmap.Biome m_biome;
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
}
