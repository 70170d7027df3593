/*
 * Stand-in for S1API (the library mod that gives mods a phone app): only the members that src/
 * calls. The app's members are internal to the example start, which plays the phone's part.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace S1API.PhoneApp
{
    public abstract class PhoneApp
    {
        protected internal abstract string AppName { get; }
        protected internal abstract string AppTitle { get; }
        protected internal abstract string IconLabel { get; }
        protected internal abstract string IconFileName { get; }
        // Used for the home-screen icon when set; otherwise IconFileName is loaded.
        protected internal virtual Sprite? IconSprite => null;
        protected internal abstract void OnCreatedUI(GameObject container);
    }
}

namespace S1API.UI
{
    public static class UIFactory
    {
        // A Text on a new child GameObject of parent.
        public static Text Text(string name, string text, Transform parent, int size, TextAnchor anchor, FontStyle style = FontStyle.Normal)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<RectTransform>();
            var t = go.AddComponent<Text>();
            t.text = text; t.fontSize = size; t.alignment = anchor; t.fontStyle = style;
            return t;
        }
    }
}

namespace S1API.Utils
{
    public static class EventHelper
    {
        public static void AddListener(Action action, UnityEvent unityEvent) => unityEvent.AddListener(new UnityAction(action));
    }
}
