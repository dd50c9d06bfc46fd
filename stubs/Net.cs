// Stand-in for the game's networked object store (ZDOID, ZDO, ZDOMan, ZDOVars, ZNet, ZNetScene,
// ZNetView, ZPackage, Utils, Vector2i): one session on one machine, the host's, with every value kept
// in memory. Only what src/ calls, plus what the host's part needs to place and load pieces.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // The same name gives the same hash in every run, so prefabs and values can be found by it.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool IsNone() { return UserID == 0L && ID == 0u; }
    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object obj) { return obj is ZDOID other && Equals(other); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

public class ZDO
{
    public readonly ZDOID m_uid;
    /// <summary>
    /// One dictionary holds every type under its hash, so a value set as one type reads as the
    /// default through another type's getter. The game keeps each type apart, so there such values
    /// coexist.
    /// </summary>
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private readonly Vector3 m_position;
    private readonly int m_prefab;
    private long m_owner;

    public ZDO(ZDOID uid, Vector3 position, int prefab) { m_uid = uid; m_position = position; m_prefab = prefab; }

    // Raised by every Set, so a reader can tell that the values changed.
    public uint DataRevision { get; private set; }

    public bool IsValid() { return ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this; }
    public Vector3 GetPosition() { return m_position; }
    public int GetPrefab() { return m_prefab; }

    public bool HasOwner() { return m_owner != 0L; }
    public bool IsOwner() { return ZDOMan.instance != null && m_owner == ZDOMan.instance.m_sessionID; }
    public void SetOwner(long uid) { m_owner = uid; }

    private void Put(int hash, object value)
    {
        m_values[hash] = value;
        DataRevision++;
    }

    private T Get<T>(int hash, T defaultValue) { return m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue; }

    public void Set(int hash, int value, bool okForNotOwner = false) { Put(hash, value); }
    public void Set(int hash, long value) { Put(hash, value); }
    public void Set(int hash, float value) { Put(hash, value); }
    public void Set(int hash, string value) { Put(hash, value); }
    public void Set(int hash, byte[] value) { Put(hash, value); }
    public void Set(string name, long value) { Put(name.GetStableHashCode(), value); }
    public void Set(string name, float value) { Put(name.GetStableHashCode(), value); }
    /// <summary>
    /// A bool is kept as a bool here, so GetInt on its key gives the default, unlike the game,
    /// which stores it as 1 or 0.
    /// </summary>
    public void Set(string name, bool value) { Put(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Put(name.GetStableHashCode(), value); }
    public void Set(string name, ZDOID value) { Put(name.GetStableHashCode(), value); }

    public int GetInt(int hash, int defaultValue = 0) { return Get(hash, defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return Get(hash, defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return Get(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(int hash, float defaultValue = 0f) { return Get(hash, defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return Get(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return Get(name.GetStableHashCode(), defaultValue); }
    public string GetString(int hash, string defaultValue = "") { return Get(hash, defaultValue); }
    public string GetString(string name, string defaultValue = "") { return Get(name.GetStableHashCode(), defaultValue); }
    public ZDOID GetZDOID(string name) { return Get(name.GetStableHashCode(), ZDOID.None); }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return Get(hash, defaultValue); }
}

public class ZDOMan
{
    public static ZDOMan instance;

    public readonly long m_sessionID = Utils.GenerateUID();
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) { return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null; }
}

// Keys by the names they stand for, so ZDOVars.s_item0 and "item0" address one value.
public static class ZDOVars
{
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_item0 = "item0".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_accTime = "accTime".GetStableHashCode();
    public static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_spawnOre = "SpawnOre".GetStableHashCode();
    public static readonly int s_spawnAmount = "SpawnAmount".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
}

public class ZNet
{
    public static ZNet instance;
    internal bool m_dedicated;

    // The host's part always starts the world it plays in.
    public bool IsServer() { return true; }

    public bool IsDedicated() { return m_dedicated; }

    // World time follows the engine clock from a fixed start.
    public DateTime GetTime() { return new DateTime(2000, 1, 1).AddSeconds(Time.time); }

    /// <summary>
    /// Shutdown does nothing in this stub, unlike the game, where it stops the network session.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown() { }
}

public class ZNetScene
{
    public static ZNetScene instance;

    // What is loaded; an unloaded piece leaves this while its ZDO stays.
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    internal readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null; }
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int value) { m_writer.Write(value); }
    public void Write(string value) { m_writer.Write(value); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public string ReadString() { return m_reader.ReadString(); }
    public byte[] GetArray() { return m_stream.ToArray(); }
}

public static class Utils
{
    private static readonly System.Random s_random = new System.Random();

    public static long GenerateUID()
    {
        byte[] bytes = new byte[8];
        lock (s_random) s_random.NextBytes(bytes);
        return BitConverter.ToInt64(bytes, 0);
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}
