using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

// Main keeps its state in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModDoctor.Tests;

static class Helpers
{
    // A made-up game folder holding the given files, empty unless given an assembly name after '='.
    public static string Folder(params string[] files)
    {
        var dir = Path.Combine(Path.GetTempPath(), "moddoctor-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "Mods"));
        foreach (var f in files) Put(dir, f);
        return dir;
    }

    // "Mods/Foo.dll=Foo" writes a real assembly named Foo; otherwise an empty file.
    public static void Put(string dir, string file)
    {
        var (rel, asm) = file.Contains('=') ? (file.Split('=')[0], file.Split('=')[1]) : (file, null);
        var path = Path.Combine(dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (asm == null) File.WriteAllText(path, "");
        else
        {
            var b = new PersistedAssemblyBuilder(new AssemblyName(asm), typeof(object).Assembly);
            b.DefineDynamicModule(asm);
            b.Save(path);
        }
    }

    // Timestamped log lines: T(3723.5) is "[01:02:03.500]".
    public static string T(double seconds) => "[" + TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss\.fff") + "]";
}
