// Stand-in for the game's network, console, map, profile, messages and environment: ZNet with a
// server or a client over a local TCP socket, routed RPCs, the terminal, the minimap and the
// player profile. Plain behaviour written from the plug-in's calls; not the real game.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ZSocket
{
    internal readonly TcpClient m_client;
    internal string m_hostName = "";
    internal ZSocket(TcpClient c) { m_client = c; }
    public string GetHostName() => m_hostName;
    internal void Send(ZPackage p)
    {
        var data = p.GetArray();
        lock (m_client)
        {
            var s = m_client.GetStream();
            s.Write(BitConverter.GetBytes(data.Length), 0, 4);
            s.Write(data, 0, data.Length);
        }
    }
    internal ZPackage Receive()
    {
        var s = m_client.GetStream();
        byte[] Read(int n) { var b = new byte[n]; for (int o = 0; o < n;) { int r = s.Read(b, o, n - o); if (r <= 0) throw new IOException("closed"); o += r; } return b; }
        return new ZPackage(Read(BitConverter.ToInt32(Read(4), 0)));
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZSocket m_socket;
    public string m_playerName = "";
}

/// <summary>The session: a server that loads and saves the world and accepts clients, or a client of one.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    static World s_world;
    public static World World => s_world;
    bool m_isServer = true;
    readonly List<ZNetPeer> m_peers = new();
    readonly ConcurrentQueue<Action> m_incoming = new();
    readonly List<string> m_adminList = new();
    TcpListener m_listener;

    void Awake()
    {
        instance = this;
        new ZDOMan(DateTime.UtcNow.Ticks & 0x7fffffffffffL ^ Environment.ProcessId);
        new ZRoutedRpc();
    }

    public bool IsServer() => m_isServer;
    /// <summary>
    /// Always false here; the game returns true when it runs as a dedicated server.
    /// </summary>
    public bool IsDedicated() => false;
    public long GetWorldUID() => s_world?.m_uid ?? 0L;
    /// <summary>
    /// Local Unity time here, not the network time the game keeps in step with the server.
    /// </summary>
    public double GetTimeSeconds() => Time.time;
    public List<ZNetPeer> GetPeers() => m_peers.ToList();
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public int GetListenPort() => m_listener == null ? 0 : ((IPEndPoint)m_listener.LocalEndpoint).Port;

    /// <summary>Starts the world as the server; a port above zero takes clients on this machine.</summary>
    public void StartServer(World world, int port)
    {
        m_isServer = true;
        s_world = world;
        string admins = Path.Combine(world.m_saveFolder, "adminlist.txt");
        if (File.Exists(admins)) m_adminList.AddRange(File.ReadAllLines(admins).Select(l => l.Trim()).Where(l => l != "" && !l.StartsWith("/")));
        WorldGenerator.Initialize(world);
        ServerLoadWorld();
        if (port < 0) return;
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        new Thread(AcceptLoop) { IsBackground = true }.Start();
    }

    void ServerLoadWorld()
    {
        string dir = s_world.GetSaveDirectory(s_world.m_fileSource);
        string db = Path.Combine(dir, "world.db");
        if (File.Exists(db)) ZoneSystem.instance.Load(new ZPackage(File.ReadAllBytes(db)));
        ZDOMan.instance.Load(dir);
        ZoneSystem.instance.GenerateLocations();
    }

    /// <summary>
    /// All three arguments are ignored here, and a client saves nothing; the game uses
    /// saveOtherPlayerProfiles to save the connected players' profiles as well.
    /// </summary>
    public void Save(bool sync, bool saveOtherPlayerProfiles, bool waitForNextFrame)
    {
        if (m_isServer) SaveWorld(sync);
    }

    /// <summary>Writes the world's state and its dirty chunks into the world's save folder.</summary>
    void SaveWorld(bool sync)
    {
        string dir = s_world.GetSaveDirectory(s_world.m_fileSource);
        Directory.CreateDirectory(dir);
        var p = new ZPackage();
        ZoneSystem.instance.Save(p);
        File.WriteAllBytes(Path.Combine(dir, "world.db"), p.GetArray());
        ZDOMan.instance.SaveAsync(dir);
    }

    /// <summary>Connects to a server on this machine as a client.</summary>
    public void Connect(string host, int port, string playerName)
    {
        m_isServer = false;
        var tcp = new TcpClient(host, port) { NoDelay = true };
        var peer = new ZNetPeer { m_socket = new ZSocket(tcp) { m_hostName = host }, m_playerName = "server" };
        ClientConnect(peer);
        var hello = new ZPackage(); hello.Write("hello"); hello.Write(ZDOMan.GetSessionID()); hello.Write(playerName);
        peer.m_socket.Send(hello);
        var reply = peer.m_socket.Receive();
        reply.ReadString();
        peer.m_uid = reply.ReadLong();
        s_world = new World(reply.ReadString(), "") { m_uid = reply.ReadLong() };
        WorldGenerator.Initialize(s_world);
        m_peers.Add(peer);
        new Thread(() => ReadLoop(peer)) { IsBackground = true }.Start();
    }

    void ClientConnect(ZNetPeer peer) { }

    void AcceptLoop()
    {
        try
        {
            while (true)
            {
                // A client is taken here with no version, password or ban check, unlike the game's
                // handshake.
                var tcp = m_listener.AcceptTcpClient(); tcp.NoDelay = true;
                var peer = new ZNetPeer { m_socket = new ZSocket(tcp) };
                var hello = peer.m_socket.Receive();
                hello.ReadString();
                peer.m_uid = hello.ReadLong();
                peer.m_playerName = peer.m_socket.m_hostName = hello.ReadString();
                var reply = new ZPackage(); reply.Write("hello"); reply.Write(ZDOMan.GetSessionID()); reply.Write(s_world.m_name); reply.Write(s_world.m_uid);
                peer.m_socket.Send(reply);
                m_incoming.Enqueue(() => { m_peers.Add(peer); ZRoutedRpc.instance.m_onNewPeer?.Invoke(peer.m_uid); });
                new Thread(() => ReadLoop(peer)) { IsBackground = true }.Start();
            }
        }
        catch (Exception) { }
    }

    void ReadLoop(ZNetPeer peer)
    {
        try { while (true) { var p = peer.m_socket.Receive(); m_incoming.Enqueue(() => ZRoutedRpc.instance.Receive(peer, p)); } }
        catch (Exception) { m_incoming.Enqueue(() => m_peers.Remove(peer)); }
    }

    void Update()
    {
        while (m_incoming.TryDequeue(out var a)) a();
    }

    internal void Send(ZNetPeer peer, ZPackage p) { try { peer.m_socket.Send(p); } catch (Exception e) { Debug.LogWarning("send failed: " + e.Message); } }

    void OnDestroy() { try { m_listener?.Stop(); foreach (var p in m_peers) p.m_socket.m_client.Close(); } catch { } }
}

/// <summary>Named RPCs routed to one peer or to everybody, the sender included.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public Action<long> m_onNewPeer;
    readonly Dictionary<int, (Type type, Action<long, object> call)> m_functions = new();

    public ZRoutedRpc() { instance = this; }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (null, (s, _) => f(s));
    /// <summary>
    /// At most one typed argument here; the game also registers handlers that take several typed
    /// arguments.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (typeof(T), (s, a) => f(s, (T)a));

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var p = new ZPackage();
        p.Write(ZDOMan.GetSessionID()); p.Write(targetPeerID); p.Write(methodName.GetStableHashCode());
        p.Write(parameters.Length > 0);
        // Only the first parameter is sent here; the game serialises every parameter of the call.
        if (parameters.Length > 0) WriteParam(p, parameters[0]);
        Route(null, p);
    }

    static void WriteParam(ZPackage p, object o)
    {
        switch (o)
        {
            case string s: p.Write(s); break;
            case int i: p.Write(i); break;
            case long l: p.Write(l); break;
            case float f: p.Write(f); break;
            case bool b: p.Write(b); break;
            case byte[] a: p.Write(a); break;
            case Vector3 v: p.Write(v); break;
            case ZPackage z: p.Write(z); break;
            default: throw new ArgumentException("unsupported RPC parameter " + o?.GetType());
        }
    }
    static object ReadParam(ZPackage p, Type t) =>
        t == typeof(string) ? p.ReadString() : t == typeof(int) ? p.ReadInt() : t == typeof(long) ? p.ReadLong() : t == typeof(float) ? p.ReadSingle()
        : t == typeof(bool) ? p.ReadBool() : t == typeof(byte[]) ? p.ReadByteArray() : t == typeof(Vector3) ? p.ReadVector3() : (object)p.ReadPackage();

    internal void Receive(ZNetPeer from, ZPackage p) => Route(from, p);

    // Delivers here when this peer is a target; the server passes the rest on.
    void Route(ZNetPeer from, ZPackage p)
    {
        var data = p.GetArray();
        var r = new ZPackage(data);
        long sender = r.ReadLong(), target = r.ReadLong(); int method = r.ReadInt();
        var net = ZNet.instance;
        if (target == Everybody || target == ZDOMan.GetSessionID()) Handle(sender, method, r);
        if (net == null || target == ZDOMan.GetSessionID()) return;
        foreach (var peer in net.GetPeers())
        {
            if (peer == from || (target != Everybody && peer.m_uid != target && net.IsServer())) continue;
            if (!net.IsServer() && from != null) continue;
            net.Send(peer, new ZPackage(data));
        }
    }

    void Handle(long sender, int method, ZPackage r)
    {
        if (!m_functions.TryGetValue(method, out var f)) return;
        object arg = r.ReadBool() && f.type != null ? ReadParam(r, f.type) : null;
        f.call(sender, arg);
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public static readonly Dictionary<string, ConsoleCommand> commands = new();

    public class ConsoleEventArgs
    {
        public readonly string[] Args;
        public readonly string FullLine;
        public readonly Terminal Context;
        public ConsoleEventArgs(string line, Terminal context) { FullLine = line; Context = context; Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries); }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public readonly string Command, Description;
        public readonly bool IsCheat;
        readonly ConsoleEvent m_action;
        /// <summary>
        /// isNetwork, onlyServer, isSecret and allowInDevBuild are dropped here, and TryRunCommand
        /// never checks IsCheat, so every command runs; the game refuses cheat commands unless
        /// cheats are enabled.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false)
        {
            Command = command; Description = description; m_action = action; IsCheat = isCheat;
            commands[command.ToLowerInvariant()] = this;
        }
        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public readonly List<string> m_chatBuffer = new();

    /// <summary>Runs a typed line through the command it names.</summary>
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return false;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out var cmd)) { if (!silentFail) AddString("Unknown command " + args[0]); return false; }
        cmd.RunAction(args);
        return true;
    }

    public virtual void AddString(string text) => m_chatBuffer.Add(text);
}

public class Console : Terminal
{
    public static Console instance;
    public static Action<string> Output = System.Console.WriteLine;
    void Awake() { instance = this; }
    public void Print(string text) => AddString(text);
    public override void AddString(string text) { base.AddString(text); Output?.Invoke(text); }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<string> m_shown = new();
    void Awake() { instance = this; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showMessageInLog = true, bool localize = true)
    {
        // The text is only recorded and logged here, and amount, icon and localize are ignored;
        // the game shows it on the HUD.
        m_shown.Add(text);
        Debug.Log("[message] " + text);
    }
    public void ShowBiomeFoundMsg(string text, bool playStinger) => ShowMessage(MessageType.Center, text);
}

public class Localization
{
    public static Localization instance = new();
    /// <summary>
    /// Nothing is translated here: leading dollar signs are stripped and the token's name is
    /// returned, while the game looks the token up in its translation table.
    /// </summary>
    public string Localize(string text) => text.TrimStart('$');
}

public static class ZInput
{
    public static Vector3 pointerPosition;
    /// <summary>
    /// These are fixed values here, so no pointer or touch input is ever reported; the game reads
    /// live input.
    /// </summary>
    public static bool IsMouseActive() => false;
    public static bool IsTouchPressedDown() => false;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public TextReceiver m_queuedSign;
    void Awake() { instance = this; }
    public void RequestText(TextReceiver sign, string topic, int charLimit) => m_queuedSign = sign;
    public void SetText(string text) { m_queuedSign?.SetText(text); m_queuedSign = null; }
}

public class PlayerProfile
{
    class WorldPlayerData { public byte[] m_mapData; }
    readonly Dictionary<long, WorldPlayerData> m_worldData = new();
    readonly string m_filename;
    public PlayerProfile(string filename) { m_filename = filename; }

    WorldPlayerData GetWorldData(long worldUID)
    {
        if (!m_worldData.TryGetValue(worldUID, out var d)) m_worldData[worldUID] = d = new WorldPlayerData();
        return d;
    }
    public void SetMapData(byte[] data) => GetWorldData(ZNet.instance.GetWorldUID()).m_mapData = data;
    public byte[] GetMapData() => GetWorldData(ZNet.instance.GetWorldUID()).m_mapData;

    public void Save(string folder)
    {
        var p = new ZPackage();
        p.Write(m_worldData.Count);
        // Only each world's map data is written here; the game's character file also holds the
        // player's inventory, skills and other state.
        foreach (var kv in m_worldData) { p.Write(kv.Key); p.Write(kv.Value.m_mapData ?? Array.Empty<byte>()); }
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, m_filename + ".fch"), p.GetArray());
    }
    public void Load(string folder)
    {
        string f = Path.Combine(folder, m_filename + ".fch");
        if (!File.Exists(f)) return;
        var p = new ZPackage(File.ReadAllBytes(f));
        for (int n = p.ReadInt(); n > 0; n--) GetWorldData(p.ReadLong()).m_mapData = p.ReadByteArray();
    }
}

/// <summary>The map: explored pixels around the player, biome colours, the biome label, map data kept in the profile.</summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public static Minimap instance;
    public int m_textureSize = 256;
    public float m_pixelSize = 84f;
    public float m_exploreRadius = 100f;
    public float m_maxZoom = 1f, m_minZoom = 0.01f, m_largeZoom = 0.1f;
    public MapMode m_mode = MapMode.Small;
    public TMP_Text m_biomeNameSmall, m_biomeNameLarge;
    public RawImage m_mapImageLarge, m_mapImageSmall;
    Texture2D m_mapTexture, m_forestMaskTexture, m_heightTexture, m_fogTexture;
    bool[] m_explored;
    bool m_hasGenerated;
    BiomeSector m_biome;
    readonly List<Vector3> m_pins = new();

    public float LargeZoom { get => m_largeZoom; set => m_largeZoom = value; }

    void Awake()
    {
        instance = this;
        m_biomeNameSmall = new GameObject("biome_small", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        m_biomeNameLarge = new GameObject("biome_large", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        m_mapImageLarge = new GameObject("map_large", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
        m_mapImageSmall = new GameObject("map_small", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
        Reset();
    }

    void Update()
    {
        var p = Player.m_localPlayer;
        if (ZNet.World == null || !p) return;
        if (!m_hasGenerated) { if (!TryLoadMinimapTextureData(ZNet.World.m_seed)) GenerateWorldMap(); LoadMapData(); m_hasGenerated = true; }
        UpdateBiome(p);
        Explore(p.transform.position, m_exploreRadius);
    }

    public void Reset()
    {
        int n = m_textureSize;
        m_mapTexture ??= new Texture2D(n, n, TextureFormat.RGB24, false);
        m_forestMaskTexture ??= new Texture2D(n, n, TextureFormat.RGBA32, false);
        m_heightTexture ??= new Texture2D(n, n, TextureFormat.RHalf, false);
        m_fogTexture = new Texture2D(n, n, TextureFormat.RGBA32, false);
        m_explored = new bool[n * n];
        m_mapImageLarge.texture = m_mapTexture; m_mapImageSmall.texture = m_mapTexture;
    }

    /// <summary>
    /// Always false here, so the map is generated on every start; the game tries a cached texture
    /// file first.
    /// </summary>
    bool TryLoadMinimapTextureData(int seed) => false;

    void GenerateWorldMap()
    {
        int n = m_textureSize, half = n / 2;
        var map = new Color32[n * n]; var mask = new Color32[n * n]; var h = new ushort[n * n];
        var wg = WorldGenerator.instance;
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
            {
                float x = (j - half) * m_pixelSize + m_pixelSize / 2f, z = (i - half) * m_pixelSize + m_pixelSize / 2f;
                var b = wg.GetBiome(x, z);
                float bh = wg.GetBiomeHeight(b, x, z, out _);
                map[i * n + j] = GetPixelColor(b); mask[i * n + j] = GetMaskColor(x, z, bh, b); h[i * n + j] = Mathf.FloatToHalf(bh);
            }
        m_mapTexture.SetPixels32(map); m_mapTexture.Apply();
        m_forestMaskTexture.SetPixels32(mask); m_forestMaskTexture.Apply();
        m_heightTexture.SetPixelData(h, 0); m_heightTexture.Apply();
    }

    Color GetPixelColor(Heightmap.Biome biome) => biome switch
    {
        Heightmap.Biome.Meadows => new Color(0.57f, 0.65f, 0.33f),
        Heightmap.Biome.BlackForest => new Color(0.42f, 0.46f, 0.29f),
        Heightmap.Biome.Swamp => new Color(0.64f, 0.45f, 0.31f),
        Heightmap.Biome.Mountain => Color.white,
        Heightmap.Biome.Plains => new Color(0.9f, 0.83f, 0.5f),
        Heightmap.Biome.Ocean => new Color(0.2f, 0.3f, 0.5f),
        _ => Color.gray,
    };
    Color GetMaskColor(float wx, float wy, float height, Heightmap.Biome biome) =>
        height < ZoneSystem.instance.m_waterLevel ? Color.clear : new Color(biome == Heightmap.Biome.BlackForest ? 1f : 0f, 0f, 0f, 0f);

    void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        float size = m_textureSize * m_pixelSize;
        mx = p.x / size + 0.5f; my = p.z / size + 0.5f;
    }
    public void WorldToPixel(Vector3 p, out int px, out int py)
    {
        px = Mathf.FloorToInt(p.x / m_pixelSize + m_textureSize / 2f);
        py = Mathf.FloorToInt(p.z / m_pixelSize + m_textureSize / 2f);
    }
    Vector3 MapPointToWorld(float mx, float my)
    {
        float size = m_textureSize * m_pixelSize;
        return new Vector3((mx - 0.5f) * size, 0f, (my - 0.5f) * size);
    }
    Vector3 ScreenToWorldPoint(Vector3 mousePos) =>
        MapPointToWorld(mousePos.x / Screen.width, mousePos.y / Screen.height);

    public void UpdateBiome(Player player)
    {
        var b = player.GetCurrentBiomeData();
        if (b == m_biome) return;
        m_biome = b;
        string name = b == null ? "" : Localization.instance.Localize("$biome_" + b.GetName(false).ToLowerInvariant());
        m_biomeNameSmall.text = name; m_biomeNameLarge.text = name;
    }

    public int Explore(Vector3 p, float radius)
    {
        int n = 0, r = Mathf.CeilToInt(radius / m_pixelSize);
        WorldToPixel(p, out int cx, out int cy);
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
                if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && !m_explored[y * m_textureSize + x]) { m_explored[y * m_textureSize + x] = true; n++; }
        return n;
    }
    public bool IsExplored(Vector3 p) { WorldToPixel(p, out int x, out int y); return x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && m_explored[y * m_textureSize + x]; }
    public void AddPin(Vector3 p) => m_pins.Add(p);
    public int PinCount() => m_pins.Count;
    void ClearPins() => m_pins.Clear();

    public void SaveMapData()
    {
        var inner = new ZPackage();
        inner.Write(m_textureSize);
        foreach (var e in m_explored) inner.Write(e);
        inner.Write(m_pins.Count); foreach (var p in m_pins) inner.Write(p);
        var p0 = new ZPackage(); p0.Write(7); p0.WriteCompressed(inner);
        Game.instance.GetPlayerProfile().SetMapData(p0.GetArray());
    }
    void LoadMapData()
    {
        var data = Game.instance.GetPlayerProfile().GetMapData();
        if (data == null || data.Length == 0) return;
        var p = new ZPackage(data);
        if (p.ReadInt() >= 7) p = p.ReadCompressedPackage();
        int n = p.ReadInt();
        if (n != m_textureSize) return;
        var px = p.ReadByteArray(n * n);
        for (int i = 0; i < px.Length; i++) m_explored[i] |= px[i] != 0;
        for (int k = p.ReadInt(); k > 0; k--) m_pins.Add(p.ReadVector3());
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_edgeOfWorldWidth = 500f;
    float m_windIntensity = 0.5f;
    void Awake() { instance = this; }
    void Update() => UpdateWind((long)Time.time, Time.deltaTime);
    public float GetWindIntensity() => m_windIntensity;

    /// <summary>Wind rises to full strength near the world's edge.</summary>
    void UpdateWind(long timeSec, float dt)
    {
        // Only the distance from the world's centre sets the wind here; the game also takes it
        // from the current environment.
        var p = Player.m_localPlayer;
        float d = p ? Utils.LengthXZ(p.transform.position) : 0f;
        float edge = Mathf.Clamp01((d - (10500f - m_edgeOfWorldWidth)) / m_edgeOfWorldWidth);
        m_windIntensity = Mathf.Lerp(0.5f, 1f, edge);
    }
}

public class WaterVolume : MonoBehaviour
{
    public float m_forceDepth = -1f;
    public MeshRenderer m_waterSurface;
    void Awake() { SetupMaterial(); }
    /// <summary>Sets the water shader's edge distance and colours.</summary>
    void SetupMaterial()
    {
        if (!m_waterSurface) return;
        var m = m_waterSurface.sharedMaterial;
        if (m == null) return;
        m.SetFloat("_WaterEdge", 10500f);
        m.SetFloat("_AshlandsDistance", 10000f);
    }
    /// <summary>The sea surface, lowered past the world's edge.</summary>
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        // The point's height and waveFactor are ignored here, which gives a flat surface; the game
        // adds the height of the waves.
        float h = ZoneSystem.instance.m_waterLevel;
        if (Utils.LengthXZ(point) > 10500f && m_forceDepth < 0f) h -= 100f;
        return h;
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation }
}

public static class TerrainOp
{
    public class Settings
    {
        public bool m_level, m_smooth, m_raise, m_square = true, m_paintCleared = true, m_paintHeightCheck;
        public float m_levelRadius = 2f, m_levelOffset, m_smoothRadius = 2f, m_smoothPower = 3f, m_raiseRadius = 2f, m_raiseDelta, m_raisePower;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f, m_paintStrength = 0.5f, m_paintExp;
        public float GetRadius() => Mathf.Max(m_level ? m_levelRadius : 0f, m_smooth ? m_smoothRadius : 0f, m_raise ? m_raiseRadius : 0f, m_paintRadius);
    }
}

/// <summary>The terrain changes of one zone: a height offset for each vertex of its 65 by 65 grid, a metre
/// apart, kept in its ZDO.</summary>
public class TerrainComp : MonoBehaviour
{
    internal const string PrefabName = "_TerrainCompiler";
    static readonly int s_dataHash = "TCData".GetStableHashCode();
    static readonly List<TerrainComp> s_all = new();
    bool m_initialized;
    ZNetView m_nview;
    float[] m_delta;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_initialized = m_nview && m_nview.IsValid();
        if (!m_initialized) return;
        m_delta = new float[65 * 65];
        var data = m_nview.GetZDO().GetByteArray(s_dataHash);
        if (data != null) Buffer.BlockCopy(data, 0, m_delta, 0, data.Length);
        s_all.Add(this);
    }
    void OnDestroy() => s_all.Remove(this);
    internal static TerrainComp At(Vector3 zonePos) => s_all.FirstOrDefault(c => c && c.transform.position == zonePos);

    // The vertices within the radius of a point (a square or a circle), with their distance.
    IEnumerable<(int i, Vector3 v, float d)> Vertices(Vector3 pos, float radius, bool square)
    {
        var c = transform.position;
        for (int y = 0; y <= 64; y++)
            for (int x = 0; x <= 64; x++)
            {
                var v = new Vector3(c.x - 32f + x, 0f, c.z - 32f + y);
                float dx = Mathf.Abs(v.x - pos.x), dz = Mathf.Abs(v.z - pos.z);
                float d = square ? Mathf.Max(dx, dz) : Mathf.Sqrt(dx * dx + dz * dz);
                if (d <= radius) yield return (y * 65 + x, v, d);
            }
    }
    static float Base(Vector3 v) => WorldGenerator.instance.GetHeight(v.x, v.z);

    /// <summary>Levels the ground within the radius to the point's height, and smooths it toward its mean,
    /// more so nearer the point.</summary>
    void DoOperation(Vector3 pos, Vector3 dir, TerrainOp.Settings modifier)
    {
        // Only levelling and smoothing are applied here; m_raise, the paint settings and dir are
        // ignored, while the game also raises and paints the terrain.
        if (modifier.m_level)
            foreach (var (i, v, _) in Vertices(pos, modifier.m_levelRadius, modifier.m_square)) m_delta[i] = pos.y + modifier.m_levelOffset - Base(v);
        var smooth = modifier.m_smooth ? Vertices(pos, modifier.m_smoothRadius, modifier.m_square).ToList() : new();
        if (smooth.Count > 0)
        {
            float mean = smooth.Average(t => Base(t.v) + m_delta[t.i]);
            foreach (var (i, v, d) in smooth)
                m_delta[i] += (mean - Base(v) - m_delta[i]) * Mathf.Pow(1f - d / modifier.m_smoothRadius, modifier.m_smoothPower);
        }
        var data = new byte[m_delta.Length * 4];
        Buffer.BlockCopy(m_delta, 0, data, 0, data.Length);
        m_nview.GetZDO().Set(s_dataHash, data);
    }

    /// <summary>The offset at a point of the zone, between its four vertices.</summary>
    internal float Delta(Vector3 p)
    {
        var c = transform.position;
        float fx = Mathf.Clamp(p.x - c.x + 32f, 0f, 64f), fz = Mathf.Clamp(p.z - c.z + 32f, 0f, 64f);
        int x = Mathf.Min((int)fx, 63), z = Mathf.Min((int)fz, 63);
        float D(int a, int b) => m_delta[b * 65 + a];
        return Mathf.Lerp(Mathf.Lerp(D(x, z), D(x + 1, z), fx - x), Mathf.Lerp(D(x, z + 1), D(x + 1, z + 1), fx - x), fz - z);
    }
}
