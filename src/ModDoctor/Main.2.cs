/*
 * Diagnoses a mod installation and records each issue as a Finding in the shared Found list. Run
 * scans top-level DLLs in Mods, Mods subfolders, the game root and Plugins, reading assembly names
 * to spot missing, duplicate or misplaced libraries. It then reads the newest MelonLoader log for
 * load failures and repeated errors. Run executes once after initialisation and again 60 seconds
 * after the Main scene loads; each time it clears Found, sorts problems first and rewrites the
 * text report under UserData. File and log access is wrapped, so a failure skips that check
 * instead of stopping the scan.
 */
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System;
using S1API.PhoneApp;
using Schedule2;
using Schedule2.Game;

namespace ModDoctor
{
    /// <summary>
    /// Level 2 is a problem, 1 a warning and 0 the all-clear; Write maps them to the [PROBLEM],
    /// [WARNING] and [OK] prefixes.
    /// </summary>
    sealed class Finding { public int Level; public string Title, Fix; }

    public sealed class Main : MelonMod
    {
        /// <summary>
        /// Rebuilt from empty on every Run; it is internal, so other code can read the latest
        /// results.
        /// </summary>
        internal static readonly List<Finding> Found = new List<Finding>();
        /// <summary>
        /// Unscaled time at which to run again. The value -1, or any value not above zero, means no
        /// recheck is pending.
        /// </summary>
        static float _recheckAt = -1f;

        // Bundle assemblies and the standalone mods each of them already contains.
        static readonly (string asm, string who, string[] singles)[] Packs =
        {
            ("HoldTheFort", "Fortify Your Base", new[] {
                "EldeLio.GameRoom", "EldeLio.PlayerPiano", "EldeLio.HomeBar",
                "EldeLio.HomeGym", "EldeLio.FoodTruck", "EldeLio.NeonSigns",
                "EldeLio.SecurityCameras", "EldeLio.PerformanceBoost"}),
            ("EldeLio.DrugPack", "Drug Pack", new[] {
                "EldeLio.AngelDustLab", "EldeLio.DmtLab", "EldeLio.EdiblesKitchen",
                "EldeLio.HomeBrew", "EldeLio.LsdLab", "EldeLio.PillPress",
                "EldeLio.PoppyLab", "EldeLio.PreRollShop", "EldeLio.TobaccoBarn",
                "EldeLio.VapeLab"}),
        };
        // mod -> assembly it requires, and that assembly's display name
        static readonly (string mod, string needs, string name)[] Needs =
        {
            ("EldeLio.EndOfTheWorld", "HoldTheFort", "Fortify Your Base"),
        };
        // Log lines that don't point at a broken mod.
        static readonly string[] Noise =
        {
            "Failed to create agent",
            "SteamAPI_Init", "Steam not initialized",
            "No platform user implementation",
            "Coroutine continue failure",
            "The referenced script",
            "BoxColliders does not support negative",
        };

        /// <summary>
        /// The counts are taken after Run has sorted the findings and written the report, so this
        /// log line matches the file.
        /// </summary>
        public override void OnLateInitializeMelon()
        {
            Run();
            LoggerInstance.Msg($"Mod Doctor: {Found.Count(f => f.Level == 2)} problem(s), {Found.Count(f => f.Level == 1)} warning(s). " +
                               "Full report: UserData/EldeLio/ModDoctor.txt (also in the Mod Doctor phone app).");
        }

        // Check again a minute after the Main scene has loaded.
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // Loading Main again before the timer fires pushes the recheck back to 60 seconds
            // after the latest load. Unscaled time keeps the delay in real seconds even when the
            // game's time scale changes.
            if (sceneName == "Main") _recheckAt = Time.unscaledTime + 60f;
        }

        public override void OnUpdate()
        {
            if (_recheckAt > 0 && Time.unscaledTime >= _recheckAt)
            {
                // Cleared before Run, so the check fires only once per scene load.
                _recheckAt = -1f;
                Run();
            }
            // Called every frame regardless of the recheck state; any exception from it is
            // discarded so the update loop keeps running.
            try { DoctorApp.Tick(); } catch { }
        }

        /// <summary>
        /// Runs every check in a fixed order, appending to Found. The all-clear entry depends on
        /// every earlier check having run, and the sort and report write must come last.
        /// </summary>
        internal static void Run()
        {
            Found.Clear();
            CheckedAt = DateTime.Now;
            string dir = MelonEnvironment.ModsDirectory;
            string pluginsDir = Path.Combine(MelonEnvironment.GameRootDirectory, "Plugins");
            // Only top-level DLLs count as installed mods; DLLs in subfolders are reported
            // separately further down.
            var dlls = SafeFiles(dir, "*.dll", SearchOption.TopDirectoryOnly);

            // assembly name -> files (almost always 1; more than 1 IS the problem)
            var names = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            bool Has(string asm) => names.ContainsKey(asm);
            foreach (var f in dlls)
            {
                // Files that are not readable .NET assemblies fall back to their file name. Two
                // copies of one mod under different file names still share a key, and the key
                // comparison ignores case.
                var asm = AsmName(f) ?? Path.GetFileNameWithoutExtension(f);
                if (!names.TryGetValue(asm, out var l)) names[asm] = l = new List<string>();
                l.Add(Path.GetFileName(f));
            }

            // ---- MelonLoader version
            string ml = "?";
            try { ml = MelonLoader.Properties.BuildInfo.Version; } catch { }
            // Only the first x.y.z in the version string is compared; for example, 0.6.5 taken
            // from a pre-release tag is below 0.7.0 and raises a problem. When the version can't
            // be read, ml stays ?, the match is empty, TryParse fails and no finding is added.
            if (System.Version.TryParse(Regex.Match(ml, @"\d+\.\d+\.\d+").Value, out var v) && v < new System.Version(0, 7, 0))
                Add(2, "MelonLoader " + ml + " is too old",
                    "Install MelonLoader 0.7.0 or newer (the Schedule I mods are built for it).");

            // ---- S1API: missing, or more than one copy
            if (!(names.Keys.Any(k => k.StartsWith("S1API", StringComparison.OrdinalIgnoreCase)) ||
                  MelonBase.RegisteredMelons.Any(m => m.Info?.Name?.IndexOf("S1API", StringComparison.OrdinalIgnoreCase) >= 0)))
                Add(2, "S1API is missing", "Almost every Schedule I mod needs S1API. Download S1API (the Bars fork) and put its DLL in your Mods folder.");
            // Counts distinct assembly names starting with S1API. Two files with an identical
            // S1API assembly name share one key, so they are caught by the per-name duplicate
            // check below instead.
            if (names.Keys.Count(k => k.StartsWith("S1API", StringComparison.OrdinalIgnoreCase)) > 1)
                Add(2, "More than one S1API", "Keep one S1API DLL in Mods and delete the others: " +
                    string.Join(", ", names.Where(k => k.Key.StartsWith("S1API", StringComparison.OrdinalIgnoreCase)).SelectMany(k => k.Value)) + ".");

            // ---- a bundle together with a mod it already contains
            foreach (var (asm, who, singles) in Packs)
                if (Has(asm))
                    foreach (var p in singles)
                        if (Has(p))
                            Add(2, Pretty(p) + " is already in " + who,
                                $"Delete {string.Join(", ", names[p])} from Mods. {who} already has it, and having both doubles items in shops and causes errors.");

            // A mod whose required assembly is absent is a problem. The fix names that mod's own
            // files so the user can remove it instead.
            foreach (var (mod, other, name) in Needs)
                if (Has(mod) && !Has(other))
                    Add(2, Pretty(mod) + " needs " + name, $"Install {name} too, or remove {string.Join(", ", names[mod])}.");

            // Two or more files resolving to the same assembly name mean the same mod would be
            // loaded more than once.
            foreach (var kv in names)
                if (kv.Value.Count > 1)
                    Add(2, Pretty(kv.Key) + " is in Mods " + kv.Value.Count + " times",
                        "Keep the newest one and delete the rest: " + string.Join(", ", kv.Value) + ".");

            // (1), copy, Copy 2 - same mod twice under different names
            foreach (var f in dlls)
            {
                var n = Path.GetFileNameWithoutExtension(f);
                // Matches names ending in (1), -copy, _Copy 2 and similar. It also matches names
                // still ending in .dll after the extension is stripped, as in Foo.dll.dll. These
                // are only level 1, and the fix text leaves it to the user to decide whether
                // another copy exists.
                if (Regex.IsMatch(n, @"\(\d+\)$|[ _-]copy$|[ _-]Copy \d+$|\.dll$", RegexOptions.IgnoreCase))
                    Add(1, Path.GetFileName(f) + " looks like a duplicate download",
                        "If you already have this mod, delete this file. Browsers add \"(1)\" when you download a file twice.");
            }

            // ---- archives left in Mods
            foreach (var f in SafeFiles(dir, "*.*", SearchOption.TopDirectoryOnly)
                         .Where(p => p.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
                                     p.EndsWith(".rar", StringComparison.OrdinalIgnoreCase) ||
                                     p.EndsWith(".7z", StringComparison.OrdinalIgnoreCase)))
                Add(2, Path.GetFileName(f) + " is still zipped",
                    "Mods can't load from a zip. Open it and put the .dll files straight into Mods, then delete the zip.");

            // ---- DLLs in subfolders of Mods are not loaded
            foreach (var sub in SafeDirs(dir))
            {
                // The packs folder and folders whose names start with a dot are skipped; every
                // other subfolder is searched recursively.
                string sn = Path.GetFileName(sub);
                if (sn.Equals("packs", StringComparison.OrdinalIgnoreCase) || sn.StartsWith(".")) continue;
                var strays = SafeFiles(sub, "*.dll", SearchOption.AllDirectories);
                if (strays.Length > 0)
                    Add(2, "DLLs inside Mods\\" + sn + " won't load",
                        "MelonLoader only loads DLLs sitting directly in Mods. Move " +
                        string.Join(", ", strays.Take(4).Select(Path.GetFileName)) + (strays.Length > 4 ? " and others" : "") + " up into Mods.");
            }

            // ---- mods in the game folder or in Plugins
            foreach (var f in SafeFiles(MelonEnvironment.GameRootDirectory, "*.dll", SearchOption.TopDirectoryOnly))
            {
                var n = AsmName(f) ?? "";
                // Only names with the shared mod prefix, HoldTheFort or S1API are flagged; any
                // other DLL in the game root is left alone.
                if (n.StartsWith("EldeLio.") || n == "HoldTheFort" || n.StartsWith("S1API"))
                    Add(2, Path.GetFileName(f) + " is in the game folder, not Mods",
                        "Move it into the Mods folder (Schedule I\\Mods).");
            }
            foreach (var f in SafeFiles(pluginsDir, "*.dll", SearchOption.TopDirectoryOnly))
            {
                var n = AsmName(f) ?? "";
                // Unlike the game-root check, an S1API DLL in Plugins is not flagged.
                if (n.StartsWith("EldeLio.") || n == "HoldTheFort")
                    Add(2, Path.GetFileName(f) + " is in Plugins", "EldeLio mods go in Mods, not Plugins. Move it.");
            }

            // ---- load failures and repeated messages from the MelonLoader log
            ReadLog(out var failed, out var spam);
            // Log findings are added before the all-clear test, so a problem found only in the log
            // still suppresses the No problems found entry.
            foreach (var x in failed) Add(2, "Failed to load: " + x.title, x.fix);
            foreach (var x in spam)   Add(1, x.title,                      x.fix);

            // The level 0 entry appears only when no check above added anything.
            if (Found.Count == 0)
                Add(0, "No problems found", dlls.Length + " mod file(s) checked. If something still isn't working, send UserData\\EldeLio\\ModDoctor.txt with your bug report.");

            // Sorting by descending level puts problems before warnings. The sort must follow
            // every Add so that Write and the startup message see the final order.
            Found.Sort((a, b) => b.Level.CompareTo(a.Level));
            Write(dlls, names, ml);
        }

        /// <summary>
        /// Both lists are created before the try, so callers always receive non-null lists. An
        /// exception partway through the scan leaves whatever was collected up to that point.
        /// </summary>
        static void ReadLog(out List<(string title, string fix)> failed, out List<(string title, string fix)> spam)
        {
            failed = new List<(string, string)>();
            spam = new List<(string, string)>();
            try
            {
                // The most recently written .log file in the Logs folder is used; Latest.log is
                // only the fallback when that folder has none.
                var dir = new DirectoryInfo(Path.Combine(MelonEnvironment.MelonLoaderDirectory, "Logs"));
                var latest = !dir.Exists ? null : dir.GetFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
                string txt;
                if (latest != null) txt = ReadShared(latest.FullName);
                else
                {
                    string latestLog = Path.Combine(MelonEnvironment.MelonLoaderDirectory, "Latest.log");
                    if (!File.Exists(latestLog)) return;           // nothing written yet - nothing to read
                    txt = ReadShared(latestLog);
                }
                // Splitting on \n leaves a trailing \r on Windows line endings, which the Trim
                // below removes.
                var lines = txt.Split('\n');

                // Melons or assemblies that failed to load, and mods reported as incompatible.
                var seen = new HashSet<string>();
                foreach (var raw in lines)
                {
                    string l = raw.Trim();
                    var m = Regex.Match(l, @"Failed to load (?:Melon|Assembly|Mod)[^:]*[: ]+(.*)", RegexOptions.IgnoreCase);
                    if (!m.Success) m = Regex.Match(l, @"Could not load file or assembly '([^',]+)", RegexOptions.IgnoreCase);
                    // The set keeps each failing name reported once even when the log repeats it.
                    // The first pattern takes everything after the colon; the second takes the
                    // assembly name up to its first quote or comma.
                    if (m.Success && seen.Add(m.Groups[1].Value))
                        failed.Add((Short(m.Groups[1].Value, 60),
                            "The mod is probably built for a different game or MelonLoader version, or needs another mod. Update it, or check its page for what it needs."));

                    var inc = Regex.Match(l, @"\[(?![0-9:.]+\])([^\]]+)\].*(?:is not compatible|Incompatible|requires a newer)", RegexOptions.IgnoreCase);
                    // The inc prefix keeps incompatibility keys apart from load-failure keys in
                    // the shared set, so one mod can be reported under both.
                    if (inc.Success && seen.Add("inc" + inc.Groups[1].Value))
                        failed.Add((inc.Groups[1].Value, "MelonLoader says it isn't compatible with this game version. Update it."));
                }

                // Group repeated error/warning lines; the most frequent ones seen at least 50 times become warnings.
                var repeated = new Dictionary<string, (int n, string src, string msg)>();
                foreach (var raw in lines)
                {
                    string l = raw.Trim();
                    // Any line containing Exception counts as an error, including stack-trace
                    // lines.
                    bool isErr = l.Contains("[ERROR]") || l.Contains("[Unity Error]") || l.Contains("Exception");
                    bool isWarn = l.Contains("[WARNING]") || l.Contains("[Unity Warning]");
                    if (!isErr && !isWarn) continue;
                    if (Noise.Any(z => l.Contains(z))) continue;
                    // Strips a leading timestamp such as [12:34:56.789] so that the next bracket
                    // is the source tag, for example [SomeMod].
                    string body = Regex.Replace(l, @"^\[[0-9:.]+\]\s*", "");
                    string src = Regex.Match(body, @"^\[([^\]]+)\]").Groups[1].Value;
                    // Runs of digits, signs, dots and commas become #, so "Index 7 out of range"
                    // and "Index 12 out of range" share one key. The first message seen for a key
                    // is kept for display.
                    string key = Regex.Replace(body, @"[-0-9.,]+", "#");
                    repeated[key] = repeated.TryGetValue(key, out var cur) ? (cur.n + 1, cur.src, cur.msg) : (1, src, body);
                }
                // Only the five most frequent keys are considered. Because they arrive in
                // descending order, the loop stops at the first one under 50.
                foreach (var kv in repeated.OrderByDescending(k => k.Value.n).Take(5))
                {
                    if (kv.Value.n < 50) break;
                    // Generic tags such as Unity..., ERROR or WARNING, or no tag at all, don't
                    // name a mod, so a neutral phrase is shown instead.
                    string who = string.IsNullOrEmpty(kv.Value.src) || kv.Value.src.StartsWith("Unity") || kv.Value.src == "ERROR" || kv.Value.src == "WARNING" ? "the game or a mod" : kv.Value.src;
                    spam.Add(("Repeated " + kv.Value.n + " times (" + who + ")",
                        "\"" + Short(kv.Value.msg, 110) + "\". A message this often can slow the game. If it names a mod, update or remove that mod."));
                }
            }
            catch { }
        }

        // Reads a file that another process may still hold open for writing.
        static string ReadShared(string path)
        {
            // FileShare.ReadWrite and Delete let the open succeed while the loader is still
            // writing to the log.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs);
            return sr.ReadToEnd();
        }

        /// <summary>
        /// Builds the whole report in memory and writes it in one call, replacing any earlier
        /// report. Any failure, including an unwritable folder, is only logged as a warning.
        /// </summary>
        static void Write(string[] dlls, Dictionary<string, List<string>> names, string ml)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ReportPath));
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("Mod Doctor report (EldeLio)  " + CheckedAt.ToString("yyyy-MM-dd HH:mm"));
                sb.AppendLine("MelonLoader " + ml + "   Mods folder: " + MelonEnvironment.ModsDirectory);
                sb.AppendLine();
                foreach (var f in Found)
                    sb.AppendLine((f.Level == 2 ? "[PROBLEM] " : f.Level == 1 ? "[WARNING] " : "[OK] ") + f.Title + Environment.NewLine + "          " + f.Fix);
                sb.AppendLine();
                // Lists every registered melon. An entry whose Info can't be read is skipped by
                // its own catch rather than ending the report.
                sb.AppendLine("Mods loaded (" + MelonBase.RegisteredMelons.Count() + "):");
                foreach (var m in MelonBase.RegisteredMelons)
                    try { sb.AppendLine("  " + m.Info.Name + " " + m.Info.Version + " by " + m.Info.Author); } catch { }
                sb.AppendLine();
                sb.AppendLine("Files in Mods (" + dlls.Length + "):");
                foreach (var kv in names.OrderBy(k => k.Key))
                    sb.AppendLine("  " + string.Join(", ", kv.Value) + (kv.Value.Count == 1 && !kv.Value[0].StartsWith(kv.Key, StringComparison.OrdinalIgnoreCase) ? "   (" + kv.Key + ")" : ""));
                File.WriteAllText(ReportPath, sb.ToString());
            }
            catch (Exception e) { MelonLogger.Warning("Mod Doctor: couldn't write the report (" + e.Message + ")."); }
        }

        /// <summary>
        /// Recomputed from UserData on each access; Write creates the folder before writing.
        /// </summary>
        internal static string ReportPath => Path.Combine(MelonEnvironment.UserDataDirectory, "EldeLio", "ModDoctor.txt");
        /// <summary>
        /// Set at the start of each Run and printed in the report header.
        /// </summary>
        internal static DateTime CheckedAt;

        static void Add(int level, string title, string fix) => Found.Add(new Finding { Level = level, Title = title, Fix = fix });
        /// <summary>
        /// Returns at most n characters: a 70-character string with n = 60 keeps the first 57 and
        /// adds "...", and null becomes empty.
        /// </summary>
        static string Short(string s, int n) => s == null ? "" : s.Length > n ? s.Substring(0, n - 3) + "..." : s;
        /// <summary>
        /// Drops the prefix and inserts a space before each capital that follows a lowercase
        /// letter, so PillPress becomes Pill Press and HoldTheFort becomes Hold The Fort.
        /// </summary>
        static string Pretty(string asm) => Regex.Replace(asm.Replace("EldeLio.", ""), "(?<=[a-z])(?=[A-Z])", " ");
        /// <summary>
        /// Reads the assembly name from the file's metadata without loading it into the process;
        /// returns null for anything that isn't a readable .NET assembly.
        /// </summary>
        static string AsmName(string path) { try { return AssemblyName.GetAssemblyName(path).Name; } catch { return null; } }
        /// <summary>
        /// A missing or unreadable folder yields an empty array, so a check over it simply finds
        /// nothing.
        /// </summary>
        static string[] SafeFiles(string dir, string pat, SearchOption o) { try { return Directory.Exists(dir) ? Directory.GetFiles(dir, pat, o) : new string[0]; } catch { return new string[0]; } }
        static string[] SafeDirs(string dir) { try { return Directory.Exists(dir) ? Directory.GetDirectories(dir) : new string[0]; } catch { return new string[0]; } }
    }
}
