/*
 * Stand-in for MelonLoader (the mod loader that hosts the game's mods): only the members that src/
 * calls, plus what the example start needs to play the loader's part. Log lines go to the console.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; Name = name; Version = version; Author = author; }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer, string name) { Developer = developer; Name = name; }
        public string Developer { get; }
        public string Name { get; }
    }

    public abstract class MelonBase
    {
        private static readonly List<MelonBase> _registered = new();
        public static IEnumerable<MelonBase> RegisteredMelons => _registered;
        public MelonInfoAttribute Info { get; internal set; } = null!;
        public MelonLogger.Instance LoggerInstance { get; internal set; } = new("");
        // Adds the melon to RegisteredMelons under its MelonInfo, as the loader does after creating it.
        public void Register(MelonInfoAttribute info) { Info = info; LoggerInstance = new(info.Name); _registered.Add(this); }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
    }

    public abstract class MelonMod : MelonBase { }

    public static class MelonLogger
    {
        public static void Warning(string s) => Console.WriteLine("[WARNING] " + s);

        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) => _name = name;
            public void Msg(string s) => Console.WriteLine($"[{_name}] {s}");
        }
    }
}

namespace MelonLoader.Utils
{
    // Every folder hangs off the game folder, which the start sets.
    public static class MelonEnvironment
    {
        public static string GameRootDirectory { get; set; } = Directory.GetCurrentDirectory();
        public static string ModsDirectory => Path.Combine(GameRootDirectory, "Mods");
        public static string UserDataDirectory => Path.Combine(GameRootDirectory, "UserData");
        public static string MelonLoaderDirectory => Path.Combine(GameRootDirectory, "MelonLoader");
    }
}

namespace MelonLoader.Properties
{
    public static class BuildInfo
    {
        // A field, not a constant, so a caller can stand in an older loader.
        public static string Version = "0.7.0";
    }
}
