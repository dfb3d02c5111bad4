// Stand-in for the game that loads RaidMaster through the mod loader. The game is not part of
// RaidMaster and is not served by a package registry. It holds only what the plug-in and its
// host (the example and the tests) use. The methods that RaidMaster patches are not inlined, so
// that a patch is never skipped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZRpc
{
}

public class ZSocket
{
    public string m_hostName = "";

    public string GetHostName() => m_hostName;
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public Dictionary<string, string> m_serverSyncedPlayerData = new Dictionary<string, string>();
    public ZRpc m_rpc = new ZRpc();
    public ZSocket m_socket;
    public bool m_ready;

    public bool IsReady() => m_ready;
}

public class ZNet : MonoBehaviour
{
    /// <summary>Whether the next ZNet to wake is a server; the host sets it before Awake.</summary>
    public static bool s_startAsServer = true;

    public static ZNet instance;

    public bool m_isServer;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<string> m_adminList = new List<string>();
    /// <summary>This peer's own data, which the game sends on to the server.</summary>
    public Dictionary<string, string> m_serverSyncedPlayerData = new Dictionary<string, string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_isServer = s_startAsServer;
        // The server is peer 1; a client is peer 2 of it.
        ZRoutedRpc.instance = new ZRoutedRpc(m_isServer ? ZRoutedRpc.ServerPeerID : ZRoutedRpc.ServerPeerID + 1);
    }

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    /// <summary>A joining peer's info has arrived: the peer is ready.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null)
        {
            peer.m_ready = true;
        }
    }
}

/// <summary>
/// Bytes that travel between peers: strings and byte arrays, each read back in the order written.
/// </summary>
public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() : this(Array.Empty<byte>())
    {
    }

    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public void Write(string data) => _writer.Write(data);

    public void Write(byte[] data)
    {
        _writer.Write(data.Length);
        _writer.Write(data);
    }

    public string ReadString() => _reader.ReadString();

    public byte[] ReadByteArray() => _reader.ReadBytes(_reader.ReadInt32());

    public byte[] GetArray() => _stream.ToArray();
}

/// <summary>
/// Routed calls between peers. A call for this peer, or for everybody (target 0), runs this
/// peer's own handler; calls for other peers and for everybody are recorded in m_sent for the
/// host, which delivers calls from other peers with Deliver.
/// </summary>
public class ZRoutedRpc
{
    public const long ServerPeerID = 1;

    public class RoutedCall
    {
        public long m_target;
        public string m_method;
        public object[] m_args;
    }

    public static ZRoutedRpc instance;

    public readonly long m_id;
    public readonly List<RoutedCall> m_sent = new List<RoutedCall>();
    private readonly Dictionary<string, Action<long, object[]>> _handlers = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc(long id)
    {
        m_id = id;
    }

    public long GetServerPeerID() => ServerPeerID;

    public void Register(string name, Action<long> f)
    {
        _handlers[name] = (sender, args) => f(sender);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        _handlers[name] = (sender, args) => f(sender, (T)args[0]);
    }

    public void InvokeRoutedRPC(long targetPeerId, string methodName, params object[] parameters)
    {
        if (targetPeerId != m_id)
        {
            m_sent.Add(new RoutedCall { m_target = targetPeerId, m_method = methodName, m_args = Copy(parameters) });
        }
        if (targetPeerId == m_id || targetPeerId == 0)
        {
            Deliver(m_id, methodName, parameters);
        }
    }

    /// <summary>Runs this peer's handler as if the call came from the sender.</summary>
    public void Deliver(long sender, string methodName, params object[] parameters)
    {
        if (_handlers.TryGetValue(methodName, out Action<long, object[]> handler))
        {
            handler(sender, Copy(parameters));
        }
    }

    // A package arrives as a fresh copy, read from its start.
    private static object[] Copy(object[] parameters)
    {
        return parameters.Select(p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p).ToArray();
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;

    public Heightmap.Biome GetBiome(Vector3 point) => m_biome;
}

public class ZoneSystem
{
    public static ZoneSystem instance;

    public List<string> m_globalKeys = new List<string>();

    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);
}

public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        BlackForest = 2,
        Swamp = 4,
        Mountain = 8,
        Plains = 16,
        Mistlands = 32,
        AshLands = 64,
        DeepNorth = 128,
        Ocean = 256,
        All = 511
    }

    [Flags]
    public enum BiomeArea
    {
        Everything = 3
    }
}

public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_random = true;
    public float m_duration = 60f;
    public bool m_nearBaseOnly;
    public bool m_pauseIfNoPlayerInArea;
    public Heightmap.Biome m_biome = Heightmap.Biome.All;
    public List<string> m_requiredGlobalKeys = new List<string>();
    public List<string> m_notRequiredGlobalKeys = new List<string>();
    public string m_startMessage = "";
    public string m_endMessage = "";
    public string m_forceMusic = "";
    public string m_forceEnvironment = "";
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    public Vector3 m_pos;
    public float m_time;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    public List<RandomEvent> m_events = new List<RandomEvent>();
    public float m_eventTimer;
    private RandomEvent _activeEvent;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    public static bool HaveActiveEvent() => instance != null && instance._activeEvent != null;

    public RandomEvent GetCurrentRandomEvent() => _activeEvent;

    public RandomEvent GetActiveEvent() => _activeEvent;

    /// <summary>Adds dt to the event timer and the running event, which ends once its duration has passed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRandomEvent(float dt)
    {
        m_eventTimer += dt;
        if (_activeEvent != null)
        {
            _activeEvent.m_time += dt;
            if (_activeEvent.m_time > _activeEvent.m_duration)
            {
                SetRandomEvent(null, Vector3.zero);
            }
        }
    }

    /// <summary>Ends the running event, then starts ev at pos; null only ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (_activeEvent != null)
        {
            Show(_activeEvent.m_endMessage);
        }
        _activeEvent = ev;
        if (ev != null)
        {
            ev.m_pos = pos;
            ev.m_time = 0f;
            Show(ev.m_startMessage);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetRandomEvent()
    {
        SetRandomEvent(null, Vector3.zero);
    }

    private static void Show(string message)
    {
        Console.WriteLine($"[Event] {message}");
    }
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = "";
        public GameObject m_prefab;
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea;
        public int m_maxSpawned;
        public float m_spawnInterval;
        public float m_spawnChance;
        public float m_spawnDistance;
        public float m_spawnRadiusMin;
        public float m_spawnRadiusMax;
        public int m_groupSizeMin;
        public int m_groupSizeMax;
        public float m_groupRadius;
        public int m_minLevel;
        public int m_maxLevel;
        public bool m_huntPlayer;
        public bool m_insidePlayerBase;
        public bool m_canSpawnCloseToPlayer;
        public bool m_spawnAtDay;
        public bool m_spawnAtNight;
        public bool m_inForest;
        public bool m_outsideForest;
        public float m_minAltitude;
        public float m_maxAltitude;
        public float m_minTilt;
        public float m_maxTilt;
        public string m_requiredGlobalKey = "";
        public List<string> m_requiredEnvironments = new List<string>();
    }

    /// <summary>What this system spawned, for the host to read.</summary>
    public readonly List<GameObject> m_spawned = new List<GameObject>();

    /// <summary>
    /// One creature for each enabled spawner, between its radii around the running event, unless
    /// the point lies in a player base that the spawner may not enter.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawnList(List<SpawnData> spawners, bool eventSpawners)
    {
        RandomEvent ev = RandEventSystem.instance?.GetCurrentRandomEvent();
        if (ev == null)
        {
            return;
        }
        foreach (SpawnData spawner in spawners.Where(s => s.m_enabled))
        {
            float angle = UnityEngine.Random.Range(0f, 2f * (float)Math.PI);
            float radius = UnityEngine.Random.Range(spawner.m_spawnRadiusMin, spawner.m_spawnRadiusMax);
            Vector3 point = ev.m_pos + new Vector3((float)Math.Cos(angle), 0f, (float)Math.Sin(angle)) * radius;
            if (EffectArea.IsPointInsideArea(point, EffectArea.Type.PlayerBase) != null && !spawner.m_insidePlayerBase)
            {
                continue;
            }
            m_spawned.Add(UnityEngine.Object.Instantiate(spawner.m_prefab, point, Quaternion.identity));
        }
    }
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        PlayerBase = 1,
        NoMonsters = 2
    }

    /// <summary>Every area in the world; the host clears it with the world.</summary>
    public static readonly List<EffectArea> m_allAreas = new List<EffectArea>();

    public float m_radius = 10f;
    public Type m_type = Type.PlayerBase;

    private void Awake()
    {
        m_allAreas.Add(this);
    }

    /// <summary>The first area of a matching type that holds the point, else null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        return m_allAreas.FirstOrDefault(a => (a.m_type & type) != 0 && Vector3.Distance(a.transform.position, p) < a.m_radius + radius);
    }
}

public class Character : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }

    public virtual bool IsPlayer() => false;
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft,
        Center
    }
}

public class Player : Character
{
    public static Player m_localPlayer;

    public string m_playerName = "";
    public bool m_dead;
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    public int m_baseValue;
    public List<string> m_uniqueKeys = new List<string>();

    public override bool IsPlayer() => true;

    public string GetPlayerName() => m_playerName;

    public bool IsDead() => m_dead;

    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;

    public int GetBaseValue() => m_baseValue;

    public List<string> GetUniqueKeys() => m_uniqueKeys;

    public void Message(MessageHud.MessageType type, string msg)
    {
        Console.WriteLine($"[Message to {m_playerName}] {msg}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;
}

public class TextInput : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => false;
}

public class GameCamera : MonoBehaviour
{
    /// <summary>Locks and hides the cursor, as in play.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}
