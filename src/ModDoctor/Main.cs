/*
 * Scans the Mods folder, the game root, the Plugins folder and the newest MelonLoader log, and
 * collects findings into the shared Found list at one of three levels: 2 for a problem, 1 for a
 * warning, 0 for the lone all-clear entry. Run first maps each assembly name to the file names
 * that carry it. It then applies fixed rules to that map, covering the loader version, S1API, pack
 * overlaps, dependencies, duplicates, archives and misplaced DLLs. Parse turns log lines into load
 * failures and repeated-error summaries, and the findings are sorted by level and written as a
 * text report. Run runs at late init and once more a minute after the "Main" scene loads, with the
 * timer checked in OnUpdate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using MelonLoader;
using MelonLoader.Utils;

[assembly: MelonInfo(typeof(ModDoctor.Main), "Mod Doctor", "1.0.0", "EldeLio")]
[assembly: MelonGame("TVGS", "Schedule I")]

namespace ModDoctor;

/// <summary>
/// Level 2 is a problem, 1 a warning and 0 the all-clear; Write maps them to the [PROBLEM],
/// [WARNING] and [OK] prefixes.
/// </summary>
sealed class Finding { public int Level; public string Title, Fix; }

/// <summary>
/// Every member except the MelonLoader overrides is static, so each rerun clears and refills the
/// same Found list instead of making a new one.
/// </summary>
public sealed class Main : MelonMod
{
    // Packs that already contain older single mods; having both installed is a problem.
    private static readonly (string marker, string pack, string[] singles)[] Packs =
    {
        ("HoldTheFort", "Fortify Your Base",
            new[] { "EldeLio.GameRoom", "EldeLio.PlayerPiano", "EldeLio.HomeBar", "EldeLio.HomeGym",
                    "EldeLio.FoodTruck", "EldeLio.NeonSigns", "EldeLio.SecurityCameras", "EldeLio.PerformanceBoost" }),
        ("EldeLio.DrugPack", "Drug Pack",
            new[] { "EldeLio.AngelDustLab", "EldeLio.DmtLab", "EldeLio.EdiblesKitchen", "EldeLio.HomeBrew",
                    "EldeLio.LsdLab", "EldeLio.PillPress", "EldeLio.PoppyLab", "EldeLio.PreRollShop",
                    "EldeLio.TobaccoBarn", "EldeLio.VapeLab" }),
    };

    // Hard dependencies: if A is installed, B must be too.
    private static readonly (string a, string b, string name)[] Needs =
    {
        ("EldeLio.EndOfTheWorld", "HoldTheFort", "Fortify Your Base"),
    };

    /// <summary>
    /// Substrings that drop an error or warning from the repeated-error counts when they appear
    /// anywhere in the message, follow-up lines included.
    /// </summary>
    private static readonly string[] Noise =
    {
        "Failed to create agent",
        "SteamAPI_Init", "Steam not initialized", "No platform user implementation",
        "Coroutine continue failure",
        "The referenced script",
        "BoxColliders does not support negative",
    };

    // Helper brains that live inside their owning mod - never a problem on their own.
    private static readonly HashSet<string> Helpers = new(StringComparer.OrdinalIgnoreCase)
    {
        "EldeLio.Look", "EldeLio.NpcFix", "EldeLio.MixLimitFix", "EldeLio.CoopFix",
    };

    /// <summary>
    /// Cleared at the start of each Run and sorted highest level first at its end.
    /// </summary>
    internal static readonly List<Finding> Found = new();
    /// <summary>
    /// Local time of the last Run, printed in the report header.
    /// </summary>
    internal static DateTime CheckedAt;

    public override void OnLateInitializeMelon()
    {
        // Found is complete here because Run fills it synchronously.
        Run();
        // Level 0 entries are counted in neither group, so a clean setup reports 0 problems and 0
        // warnings.
        LoggerInstance.Msg($"Mod Doctor: {Found.Count(f => f.Level == 2)} problem(s), {Found.Count(f => f.Level == 1)} warning(s). " +
                           $"Full report: UserData/EldeLio/ModDoctor.txt (also in the Mod Doctor phone app).");
    }

    // Re-run once a minute after the main scene is up, so everything is judged after every mod has started.
    private static float _recheckAt = -1f;
    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        // Uses unscaled time so pausing or a changed time scale doesn't delay the check; each
        // later load of "Main" pushes the recheck another 60 seconds out.
        if (sceneName == "Main") _recheckAt = UnityEngine.Time.unscaledTime + 60f;
    }

    // The phone app's screen needs Tick to redraw.
    public override void OnUpdate()
    {
        // A value of -1 means disarmed, and it is reset before Run so the recheck happens once per
        // arming; exceptions from Tick are swallowed so they never escape OnUpdate.
        if (_recheckAt > 0 && UnityEngine.Time.unscaledTime >= _recheckAt) { _recheckAt = -1f; Run(); }
        try { DoctorApp.Tick(); } catch { }
    }

    /// <summary>
    /// Write creates the directory part of this path if it is missing.
    /// </summary>
    internal static string ReportPath => Path.Combine(MelonEnvironment.UserDataDirectory, "EldeLio", "ModDoctor.txt");

    /// <summary>
    /// Order matters: names must be built before steps 2 to 5 and the report, and the all-clear
    /// test must come after the log findings and before the sort.
    /// </summary>
    internal static void Run()
    {
        Found.Clear();
        CheckedAt = DateTime.Now;
        var mods = MelonEnvironment.ModsDirectory;
        var plugins = Path.Combine(MelonEnvironment.GameRootDirectory, "Plugins");

        // Only top-level DLLs count as installed; DLLs in subfolders are reported separately in
        // step 6.
        var dlls = SafeFiles(mods, "*.dll", SearchOption.TopDirectoryOnly);
        var names = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in dlls)
        {
            // Keyed by the assembly name from metadata, so "Foo (1).dll" groups with "Foo.dll". A
            // file that isn't a readable .NET assembly falls back to its file name, and keys
            // compare case-insensitively.
            var asm = AsmName(f) ?? Path.GetFileNameWithoutExtension(f);
            if (!names.TryGetValue(asm, out var l)) names[asm] = l = new List<string>();
            l.Add(Path.GetFileName(f));
        }

        // 1. MelonLoader itself
        string ml = "?";
        // If BuildInfo can't be read, ml stays "?", the regex match is empty, TryParse fails and
        // the version check is skipped.
        try { ml = MelonLoader.Properties.BuildInfo.Version; } catch { }
        // Only the first x.y.z is used, so "0.6.5-ci" becomes 0.6.5, which is below 0.7.0 and
        // flagged, while "0.7.0" passes.
        if (Version.TryParse(Regex.Match(ml, @"\d+\.\d+\.\d+").Value, out var mlv) && mlv < new Version(0, 7, 0))
            Add(2, $"MelonLoader {ml} is too old", "Install MelonLoader 0.7.0 or newer (the Schedule I mods are built for it).");

        // 2. S1API missing or duplicated
        if (!names.Keys.Any(k => k.StartsWith("S1API", StringComparison.OrdinalIgnoreCase)) &&
            !MelonBase.RegisteredMelons.Any(m => m.Info?.Name?.IndexOf("S1API", StringComparison.OrdinalIgnoreCase) >= 0))
            Add(2, "S1API is missing", "Almost every Schedule I mod needs S1API. Download S1API (the Bars fork) and put its DLL in your Mods folder.");
        // Counts distinct assembly names, not files, so two copies of one S1API assembly share a
        // key and are caught by step 5 instead.
        if (names.Keys.Count(k => k.StartsWith("S1API", StringComparison.OrdinalIgnoreCase)) > 1)
            Add(2, "More than one S1API", "Keep one S1API DLL in Mods and delete the others: " +
                string.Join(", ", names.Where(k => k.Key.StartsWith("S1API", StringComparison.OrdinalIgnoreCase)).SelectMany(k => k.Value)) + ".");

        // 3. Old split-pack files next to a pack that already has it
        foreach (var (marker, pack, singles) in Packs)
        {
            // The marker only needs an assembly name present, but a single mod needs a standalone
            // file via HasStandalone, so a copy bundled inside the pack is not flagged.
            if (!HasAsm(marker)) continue;
            foreach (var old in singles)
                if (HasStandalone(old))
                    Add(2, $"{Pretty(old)} is already in {pack}",
                        $"Delete {string.Join(", ", names[old].Where(f => !Bundled(old, f)))} from Mods. {pack} already has it, and having both doubles items in shops and causes errors.");
        }

        // 4. Dependencies
        foreach (var (a, b, name) in Needs)
            if (HasAsm(a) && !HasAsm(b))
                Add(2, $"{Pretty(a)} needs {name}", $"Install {name} too, or remove {string.Join(", ", names[a])}.");

        // 5. The same mod copied twice under different filenames
        foreach (var kv in names)
        {
            // Bundled copies are left out of the count: "Foo.dll" and "Foo (1).dll" with assembly
            // Foo give "in Mods 2 times".
            var nonBundled = kv.Value.Where(f => !Bundled(kv.Key, f)).ToList();
            // Helper assemblies are skipped entirely, however many files carry them.
            if (!Helpers.Contains(kv.Key) && nonBundled.Count > 1)
                Add(2, $"{Pretty(kv.Key)} is in Mods {nonBundled.Count} times",
                    "Keep the newest one and delete the rest: " + string.Join(", ", nonBundled) + ".");
        }

        // 6. (1) duplicates, .zip leftovers, and mods sitting in the wrong folder
        foreach (var f in dlls)
            if (Regex.IsMatch(Path.GetFileNameWithoutExtension(f), @"\(\d+\)$|[ _-]copy$|[ _-]Copy \d+$|\.dll$", RegexOptions.IgnoreCase))
                Add(1, $"{Path.GetFileName(f)} looks like a duplicate download", "If you already have this mod, delete this file. Browsers add \"(1)\" when you download a file twice.");

        // Archives are matched by extension only, case-insensitively, and only at the top level of
        // Mods.
        foreach (var f in SafeFiles(mods, "*.*", SearchOption.TopDirectoryOnly)
                     .Where(p => p.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".rar", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".7z", StringComparison.OrdinalIgnoreCase)))
            Add(2, $"{Path.GetFileName(f)} is still zipped", "Mods can't load from a zip. Open it and put the .dll files straight into Mods, then delete the zip.");

        foreach (var sub in SafeDirs(mods))
        {
            var subName = Path.GetFileName(sub);
            // A subfolder named "packs" and any folder starting with a dot are never searched.
            if (subName.Equals("packs", StringComparison.OrdinalIgnoreCase) || subName.StartsWith(".")) continue;
            // Searches every depth; the message names up to four files and adds "and others"
            // beyond that.
            var deep = SafeFiles(sub, "*.dll", SearchOption.AllDirectories);
            if (deep.Length > 0) Add(2, $"DLLs inside Mods\\{subName} won't load", $"MelonLoader only loads DLLs sitting directly in Mods. Move {string.Join(", ", deep.Take(4).Select(Path.GetFileName))}{(deep.Length > 4 ? " and others" : "")} up into Mods.");
        }

        // Unreadable files get "" and match nothing. S1API is flagged in the game root but not in
        // Plugins below.
        foreach (var f in SafeFiles(MelonEnvironment.GameRootDirectory, "*.dll", SearchOption.TopDirectoryOnly))
        { var a = AsmName(f) ?? ""; if (a.StartsWith("EldeLio.") || a == "HoldTheFort" || a.StartsWith("S1API")) Add(2, $"{Path.GetFileName(f)} is in the game folder, not Mods", "Move it into the Mods folder (Schedule I\\Mods)."); }
        foreach (var f in SafeFiles(plugins, "*.dll", SearchOption.TopDirectoryOnly))
        { var a = AsmName(f) ?? ""; if (a.StartsWith("EldeLio.") || a == "HoldTheFort") Add(2, $"{Path.GetFileName(f)} is in Plugins", "EldeLio mods go in Mods, not Plugins. Move it."); }

        // 7. The latest log (skipped if the name is unusual - the rest still runs)
        ReadLog(out var failed, out var spam);
        // Load failures count as problems and log spam as warnings.
        foreach (var (who, why) in failed) Add(2, "Failed to load: " + who, why);
        foreach (var (t, d) in spam) Add(1, t, d);
        // True only when no rule and no log check fired, so the all-clear entry never sits beside
        // other findings.
        if (Found.Count == 0)
            Add(0, "No problems found", $"{dlls.Length} mod file(s) checked. If something still isn't working, send UserData\\EldeLio\\ModDoctor.txt with your bug report.");

        // Sorts highest level first; List.Sort isn't stable, so the order within a level may
        // change.
        Found.Sort((a, b) => b.Level.CompareTo(a.Level));
        Write(dlls, names, ml);

        // HasAsm is true even if only bundled copies exist, while HasStandalone needs at least one
        // standalone file.
        bool HasAsm(string asm) => names.ContainsKey(asm);
        bool HasStandalone(string asm) => names.TryGetValue(asm, out var files) && files.Any(f => !Bundled(asm, f));
    }

    // ----- the log -----
    private static void ReadLog(out List<(string who, string why)> failed, out List<(string title, string detail)> spam)
    {
        // Assigned first so that callers get empty lists on any failure.
        failed = new(); spam = new();
        try
        {
            var dir = new DirectoryInfo(Path.Combine(MelonEnvironment.MelonLoaderDirectory, "Logs"));
            // The newest .log in Logs by last write time; when there is none, Latest.log in the
            // loader directory is tried, and if that is absent both lists stay empty.
            var latest = !dir.Exists ? null : dir.GetFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            string text;
            if (latest != null) text = ReadShared(latest.FullName);
            else
            {
                var latestLog = Path.Combine(MelonEnvironment.MelonLoaderDirectory, "Latest.log");
                if (!File.Exists(latestLog)) return;
                text = ReadShared(latestLog);
            }
            Parse(text, failed, spam);
        }
        catch { /* an unusual log isn't worth the whole tab */ }
    }

    /// <summary>
    /// Makes two passes over the same lines: first for load failures, then grouping lines into
    /// timestamped messages for repeat analysis.
    /// </summary>
    internal static void Parse(string text, List<(string who, string why)> failed, List<(string title, string detail)> spam)
    {
        try
        {
            // Any trailing '\r' is removed later by Trim and TrimEnd.
            var lines = text.Split('\n');

            var seen = new HashSet<string>();
            // Follow-up lines inherit the level of the last stamped line, so a "Could not load"
            // inside a warning block is ignored.
            var block = ""; // the line that opened the message we're reading now
            foreach (var raw in lines)
            {
                var l = raw.Trim();
                if (Regex.IsMatch(l, @"^\[[0-9:.]+\]")) block = l;
                // For "Failed to load Melon: Foo.dll", [^:]* matches nothing and group 1 captures
                // "Foo.dll".
                var m = Regex.Match(l, @"Failed to load (?:Melon|Assembly|Mod)[^:]*[: ]+(.*)", RegexOptions.IgnoreCase);
                if (!m.Success && !block.Contains("[WARNING]"))
                    m = Regex.Match(l, @"Could not load file or assembly '([^',]+)", RegexOptions.IgnoreCase);
                // seen removes repeats of the same captured name; the name is cut to 60
                // characters.
                if (m.Success && seen.Add(m.Groups[1].Value))
                    failed.Add((Short(m.Groups[1].Value, 60), "The mod is probably built for a different game or MelonLoader version, or needs another mod. Update it, or check its page for what it needs."));
                var inc = Regex.Match(l, @"\[(?![0-9:.]+\])([^\]]+)\].*(?:is not compatible|Incompatible|requires a newer)", RegexOptions.IgnoreCase);
                // The "inc" prefix keeps these keys apart from load-failure names in the shared
                // seen set.
                if (inc.Success && seen.Add("inc" + inc.Groups[1].Value))
                    failed.Add((inc.Groups[1].Value, "MelonLoader says it isn't compatible with this game version. Update it."));
            }

            // Group into messages: a [time] line plus its indented follow-ups.
            // A failure can start on an "[ERROR] using ..." line and put the "[Namespace]" mod tag on a following line.
            var msgs = new List<(double t, string first, List<string> rest)>();
            foreach (var raw in lines)
            {
                var l = raw.TrimEnd('\r');
                // Lines before the first timestamp are dropped, and blank follow-up lines are
                // skipped.
                var m = Regex.Match(l, @"^\[(\d+):(\d+):(\d+(?:\.\d+)?)\]\s*(.*)$");
                if (m.Success)
                {
                    // [01:02:03.5] becomes 3600 + 120 + 3.5 = 3723.5 seconds; invariant culture
                    // keeps '.' as the decimal point in any locale.
                    double t = int.Parse(m.Groups[1].Value) * 3600 + int.Parse(m.Groups[2].Value) * 60 + double.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
                    msgs.Add((t, m.Groups[4].Value, new List<string>()));
                }
                else if (msgs.Count > 0 && l.Trim().Length > 0)
                    msgs[^1].rest.Add(l.Trim());
            }

            // Reported problems and noisy-source analysis. Messages from other layers (game code, IL2CPP glue,
            // other mods, native code) tell us WHICH mod triggered each warning/error.
            string[] gameNs = { "ScheduleOne.", "Il2Cpp", "System.", "UnityEngine.", "Unity.", "HarmonyLib.", "MonoMod.", "MelonLoader.", "DMD<", "(wrapper", "(il2cpp", "FishNet.", "Mono.", "S1API." };
            // Maps a number-masked message key to its count, the mod blamed for it and the label
            // from its first sighting.
            var repeated = new Dictionary<string, (int count, string mod, string exact)>();
            // For each error key, how often each plain-logging source spoke just before it.
            var culpritCount = new Dictionary<string, Dictionary<string, int>>();
            // Counts plain (non-error) lines per source and masked text.
            var fromSource = new Dictionary<string, (int count, string label, string exact)>();
            string lastSource = "";
            // -1 means no plain mod message has been seen yet.
            double lastSourceT = -1;
            foreach (var (t, first, rest) in msgs)
            {
                // Leading [ERROR] and [WARNING] tags are stripped first, so "[ERROR] [MyMod] boom"
                // gives "MyMod".
                var head = Regex.Match(Regex.Replace(first, @"^(?:\[(?:ERROR|WARNING)\]\s*)+", ""), @"^\[([^\]]+)\]").Groups[1].Value;      // the mod that reported it
                // Untagged lines and Unity, Il2Cpp or bare level tags are not treated as a
                // reporting mod.
                bool unityLike = string.IsNullOrEmpty(head) || head.StartsWith("Unity") || head == "ERROR" || head == "WARNING" || head.StartsWith("Il2Cpp");
                bool isErr = first.Contains("[ERROR]") || first.Contains("[Unity Error]") || first.Contains("Exception");
                bool isWarn = first.Contains("[WARNING]") || first.Contains("[Unity Warning]");
                var all = first + " " + string.Join(" ", rest);
                if ((isErr || isWarn) && !Noise.Any(z => all.Contains(z)))
                {
                    // Lines starting with "---" separate inner exceptions and are skipped; the
                    // Il2CppException prefix is then stripped to expose the wrapped type.
                    var exType = rest.FirstOrDefault(m => m.Contains("Exception:") && !m.StartsWith("---")) ?? "";
                    exType = Regex.Replace(exType, @"^Il2CppInterop\.Runtime\.Il2CppException:\s*", "");
                    // "at ScheduleOne.NPCs.NPC.Awake () [0x0]" becomes
                    // "ScheduleOne.NPCs.NPC.Awake".
                    var method = rest.Where(m => m.StartsWith("at ScheduleOne.") || m.StartsWith("at Il2CppScheduleOne.")).Select(m => Regex.Replace(m[3..], @"\s*[\(\[].*$", "")).FirstOrDefault() ?? "";
                    // The first frame outside every gameNs prefix is taken to be mod code.
                    var modFrame = rest.Where(m => m.StartsWith("at ") && !gameNs.Any(g => m[3..].StartsWith(g))).Select(m => Regex.Replace(m[3..], @"\s*[\(\[].*$", "")).FirstOrDefault() ?? "";
                    // "MyMod.Spawner.Run" blames "MyMod"; with no such frame, the reporting tag is
                    // used unless it is Unity-like.
                    var culprit = modFrame.Length > 0 ? modFrame.Split('.')[0] : (!unityLike ? head : "");
                    var label = (exType.Length > 0 ? exType : Regex.Replace(first, @"^\[[^\]]+\]\s*", "")) + (method.Length > 0 ? " in " + method : "") + (modFrame.Length > 0 ? " from " + modFrame : "");
                    // Runs of digits, dots, commas and minus signs become "#", so messages that
                    // differ only in ids or coordinates share one key.
                    var key = Regex.Replace(first + "|" + exType + "|" + method + "|" + modFrame, @"[-0-9.,]+", "#");

                    // A plain message at 10.00 s followed by an error at 10.10 s credits that
                    // source, but an error at 10.20 s does not; negative gaps are rejected.
                    if (lastSourceT >= 0 && t - lastSourceT >= 0 && t - lastSourceT <= 0.15)
                    {
                        if (!culpritCount.TryGetValue(key, out var cc)) culpritCount[key] = cc = new();
                        cc[lastSource] = cc.TryGetValue(lastSource, out var n) ? n + 1 : 1;
                    }

                    // Later sightings only add to the count, except that an empty or "probably"
                    // culprit is replaced by a definite one; the label always stays the first one.
                    repeated[key] = repeated.TryGetValue(key, out var e)
                        ? (e.count + 1, (e.mod.Length == 0 || e.mod.StartsWith("probably")) && culprit.Length > 0 && !culprit.StartsWith("probably") ? culprit : (e.mod.Length == 0 ? culprit : e.mod), e.exact)
                        : (1, culprit, label);
                }
                else if (!unityLike && !isErr && !isWarn)
                {
                    // A plain message from a mod becomes the new candidate source for errors that
                    // follow it.
                    lastSource = head; lastSourceT = t;
                    var mk = head + "|" + Regex.Replace(first, @"[-0-9.,]+", "#");
                    fromSource[mk] = fromSource.TryGetValue(mk, out var e2) ? (e2.count + 1, e2.label, e2.exact) : (1, head, Regex.Replace(first, @"^\[[^\]]+\]\s*", ""));
                }
            }

            // Broken spawned NPCs throw from game code, so the loudest pattern can match several mods. A busy NPC
            // system's own entry is allowed to point at the mod doing the spawning.
            string? npcMod = null; int npcCount = 0;
            // A candidate needs at least 3 credits and at least 80% of the pattern's count, so 100
            // errors need 80. npcMod ends as the last qualifier, and npcCount as the largest count.
            foreach (var (key, v) in repeated)
                if (v.exact.Contains("ScheduleOne.NPCs") && culpritCount.TryGetValue(key, out var cnt) && cnt.Count > 0)
                {
                    var best = cnt.OrderByDescending(q => q.Value).First();
                    if (best.Value >= 3 && best.Value >= v.count * 0.8) { npcMod = best.Key; npcCount = Math.Max(npcCount, v.count); }
                }

            if (npcMod != null)
                spam.Add(($"{npcCount} NPC(s) from {npcMod} failed to set up",
                    $"The game's own NPC set-up broke on people this mod added, the moment it made them. Broken NPCs keep throwing errors while they walk around. Update or remove {npcMod}."));

            // Looks at the five most repeated messages; since they are sorted, the loop stops at
            // the first one under 50.
            foreach (var v in repeated.OrderByDescending(k => k.Value.count).Take(5))
            {
                if (v.Value.count < 50) break;
                var who = v.Value.mod;
                // With no culprit, the same 3-hit and 80% test picks the mod that logged just
                // before.
                if (who.Length == 0 && culpritCount.TryGetValue(v.Key, out var cc2) && cc2.Count > 0)
                {
                    var best = cc2.OrderByDescending(q => q.Value).First();
                    if (best.Value >= 3 && best.Value >= v.Value.count * 0.8)
                        who = "probably " + best.Key + ", it breaks the moment that mod works";
                }
                if (who.Length == 0 && npcMod != null && (v.Value.exact.Contains("ScheduleOne.NPCs") || v.Value.exact.Contains("Weather.EnvironmentManager")))
                    who = "likely the broken NPCs from " + npcMod;
                // Used when neither a stack frame, a preceding source nor the NPC fallback names
                // anyone.
                if (who.Length == 0) who = "the game, no mod named in the error";
                spam.Add(($"Repeated {v.Value.count} times ({who})", $"\"{Short(v.Value.exact, 150)}\". A message this often can slow the game. If it names a mod, update or remove that mod."));
            }

            // Reports at most the two chattiest plain sources, each only at 300 lines or more.
            foreach (var s in fromSource.OrderByDescending(k => k.Value.count).Take(2))
            {
                if (s.Value.count < 300) break;
                spam.Add(($"{s.Value.label} logged the same line {s.Value.count} times", $"\"{Short(s.Value.exact, 110)}\". A mod writing to the log this often can slow the game a little. Update that mod."));
            }
        }
        catch { /* an unusual log isn't worth the whole tab */ }
    }

    // The game side is holding its log file open, so read it the same way it was opened.
    private static string ReadShared(string path)
    {
        // ReadWrite and Delete sharing lets the open succeed while the writer still holds the
        // file.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var sr = new StreamReader(fs);
        return sr.ReadToEnd();
    }

    // ----- report -----
    private static void Write(string[] dlls, Dictionary<string, List<string>> names, string ml)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ReportPath)!);
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Mod Doctor report (EldeLio)  " + CheckedAt.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine("MelonLoader " + ml + "   Mods folder: " + MelonEnvironment.ModsDirectory);
            sb.AppendLine();
            foreach (var f in Found)
                sb.AppendLine((f.Level == 2 ? "[PROBLEM] " : f.Level == 1 ? "[WARNING] " : "[OK] ") + f.Title + Environment.NewLine + "          " + f.Fix);
            sb.AppendLine();
            sb.AppendLine("Mods loaded (" + MelonBase.RegisteredMelons.Count() + "):");
            foreach (var m in MelonBase.RegisteredMelons)
                try { sb.AppendLine("  " + m.Info.Name + " " + m.Info.Version + " by " + m.Info.Author); } catch { }
            sb.AppendLine();
            sb.AppendLine("Files in Mods (" + dlls.Length + "):");
            foreach (var kv in names.OrderBy(k => k.Key))
                sb.AppendLine("  " + string.Join(", ", kv.Value) + (kv.Value.Count == 1 && !kv.Value[0].StartsWith(kv.Key, StringComparison.OrdinalIgnoreCase) ? "   (" + kv.Key + ")" : ""));
            // Overwrites the previous report on every run.
            File.WriteAllText(ReportPath, sb.ToString());
        }
        catch (Exception e) { MelonLogger.Warning("Mod Doctor: couldn't write the report (" + e.Message + ")."); }
    }

    // ----- helpers -----
    private static void Add(int level, string title, string fix) => Found.Add(new Finding { Level = level, Title = title, Fix = fix });
    /// <summary>
    /// Keeps n characters in total: a 70-character string with n = 60 gives 57 characters plus
    /// "..."; null gives "".
    /// </summary>
    private static string Short(string s, int n) => s == null ? "" : s.Length > n ? s[..(n - 3)] + "..." : s;
    /// <summary>
    /// Drops the namespace prefix and splits camel case, so "HoldTheFort" becomes "Hold The Fort".
    /// </summary>
    private static string Pretty(string asm) => Regex.Replace(asm.Replace("EldeLio.", ""), "(?<=[a-z])(?=[A-Z])", " ");
    // "HomeBrew.EldeLio.DrugPack.dll" is the pack bundling its sibling, not a second copy of it.
    private static bool Bundled(string asm, string file)
    {
        // For asm "HoldTheFort" the tail is "HoldTheFort"; "Extra.HoldTheFort.dll" counts as
        // bundled, but "HoldTheFort.dll" equals asm and does not.
        var f = Path.GetFileNameWithoutExtension(file) ?? "";
        var tail = asm.StartsWith("EldeLio.", StringComparison.OrdinalIgnoreCase) ? asm["EldeLio.".Length..] : asm;
        return !f.Equals(asm, StringComparison.OrdinalIgnoreCase) && f.EndsWith("." + tail, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns null when the file isn't a managed assembly or can't be read.
    /// </summary>
    private static string? AsmName(string path) { try { return AssemblyName.GetAssemblyName(path).Name; } catch { return null; } }
    /// <summary>
    /// A missing or unreadable directory yields an empty array, so the check that uses it finds
    /// nothing.
    /// </summary>
    private static string[] SafeFiles(string dir, string pat, SearchOption o) { try { return Directory.Exists(dir) ? Directory.GetFiles(dir, pat, o) : Array.Empty<string>(); } catch { return Array.Empty<string>(); } }
    private static string[] SafeDirs(string dir) { try { return Directory.Exists(dir) ? Directory.GetDirectories(dir) : Array.Empty<string>(); } catch { return Array.Empty<string>(); } }
}
