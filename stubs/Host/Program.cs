/*
 * The start: a stand-in for the game with MelonLoader and S1API. It does the host's part and no
 * more: points MelonEnvironment at a game folder, loads the mod assembly, creates and registers
 * the melon named by its MelonInfo, builds every PhoneApp the mod has, loads the "Main" scene and
 * lets unscaled time run past the 60 s recheck.
 * Usage: Host GAME_FOLDER [--click LABEL]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MelonLoader;
using MelonLoader.Utils;
using S1API.PhoneApp;
using UnityEngine;
using UnityEngine.UI;

namespace Host;

public sealed class Game
{
    public readonly MelonBase Melon;
    public readonly List<(PhoneApp app, GameObject container)> Apps = new();

    // Loads the mod as MelonLoader does, then lets S1API build each phone app's screen.
    public Game(string folder)
    {
        MelonEnvironment.GameRootDirectory = Path.GetFullPath(folder);
        var asm = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ModDoctor.dll"));
        var info = asm.GetCustomAttribute<MelonInfoAttribute>() ?? throw new InvalidOperationException("The mod has no MelonInfo.");
        Melon = (MelonBase)Activator.CreateInstance(info.SystemType)!;
        Melon.Register(info);
        Melon.OnLateInitializeMelon();
        foreach (var t in asm.GetTypes().Where(t => t.IsSubclassOf(typeof(PhoneApp)) && !t.IsAbstract))
        {
            var app = (PhoneApp)Activator.CreateInstance(t)!;
            var container = new GameObject(app.AppName);
            app.OnCreatedUI(container);
            Apps.Add((app, container));
        }
    }

    public void LoadMain() => Melon.OnSceneWasLoaded(1, "Main");

    // Steps unscaled time one second a frame for the given seconds.
    public void Wait(float seconds)
    {
        for (var end = UnityEngine.Time.unscaledTime + seconds; UnityEngine.Time.unscaledTime < end;)
        {
            UnityEngine.Time.unscaledTime += 1f;
            Melon.OnUpdate();
        }
    }

    // Every Text under the apps' containers, and each Button as "[label]".
    public List<string> Texts()
    {
        var lines = new List<string>();
        foreach (var (_, c) in Apps) Walk(c.transform, lines);
        return lines;
    }

    private static void Walk(UnityEngine.Transform t, List<string> lines)
    {
        var button = t.gameObject.GetComponent<Button>();
        if (button != null) { lines.Add("[" + Label(t) + "]"); return; }
        var text = t.gameObject.GetComponent<Text>();
        if (text != null) lines.Add(text.text);
        for (var i = 0; i < t.childCount; i++) Walk(t.GetChild(i), lines);
    }

    private static string Label(UnityEngine.Transform t) => t.childCount > 0 ? t.GetChild(0).gameObject.GetComponent<Text>()?.text ?? "" : "";

    // Invokes the onClick of the first button with this label.
    public void Click(string label)
    {
        var button = Apps.SelectMany(a => Buttons(a.container.transform)).FirstOrDefault(b => Label(b.transform) == label)
            ?? throw new ArgumentException("No button " + label);
        button.onClick.Invoke();
    }

    private static IEnumerable<Button> Buttons(UnityEngine.Transform t)
    {
        var b = t.gameObject.GetComponent<Button>();
        if (b != null) yield return b;
        for (var i = 0; i < t.childCount; i++) foreach (var c in Buttons(t.GetChild(i))) yield return c;
    }
}

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0) { Console.Error.WriteLine("Usage: Host GAME_FOLDER [--click LABEL]"); return 2; }
        var game = new Game(args[0]);
        if (game.Apps.Count == 0) Console.WriteLine("No phone app found in the mod.");
        foreach (var (app, _) in game.Apps)
            Console.WriteLine($"Phone app: {app.AppTitle} (icon label {app.IconLabel}, icon sprite: {(app.IconSprite != null ? "yes" : "no")})");
        Print("App screen", game);
        game.LoadMain();
        game.Wait(61);
        Print("App screen after the recheck", game);
        var click = Array.IndexOf(args, "--click");
        if (click > 0 && click + 1 < args.Length)
        {
            game.Click(args[click + 1]);
            Print("App screen after clicking " + args[click + 1], game);
        }
        return 0;
    }

    private static void Print(string heading, Game game)
    {
        Console.WriteLine("--- " + heading + " ---");
        foreach (var l in game.Texts()) Console.WriteLine(l);
    }
}
