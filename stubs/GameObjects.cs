// Stand-in for the game's scene objects: the game, players and characters, ships, portals,
// network views and the object scene, pieces and items, with the plain behaviour that the
// plug-in's patches change. Not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Simplified imitations of the game's scene objects, including the game loop, characters and
/// players, ships, portals, network views, the object scene, pieces, items and the inventory, all
/// built on a prefab set that GameData assembles in code.
/// </summary>
public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface TextReceiver { string GetText(); void SetText(string text); }

public class Game : MonoBehaviour
{
    public static Game instance;
    public List<int> PortalPrefabHash = new() { "portal_wood".GetStableHashCode(), "portal_stone".GetStableHashCode() };
    PlayerProfile m_playerProfile = new PlayerProfile("player");
    float m_portalTimer;

    void Awake() { instance = this; }
    void Start() { }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    void Update()
    {
        m_portalTimer += Time.deltaTime;
        if (m_portalTimer < 1f || ZNet.instance == null || !ZNet.instance.IsServer()) return;
        m_portalTimer = 0f;
        ConnectPortals();
    }

    /// <summary>Pairs unconnected portals that carry the same tag.</summary>
    public void ConnectPortals()
    {
        var portals = ZDOMan.instance.AllZDOs().Where(z => PortalPrefabHash.Contains(z.GetPrefab())).ToList();
        foreach (var a in portals)
        {
            string tag = a.GetString(ZDOVars.s_tag, "");
            var cur = ZDOMan.instance.GetZDO(a.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            if (cur != null && cur.GetString(ZDOVars.s_tag, "") == tag) continue;
            var b = portals.FirstOrDefault(o => o != a && o.GetString(ZDOVars.s_tag, "") == tag);
            a.SetConnection(ZDOExtraData.ConnectionType.Portal, b?.m_uid ?? ZDOID.None);
        }
    }

    /// <summary>Spawns the local player at a point.</summary>
    public Player SpawnPlayer(Vector3 pos)
    {
        var p = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), pos, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = p;
        p.GetComponent<ZNetView>().GetZDO().Persistent = false;
        ZoneSystem.instance.Generate(pos, 2);
        return p;
    }
}

public class HitData
{
    public enum HitType { Undefined, PlayerHit, EnemyHit, Impact, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, StatusEffect, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }
    public struct DamageTypes { public float m_damage, m_blunt, m_slash, m_pierce, m_fire; public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire; }
    public DamageTypes m_damage;
    public HitType m_hitType;
    public Vector3 m_point;
    public ZDOID m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public Character GetAttacker() => Character.GetAllCharacters().FirstOrDefault(c => c.GetComponent<ZNetView>()?.GetZDO()?.m_uid == m_attacker);
}

public class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new();
    public float m_health = 100f;
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    public bool m_tamed;

    protected virtual void Awake() { s_characters.Add(this); m_nview = GetComponent<ZNetView>(); m_body = GetComponent<Rigidbody>(); }
    protected virtual void OnDestroy() => s_characters.Remove(this);
    public static List<Character> GetAllCharacters() => s_characters.Where(c => c).ToList();
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_health <= 0f;
    public virtual bool IsSwimming() => transform.position.y < ZoneSystem.instance.m_waterLevel - 1f;
    public Ship GetStandingOnShip() => Ship.Instances.OfType<Ship>().FirstOrDefault(s => s.GetPlayers().Contains(this as Player));
    public virtual bool IsAttached() => false;
    public virtual bool IsAttachedToShip() => false;
    public virtual void AttachStop() { }
    /// <summary>
    /// Applies the hit at once on this instance with sender 0, unlike the game, where Damage sends
    /// the hit as an RPC through the network view to the owner.
    /// </summary>
    public void Damage(HitData hit) => RPC_Damage(0L, hit);
    /// <summary>Takes the hit's damage off the health.</summary>
    void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        // Subtracts the raw total with no resistances, armour or damage modifiers, unlike the
        // game, which adjusts the damage before taking it off the health.
        m_health -= hit.GetTotalDamage();
        if (IsDead()) OnDeath();
    }
    protected virtual void OnDeath() { }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid }
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new();
    string m_playerName = "Player";
    bool m_teleporting, m_distantTeleport, m_moved;
    float m_teleportTimer;
    Vector3 m_teleportTargetPos;
    Quaternion m_teleportTargetRot;
    BiomeSector m_currentBiomeData;
    HashSet<string> m_knownBiome = new();
    public readonly List<string> m_messages = new();
    ShipControlls m_attached;

    protected override void Awake() { base.Awake(); s_players.Add(this); }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public static List<Player> GetAllPlayers() => s_players.Where(p => p).ToList();
    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public void SetPlayerName(string n) => m_playerName = n;
    public bool IsTeleporting() => m_teleporting;
    public override bool IsAttached() => m_attached != null;
    public override bool IsAttachedToShip() => m_attached != null;
    public void AttachStart(ShipControlls c) => m_attached = c;
    public override void AttachStop() => m_attached = null;
    public BiomeSector GetCurrentBiomeData() => m_currentBiomeData;
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(msg);
        MessageHud.instance?.ShowMessage(type, msg, amount, icon);
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true; m_moved = false;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    /// <summary>Moves the player after two seconds; a distant teleport ends past eight seconds once the area there is loaded.</summary>
    void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer > 2f && !m_moved)
        {
            m_moved = true;
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
            if (m_body) m_body.linearVelocity = Vector3.zero;
            ZoneSystem.instance.Generate(m_teleportTargetPos, 2);
        }
        if (m_moved && (m_distantTeleport ? m_teleportTimer > 8f && ZNetScene.instance.IsAreaReady(m_teleportTargetPos) : m_teleportTimer > 3f))
            m_teleporting = false;
    }

    /// <summary>Past the world's edge the player is pushed back, and far past it killed.</summary>
    void EdgeOfWorldKill(float dt)
    {
        if (IsDead()) return;
        float d = Utils.LengthXZ(transform.position);
        if (d > 10420f && m_body) m_body.AddForce(-transform.position.normalized * 20f, ForceMode.VelocityChange);
        if (d > 10500f)
            Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 99999f }, m_hitType = HitData.HitType.EdgeOfWorld });
    }

    public void UpdateBiome(float dt)
    {
        var s = WorldGenerator.instance.GetBiomeSector(transform.position, true);
        if (m_currentBiomeData == s) return;
        m_currentBiomeData = s;
        AddKnownBiome(s);
    }

    public void AddKnownBiome(BiomeSector biome)
    {
        string name = biome.GetName(false);
        if (m_knownBiome.Add(name)) MessageHud.instance?.ShowBiomeFoundMsg(name, true);
    }

    void Update()
    {
        if (this != m_localPlayer) return;
        float dt = Time.deltaTime;
        UpdateTeleport(dt);
        EdgeOfWorldKill(dt);
        UpdateBiome(dt);
        GetComponent<ZNetView>()?.GetZDO()?.SetPosition(transform.position);
    }
}

public class ShipControlls : MonoBehaviour, Interactable
{
    public Transform m_attachPoint;
    public bool Interact(Humanoid user, bool hold, bool alt) { if (user is Player p) p.AttachStart(this); return true; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Ship : MonoBehaviour
{
    public static readonly List<Ship> s_currentShips = new();
    public static List<Ship> Instances => s_currentShips;
    public BoxCollider m_floatCollider;
    public ShipControlls m_shipControlls;
    Rigidbody m_body;
    List<Player> m_players = new();
    ZNetView m_nview;

    void Awake() { s_currentShips.Add(this); m_body = GetComponent<Rigidbody>(); m_nview = GetComponent<ZNetView>(); }
    void OnDestroy() => s_currentShips.Remove(this);
    public List<Player> GetPlayers() => m_players;
    public void AddPlayer(Player p) { if (!m_players.Contains(p)) m_players.Add(p); }

    /// <summary>Moves the hull by its velocity, with the crew on board, and keeps it inside the world.</summary>
    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        ApplyEdgeForce(dt);
        if (!m_body || m_body.isKinematic) return;
        var step = m_body.linearVelocity * dt;
        transform.position += step;
        foreach (var p in m_players) if (p && !p.IsTeleporting()) p.transform.position += step;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().SetPosition(transform.position);
    }

    void ApplyEdgeForce(float dt)
    {
        float d = Utils.LengthXZ(transform.position);
        if (d > 10420f && m_body) m_body.AddForce(-new Vector3(transform.position.x, 0f, transform.position.z).normalized * 10f * dt, ForceMode.VelocityChange);
    }
}

public class EffectFade : MonoBehaviour { public bool m_active; public void SetActive(bool active) => m_active = active; }

public class EffectList
{
    public GameObject[] m_effectPrefabs = Array.Empty<GameObject>();
    /// <summary>
    /// Ignores baseParent, scale, variant and targetZdo, so every non-null prefab is spawned
    /// unparented at full size, unlike the game, whose effect list can attach effects to the parent
    /// and scale them.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID targetZdo = default)
        => m_effectPrefabs.Where(p => p).Select(p => UnityEngine.Object.Instantiate(p, basePos, baseRot)).ToArray();
}

public class TeleportWorld : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public bool m_allowAllItems;
    public EffectFade m_target_found;
    public MeshRenderer m_model;
    public Color m_colorUnconnected = Color.black, m_colorTargetfound = Color.white;
    public EffectList m_connected = new();
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); }
    public string GetText() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : "";
    public void SetText(string text) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tag, text); }
    public string GetHoverName() => "Portal";
    public string GetHoverText() => $"Portal \"{GetText()}\"{(TargetFound() ? "" : " (not connected)")}";
    public bool Interact(Humanoid user, bool hold, bool alt) { TextInput.instance?.RequestText(this, "Tag", 10); return true; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public bool TargetFound() => m_nview && m_nview.IsValid() && ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) != null;

    /// <summary>Sends the player to the connected portal.</summary>
    public void Teleport(Player player)
    {
        // Ignores m_allowAllItems and what the player carries, unlike the game, where a portal
        // that does not allow all items refuses a player who holds items that may not be
        // teleported.
        if (!TargetFound()) return;
        var target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        var rot = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rot * Vector3.forward * 1.5f + Vector3.up, rot, true);
    }
}

public class ZNetView : MonoBehaviour
{
    internal static ZDO s_initZDO;
    ZDO m_zdo;
    void Awake()
    {
        if (s_initZDO != null) { m_zdo = s_initZDO; s_initZDO = null; }
        else if (ZDOMan.instance != null && ZNetScene.instance != null && ZNetScene.instance.HasPrefab(PrefabName().GetStableHashCode()))
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, PrefabName().GetStableHashCode());
        if (m_zdo != null) { m_zdo.SetRotation(transform.rotation); ZNetScene.instance.AddInstance(m_zdo, this); }
    }
    string PrefabName() => name.Replace("(Clone)", "").Trim();
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());
    internal void ResetZDO() => m_zdo = null;
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

/// <summary>The prefabs by name and hash, and an instance for each ZDO near the local player.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = GameData.Prefabs();
    public List<GameObject> m_nonNetViewPrefabs = new();
    readonly Dictionary<int, GameObject> m_namedPrefabs = new();
    readonly Dictionary<ZDO, ZNetView> m_instances = new();
    public float m_activeArea = 256f;

    void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs) if (p) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }
    void Update() => CreateDestroyObjects();

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;
    public bool HasPrefab(int hash) => m_namedPrefabs.ContainsKey(hash);
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var v) && v ? v : null;
        internal void AddInstance(ZDO z, ZNetView v) => m_instances[z] = v;

    public void Destroy(GameObject go)
    {
        var v = go.GetComponent<ZNetView>();
        if (v && v.GetZDO() != null) { m_instances.Remove(v.GetZDO()); ZDOMan.instance.DestroyZDO(v.GetZDO()); v.ResetZDO(); }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>True when the zones around a point are generated and its objects are created.</summary>
    public bool IsAreaReady(Vector3 point)
    {
        var z = ZoneSystem.GetZone(point);
        for (int y = -1; y <= 1; y++) for (int x = -1; x <= 1; x++) if (!ZoneSystem.instance.IsZoneGenerated(new Vector2s(z.x + x, z.y + y))) return false;
        return ZDOMan.instance.AllZDOs().Where(d => Utils.DistanceXZ(d.GetPosition(), point) < 64f && HasPrefab(d.GetPrefab())).All(d => m_instances.ContainsKey(d));
    }

    /// <summary>Creates an instance of each ZDO within the active area of the local player and destroys those that left it.</summary>
    void CreateDestroyObjects()
    {
        var p = Player.m_localPlayer;
        if (!p || ZDOMan.instance == null) return;
        var centre = p.transform.position;
        foreach (var kv in m_instances.ToList())
            if (!kv.Value || !kv.Key.IsValid() || (Utils.DistanceXZ(kv.Key.GetPosition(), centre) > m_activeArea * 1.2f && kv.Value.gameObject != p.gameObject))
            {
                m_instances.Remove(kv.Key);
                if (kv.Value) { kv.Value.ResetZDO(); UnityEngine.Object.Destroy(kv.Value.gameObject); }
            }
        foreach (var z in ZDOMan.instance.AllZDOs().ToList())
        {
            if (!z.IsValid() || m_instances.ContainsKey(z) || Utils.DistanceXZ(z.GetPosition(), centre) > m_activeArea) continue;
            var prefab = GetPrefab(z.GetPrefab());
            if (!prefab) continue;
            ZNetView.s_initZDO = z;
            var go = UnityEngine.Object.Instantiate(prefab, z.GetPosition(), z.GetRotation());
            ZNetView.s_initZDO = null;
            if (!m_instances.ContainsKey(z)) m_instances[z] = go.GetComponent<ZNetView>();
        }
    }
}

public class ZSyncTransform : MonoBehaviour { }
public class StaticPhysics : MonoBehaviour { }
public class EffectArea : MonoBehaviour { }
public class LocationProxy : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class SpawnArea : MonoBehaviour { }
public class OfferingBowl : MonoBehaviour { }
public class Sign : MonoBehaviour { }
public class Container : MonoBehaviour { }
public class DungeonGenerator : MonoBehaviour { }
public class RuneStone : MonoBehaviour { }
public class Vegvisir : MonoBehaviour { }
public class CreatureSpawner : MonoBehaviour { }
public class PrivateArea : MonoBehaviour
{
    /// <summary>No ward stands in this world, so every place is open.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}
public class MonsterAI : MonoBehaviour { public GameObject m_follow; public GameObject GetFollowTarget() => m_follow; }

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    float m_support;
    ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); }
    float GetMaxSupport() => 100f;
    /// <summary>
    /// Support is half the fixed maximum at or above height zero and none below it, unlike the
    /// game, where support is passed on from grounded and connected pieces and the maximum depends
    /// on the material.
    /// </summary>
    void UpdateSupport() { m_support = transform.position.y < 0f ? 0f : GetMaxSupport() * 0.5f; }
    public bool HaveSupport() => m_support > 0f;
    public float GetSupport() => m_support;
    /// <summary>Takes the hit's damage off the health; at zero the piece is removed.</summary>
    void RPC_Damage(long sender, HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        if (m_health <= 0f) { if (m_nview) m_nview.Destroy(); else UnityEngine.Object.Destroy(gameObject); }
    }
    /// <summary>
    /// Applies the hit directly on this instance with sender 0, unlike the game, which sends it
    /// through the network view as an RPC.
    /// </summary>
    public void Damage(HitData hit) => RPC_Damage(0L, hit);
    public void Check() => UpdateSupport();
}

public class ImpactEffect : MonoBehaviour
{
    public float m_hitDamage = 10f;
    /// <summary>Damages what the hull struck.</summary>
    void OnCollisionEnter(Collision collision)
    {
        var wnt = GetComponentInParent<WearNTear>();
        if (wnt) wnt.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = m_hitDamage }, m_hitType = HitData.HitType.Impact, m_point = transform.position });
    }
    public void Collide(Collision c) => OnCollisionEnter(c);
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture }
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1, m_amountPerLevel = 1; public bool m_recover = true; }
    public string m_name = "", m_description = "";
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public CraftingStation m_craftingStation;
    public PieceCategory m_category;
    public bool m_enabled = true;
}
public class CraftingStation : MonoBehaviour { public string m_name = ""; }
public class PieceTable : MonoBehaviour { public List<GameObject> m_pieces = new(); }

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData { public string m_name = ""; public int m_maxStackSize = 1; public PieceTable m_buildPieces; }
        public SharedData m_shared = new();
        public int m_stack = 1;
        public ItemData Clone() { var c = (ItemData)MemberwiseClone(); return c; }
    }
    public ItemData m_itemData = new();
    public void SetStack(int n) => m_itemData.m_stack = Math.Min(n, m_itemData.m_shared.m_maxStackSize);
}

public class Inventory
{
    readonly string m_name;
    readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new();
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    /// <summary>
    /// Each call appends a new entry with no grid position and never merges into an existing stack,
    /// unlike the game's inventory, which fills partial stacks of the same item and places items in
    /// free grid slots.
    /// </summary>
    public bool AddItem(string name, int stack)
    {
        var prefab = ObjectDB.instance?.GetItemPrefab(name);
        if (!prefab || m_inventory.Count >= m_width * m_height) return false;
        var it = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); it.m_stack = stack;
        m_inventory.Add(it); return true;
    }
    public void Save(ZPackage p)
    {
        // Writes only the name and stack of each item after the version, unlike the game, which
        // also stores durability, grid position, quality and more for every item.
        p.Write(1); p.Write(m_inventory.Count);
        foreach (var it in m_inventory) { p.Write(it.m_shared.m_name); p.Write(it.m_stack); }
    }
    public void Load(ZPackage p)
    {
        m_inventory.Clear();
        p.ReadInt();
        // Rebuilds each item from its name alone, so the maximum stack size and build pieces stay
        // at their defaults, unlike the game, which restores items from their prefabs in the
        // object database.
        for (int n = p.ReadInt(); n > 0; n--)
        {
            string name = p.ReadString(); int stack = p.ReadInt();
            var it = new ItemDrop.ItemData { m_stack = stack }; it.m_shared.m_name = name;
            m_inventory.Add(it);
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = GameData.Items();
    readonly Dictionary<int, GameObject> m_itemByHash = new();
    void Awake()
    {
        instance = this;
        foreach (var i in m_items) m_itemByHash[i.name.GetStableHashCode()] = i;
    }
    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var g) ? g : null;
}

/// <summary>The game's content, reduced to plain prefabs: portals, a ship, the player, items, trees, a rock and the
/// terrain compiler.</summary>
public static class GameData
{
    static GameObject s_holder;
    static List<GameObject> s_items, s_shoots;
    static GameObject Holder()
    {
        if (s_holder) return s_holder;
        s_holder = new GameObject("GameData"); s_holder.SetActive(false);
        return s_holder;
    }
    static GameObject Make(string name, params Type[] comps)
    {
        var g = new GameObject(name);
        g.transform.SetParent(Holder().transform, false);
        foreach (var c in comps) g.AddComponent(c);
        return g;
    }
    static MeshFilter Box(GameObject root, string name, Vector3 centre, Vector3 size)
    {
        var g = new GameObject(name);
        g.transform.SetParent(root.transform, false);
        g.AddComponent<MeshFilter>(); g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
        g.transform.localPosition = centre;
        var mf = g.GetComponent<MeshFilter>();
        mf.sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
        return mf;
    }

    public static List<GameObject> Items()
    {
        if (s_items != null) return s_items;
        s_items = new List<GameObject>();
        foreach (var (name, stack) in new[] { ("Wood", 50), ("Stone", 50), ("Grausten", 50), ("MoltenCore", 20), ("SurtlingCore", 50), ("Eitr", 50), ("Thunderstone", 20),
                                              ("TrophyEikthyr", 20), ("TrophyTheElder", 20), ("TrophyBonemass", 20), ("TrophyDragonQueen", 20), ("TrophyGoblinKing", 20), ("TrophySeekerQueen", 20), ("TrophyFader", 20), ("Hammer", 1) })
        {
            var g = Make(name, typeof(ZNetView), typeof(ItemDrop), typeof(Rigidbody));
            var d = g.GetComponent<ItemDrop>();
            d.m_itemData.m_shared.m_name = name; d.m_itemData.m_shared.m_maxStackSize = stack;
            if (name == "Hammer") d.m_itemData.m_shared.m_buildPieces = g.AddComponent<PieceTable>();
            s_items.Add(g);
        }
        return s_items;
    }

    public static List<GameObject> Prefabs()
    {
        var items = Items();
        var list = new List<GameObject>(items);
        ItemDrop Item(string n) => items.First(i => i.name == n).GetComponent<ItemDrop>();
        var stonecutter = Make("piece_stonecutter", typeof(ZNetView), typeof(CraftingStation)).GetComponent<CraftingStation>();
        list.Add(stonecutter.gameObject);
        foreach (var (name, stone) in new[] { ("portal_wood", false), ("portal_stone", true) })
        {
            var g = Make(name, typeof(ZNetView), typeof(TeleportWorld), typeof(Piece), typeof(WearNTear));
            var tw = g.GetComponent<TeleportWorld>();
            tw.m_allowAllItems = stone;
            Box(g, "model", new Vector3(0f, 2.5f, 0f), new Vector3(4f, 5f, 1f));
            tw.m_model = g.transform.Find("model").GetComponent<MeshRenderer>();
            var fx = new GameObject("target_found", typeof(EffectFade)); fx.transform.SetParent(g.transform, false);
            tw.m_target_found = fx.GetComponent<EffectFade>();
            var trig = new GameObject("trigger", typeof(BoxCollider)); trig.transform.SetParent(g.transform, false);
            var bc = trig.GetComponent<BoxCollider>(); bc.isTrigger = true; bc.center = new Vector3(0f, 1.5f, 0f); bc.size = new Vector3(2f, 3f, 0.5f);
            var piece = g.GetComponent<Piece>();
            piece.m_name = name; piece.m_craftingStation = stonecutter;
            piece.m_resources = stone
                ? new[] { new Piece.Requirement { m_resItem = Item("Stone"), m_amount = 20 }, new Piece.Requirement { m_resItem = Item("Thunderstone"), m_amount = 2 } }
                : new[] { new Piece.Requirement { m_resItem = Item("Wood"), m_amount = 20 } };
            list.Add(g);
        }
        var ship = Make("Longship", typeof(ZNetView), typeof(Rigidbody), typeof(Ship), typeof(WearNTear), typeof(ImpactEffect));
        Box(ship, "hull", new Vector3(0f, 1f, 0f), new Vector3(6f, 4f, 20f));
        Box(ship, "mast", new Vector3(0f, 8f, 0f), new Vector3(0.5f, 12f, 0.5f));
        var fc = new GameObject("FloatCollider", typeof(BoxCollider)); fc.transform.SetParent(ship.transform, false);
        fc.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        ship.GetComponent<Ship>().m_floatCollider = fc.GetComponent<BoxCollider>();
        fc.GetComponent<BoxCollider>().size = new Vector3(5f, 0.4f, 18f);
        list.Add(ship);
        list.Add(Make("Player", typeof(ZNetView), typeof(Rigidbody), typeof(Player)));
        var tree = Make("Beech1", typeof(ZNetView), typeof(TreeBase), typeof(StaticPhysics));
        Box(tree, "trunk", new Vector3(0f, 5f, 0f), new Vector3(1f, 10f, 1f));
        list.Add(tree);
        list.Add(Make("Rock_3", typeof(ZNetView), typeof(Destructible), typeof(StaticPhysics)));
        list.Add(Make("Chest", typeof(ZNetView), typeof(Container), typeof(Piece), typeof(WearNTear)));
        list.Add(Make(TerrainComp.PrefabName, typeof(ZNetView), typeof(TerrainComp)));
        list.AddRange(Shoots());
        return list;
    }

    /// <summary>The Yggdrasil shoots, plain trees.</summary>
    static List<GameObject> Shoots() => s_shoots ??= new[] { "YggaShoot1", "YggaShoot2", "YggaShoot3", "YggaShoot_small1" }
        .Select(n => Make(n, typeof(ZNetView), typeof(TreeBase), typeof(StaticPhysics))).ToList();

    /// <summary>What the generator grows: the shoots in the Mistlands.</summary>
    public static List<ZoneSystem.ZoneVegetation> Vegetation() => Shoots().Select(g => new ZoneSystem.ZoneVegetation
    {
        m_name = g.name, m_prefab = g, m_biome = Heightmap.Biome.Mistlands,
        m_scaleMin = 0.8f, m_scaleMax = 1.4f, m_groundOffset = -0.5f, m_min = 1f, m_max = g.name.Contains("small") ? 4f : 2f,
    }).ToList();
}
