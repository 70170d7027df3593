/*
 * Layout helpers for phone-app screens. They wrap S1API's text factory and S2Ui's button builder,
 * then set anchors and pivots so callers place elements with plain pixel offsets. Text is pinned
 * to the parent's top edge, buttons to its bottom-left corner, and icons are generated as textures
 * at runtime.
 */
using System;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using S1API.UI;
using S1API.Utils;
using Schedule2;

namespace Schedule2.Game
{
    // Shared UI building blocks for the phone apps.
    internal static class AppUi
    {
        // Left-aligned, wrapping body text placed `top` pixels below the top edge.
        public static Text Body(Transform parent, float top, float height, int size = 15)
        {
            var t = UIFactory.Text("Body", "", parent, size, TextAnchor.UpperLeft);
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            var r = t.rectTransform;
            r.anchorMin = new Vector2(0, 1); r.anchorMax = new Vector2(1, 1);
            r.pivot = new Vector2(0.5f, 1);
            // Anchors span the full width, so a width delta of -32 leaves 16 pixels of margin on
            // each side. The top pivot makes the negative y offset move the top edge down by
            // `top`.
            r.sizeDelta = new Vector2(-32, height);
            r.anchoredPosition = new Vector2(0, -top);
            return t;
        }

        public static Text Title(Transform parent, string s)
        {
            var t = UIFactory.Text("Title", s, parent, 26, TextAnchor.UpperCenter, FontStyle.Bold);
            var r = t.rectTransform;
            r.anchorMin = new Vector2(0, 1); r.anchorMax = new Vector2(1, 1);
            r.pivot = new Vector2(0.5f, 1);
            r.sizeDelta = new Vector2(0, 40);
            r.anchoredPosition = new Vector2(0, -8);
            t.color = new Color(0.45f, 0.83f, 0.38f);
            return t;
        }

        // Bottom-left anchored button; errors from the click handler are logged instead of thrown.
        public static Button Btn(Transform parent, string label, float x, float y, float w, Color c, Action onClick)
        {
            // Height is always 34; only the width comes from the caller.
            var (go, button, _) = S2Ui.ButtonWithLabel("Btn_" + label, label, parent, c, w, 34);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0, 0);
            rt.pivot = new Vector2(0, 0);
            rt.anchoredPosition = new Vector2(x, y);
            // Wrapping the handler keeps an exception from escaping into Unity's event dispatch;
            // it is logged as a warning prefixed with the button label instead.
            EventHelper.AddListener(() =>
            {
                try { onClick(); }
                catch (Exception e) { MelonLogger.Warning(label + ": " + e.Message); }
            }, button.onClick);
            return button;
        }

        // An icon drawn in code: a light ring on a tile of the given colour.
        public static Sprite Icon(string letters, Color bg)
        {
            const int n = 128;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Distance from the texture centre (63.5, 63.5). Pixels between 45 and 55
                    // units out form the ring; for example, (113, 64) is about 49.5 away and is
                    // painted light grey.
                    float dx = x - (n - 1) / 2f, dy = y - (n - 1) / 2f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    bool ring = Mathf.Abs(d - 50) < 5f;
                    px[y * n + x] = ring ? new Color(0.92f, 0.92f, 0.92f) : bg;
                }
            tex.SetPixels(px);
            // SetPixels only changes the CPU-side copy; Apply uploads it so the sprite shows the
            // drawn pixels.
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
        }
    }
}
