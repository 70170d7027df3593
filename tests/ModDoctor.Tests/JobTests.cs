/*
 * Each test builds a temporary game folder with Helpers.Folder and starts the mod through Host's
 * Game, which registers the melon, initializes it and builds its phone app. Then it checks the
 * mod's console output, Main.Found, the report file, the recheck timing or the app screen. Main
 * keeps its results in statics, so each assertion reads what the most recent Start, Click or
 * recheck left there.
 */
using System;
using System.IO;
using System.Linq;
using Host;
using MelonLoader.Properties;
using Xunit;
using static ModDoctor.Tests.Helpers;

namespace ModDoctor.Tests;

// One test a job, through the start's Game as the host joins the mod.
public class JobTests
{
    // Starts the game on a folder and returns what the mod logged.
    static string Start(string dir, out Game game)
    {
        // The mod's logger writes to Console, so the output is captured while Game is constructed;
        // the finally block restores the real Console.Out even if construction throws.
        var was = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { game = new Game(dir); } finally { Console.SetOut(was); }
        return log.ToString();
    }

    [Fact]
    public void Startup_diagnosis_flags_a_duplicate_and_an_old_loader_and_clears_a_clean_folder()
    {
        // A Mods folder holding only an empty S1API.dll gives no problems or warnings, and Found
        // then holds a single "No problems found" entry.
        Assert.Contains("Mod Doctor: 0 problem(s), 0 warning(s).", Start(Folder("Mods/S1API.dll"), out _));
        Assert.Equal("No problems found", Main.Found.Single().Title);

        // BuildInfo.Version is a static field, so it is put back in the finally block or every
        // later test would see the old loader.
        BuildInfo.Version = "0.6.5-ci";
        // Two files whose assemblies are both named Tool, next to an old loader, give three
        // findings: two problems and one warning.
        try { Assert.Contains("Mod Doctor: 2 problem(s), 1 warning(s).", Start(Folder("Mods/S1API.dll", "Mods/Tool.dll=Tool", "Mods/Tool (1).dll=Tool"), out _)); }
        finally { BuildInfo.Version = "0.7.0"; }
        // OrderBy on StartsWith("Tool (") sorts false before true, so the duplicate-download title
        // goes last and the check does not depend on Found's order.
        Assert.Equal(new[] { "MelonLoader 0.6.5-ci is too old", "Tool is in Mods 2 times", "Tool (1).dll looks like a duplicate download" },
            Main.Found.Select(f => f.Title).OrderBy(t => t.StartsWith("Tool (")).ThenBy(t => t));
    }

    [Fact]
    public void Log_analysis_reads_the_newest_log()
    {
        var dir = Folder("Mods/S1API.dll");
        Directory.CreateDirectory(Path.Combine(dir, "MelonLoader/Logs"));
        File.WriteAllText(Path.Combine(dir, "MelonLoader/Latest.log"), T(1) + " [ERROR] Failed to load Melon: Ignored.dll");
        File.WriteAllText(Path.Combine(dir, "MelonLoader/Logs/old.log"), T(1) + " [ERROR] Failed to load Melon: Old.dll");
        // Backdating old.log by an hour makes new.log the newest file under Logs; only its failure
        // is reported, and neither Old.dll nor the Ignored.dll line in Latest.log appears.
        File.SetLastWriteTimeUtc(Path.Combine(dir, "MelonLoader/Logs/old.log"), DateTime.UtcNow.AddHours(-1));
        File.WriteAllText(Path.Combine(dir, "MelonLoader/Logs/new.log"), T(1) + " [ERROR] Failed to load Melon: Broken.dll");
        Start(dir, out _);
        Assert.Equal("Failed to load: Broken.dll", Main.Found.Single().Title);
    }

    [Fact]
    public void Report_lists_findings_loaded_mods_and_files()
    {
        var dir = Folder("Mods/S1API.dll", "Mods/Old.zip");
        Start(dir, out _);
        var report = File.ReadAllText(Path.Combine(dir, "UserData/EldeLio/ModDoctor.txt"));
        Assert.Contains("[PROBLEM] Old.zip is still zipped", report);
        Assert.Matches(@"Mods loaded \(\d+\):\s+  Mod Doctor 1\.0\.0 by EldeLio", report);
        // Old.zip is also in Mods, yet the listing counts only S1API.dll, so the archive is left
        // out of it.
        Assert.Contains("Files in Mods (1):" + Environment.NewLine + "  S1API.dll", report);
    }

    [Fact]
    public void Recheck_runs_once_60_seconds_after_the_last_Main_load()
    {
        var dir = Folder("Mods/S1API.dll");
        var report = Path.Combine(dir, "UserData/EldeLio/ModDoctor.txt");
        Start(dir, out var game);
        // The startup check has already written the report, so it is deleted here; from now on,
        // only a recheck can bring it back.
        File.Delete(report);
        game.LoadMain();
        game.Wait(30);
        // A second Main load 30 s after the first restarts the countdown: 59 s later there is
        // still no report, and it appears only after 2 more seconds.
        game.LoadMain();
        game.Wait(59);
        Assert.False(File.Exists(report));
        game.Wait(2);
        Assert.True(File.Exists(report));
        File.Delete(report);
        // Another 120 s with no new Main load writes nothing, so one load gives one recheck.
        game.Wait(120);
        Assert.False(File.Exists(report));
    }

    [Fact]
    public void Phone_app_lists_findings_and_redraws_after_a_rerun()
    {
        var dir = Folder("Mods/S1API.dll", "Mods/Old.zip");
        Start(dir, out var game);
        // Walk visits children in order, so index 0 is the title, 1 is the body and 2 is the
        // button.
        var texts = game.Texts();
        Assert.Equal("Mod Doctor", texts[0]);
        Assert.Contains("[PROBLEM] Old.zip is still zipped", texts[1]);
        Assert.EndsWith("Full report: " + Main.ReportPath, texts[1]);
        Assert.Equal("[Check again]", texts[2]);

        Put(dir, "Mods/New.rar");
        // The button runs Main.Run and then Draw, so the new archive shows at once, with no wait.
        game.Click("Check again");
        Assert.Contains("New.rar is still zipped", game.Texts()[1]);

        Put(dir, "Mods/Third.7z");
        game.LoadMain();
        // Here the body changes only through Tick, which redraws because the recheck gave a new
        // CheckedAt.
        game.Wait(61);
        Assert.Contains("Third.7z is still zipped", game.Texts()[1]);
    }
}
