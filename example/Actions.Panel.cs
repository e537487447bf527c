// The territory panel as the player uses it: the screen (the panel's controls as text, a row of the window on
// a line), a click on a button by its text, text typed into the field after a label. The panel key is pressed
// with the core verb (:key Home), and Escape the same way; `terr` is a console command.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace TerroritySmellatory.Example
{
    static partial class Actions
    {
        const string PanelTitle = "Territories";

        [Verb("panel", ":panel - prints the territory panel as it is on screen")]
        static void Panel(string[] args)
        {
            if (!PanelShown()) { Out("The territory panel is closed (the panel key, :key Home unless PanelKey is set, or terr opens it)."); return; }
            PrintPanel();
        }

        [ScreenPart]
        static void PanelPart()
        {
            if (PanelShown()) PrintPanel();
        }

        [Verb("click", ":click TEXT [n] - clicks the panel's button with that text (the n-th of them, from 1); :click #RRGGBB picks that colour")]
        static void Click(string[] args)
        {
            if (args.Length == 0) throw new ArgumentException("needs a button's text");
            string text = string.Join(" ", args);
            int nth = 0;
            // A last word that is a number picks among buttons of the same text, unless the whole line is one.
            if (args.Length > 1 && int.TryParse(args[args.Length - 1], out int n) && n >= 1 && !Shown("button", text))
            {
                text = string.Join(" ", args.Take(args.Length - 1));
                nth = n - 1;
            }
            // A colour chip is a button with no text, filled with its colour.
            if (text.StartsWith("#", StringComparison.Ordinal))
            {
                nth = Chip(text);
                text = "";
            }
            GUIStandIn.ClickButton(text, nth);
            AwaitInput();
        }

        [Verb("type", ":type LABEL = TEXT - types TEXT into the panel's field after the label LABEL (an empty TEXT clears it)")]
        static void Type(string[] args)
        {
            string line = string.Join(" ", args);
            int at = line.IndexOf('=');
            if (at <= 0) throw new ArgumentException("needs a label, '=' and the text");
            GUIStandIn.TypeInto(line.Substring(0, at).Trim(), line.Substring(at + 1).Trim());
            AwaitInput();
        }

        // Waits for the frame that takes the input, then says what became of it.
        static void AwaitInput()
        {
            s_busy = () =>
            {
                if (GUIStandIn.Pending > 0) return false;
                Out("(" + GUIStandIn.LastInput + ")");
                return true;
            };
        }

        static bool PanelShown() => GUIStandIn.Records.Any(c => c.Kind == "window" && c.Text == PanelTitle);

        static bool Shown(string kind, string text) => GUIStandIn.Records.Any(c => c.Kind == kind && c.Text == text);

        // Which of the textless buttons is the chip of that colour.
        static int Chip(string hex)
        {
            IReadOnlyList<GUIControl> shown = GUIStandIn.Records;
            int blank = 0;
            for (int i = 0; i < shown.Count; i++)
            {
                if (shown[i].Kind != "button" || shown[i].Text != "") continue;
                if (i + 1 < shown.Count && shown[i + 1].Kind == "fill" && string.Equals(shown[i + 1].Text, hex, StringComparison.OrdinalIgnoreCase))
                    return blank;
                blank++;
            }
            throw new ArgumentException("the panel shows no colour " + hex);
        }

        // The window's controls, those side by side on one line: [button], [button (greyed)], [field: text],
        // (#colour) for a swatch, [#colour] for a colour chip and [#colour]* for the chosen one.
        static void PrintPanel()
        {
            IReadOnlyList<GUIControl> shown = GUIStandIn.Records;
            int from = -1;
            for (int i = 0; i < shown.Count; i++)
                if (shown[i].Kind == "window" && shown[i].Text == PanelTitle) from = i;
            if (from < 0) return;
            Out("==== " + PanelTitle + " ====");
            var line = new StringBuilder();
            Rect row = default;
            float right = 0f;
            for (int i = from + 1; i < shown.Count && shown[i].Kind != "window"; i++)
            {
                GUIControl c = shown[i];
                string face = Face(c, i + 1 < shown.Count ? shown[i + 1] : default, i + 2 < shown.Count ? shown[i + 2] : default);
                if (face == null) continue;
                // Side by side: level with the row, and to the right of the last one in it.
                if (line.Length > 0 && !(c.Rect.y < row.yMax && c.Rect.yMax > row.y && c.Rect.x >= right - 0.5f))
                {
                    Out("  " + line.ToString().TrimEnd());
                    line.Clear();
                }
                if (line.Length == 0) row = c.Rect;
                else { line.Append("  "); row.yMax = Mathf.Max(row.yMax, c.Rect.yMax); }
                right = c.Rect.xMax;
                line.Append(face);
            }
            if (line.Length > 0) Out("  " + line.ToString().TrimEnd());
            Out("====");
        }

        static string Face(GUIControl c, GUIControl next, GUIControl after)
        {
            string off = c.Enabled ? "" : " (greyed)";
            switch (c.Kind)
            {
                case "label": return string.IsNullOrWhiteSpace(c.Text) ? null : c.Text.Replace("\n", " / ");
                case "button":
                    if (c.Text == "" && next.Kind == "fill")
                        return "[" + next.Text + off + "]" + (after.Kind == "outline" ? "*" : "");
                    return "[" + c.Text + off + "]";
                case "field": return "[field: " + c.Text + off + "]";
                case "dot": return "(" + c.Text + ")";
                default: return null;
            }
        }
    }
}
