/*
 * Adds the realm portals and Sea Gates to the build hammer, with costs read from the config
 * settings. Bind must run first, because CreatePrefabs does nothing while the portal setting is
 * unbound. The ZNetScene.Awake prefix clones the stone portal once per realm into _pieces under a
 * hidden holder. Every Awake postfix of ZNetScene and ObjectDB then calls Apply, which turns the
 * parsed cost lists into Piece.Requirement arrays and inserts the portals and the gates from
 * P_SeaGatePrefabAccess.Built into the hammer's piece table. A TeleportWorld.Awake postfix tags
 * each new realm portal with its realm, and starts an entrance portal's pad (Entrances.Pad).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;

namespace SymeNix
{
    // One portal per core realm, buildable once you own the matching boss trophy.
    // The stone portal prefab is cloned per realm during ZNetScene.Awake; the pieces get their
    // costs and go into the hammer after ZNetScene.Awake and ObjectDB.Awake, on every Apply() call.
    public static class RealmRecipes
    {
        /// <summary>
        /// These stay null until Bind runs, so the readers below either null-check them or fall
        /// back to an empty list or a multiplier of 1.
        /// </summary>
        static ConfigEntry<bool> _portalsOn, _seaGatesOn;
        static ConfigEntry<string> _seaGate, _portal, _trophies;
        static ConfigEntry<float> _mult;
        /// <summary>
        /// The holder is inactive and kept across scene loads, so clones parented to it stay
        /// inactive in the hierarchy and are not destroyed when the scene changes.
        /// </summary>
        static GameObject _holder;

        /// <summary>
        /// Doubles as the realm key in Colours and as the suffix of the New World piece name; Cost
        /// also treats a null or empty realm as this one.
        /// </summary>
        public const string NewWorldId = "NewValheim";

        // Each core realm is keyed to a boss trophy; Eikthyr's trophy opens the New World.
        static ConfigEntry<string> _seaGateNew, _portalNew;

        public static void Bind(ConfigFile cfg)
        {
            _portalsOn = cfg.Bind("Recipes", "RealmPortalsInHammer", true, "Realm portals (one per core realm) + the New World portal in the hammer (stonecutter needed).");
            _seaGatesOn = cfg.Bind("Recipes", "SeaGatesInHammer", true, "Player-built Sea Gates (one per core realm + New World) in the hammer: normal pieces, no seabed work; name both ends the same to pair.");
            _seaGate = cfg.Bind("Recipes", "SeaGate", "Grausten:300,MoltenCore:3,SurtlingCore:50,Eitr:100,$trophy:1", "Sea Gate cost (Morgan 12-13). $trophy = the realm's tier boss trophy. Refunded on tear-down.");
            _seaGateNew = cfg.Bind("Recipes", "SeaGateNewWorld", "Grausten:300,MoltenCore:3,SurtlingCore:50,Eitr:100,TrophyEikthyr:1", "New World Sea Gate cost (Morgan 12-13: Eikthyr's trophy opens the New World).");
            _portal = cfg.Bind("Recipes", "RealmPortal", "$portal_stone,$trophy:1,Eitr:50,SurtlingCore:10", "Realm portal cost. $portal_stone = the vanilla stone portal recipe. Refunded on tear-down.");
            _portalNew = cfg.Bind("Recipes", "NewWorldPortal", "$portal_stone,TrophyEikthyr:1,Eitr:50,SurtlingCore:10", "New World portal cost (Morgan 12-13: Eikthyr's trophy opens the New World).");
            _trophies = cfg.Bind("Recipes", "BossTrophies", "Alfheim:TrophyTheElder,Helheim:TrophyBonemass,Niflheim:TrophyDragonQueen,Jotunheim:TrophyGoblinKing,Svartalfheim:TrophySeekerQueen,Muspelheim:TrophyFader", "Boss trophy per realm (Morgan 12-13: one realm per boss; Eikthyr opens the New World, see SeaGateNewWorld / NewWorldPortal).");
            // Migrate runs after binding so that it compares the value actually loaded from the
            // file.
            Migrate(_seaGateNew, "Grausten:300,MoltenCore:3,SurtlingCore:50,Eitr:100");
            Migrate(_portalNew, "$portal_stone,Eitr:50,SurtlingCore:10");
            Migrate(_trophies, "Alfheim:TrophyEikthyr,Helheim:TrophyTheElder,Niflheim:TrophyBonemass,Jotunheim:TrophyDragonQueen,Svartalfheim:TrophyGoblinKing,Muspelheim:TrophySeekerQueen");
            // Values are clamped to 0.5–5.
            _mult = cfg.Bind("Recipes", "CostMultiplier", 1f, new ConfigDescription("Multiplies every amount (rounded up, at least 1).", new AcceptableValueRange<float>(0.5f, 5f)));
        }

        // If a config file still holds an exact old shipped default, rewrite it to the current
        // one. A hand-edit always differs, so it survives.
        static void Migrate(ConfigEntry<string> e, string oldDefault)
        {
            if (e == null) return;
            // Only spaces are stripped, so an old default rewritten with ';' separators counts as
            // a hand-edit and is kept.
            if (e.Value.Replace(" ", "") == oldDefault)
            {
                e.Value = (string)e.DefaultValue;
            }
        }

        // The boss trophy configured for a realm, or null.
        public static string Trophy(string realm)
        {
            // Entries are matched case-insensitively and the first match wins; the trophy name
            // arrives in the third tuple field because it does not parse as a number.
            foreach (var t in Split(_trophies?.Value ?? ""))
                if (t.realm.Equals(realm, StringComparison.OrdinalIgnoreCase)) return t.piece;
            return null;
        }

        /// <summary>
        /// Splits "key:value" entries on ',' or ';'. For example, "Eitr:100" gives ("Eitr", 100,
        /// "100"), "$portal_stone" gives ("$portal_stone", 0, "") and "Alfheim:TrophyTheElder"
        /// gives ("Alfheim", 0, "TrophyTheElder").
        /// </summary>
        static IEnumerable<(string realm, int amount, string piece)> Split(string s)
        {
            foreach (string entry in s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string e = entry.Trim();
                int colon = e.IndexOf(':');
                string key = colon < 0 ? e : e.Substring(0, colon).Trim();
                string val = colon < 0 ? "" : e.Substring(colon + 1).Trim();
                // A failed parse leaves the amount at 0, and a negative number parses as negative;
                // Cost drops both.
                int.TryParse(val, out int amount);
                yield return (key, amount, val);
            }
        }

        // The requirement list for a Sea Gate or a realm Portal, with the $portal_stone and $trophy
        // tokens resolved and repeated pieces summed.
        public static List<(string item, int amount)> Cost(bool seaGate, string realm, Piece.Requirement[] portalStone = null)
        {
            bool newW = string.IsNullOrEmpty(realm) || realm == NewWorldId;
            // A setting that is still unbound yields null, which becomes an empty list and so an
            // empty cost.
            string raw = seaGate ? (newW ? _seaGateNew?.Value : _seaGate?.Value) : (newW ? _portalNew?.Value : _portal?.Value);
            var raws = new List<(string item, int amount)>();
            float mult = _mult?.Value ?? 1f;
            foreach (var (item, amount, pieceRaw) in Split(raw ?? ""))
            {
                string name = item;
                // The stone portal's own requirements are copied at their vanilla amounts and
                // still go through the multiplier below; SeaGateCost passes no array, so there
                // this token adds nothing.
                if (name == "$portal_stone")
                {
                    if (portalStone != null)
                        foreach (var p in portalStone)
                            if (p?.m_resItem) raws.Add((p.m_resItem.name, p.m_amount));
                    continue;
                }
                if (name == "$trophy")
                {
                    if (newW) continue; // the New World has no realm trophy
                    // A realm with no configured trophy gets null here and is skipped by the next
                    // check.
                    name = Trophy(realm);
                }
                if (string.IsNullOrEmpty(name) || amount <= 0) continue;
                raws.Add((name, amount));
            }
            // Repeated items are summed before scaling, then rounded up with a floor of 1. At a
            // multiplier of 1.5, two "Eitr:50" entries give 150, and "MoltenCore:3" gives 4.5,
            // rounded up to 5. Grouping is case-sensitive and keeps first-appearance order.
            return raws
                .GroupBy(x => x.item)
                .Select(g => (g.Key, Mathf.Max(1, Mathf.CeilToInt(g.Sum(x => x.amount) * mult))))
                .ToList();
        }

        // Per-realm tints as (fog, light) colour pairs.
        public static readonly string[] CoreRealms = { "Alfheim", "Helheim", "Niflheim", "Jotunheim", "Svartalfheim", "Muspelheim" };
        /// <summary>
        /// Lookups are case-sensitive; a realm missing here is left untinted by Tint.
        /// </summary>
        public static readonly Dictionary<string, (string fog, string light)> Colours = new Dictionary<string, (string, string)>
        {
            {"Alfheim", ("#A9B57A", "#F2D46B")}, {"Helheim", ("#8E9C9A", "#6FD6C4")}, {"Niflheim", ("#A7C3D9", "#86DBFF")},
            {"Jotunheim", ("#7E7B76", "#C7D3E3")}, {"Svartalfheim", ("#4E3D62", "#B884FF")}, {"Muspelheim", ("#6B2C22", "#FF5A1F")},
            {NewWorldId, ("#8E8E86", "#63D46E")},
        };

        // The Sea Gate cost of a realm as readable text.
        public static string SeaGateCost(string realm)
        {
            // No stone-portal requirements are passed, so only the explicit items appear.
            var c = Cost(true, realm);
            return string.Join(", ", c.Select(x => $"{x.item} {x.amount}").ToArray());
        }

        /// <summary>Scatter a Sea Gate's materials around a position. Returns the stacks spawned.</summary>
        public static int SeaGateRefund(Vector3 pos, string realm)
        {
            // The refund is recomputed from the current settings when it is called, not from the
            // cost paid when the gate was built.
            int n = 0;
            foreach (var (itemName, amount) in Cost(true, realm))
            {
                // Items that ObjectDB cannot resolve, or any item while ObjectDB is absent, are
                // silently skipped.
                GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemName) : null;
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (!drop) continue;
                int left = amount;
                // Each amount is split into full stacks; with a stack size of 50, 300 Grausten
                // would drop as 6 stacks.
                int stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
                while (left > 0)
                {
                    int take = Mathf.Min(left, stack);
                    // Each stack lands 1.5 units above the position, scattered randomly within a
                    // 1.5-unit sphere.
                    var go = UnityEngine.Object.Instantiate(prefab, pos + Vector3.up * 1.5f + UnityEngine.Random.insideUnitSphere * 1.5f, Quaternion.identity);
                    var id = go.GetComponent<ItemDrop>();
                    id.SetStack(take);
                    left -= take;
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Maps piece name to its clone, for every realm plus the New World, and persists across
        /// scenes along with the holder.
        /// </summary>
        static readonly Dictionary<string, GameObject> _pieces = new Dictionary<string, GameObject>();
        public static string Report = "not applied";

        /// <summary>
        /// Apply and AutoName recover the realm by stripping this same prefix, so the three must
        /// stay in agreement.
        /// </summary>
        public static string PieceName(string realm) => "VGR_Portal_" + realm;

        /// <summary>Called from ZNetScene.Awake prefix: create (once) a portal prefab per realm from portal_stone.</summary>
        internal static void CreatePrefabs(ZNetScene zs)
        {
            if (_portalsOn == null || !_portalsOn.Value) return;
            var src = zs.m_prefabs.FirstOrDefault(g => g && g.name == "portal_stone");
            if (!src) { RealmsPlugin.Log.LogWarning("VGR recipes: no portal_stone"); return; }
            // The holder is created once and reused on later scene loads.
            if (!_holder) { _holder = new GameObject("VGR_PortalHolder"); _holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(_holder); }
            foreach (string realm in CoreRealms.Concat(new[] { NewWorldId }))
            {
                string pname = PieceName(realm);
                // A clone is rebuilt only if it was never made or its Unity object has since been
                // destroyed.
                if (!_pieces.TryGetValue(pname, out GameObject go) || !go)
                {
                    go = UnityEngine.Object.Instantiate(src, _holder.transform);
                    go.name = pname;
                    _pieces[pname] = go;
                    Tint(go, realm);
                    var p = go.GetComponent<Piece>();
                    if (p)
                    {
                        p.m_name = realm == NewWorldId ? "New World Portal" : realm + " Portal";
                        p.m_description = realm == NewWorldId ? "A stone portal for a new world." : "A stone portal bound to " + realm + ". Name it like any portal.";
                    }
                }
                // Each ZNetScene instance gets the clone added to its prefab list unless already
                // present, so the scene can resolve it by name.
                if (!zs.m_prefabs.Contains(go)) zs.m_prefabs.Add(go);
            }
        }

        /// <summary>
        /// Counts the renderers recoloured across all calls.
        /// </summary>
        public static int Tinted;

        // Recolour the ring materials, the target-found colour and the lights to the realm's
        // fog/light pair.
        static void Tint(GameObject go, string realm)
        {
            if (!Colours.TryGetValue(realm, out var cs)) return;
            // A colour string that does not parse leaves the whole prefab untouched.
            if (!ColorUtility.TryParseHtmlString(cs.fog, out var fogC) || !ColorUtility.TryParseHtmlString(cs.light, out var lightC)) return;

            // The renderers under the target-found object are left as they are; the rest of the
            // ring takes the tint.
            var tw = go.GetComponent<TeleportWorld>();
            Transform plane = tw && tw.m_target_found ? tw.m_target_found.transform : null;

            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (plane && mr.transform.IsChildOf(plane)) continue;
                // Each slot gets a new Material copy, so the stone portal's shared materials are
                // never altered.
                var mats = mr.sharedMaterials;
                bool any = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (!mats[i]) continue;
                    var m = new Material(mats[i]) { name = mats[i].name + " (VGR " + realm + ")" };
                    // The existing colour is multiplied by the fog colour rather than replaced, so
                    // the original shading carries through.
                    if (m.HasProperty("_Color")) { m.SetColor("_Color", m.GetColor("_Color") * fogC); any = true; }
                    mats[i] = m;
                }
                // The array is written back only if at least one slot had a _Color property.
                if (any) { mr.sharedMaterials = mats; Tinted++; }
            }
            // The target-found colour is doubled so the tint still reads after fading.
            if (tw) tw.m_colorTargetfound = lightC * 2f;

            // lights (both the ring light and the glow's)
            foreach (var l in go.GetComponentsInChildren<Light>(true)) l.color = lightC;
        }

        // A realm portal owned by this client gets its realm as tag, once per ZDO, unless it
        // already has a tag.
        internal static void AutoName(TeleportWorld tw)
        {
            if (!tw) return;
            var nview = tw.GetComponent<ZNetView>();
            // Only the owning client writes to the ZDO, so the tag is set once rather than by
            // every peer.
            if (!nview || !nview.IsValid() || !nview.IsOwner()) return;
            string n = tw.gameObject.name;
            // Unity names instances after their prefab plus "(Clone)", which is why a prefix check
            // is used here and the suffix is removed below.
            if (!n.StartsWith("VGR_Portal_")) return;
            var zdo = nview.GetZDO();
            if (zdo.GetBool(NamedHash, false)) return;           // this ZDO has been through it — never twice
            // For example, "VGR_Portal_Helheim(Clone)" yields "Helheim".
            string realm = n.Substring("VGR_Portal_".Length).Replace("(Clone)", "").Trim();
            // A tag that is already set is kept; the portal still counts as done.
            if (zdo.GetString(ZDOVars.s_tag, "") == "")
                zdo.Set(ZDOVars.s_tag, realm == NewWorldId ? "New World" : realm);
            zdo.Set(NamedHash, true);
        }
        /// <summary>
        /// A stable hash keeps the ZDO key identical on every client and every session.
        /// </summary>
        static readonly int NamedHash = "vgr_named".GetStableHashCode();

        // Runs after ZNetScene.Awake and ObjectDB.Awake: sets the piece costs and adds them to the hammer.
        internal static void Apply()
        {
            var db = ObjectDB.instance;
            // Apply is called from both Awake postfixes; whichever runs once the pieces, the item
            // list and the stone portal all exist does the work, and earlier calls return here.
            if (!db || _pieces.Count == 0 || db.m_items == null || db.m_items.Count == 0) return;
            var stonePortal = ZNetScene.instance ? ZNetScene.instance.GetPrefab("portal_stone") : null;
            var stonePiece = stonePortal ? stonePortal.GetComponent<Piece>() : null;
            if (!stonePiece) return;
            var hammer = db.GetItemPrefab("Hammer");
            // Without a hammer, costs are still set but nothing is inserted.
            var table = hammer ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;

            int added = 0, bad = 0;
            var lines = new List<string>();
            foreach (var kv in _pieces)
            {
                var piece = kv.Value ? kv.Value.GetComponent<Piece>() : null;
                if (!piece) continue;
                string realm = kv.Key.Substring("VGR_Portal_".Length);
                var reqs = new List<Piece.Requirement>();
                // The stone portal's current requirements resolve the $portal_stone token.
                foreach (var (itemName, amount) in Cost(false, realm, stonePiece.m_resources))
                {
                    var go = db.GetItemPrefab(itemName);
                    var drop = go ? go.GetComponent<ItemDrop>() : null;
                    // An unknown item is logged and dropped, and the piece keeps the rest of its
                    // cost.
                    if (!drop) { bad++; RealmsPlugin.Log.LogWarning("VGR recipes: unknown item '" + itemName + "' in " + kv.Key); continue; }
                    // With m_recover set, the materials come back when the piece is torn down.
                    reqs.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_amountPerLevel = 0, m_recover = true });
                }
                piece.m_resources = reqs.ToArray();
                piece.m_craftingStation = stonePiece.m_craftingStation;
                piece.m_category = stonePiece.m_category;
                piece.m_enabled = true;
                if (table != null && !table.m_pieces.Contains(kv.Value))
                {
                    // Each realm portal goes right after the stone portal in the hammer, or at the
                    // end if the stone portal is not listed.
                    int at = table.m_pieces.IndexOf(stonePortal);
                    if (at < 0) table.m_pieces.Add(kv.Value); else table.m_pieces.Insert(at + 1, kv.Value);
                    added++;
                }
                lines.Add(kv.Key + ": " + string.Join(", ", reqs.Select(r => r.m_resItem.name + " " + r.m_amount).ToArray()));
            }
            // Player-built Sea Gates: set their costs, then (re)merge them into the same PieceTable.
            int gatesAdded = 0;
            var gateLines = new List<string>();
            foreach (var go in P_SeaGatePrefabAccess.Built)
            {
                var piece = go ? go.GetComponent<Piece>() : null;
                if (!piece) continue;
                // The realm is whatever follows the BuiltPrefix in the prefab name.
                string realm = go.name.Substring(SeaGateDims.BuiltPrefix.Length);
                var reqs = new List<Piece.Requirement>();
                foreach (var (itemName, amount) in Cost(true, realm))
                {
                    var prefab = db.GetItemPrefab(itemName);
                    var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    if (!drop) { bad++; RealmsPlugin.Log.LogWarning("VGR recipes: unknown item '" + itemName + "' in " + go.name); continue; }
                    reqs.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_amountPerLevel = 0, m_recover = true });
                }
                piece.m_resources = reqs.ToArray();
                piece.m_craftingStation = stonePiece.m_craftingStation;
                piece.m_category = stonePiece.m_category;
                // The gates follow their own setting and count as enabled when it is unbound.
                piece.m_enabled = _seaGatesOn == null || _seaGatesOn.Value;
                if (table != null && piece.m_enabled && !table.m_pieces.Contains(go)) { table.m_pieces.Add(go); gatesAdded++; }
                gateLines.Add(go.name + ": " + string.Join(", ", reqs.Select(r => r.m_resItem.name + " " + r.m_amount).ToArray()));
            }

            // Written anew on each full run; it stays "not applied" until a run gets past the
            // early returns.
            Report = _pieces.Count + " realm portals (" + added + " added to the hammer, " + bad + " unknown items); "
                + gateLines.Count + " sea gates (" + gatesAdded + " added); " + string.Join(" | ", gateLines.ToArray()) + "; " + string.Join(" | ", lines.ToArray());
            RealmsPlugin.Log.LogInfo("VGR recipes: " + Report);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class P_RecipePrefabs
    {
        /// <summary>
        /// The prefix runs before ZNetScene's own Awake body, so the clones are already in
        /// m_prefabs when it starts; an exception is logged instead of thrown, so scene start-up
        /// carries on.
        /// </summary>
        static void Prefix(ZNetScene __instance) { try { RealmRecipes.CreatePrefabs(__instance); } catch (Exception e) { RealmsPlugin.Log.LogError("VGR recipe prefabs: " + e); } }
        static void Postfix() { try { RealmRecipes.Apply(); } catch (Exception e) { RealmsPlugin.Log.LogError("VGR recipes: " + e); } }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class P_RecipeDb
    {
        /// <summary>
        /// This second trigger covers ObjectDB finishing its Awake after ZNetScene has already run
        /// Apply too early.
        /// </summary>
        static void Postfix() { try { RealmRecipes.Apply(); } catch (Exception e) { RealmsPlugin.Log.LogError("VGR recipes: " + e); } }
    }

    [HarmonyPatch(typeof(TeleportWorld), "Awake")]
    internal static class P_PortalAutoName
    {
        static void Postfix(TeleportWorld __instance)
        {
            // A failure only logs the exception message, so the portal's Awake is unaffected.
            try { RealmRecipes.AutoName(__instance); } catch (Exception e) { RealmsPlugin.Log.LogWarning("VGR portal name: " + e.Message); }
            Entrances.Pad(__instance.GetComponent<ZNetView>());
        }
    }
}
