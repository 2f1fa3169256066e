/*
 * A multi-line immediate-mode text box drawn with MinecraftUi, capped at 240 UTF-16 characters.
 * Draw is called on each GUI event with the box, an id and the current text. It wraps the text
 * into rows by measured glyph width, applies mouse, scroll and key input to the cursor, selection
 * and text, and returns the text, which the caller must keep. Cursor, anchor, scroll row and focus
 * carry over between calls and reset when the id changes. Cursor moves, deletions and insertions
 * treat a surrogate pair as one unit.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MineKnuckle
{
    internal sealed class MinecraftNoteInput
    {
        /// <summary>
        /// The selection runs between anchor and cursor in either order; firstLine is the top
        /// wrapped row shown.
        /// </summary>
        private int cursor, anchor, firstLine;
        /// <summary>
        /// Column kept across up and down moves; -1 means take it from the cursor.
        /// </summary>
        private float preferredX = -1f;
        /// <summary>
        /// A high surrogate that arrived as its own key event, held until its low half comes.
        /// </summary>
        private Char pendingHigh;
        private string owner = "";
        private const float LineHeight = 13f;
        internal Boolean Focused { get; private set; }
        internal void Blur() { Focused = false; preferredX = -1f; pendingHigh = '\0'; }
        private static Int32 Next(String text, Int32 at) { return Math.Min(text.Length, at + (at + 1 < text.Length && Char.IsHighSurrogate(text[at]) && Char.IsLowSurrogate(text[at + 1]) ? 2 : 1)); }
        private static Int32 Previous(String text, Int32 at) { return Math.Max(0, at - (at > 1 && Char.IsLowSurrogate(text[at - 1]) && Char.IsHighSurrogate(text[at - 2]) ? 2 : 1)); }
        private static Int32 Boundary(String text, Int32 at)
        {
            at = Math.Max(0, Math.Min(text.Length, at));
            // Clamps into the text and steps back off the middle of a surrogate pair, so index 1
            // of a lone pair becomes 0.
            return at > 0 && at < text.Length && Char.IsLowSurrogate(text[at]) && Char.IsHighSurrogate(text[at - 1]) ? at - 1 : at;
        }
        private static String CleanInsert(String text)
        {
            var result = new StringBuilder();
            // Stops at 240 characters. Line breaks and tabs become one space each, with CR LF
            // counted once. A pair is kept only whole and only if both halves fit, a lone half
            // becomes U+FFFD, and other control characters are dropped.
            for(Int32 index = 0; index < (text ?? "").Length && result.Length < 240; index++)
            {
                Char next = text[index];
                if(next == '\r' || next == '\n' || next == '\t') { result.Append(' '); if(next == '\r' && index + 1 < text.Length && text[index + 1] == '\n') index++; }
                else if(Char.IsHighSurrogate(next)) { if(index + 1 < text.Length && Char.IsLowSurrogate(text[index + 1])) { if(result.Length + 2 > 240) break; result.Append(next).Append(text[++index]); } else result.Append('�'); }
                else if(Char.IsLowSurrogate(next)) result.Append('�');
                else if(!Char.IsControl(next)) result.Append(next);
            }
            return result.ToString();
        }
        /// <summary>
        /// Measures and draws a tab as four spaces and any other control character as one space.
        /// </summary>
        private static String Token(String value, Int32 at, Int32 end) { return value[at] == '\t' ? "    " : Char.IsControl(value[at]) ? " " : value.Substring(at, end - at); }
        private struct Line { internal Int32 Start, End; internal Line(Int32 start, Int32 end) { Start = start; End = end; } }
        private static List<Line> Lines(String value, Single width)
        {
            var lines = new List<Line>();
            Int32 start = 0;
            Single run = 0f;
            for(Int32 at = 0; at < value.Length;)
            {
                Int32 end = Next(value, at);
                // CR, LF or CR LF ends the row, and the break characters belong to no row.
                if(value[at] == '\r' || value[at] == '\n')
                {
                    lines.Add(new Line(start, at));
                    if(value[at] == '\r' && end < value.Length && value[end] == '\n') end++;
                    start = end;
                    run = 0f;
                    at = end;
                    continue;
                }
                var item = Token(value, at, end);
                var advance = MinecraftUi.TextWidth(item, 1f);
                // Breaks before the character that would pass the width, but only after at least
                // one character, so a glyph wider than the box still gets a row.
                if(run + advance > width && at > start) { lines.Add(new Line(start, at)); start = at; run = 0f; }
                run += advance; at = end;
            }
            // The last row is always added, so empty text yields one row from 0 to 0.
            lines.Add(new Line(start, value.Length));
            return lines;
        }
        private static Int32 RowAt(List<Line> lines, Int32 at)
        {
            Int32 found = 0;
            // Takes the last row starting at or before at, so a cursor on a soft wrap point
            // belongs to the lower row.
            for(Int32 index = 1; index < lines.Count; index++) { if(lines[index].Start > at) break; found = index; }
            return found;
        }
        private static Single XAt(String value, Line line, Int32 at)
        {
            Single x = 0f;
            for(Int32 index = line.Start; index < Math.Min(at, line.End);) { Int32 end = Next(value, index); x += MinecraftUi.TextWidth(Token(value, index, end), 1f); index = end; }
            return x;
        }
        private static Int32 AtX(String value, Line line, Single x)
        {
            Int32 result = line.Start;
            Single run = 0f;
            for(Int32 index = line.Start; index < line.End;)
            {
                Int32 end = Next(value, index);
                Single advance = MinecraftUi.TextWidth(Token(value, index, end), 1f);
                // Moves past a character once x reaches its midpoint: with 6-pixel glyphs, x=2
                // stays before the first and x=4 lands after it.
                if(x < run + advance * 0.5f) break;
                run += advance; result = end; index = end;
            }
            return result;
        }
        internal String Draw(Rect area, String id, String value)
        {
            value = value ?? "";
            // A different id means another field, so focus is dropped and the cursor goes to the
            // end.
            if(owner != id)
            {
                owner = id;
                Blur();
                cursor = anchor = value.Length;
                firstLine = 0;
            }
            // The caller may have changed the text since the last call, so stored positions are
            // clamped again.
            cursor = Boundary(value, cursor);
            anchor = Boundary(value, anchor);
            Single textWidth = Math.Max(1f, area.width - 12f);
            // Six pixels of padding on each side; a 100-pixel-high box shows floor(78 / 13) + 1 =
            // 7 rows.
            Int32 visible = Math.Max(1, (Int32)Math.Floor((area.height - 22f) / LineHeight) + 1);
            List<Line> wrapped = Lines(value, textWidth);
            firstLine = Math.Max(0, Math.Min(firstLine, wrapped.Count - visible));
            Boolean changed = false;
            Event input = Event.current;
            // Any left click that does not focus this box, including one inside it while GUI is
            // disabled, removes focus.
            if(input != null && input.type == EventType.MouseDown && input.button == 0)
            {
                if(area.Contains(input.mousePosition) && GUI.enabled)
                {
                    Focused = true;
                    Int32 row = Math.Max(0, Math.Min(wrapped.Count - 1, firstLine + (Int32)Math.Floor((input.mousePosition.y - area.y - 6f) / LineHeight)));
                    cursor = AtX(value, wrapped[row], input.mousePosition.x - area.x - 6f);
                    if(!input.shift) anchor = cursor;
                    preferredX = -1f; pendingHigh = '\0'; changed = true; input.Use();
                }
                else Blur();
            }
            if(input != null && input.type == EventType.ScrollWheel && area.Contains(input.mousePosition) && GUI.enabled)
            {
                firstLine = Math.Max(0, Math.Min(wrapped.Count - visible, firstLine + (input.delta.y > 0f ? 1 : input.delta.y < 0f ? -1 : 0)));
                input.Use();
            }
            if(Focused && GUI.enabled && input != null && input.type == EventType.KeyDown)
            {
                Boolean control = input.control || input.command;
                String insertText = null;
                Int32 start = Math.Min(cursor, anchor), end = Math.Max(cursor, anchor);
                Boolean used = true;
                // Home, End and vertical moves look up rows in the wrap from before this key's
                // edit.
                Int32 current = RowAt(wrapped, cursor);
                if(input.keyCode == KeyCode.Escape || input.keyCode == KeyCode.Return || input.keyCode == KeyCode.KeypadEnter) Blur();
                else if(control && input.keyCode == KeyCode.A) { anchor = 0; cursor = value.Length; changed = true; preferredX = -1f; }
                else if(control && (input.keyCode == KeyCode.C || input.keyCode == KeyCode.X)) { GUIUtility.systemCopyBuffer = value.Substring(start, end - start); if(input.keyCode == KeyCode.X) insertText = ""; }
                else if(control && input.keyCode == KeyCode.V) insertText = CleanInsert(GUIUtility.systemCopyBuffer);
                else if(input.keyCode == KeyCode.Backspace || input.keyCode == KeyCode.Delete)
                {
                    // With no selection, one character or pair is removed; at either end of the
                    // text the range stays empty and nothing is deleted.
                    if(start == end) { if(input.keyCode == KeyCode.Backspace) start = Previous(value, start); else end = Next(value, end); }
                    value = value.Remove(start, end - start); cursor = anchor = start; preferredX = -1f; pendingHigh = '\0'; changed = true;
                }
                else if(input.keyCode == KeyCode.LeftArrow || input.keyCode == KeyCode.RightArrow || input.keyCode == KeyCode.Home || input.keyCode == KeyCode.End)
                {
                    // Without Shift, Left and Right first collapse a selection to its start or
                    // end. Control sends Home and End to the text ends instead of the row ends.
                    cursor = input.keyCode == KeyCode.Home ? (control ? 0 : wrapped[current].Start) : input.keyCode == KeyCode.End ? (control ? value.Length : wrapped[current].End) : input.keyCode == KeyCode.LeftArrow ? (!input.shift && start != end ? start : Previous(value, cursor)) : (!input.shift && start != end ? end : Next(value, cursor));
                    // Only the anchor update depends on Shift; the resets after it always run.
                    if(!input.shift) anchor = cursor; preferredX = -1f; pendingHigh = '\0'; changed = true;
                }
                else if(input.keyCode == KeyCode.UpArrow || input.keyCode == KeyCode.DownArrow || input.keyCode == KeyCode.PageUp || input.keyCode == KeyCode.PageDown)
                {
                    // preferredX is not cleared here, so repeated vertical moves keep the first
                    // column.
                    if(preferredX < 0f) preferredX = XAt(value, wrapped[current], cursor);
                    Int32 step = input.keyCode == KeyCode.PageUp || input.keyCode == KeyCode.PageDown ? visible : 1;
                    Int32 direction = input.keyCode == KeyCode.UpArrow || input.keyCode == KeyCode.PageUp ? -1 : 1;
                    current = Math.Max(0, Math.Min(wrapped.Count - 1, current + direction * step));
                    cursor = AtX(value, wrapped[current], preferredX);
                    if(!input.shift) anchor = cursor; pendingHigh = '\0'; changed = true;
                }
                else if(!control && !Char.IsControl(input.character) && input.character != 0)
                {
                    if(Char.IsHighSurrogate(input.character)) pendingHigh = input.character;
                    else
                    {
                        // A low half after a held high half forms the pair. A lone low half, or a
                        // held high half followed by another character, becomes U+FFFD.
                        insertText = Char.IsLowSurrogate(input.character) ? (pendingHigh != 0 ? new String(new Char[]{pendingHigh, input.character}) : "�") : (pendingHigh != 0 ? "�" : "") + input.character;
                        pendingHigh = '\0';
                    }
                }
                else used = false;
                if(insertText != null)
                {
                    // Room left once the selection is removed: with 238 characters, no selection
                    // and a 5-character paste, only 2 go in, one fewer if that would split a pair.
                    Int32 limit = Math.Max(0, 240 - (value.Length - (end - start)));
                    Int32 keep = Boundary(insertText, Math.Min(limit, insertText.Length));
                    insertText = insertText.Substring(0, keep);
                    value = value.Remove(start, end - start).Insert(start, insertText);
                    cursor = anchor = start + insertText.Length; preferredX = -1f; pendingHigh = '\0'; changed = true;
                }
                if(used) input.Use();
            }
            wrapped = Lines(value, textWidth);
            Int32 focusedRow = RowAt(wrapped, cursor);
            // Scrolls just far enough to show the cursor row, and only after this call changed
            // something.
            if(Focused && changed)
            {
                if(focusedRow < firstLine) firstLine = focusedRow;
                else if(focusedRow >= firstLine + visible) firstLine = focusedRow - visible + 1;
            }
            firstLine = Math.Max(0, Math.Min(firstLine, wrapped.Count - visible));
            MinecraftUi.Fill(area, Focused ? Color.white : new Color(0.400f, 0.400f, 0.400f));
            MinecraftUi.Fill(new Rect(area.x + 1f, area.y + 1f, area.width - 2f, area.height - 2f), new Color(0.030f, 0.030f, 0.030f));
            for(Int32 row = firstLine; row < Math.Min(wrapped.Count, firstLine + visible); row++)
            {
                Single x = area.x + 6f, y = area.y + 6f + (row - firstLine) * LineHeight;
                var line = wrapped[row];
                for(Int32 item = line.Start; item < line.End;)
                {
                    Int32 end = Next(value, item);
                    String text = Token(value, item, end);
                    Single width = MinecraftUi.TextWidth(text, 1f);
                    if(Focused && item >= Math.Min(cursor, anchor) && item < Math.Max(cursor, anchor)) MinecraftUi.Fill(new Rect(x, y - 1f, width, 11f), new Color(0.200f, 0.350f, 0.600f));
                    // The caret blinks on for half a second and off for half a second.
                    if(Focused && item == cursor && (Int32)(Time.unscaledTime * 2f) % 2 == 0) MinecraftUi.Fill(new Rect(x, y - 1f, 1f, 11f), Color.white);
                    MinecraftUi.Text(new Rect(x, y, width + 1f, 10f), text, 1f, false);
                    x += width; item = end;
                }
                // A cursor at a row's end is drawn after its last character. The row check keeps
                // it from also showing at the end of the row above a soft wrap.
                if(Focused && row == focusedRow && cursor == line.End && (Int32)(Time.unscaledTime * 2f) % 2 == 0) MinecraftUi.Fill(new Rect(x, y - 1f, 1f, 11f), Color.white);
            }
            return value;
        }
    }
}
