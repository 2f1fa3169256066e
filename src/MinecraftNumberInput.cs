/*
 * Draws a single-line text field with a custom look. A grey border turns white while the field is
 * focused, and the inside is filled black. The native field underneath still handles input but
 * draws neither text nor background. A selection highlight, a blinking caret and the text are then
 * painted on top through MinecraftUi. The edited string is returned, capped at 16 characters.
 */
using UnityEngine;

namespace MineKnuckle
{
    public static class MinecraftNumberInput
    {
        private static GUIStyle style;

        public static string Draw(Rect area, string name, string value)
        {
            // The style is built on the first call and reused afterwards. Every state has a clear
            // text colour and no background, so only the custom drawing is seen.
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.textField)
                {
                    fontSize = 12,
                    padding = new RectOffset(5, 5, 4, 4)
                };
                foreach (var state in new[] { style.normal, style.hover, style.active, style.focused })
                {
                    state.textColor = Color.clear;
                    state.background = null;
                }
            }
            // Focus is matched by control name, which only works because the same name is set just
            // before the TextField call below.
            bool selected = GUI.GetNameOfFocusedControl() == name;
            MinecraftUi.Fill(area, selected ? Color.white : new Color(.45f, .45f, .45f));
            MinecraftUi.Fill(new Rect(area.x + 1f, area.y + 1f, area.width - 2f, area.height - 2f), Color.black);
            GUI.SetNextControlName(name);
            value = GUI.TextField(area, value ?? "", 16, style);
            Rect text = new Rect(area.x + 5f, area.y, area.width - 10f, area.height);
            if (selected)
            {
                var editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
                // The editor indices are clamped to the text length so the Substring calls cannot
                // go out of range.
                int cursor = Mathf.Clamp(editor.cursorIndex, 0, value.Length);
                int selection = Mathf.Clamp(editor.selectIndex, 0, value.Length);
                float first = MinecraftUi.TextWidth(value.Substring(0, Mathf.Min(cursor, selection)));
                float second = MinecraftUi.TextWidth(value.Substring(0, Mathf.Max(cursor, selection)));
                if (cursor != selection)
                    MinecraftUi.Fill(new Rect(text.x + first, area.y + 5f, second - first, 10f),
                        new Color(.2f, .3f, .6f));
                // Truncating unscaledTime*2 flips parity every 0.5 s, so the caret blinks on and
                // off even when time is scaled or paused.
                if ((int)(Time.unscaledTime * 2f) % 2 == 0)
                    MinecraftUi.Fill(new Rect(text.x + MinecraftUi.TextWidth(value.Substring(0, cursor)),
                        area.y + 5f, 1f, 10f), Color.white);
            }
            // The text is drawn last so it sits above the highlight and the caret.
            MinecraftUi.Text(text, value);
            return value;
        }
    }
}
