/*
 * Builds a clickable UI button from scratch: a GameObject with a coloured Image that the Button
 * uses as its target graphic, and a child text label covering the whole button.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Schedule2
{
    // Button/text helpers.
    internal static class S2Ui
    {
        /// <summary>
        /// Built-in Arial font, loaded on the first call and reused by every later label.
        /// </summary>
        static Font _font;

        internal static (GameObject go, Button button, Text label) ButtonWithLabel(
            string name, string label, Transform parent, Color bgColor,
            float width, float height)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);

            var rt  = go.AddComponent<RectTransform>();
            rt.sizeDelta = new Vector2(width, height);

            var img = go.AddComponent<Image>();
            img.color = bgColor;

            var button = go.AddComponent<Button>();
            button.targetGraphic = img;

            var textGo = new GameObject("Label");
            textGo.transform.SetParent(go.transform, false);
            // Anchors at 0 and 1 with zero offsets stretch the label over the button's full rect,
            // so MiddleCenter alignment centres the text on the button whatever size the caller
            // chose.
            var textRt = textGo.AddComponent<RectTransform>();
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = Vector2.zero;
            textRt.offsetMax = Vector2.zero;

            var text = textGo.AddComponent<Text>();
            text.text      = label;
            text.alignment = TextAnchor.MiddleCenter;
            text.fontSize  = 16;
            text.fontStyle = FontStyle.Bold;
            text.color     = Color.white;

            if (_font == null)
                _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.font = _font;

            return (go, button, text);
        }
    }
}
