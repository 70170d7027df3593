/*
 * The Mod Doctor phone app. S1API finds this PhoneApp subclass and calls OnCreatedUI; the screen
 * shows the last check's findings with their fixes, and a button reruns the check. Tick, called
 * from Main.OnUpdate, redraws the body after the recheck.
 */
using System;
using System.Linq;
using S1API.PhoneApp;
using Schedule2.Game;
using UnityEngine;
using UnityEngine.UI;

namespace ModDoctor;

public sealed class DoctorApp : PhoneApp
{
    // Null until the phone has built the app's UI.
    private static Text? _body;
    // The CheckedAt that the body shows, so Tick redraws only after a new Run.
    private static DateTime _drawn;

    protected override string AppName => "Mod Doctor";
    protected override string AppTitle => "Mod Doctor";
    protected override string IconLabel => "Doctor";
    protected override string IconFileName => "ModDoctor.png";
    protected override Sprite? IconSprite => AppUi.Icon("MD", new Color(0.2f, 0.45f, 0.7f));

    protected override void OnCreatedUI(GameObject container)
    {
        AppUi.Title(container.transform, "Mod Doctor");
        _body = AppUi.Body(container.transform, 56, 560);
        AppUi.Btn(container.transform, "Check again", 16, 16, 160, new Color(0.3f, 0.6f, 0.3f), () => { Main.Run(); Draw(); });
        Draw();
    }

    internal static void Tick() { if (_body != null && Main.CheckedAt != _drawn) Draw(); }

    // The same prefixes as the report, each finding followed by its fix.
    private static void Draw()
    {
        if (_body == null) return;
        _drawn = Main.CheckedAt;
        _body.text = "Checked " + Main.CheckedAt.ToString("yyyy-MM-dd HH:mm") + "\n\n" +
            string.Concat(Main.Found.Select(f => (f.Level == 2 ? "[PROBLEM] " : f.Level == 1 ? "[WARNING] " : "[OK] ") + f.Title + "\n    " + f.Fix + "\n")) +
            "\nFull report: " + Main.ReportPath;
    }
}
