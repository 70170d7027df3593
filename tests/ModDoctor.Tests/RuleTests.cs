/*
 * Drives Main.Parse with made-up log text and Main.Run with made-up game folders. Parse and Titles
 * flatten the results into strings so each rule can be asserted as a plain list. Log lines carry
 * timestamps from Helpers.T and are spaced one second apart by Times, so the tests can place a
 * message a set time after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader.Utils;
using Xunit;
using static ModDoctor.Tests.Helpers;

namespace ModDoctor.Tests;

// The rules that Parse and Run rest on.
public class RuleTests
{
    // What Parse found: load failures as "fail NAME", then the spam titles.
    static List<string> Parse(IEnumerable<string> lines)
    {
        var failed = new List<(string who, string why)>();
        var spam = new List<(string title, string detail)>();
        // Lines are joined with "\r\n" while messages built by Times may hold "\n", so Parse is
        // fed both line endings at once; load failures are listed before spam, whatever their
        // order in the log.
        Main.Parse(string.Join("\r\n", lines), failed, spam);
        return failed.Select(f => "fail " + f.who).Concat(spam.Select(s => s.title)).ToList();
    }

    // n copies of a message, one a second from start; each may be more than one line.
    static IEnumerable<string> Times(int n, double start, Func<double, string> message) =>
        Enumerable.Range(0, n).Select(i => message(start + i));

    static List<string> Titles(params string[] files)
    {
        // Each call points the static game root at a new temporary folder, so Run sees only the
        // given files.
        MelonEnvironment.GameRootDirectory = Folder(files);
        Main.Run();
        // Ordinal sorting puts every uppercase initial before lowercase ones, which is why "a.ZIP
        // is still zipped" follows "Foo - Copy.dll" below.
        return Main.Found.Select(f => f.Title).OrderBy(t => t, StringComparer.Ordinal).ToList();
    }

    [Fact]
    public void Load_failures_skip_could_not_load_inside_a_warning_block()
    {
        // Quiet is skipped because its "Could not load" line follows a WARNING line, while Loud
        // follows an ERROR line. Shown.dll and NewMod each appear twice but are listed once, and
        // OldMod is found on a continuation line; the order is that of first appearance.
        Assert.Equal(new[] { "fail Loud", "fail Shown.dll", "fail OldMod", "fail NewMod" }, Parse(new[]
        {
            T(1) + " [WARNING] Something went sideways",
            "  Could not load file or assembly 'Quiet, Version=1.0.0.0'",
            T(2) + " [ERROR] Something broke",
            "  Could not load file or assembly 'Loud, Version=1.0.0.0'",
            T(3) + " [WARNING] Failed to load Melon: Shown.dll",
            T(4) + " [ERROR] Failed to load Melon: Shown.dll",
            "  [OldMod] is not compatible with this game",
            T(5) + " [NewMod] is not compatible with this game",
            T(6) + " [NewMod] is not compatible with this game",
        }));
    }

    [Fact]
    public void Repeated_errors_need_50_and_name_their_culprit()
    {
        // Under 50 and noise are never reported.
        Assert.Empty(Parse(Times(49, 0, t => T(t) + " [ERROR] [Spawner] bad id " + t)
            .Concat(Times(60, 100, t => T(t) + " [ERROR] SteamAPI_Init failed"))));
        // The reporting tag.
        Assert.Equal(new[] { "Repeated 50 times (Spawner)" }, Parse(Times(50, 0, t => T(t) + " [ERROR] [Spawner] bad id " + t)));
        // The first stack frame outside the game.
        Assert.Equal(new[] { "Repeated 50 times (MyMod)" },
            Parse(Times(50, 0, t => T(t) + " [ERROR] NullReferenceException: oops\n  at ScheduleOne.Map.Tick ()\n  at MyMod.Spawner.Run () [0x0]")));
        // The mod that logged just before (0.1 s), not one 0.2 s before.
        Assert.Equal(new[] { "Repeated 50 times (probably Chatty, it breaks the moment that mod works)" },
            Parse(Times(50, 0, t => T(t) + " [Chatty] tick\n" + T(t + 0.1) + " [ERROR] boom")));
        Assert.Equal(new[] { "Repeated 50 times (the game, no mod named in the error)" },
            Parse(Times(50, 0, t => T(t) + " [Chatty] tick\n" + T(t + 0.2) + " [ERROR] boom")));
    }

    [Fact]
    public void Npc_errors_blame_the_mod_that_spawned_them()
    {
        // Three Awake failures, each 0.05 s after a Crowd line, make the NPC finding; the 50 later
        // Update errors name no mod, and they are blamed on those NPCs.
        var found = Parse(Times(3, 0, t => T(t) + " [Crowd] spawning\n" + T(t + 0.05) + " [ERROR] Exception in Awake\n  NullReferenceException: gone\n  at ScheduleOne.NPCs.NPC.Awake ()")
            .Concat(Times(50, 10, t => T(t) + " [ERROR] Exception in Update\n  at ScheduleOne.Weather.EnvironmentManager.Update ()")));
        Assert.Equal(new[] { "3 NPC(s) from Crowd failed to set up", "Repeated 50 times (likely the broken NPCs from Crowd)" }, found);
    }

    [Fact]
    public void Chatty_sources_need_300_lines_and_only_two_are_named()
    {
        Assert.Empty(Parse(Times(299, 0, t => T(t) + " [Chatty] tick 1")));
        // C also logs exactly 300 lines, but only the two largest counts are named, highest first:
        // A with 302, then B with 301.
        Assert.Equal(new[] { "A logged the same line 302 times", "B logged the same line 301 times" },
            Parse(Times(300, 0, t => T(t) + " [C] tick 1").Concat(Times(301, 0, t => T(t) + " [B] tick 2")).Concat(Times(302, 0, t => T(t) + " [A] tick 3"))));
    }

    [Fact]
    public void Archives_subfolders_and_copies_in_Mods()
    {
        // The archive check ignores case (a.ZIP), and DLLs in packs or .old give no finding. The
        // five DLLs under Deep, one of them nested, give a single finding for the folder; " -
        // Copy", " (2)" and a doubled ".dll" mark duplicate downloads.
        Assert.Equal(new[]
        {
            "Bar (2).dll looks like a duplicate download",
            "Baz.dll.dll looks like a duplicate download",
            "DLLs inside Mods\\Deep won't load",
            "Foo - Copy.dll looks like a duplicate download",
            "a.ZIP is still zipped", "b.rar is still zipped", "c.7z is still zipped",
        }, Titles("Mods/S1API.dll", "Mods/a.ZIP", "Mods/b.rar", "Mods/c.7z", "Mods/packs/p.dll", "Mods/.old/q.dll",
            "Mods/Deep/1.dll", "Mods/Deep/x/2.dll", "Mods/Deep/3.dll", "Mods/Deep/4.dll", "Mods/Deep/5.dll",
            "Mods/Foo - Copy.dll", "Mods/Bar (2).dll", "Mods/Baz.dll.dll"));
        Assert.EndsWith(" up into Mods.", Main.Found.Single(f => f.Title.StartsWith("DLLs")).Fix);
        // The fix text for Deep names some of its DLLs, then adds " and others".
        Assert.Contains(" and others", Main.Found.Single(f => f.Title.StartsWith("DLLs")).Fix);
    }

    [Fact]
    public void Packs_needs_S1API_and_misplaced_mods()
    {
        // Loose DLLs in the game folder are flagged, except Plain.dll. In Plugins, only the file
        // named EldeLio.Wrong is flagged, not S1API.dll. Two S1API files in Mods give "More than
        // one S1API", and with Fortify Your Base present, End Of The World raises no "needs"
        // finding.
        Assert.Equal(new[]
        {
            "EldeLio.Stray.dll is in the game folder, not Mods",
            "EldeLio.Wrong.dll is in Plugins",
            "Home Bar is already in Fortify Your Base",
            "More than one S1API",
            "S1API.dll is in the game folder, not Mods",
        }, Titles("Mods/HoldTheFort.dll", "Mods/EldeLio.HomeBar.dll", "Mods/Bar.HomeBar.dll=EldeLio.HomeBar", "Mods/EldeLio.EndOfTheWorld.dll",
            "Mods/S1API.dll", "Mods/S1API.Extra.dll", "EldeLio.Stray.dll=EldeLio.Stray", "S1API.dll=S1API", "Plain.dll=Plain",
            "Plugins/EldeLio.Wrong.dll=EldeLio.Wrong", "Plugins/S1API.dll=S1API"));
        // With only End Of The World in Mods, both its missing dependency and the missing S1API
        // are reported.
        Assert.Equal(new[] { "End Of The World needs Fortify Your Base", "S1API is missing" }, Titles("Mods/EldeLio.EndOfTheWorld.dll"));
    }
}
