// Stand-in for the game Valheim (assembly_valheim, not the game): one local ZDO store whose RPCs go
// to itself, the scene's prefabs, the world (flat ground, water below it), words, messages and input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public struct ZDOID
{
    public long UserID;
    public uint ID;
}

public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void Set(string name, object value) => values[name] = value;
    private T Get<T>(string name, T defaultValue) => values.TryGetValue(name, out object v) && v is T t ? t : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
}

public static class ZDOMan
{
    private static readonly long session = DateTime.UtcNow.Ticks & 0xffffffff;
    private static uint next;
    public static long GetSessionID() => session;
    internal static ZDO CreateNewZDO() => new ZDO { m_uid = new ZDOID { UserID = session, ID = ++next }, m_owner = session };
}

public class ZPackage
{
    private readonly List<object> data = new List<object>();
    private int read;
    public void Write(object value) => data.Add(value);
    private T Read<T>() => (T)data[read++];
    public int ReadInt() => Read<int>();
    public long ReadLong() => Read<long>();
    public string ReadString() => Read<string>();
    public float ReadSingle() => Read<float>();
    public bool ReadBool() => Read<bool>();
    public Vector3 ReadVector3() => Read<Vector3>();
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> rpcs = new Dictionary<string, Delegate>();

    private void Awake()
    {
        if (!m_forceDisableInit) m_zdo = ZDOMan.CreateNewZDO();
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    internal void ResetZDO() => m_zdo = null;
    public void Register(string name, Action<long> f) => rpcs[name] = f;
    public void Register<T>(string name, Action<long, T> f) => rpcs[name] = f;

    // The owner is this peer: the call is delivered here.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid() && rpcs.TryGetValue(method, out Delegate f))
            f.DynamicInvoke(parameters.Prepend(ZDOMan.GetSessionID()).ToArray());
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Delegate> rpcs = new Dictionary<string, Delegate>();
    public void Register<T>(string name, Action<long, T> f) => rpcs[name] = f;

    // Only this peer is here: a call for it is delivered, any other is lost.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == ZDOMan.GetSessionID() && rpcs.TryGetValue(methodName, out Delegate f))
            f.DynamicInvoke(parameters.Prepend(ZDOMan.GetSessionID()).ToArray());
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public List<PlayerInfo> GetPlayerList() => Player.GetAllPlayers()
        .Select(p => new PlayerInfo { m_name = p.GetPlayerName(), m_characterID = p.GetZDOID() }).ToList();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        m_prefabs.AddRange(Vanilla.Prefabs);
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);

    public void Destroy(GameObject go)
    {
        go.GetComponent<ZNetView>()?.ResetZDO();
        UnityEngine.Object.Destroy(go);
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    public void Start() => instance = this;

    /// <summary>Puts a new local player into the world; the one before leaves.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint, string playerName)
    {
        if (Player.m_localPlayer) ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject);
        Player player = Instantiate(ZNetScene.instance.GetPrefab("Player"), spawnPoint, Quaternion.identity).GetComponent<Player>();
        player.m_playerName = playerName;
        return Player.m_localPlayer = player;
    }
}

public enum GlobalKeys { NoCraftCost = 25 }

// The world: flat ground at height 0 everywhere, the sea below it.
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = -1f;
    public List<GlobalKeys> m_globalKeys = new List<GlobalKeys>();

    private void Awake()
    {
        instance = this;
        Plane("Terrain", "terrain", 0f).gameObject.AddComponent<Heightmap>();
        Plane("WaterSurface", "Water", m_waterLevel);
    }

    private BoxCollider Plane(string name, string layer, float top)
    {
        var plane = new GameObject(name) { layer = LayerMask.NameToLayer(layer) }.AddComponent<BoxCollider>();
        plane.transform.SetParent(transform, false);
        plane.center = new Vector3(0, top - 5f, 0);
        plane.size = new Vector3(10000f, 10f, 10000f);
        return plane;
    }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public class Heightmap : MonoBehaviour { }

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public List<long> m_permitted = new List<long>();

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        m_allAreas.All(a => !a || Vector3.Distance(a.transform.position, point) > a.m_radius + radius
            || (Player.m_localPlayer && a.m_permitted.Contains(Player.m_localPlayer.GetPlayerID())));
}

public class Location : MonoBehaviour
{
    public static List<Location> m_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    public static bool IsInsideNoBuildLocation(Vector3 point) =>
        m_allLocations.Any(l => l && l.m_noBuild && Vector3.Distance(l.transform.position, point) < l.m_exteriorRadius);
}

public class Minimap : MonoBehaviour
{
    public static bool m_largeOpen;
    public static bool IsOpen() => m_largeOpen;
}

public class Menu : MonoBehaviour
{
    public static bool m_open;
    public static bool IsVisible() => m_open;
}

public class Localization
{
    public static Localization instance = new Localization();
    private readonly Dictionary<string, string> words = new Dictionary<string, string>(Vanilla.Words);

    public void AddWord(string key, string value) => words[key] = value;

    // Each $word with a translation becomes it; others stay as they are.
    public string Localize(string text) => text == null ? "" :
        Regex.Replace(text, @"\$([\w]+)", m => words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    /// <summary>What the hud shows, localized; the host prints it.</summary>
    public static event Action<MessageType, string> Shown;

    private void Awake() => instance = this;
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) =>
        Shown?.Invoke(type, Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : ""));
}

public static class ZInput
{
    private static readonly HashSet<string> pressed = new HashSet<string>();
    private static float scroll;
    public static bool GetButton(string name) => pressed.Contains(name);
    /// <summary>
    /// In this stub GetButtonDown gives the same answer as GetButton: it stays true on every frame
    /// until Release clears the button. Valheim's ZInput reports it only on the frame the button
    /// goes down.
    /// </summary>
    public static bool GetButtonDown(string name) => pressed.Contains(name);
    public static float GetMouseScrollWheel() => scroll;

    /// <summary>Stand-in only: the host presses buttons or scrolls for one frame, then lets go.</summary>
    public static void Press(string button) => pressed.Add(button);
    public static void Scroll(float amount) => scroll = amount;
    public static void Release() { pressed.Clear(); scroll = 0f; }
}

public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
    public void SetBool(string name, bool value) => bools[name] = value;
}

[Serializable]
public class EffectList
{
    public GameObject[] m_effectPrefabs = Array.Empty<GameObject>();

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) =>
        m_effectPrefabs.Select(p => UnityEngine.Object.Instantiate(p, basePos, baseRot)).ToArray();
}

public class EffectArea : MonoBehaviour { }

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
}

public class StatusEffect : UnityEngine.Object { }

public class Skills
{
    public enum SkillType { None, Crafting = 107 }
}

public class Container : MonoBehaviour { }

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}
