/*
 * Keeps the world's realm list in a text file beside the save and shares it from server to
 * clients. On first use the built-in Realms.All list is copied into a private snapshot, and every
 * later install starts from that snapshot, so repeated loads never stack changes. The server loads
 * (ResetToCode, then Apply of the file), saves (ToJson, written only when the text differs) and
 * pushes the same text to each new peer. The client parses that text with FromJson and installs it
 * with Apply. Seeded, Source and LastHash record where the active table came from.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;

namespace SymeNix
{
    /// <summary>
    /// Renvitro: the world's realm table in a data file. A world records its realms
    /// in vgrealms.json beside the .db; the same file plus this plugin recreates the identical
    /// realms anywhere. Positions never move once written; the code table is a foundation that
    /// a file extends and may re-radius.
    /// </summary>
    public static class RealmTable
    {
        public const string FileName = "vgrealms.json";
        public const int FormatVersion = 1;
        public static bool Seeded;            // the file belongs to a seeded world
        public static bool FileExisted;       // the table came from an existing file
        /// <summary>
        /// Full path of the table file last read or written; it keeps its old value when no save
        /// folder is found.
        /// </summary>
        public static string LastPath;
        public static string Source = "code"; // code | file | server
        /// <summary>
        /// Hash of the active table after the last Apply, ResetToCode or actual write; empty until
        /// one of these runs.
        /// </summary>
        public static string LastHash = "";
        /// <summary>
        /// Writes counts only saves that changed the file; Received counts tables taken from the
        /// server.
        /// </summary>
        public static int Writes;
        public static int Received;

        /// <summary>
        /// Snapshot of the built-in realms, null until KeepCode first runs and never replaced
        /// afterwards, so file and server tables always merge against the same base.
        /// </summary>
        private static List<RealmDef> _code;

        /// <summary>code table snapshot, taken once, before any file or server change</summary>
        public static List<RealmDef> CodeTable() { KeepCode(); return _code; }

        /// <summary>
        /// Takes the snapshot only on its first call. Apply and ResetToCode call it before clearing
        /// Realms.All, so the snapshot exists before the list is touched.
        /// </summary>
        private static void KeepCode()
        {
            if (_code == null) _code = Realms.All.Select(Clone).ToList();
        }

        /// <summary>
        /// Keys is copied into a new list, and an absent list becomes an empty one, so changing a
        /// clone's keys never alters the snapshot's list.
        /// </summary>
        private static RealmDef Clone(RealmDef r) => new RealmDef
        {
            Id = r.Id, Cx = r.Cx, Cz = r.Cz, Radius = r.Radius, SrcX = r.SrcX, SrcZ = r.SrcZ,
            Fade = r.Fade, TestTerrain = r.TestTerrain, Margin = r.Margin,
            Grid = r.Grid, GridData = r.GridData, LinkedFrom = r.LinkedFrom,
            Keys = new List<string>(r.Keys ?? new List<string>()), Imported = r.Imported,
        };

        /// <summary>
        /// Null when there is no world, which makes LoadForWorld and Write return early.
        /// </summary>
        public static string Folder(World w) => w?.GetSaveDirectory(w.m_fileSource);

        /// <summary>
        /// Writes one realm per line because FromJson parses line by line and reads only lines
        /// containing an id key, so every field of a realm must stay on that line. Values are
        /// written unescaped, so ids, grid names and keys must not contain double quotes or line
        /// breaks.
        /// </summary>
        public static string ToJson(IEnumerable<RealmDef> rs)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("{\n  \"format\": ").Append(FormatVersion)
              .Append(",\n  \"plugin\": \"").Append(RealmsPlugin.Version)
              .Append("\",\n  \"note\": \"SymeNix realm table. Positions never move once written. A world with this file needs SymeNix installed.\"")
              .Append(Seeded ? ",\n  \"seeded\": true" : "")
              .Append(",\n  \"realms\": [\n");
            // Materialised once so the last entry can be recognised and written without a trailing
            // comma.
            var list = rs.ToList();
            for (int i = 0; i < list.Count; i++)
            {
                var r = list[i];
                // Margin is written only when it is zero or more, because FromJson reads a missing
                // margin as -1. The grid, link, imported and keys fields appear only for linked
                // realms, with keys joined by a pipe.
                sb.Append("    { \"id\": \"").Append(r.Id)
                  .Append("\", \"cx\": ").Append(F(r.Cx))
                  .Append(", \"cz\": ").Append(F(r.Cz))
                  .Append(", \"radius\": ").Append(F(r.Radius))
                  .Append(", \"test_terrain\": ").Append(r.TestTerrain ? "true" : "false")
                  .Append(", \"src_x\": ").Append(F(r.SrcX))
                  .Append(", \"src_z\": ").Append(F(r.SrcZ))
                  .Append(", \"fade\": ").Append(F(r.Fade))
                  .Append(r.Margin >= 0 ? ", \"margin\": " + F(r.Margin) : "")
                  .Append(r.Grid != null
                      ? ", \"grid\": \"" + r.Grid + "\", \"linked_from\": \"" + r.LinkedFrom
                        + "\", \"imported\": " + (r.Imported ? "true" : "false")
                        + ", \"keys\": \"" + string.Join("|", (r.Keys ?? new List<string>()).ToArray()) + "\""
                      : "")
                  .Append(" }").Append(i < list.Count - 1 ? ",\n" : "\n");
            }
            sb.Append("  ]\n}\n");
            return sb.ToString();
        }

        /// <summary>
        /// Uses the invariant culture with at most three decimals, so the text is identical on
        /// every locale: 1234.56789 becomes 1234.568 and 600.0 becomes 600. File values and hashes
        /// carry no finer precision.
        /// </summary>
        private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>reads the realm list from a table file; tolerant of unknown extra fields</summary>
        public static List<RealmDef> FromJson(string json)
        {
            // Depends on the one-realm-per-line layout from ToJson, so the header and bracket
            // lines are skipped. A missing fade defaults to 600, a missing margin to -1 and other
            // numbers to 0. A line without an id, or with a radius of zero or less, is dropped.
            var list = new List<RealmDef>();
            foreach (var raw in json.Split('\n'))
            {
                if (!raw.Contains("\"id\"")) continue;
                var r = new RealmDef
                {
                    Id = Str(raw, "id"),
                    Cx = Num(raw, "cx"), Cz = Num(raw, "cz"), Radius = Num(raw, "radius"),
                    SrcX = Num(raw, "src_x"), SrcZ = Num(raw, "src_z"),
                    Fade = Num(raw, "fade", 600), Margin = Num(raw, "margin", -1),
                };
                // Booleans are matched as exact text with one space after the colon, as ToJson
                // writes them; any other spelling reads as false.
                r.TestTerrain = raw.Contains("\"test_terrain\": true");
                r.Grid = Str(raw, "grid");
                r.LinkedFrom = Str(raw, "linked_from");
                r.Imported = raw.Contains("\"imported\": true");
                var ks = Str(raw, "keys");
                // An empty or missing keys string gives an empty list rather than a list holding
                // one empty key.
                r.Keys = string.IsNullOrEmpty(ks) ? new List<string>() : ks.Split('|').ToList();
                if (!string.IsNullOrEmpty(r.Id) && r.Radius > 0) list.Add(r);
            }
            return list;
        }

        /// <summary>
        /// Finds "k": " and returns the text up to the next quote. The pattern is the key plus five
        /// characters (two quotes, a colon, a space and the opening quote), so for id it skips 7
        /// characters. An empty value returns null, the same as a missing key.
        /// </summary>
        private static string Str(string l, string k)
        {
            int i = l.IndexOf("\"" + k + "\": \"");
            if (i < 0) return null;
            i += k.Length + 5;
            int j = l.IndexOf('"', i);
            return j > i ? l.Substring(i, j - i) : null;
        }
        /// <summary>
        /// Finds "k": and reads the following run of number characters. For "radius": 800 } it
        /// skips 10 characters and parses 800. A missing key, or a run that does not parse (such as
        /// a quoted value), gives the default.
        /// </summary>
        private static double Num(string l, string k, double dflt = 0)
        {
            int i = l.IndexOf("\"" + k + "\": ");
            if (i < 0) return dflt;
            i += k.Length + 4;
            int j = i;
            while (j < l.Length && "-0123456789.eE+".IndexOf(l[j]) >= 0) j++;
            return double.TryParse(l.Substring(i, j - i), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out double d) ? d : dflt;
        }

        /// <summary>FNV over sorted realm geometry, for the server compare</summary>
        public static string Hash(IEnumerable<RealmDef> rs)
        {
            // FNV-1a 64-bit: each character is XORed in, then multiplied by the prime. Only id,
            // centre and radius feed the hash, each formatted through F, and realms are sorted by
            // ordinal id, so list order, fade, margin and grid fields do not change it.
            ulong h = 14695981039346656037UL;
            foreach (var r in rs.OrderBy(x => x.Id, StringComparer.Ordinal))
            {
                string s = r.Id + "|" + F(r.Cx) + "|" + F(r.Cz) + "|" + F(r.Radius) + ";";
                foreach (char c in s) { h ^= c; h *= 1099511628211UL; }
            }
            // Zero-padded to 16 lowercase hex digits, so equal tables always give identical
            // strings.
            return h.ToString("x16");
        }

        public static void Apply(List<RealmDef> fromFile, string source)
        {
            // Defaults to merging, which keeps built-in realms the file does not list.
            Apply(fromFile, source, true);
        }

        /// <summary>
        /// Install a file table over the code table. Existing ids match case-insensitively
        /// and take the file position and radius, for life. Code-defined realms missing from
        /// the file are KEPT unless mergeCode is false (seeded worlds: the server that made
        /// the file is the whole authority, so realms it never chose must not appear).
        /// Brand-new ids from the file are adopted. TestTerrain is never shipped over an
        /// existing code realm.
        /// </summary>
        public static void Apply(List<RealmDef> fromFile, string source, bool mergeCode)
        {
            // The snapshot must exist before Realms.All is cleared below, or it would capture the
            // file's list instead.
            KeepCode();
            var next = new List<RealmDef>();
            foreach (var f in fromFile)
            {
                // Matches case-insensitively: a file id "north" finds a built-in "North", and the
                // clone keeps the built-in spelling and its other settings.
                var c = _code.FirstOrDefault(x => string.Equals(x.Id, f.Id, StringComparison.OrdinalIgnoreCase));
                var r = Clone(c ?? f);                 // known realms keep code behavior
                // Position, radius and margin always come from the file, even for built-in realms.
                r.Cx = f.Cx; r.Cz = f.Cz; r.Radius = f.Radius; r.Margin = f.Margin;
                if (f.Grid != null)                    // linked world overrides the code ring
                {
                    r.Grid = f.Grid; r.LinkedFrom = f.LinkedFrom; r.Keys = f.Keys;
                    r.Imported = f.Imported; r.TestTerrain = false; r.Fade = f.Fade;
                }
                // Runs after the grid block, so a brand-new linked realm also takes test_terrain
                // from the file. A known realm keeps the built-in flag unless the grid block
                // cleared it.
                if (c == null) r.TestTerrain = f.TestTerrain; // brand-new realm: file rules
                next.Add(r);
            }
            // The resulting order is file order first, then any unlisted built-in realms in
            // snapshot order.
            if (mergeCode)
                foreach (var c in _code)
                    if (!next.Any(m => string.Equals(m.Id, c.Id, StringComparison.OrdinalIgnoreCase)))
                        next.Add(Clone(c));
            // The shared list is refilled in place rather than reassigned, so anything holding a
            // reference to Realms.All sees the new table.
            Realms.All.Clear();
            Realms.All.AddRange(next);
            Realms.Recalc();
            Source = source;
            // The hash covers the installed list, merged built-in realms included, not the file
            // alone.
            LastHash = Hash(Realms.All);
            RealmsPlugin.Log.LogInfo("VGR realm table from " + source + ": "
                + string.Join(", ", Realms.All.Select(x => x.ToString()).ToArray()) + "; hash " + LastHash);
        }

        /// <summary>back to the built-in table (vanilla worlds, titlescreen)</summary>
        public static void ResetToCode()
        {
            // Clears both flags first, so a world without a file never inherits Seeded from the
            // previously loaded world.
            Seeded = false; FileExisted = false;
            KeepCode();
            Realms.All.Clear();
            // Clones again, so later edits to the active realms never reach the snapshot.
            Realms.All.AddRange(_code.Select(Clone));
            Realms.Recalc();
            Source = "code";
            LastHash = Hash(Realms.All);
        }

        public static void LoadForWorld(World w)
        {
            // Starts from the built-in table, so a missing folder or file leaves code realms
            // active.
            ResetToCode();
            try
            {
                string folder = Folder(w);
                if (folder == null) return;
                LastPath = Path.Combine(folder, FileName);
                FileExisted = File.Exists(LastPath);
                if (FileExisted)
                {
                    string json = File.ReadAllText(LastPath);
                    // Seeded is read from the raw text. A seeded file replaces the table outright;
                    // any other file is merged with the built-in realms.
                    Seeded = json.Contains("\"seeded\": true");
                    Apply(FromJson(json), "file", !Seeded);
                }
                else
                {
                    // A new world: its table is seeded from the settings and written now, and its
                    // entrances are placed once its locations exist (Entrances.OnLocations).
                    Seeded = true;
                    Apply(CoreRealms.NewTable(CoreRealms.TestRealms.Value), "seeded", false);
                    Write(w);
                    Entrances.PendingSeed = CoreRealms.AutoEntrances.Value;
                    RealmsPlugin.Log.LogInfo("VGR realm table: no " + FileName + " yet for world '" + w.m_name
                        + "': seeded " + Realms.All.Count + " realms; hash " + LastHash);
                }
                // Each linked realm's terrain grid file is resolved against the save folder.
                // Realms that already hold terrain are skipped, and a missing file only logs an
                // error.
                foreach (var lr in Realms.All.Where(x => x.Grid != null && x.GridData == null))
                {
                    string gp = Path.Combine(folder, lr.Grid);
                    if (File.Exists(gp))
                    {
                        lr.GridData = LinkGrid.LoadFile(gp);
                        RealmsPlugin.Log.LogInfo($"VGR linked world '{lr.LinkedFrom}' terrain loaded for realm {lr.Id} ({lr.GridData.N}x{lr.GridData.N})");
                    }
                    else RealmsPlugin.Log.LogError("VGR linked realm " + lr.Id + ": terrain file " + gp + " is missing (realm shows open sea)");
                }
            }
            catch (Exception e) { RealmsPlugin.Log.LogError("VGR realm table load: " + e.Message); }
        }

        /// <summary>server save: atomic write beside the world file; idempotent (no spam)</summary>
        public static void Write(World w)
        {
            // Any exception is logged and swallowed, so a failed write never interrupts the world
            // save that triggered it.
            try
            {
                string folder = Folder(w);
                if (folder == null) return;
                Directory.CreateDirectory(folder);
                LastPath = Path.Combine(folder, FileName);
                string json = ToJson(Realms.All);
                // Skips the write when the file already holds the same text, so repeated saves
                // neither touch the disk nor bump Writes or the log.
                if (File.Exists(LastPath) && File.ReadAllText(LastPath) == json) return;
                // The text goes to a .tmp file first and is moved into place only once complete,
                // so a failure while writing leaves the previous file untouched.
                File.WriteAllText(LastPath + ".tmp", json);
                // File.Move throws when the destination exists, so the old file is deleted first.
                if (File.Exists(LastPath)) File.Delete(LastPath);
                File.Move(LastPath + ".tmp", LastPath);
                Writes++;
                LastHash = Hash(Realms.All);
                RealmsPlugin.Log.LogInfo("VGR realm table written: " + LastPath + " (" + Realms.All.Count + " realms, hash " + LastHash + ")");
            }
            catch (Exception e) { RealmsPlugin.Log.LogError("VGR realm table write: " + e.Message); }
        }

        public static void OnNewPeer(long uid)
        {
            // Only the server pushes tables, and it never sends one to its own session.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (uid == ZDOMan.GetSessionID()) return;
            // Sends the full table text, identical to the file contents, to that peer only.
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, "VGR_Table", ToJson(Realms.All));
        }
        public static void OnTable(long sender, string json)
        {
            // A server ignores incoming tables and keeps the one it loaded.
            if (ZNet.instance != null && ZNet.instance.IsServer()) return;
            Received++;
            Seeded = json.Contains("\"seeded\": true");          // seeded servers send authority, a code world merges
            Apply(FromJson(json), "server", !Seeded);
        }
    }

    [HarmonyPatch(typeof(ZNet), "ServerLoadWorld")]
    internal static class P_TableLoad
    {
        /// <summary>
        /// Runs before the game's world load on the server, so the realm table is in place first.
        /// </summary>
        private static void Prefix() => RealmTable.LoadForWorld(ZNet.World);
    }

    [HarmonyPatch(typeof(ZNet), "ClientConnect")]
    internal static class P_TableClient
    {
        /// <summary>
        /// Every client connection starts from the built-in table, so realms from a previous world
        /// or server do not carry over before the new server's table arrives.
        /// </summary>
        private static void Prefix() => RealmTable.ResetToCode();
    }

    [HarmonyPatch(typeof(ZNet), "SaveWorld")]
    internal static class P_TableSave
    {
        private static void Prefix()
        {
            // Only the server writes the file; clients never save the table.
            if (ZNet.instance != null && ZNet.instance.IsServer()) RealmTable.Write(ZNet.World);
        }
    }
}
