// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUILayoutUtility, GUIUtility, GUIStyle,
// GUIContent, GUISkin, Event). Nothing is drawn: every pass records its controls in order, and
// GUIStandIn publishes the last pass of each frame as text and takes queued input (a button click
// by the button's text, text typed into the field after a label, a key).
//
// A frame runs OnGUI once per event, each event after a Layout pass, as Unity does:
// Layout, Repaint when nothing is queued; Layout, KeyDown, Layout, Repaint for a key or typing;
// Layout, MouseDown, Layout, MouseUp, Layout, Repaint for a click. GUILayout builds its groups in
// the Layout pass and hands the same rects out in the passes after it; a pass that asks for more
// controls in a group than its Layout pass made throws, as Unity's GUILayout does. Rects are a
// plain flow in screen coordinates: rows stack down a vertical group and across a horizontal one.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, KeyDown = 4, Repaint = 7, Layout = 8, Used = 12,
    }

    public enum TextAnchor
    {
        UpperLeft = 0, MiddleLeft = 3, MiddleCenter = 4, LowerLeft = 6,
    }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public void Use() { if (type != EventType.Layout && type != EventType.Repaint) type = EventType.Used; }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text { get; set; }
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = new Color(0f, 0f, 0f, 1f);
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    // Text is measured plainly: a character is 0.55 font sizes wide and a line 1.25 font sizes
    // high (font size 0 is the default 13).
    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            margin = Copy(other.margin); padding = Copy(other.padding); border = Copy(other.border);
            alignment = other.alignment; wordWrap = other.wordWrap; fontSize = other.fontSize;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
        }
        private static RectOffset Copy(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);

        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public bool wordWrap { get; set; }
        public int fontSize { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();

        private float Size => fontSize > 0 ? fontSize : 13;
        internal float CharWidth => Size * 0.55f;
        internal float LineHeight => (float)Math.Ceiling(Size * 1.25f);

        public Vector2 CalcSize(GUIContent content)
        {
            string text = content?.text ?? "";
            int longest = 0, lines = 1, run = 0;
            foreach (char c in text) { if (c == '\n') { lines++; run = 0; } else longest = Math.Max(longest, ++run); }
            float w = fixedWidth > 0f ? fixedWidth : longest * CharWidth + padding.left + padding.right;
            float h = fixedHeight > 0f ? fixedHeight : lines * LineHeight + padding.top + padding.bottom;
            return new Vector2(w, h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            string text = content?.text ?? "";
            int perLine = Math.Max(1, (int)Math.Floor((width - padding.left - padding.right) / CharWidth));
            int lines = 0;
            foreach (string part in text.Split('\n'))
                lines += wordWrap ? Math.Max(1, (part.Length + perLine - 1) / perLine) : 1;
            return lines * LineHeight + padding.top + padding.bottom;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { fixedWidth = 15f, margin = new RectOffset(4, 4, 4, 4) };
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, MinWidth, Height, ExpandWidth, ExpandHeight }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }

        internal static float? Get(GUILayoutOption[] options, Kind kind)
        {
            float? found = null;
            if (options != null) foreach (var o in options) if (o != null && o.kind == kind) found = o.value;
            return found;
        }
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
        public static int hotControl { get; set; }
    }

    public static class GUI
    {
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; set; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) => GUIStandIn.Record("label", text, position);

        public static bool Button(Rect position, GUIContent content, GUIStyle style) =>
            GUIStandIn.DoButton(content?.text ?? "", position);
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.Kind.MinWidth, minWidth);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f);

        public static void BeginArea(Rect screenRect) => GUIStandIn.Layout.BeginArea(screenRect);
        public static void EndArea() => GUIStandIn.Layout.End(LayoutGroup.Shape.Area);
        public static void BeginVertical(params GUILayoutOption[] options) => GUIStandIn.Layout.Begin(LayoutGroup.Shape.Vertical, null, options);
        public static void EndVertical() => GUIStandIn.Layout.End(LayoutGroup.Shape.Vertical);
        public static void BeginHorizontal(params GUILayoutOption[] options) => GUIStandIn.Layout.Begin(LayoutGroup.Shape.Horizontal, null, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GUIStandIn.Layout.Begin(LayoutGroup.Shape.Horizontal, style, options);
        public static void EndHorizontal() => GUIStandIn.Layout.End(LayoutGroup.Shape.Horizontal);

        // The stand-in does not scroll: the position comes back as it went in, and every control
        // inside is listed.
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            GUIStandIn.Layout.Begin(LayoutGroup.Shape.Scroll, null, options);
            return scrollPosition;
        }
        public static void EndScrollView() => GUIStandIn.Layout.End(LayoutGroup.Shape.Scroll);

        public static void Space(float pixels) => GUIStandIn.Layout.Space(pixels);
        public static void FlexibleSpace() => GUIStandIn.Layout.Space(0f);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Rect r = GUIStandIn.Layout.Leaf(new GUIContent(text), style, options);
            GUIStandIn.Record("label", text, r);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Rect r = GUIStandIn.Layout.Leaf(new GUIContent(text), style, options);
            return GUIStandIn.DoButton(text ?? "", r);
        }

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            Rect r = GUIStandIn.Layout.Leaf(new GUIContent(text), style, options);
            return GUIStandIn.DoTextField(text ?? "", maxLength, r);
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options) =>
            GUIStandIn.Layout.Leaf(null, style, options, width, height);

        public static Rect GetLastRect() => GUIStandIn.Layout.LastRect;
    }

    // One GUILayout group of a pass: the rect it was given and the entries (controls and
    // groups) made in it during the Layout pass.
    public sealed class LayoutGroup
    {
        public enum Shape { Root, Area, Vertical, Horizontal, Scroll }
        internal Shape shape;
        internal Rect rect;
        internal float cursor, tallest, bottom;
        internal float? height;
        internal int index;
        internal readonly List<(Rect rect, LayoutGroup group)> entries = new List<(Rect, LayoutGroup)>();
        internal bool Vertical => shape != Shape.Horizontal;
    }

    internal sealed class LayoutState
    {
        private LayoutGroup _root;
        private readonly Stack<LayoutGroup> _stack = new Stack<LayoutGroup>();
        internal Rect LastRect = new Rect(0f, 0f, 1f, 1f);
        private bool Building => Event.current == null || Event.current.type == EventType.Layout;
        private string Pass => Event.current != null ? Event.current.type.ToString() : "no event";

        internal void BeginPass()
        {
            _stack.Clear();
            if (Building || _root == null)
                _root = new LayoutGroup { shape = LayoutGroup.Shape.Root, rect = new Rect(0f, 0f, Screen.width, Screen.height), bottom = Screen.height };
            _root.index = 0;
            _stack.Push(_root);
            LastRect = new Rect(0f, 0f, 1f, 1f);
        }

        private LayoutGroup Top
        {
            get { if (_stack.Count == 0) BeginPass(); return _stack.Peek(); }
        }

        private (Rect rect, LayoutGroup group) Next(bool wantGroup)
        {
            LayoutGroup g = Top;
            if (g.index >= g.entries.Count)
                throw new ArgumentException($"Getting control {g.index}'s position in a group with only {g.entries.Count} controls when doing {Pass}");
            var e = g.entries[g.index++];
            if ((e.group != null) != wantGroup) throw new ArgumentException("GUILayout: Mismatched LayoutGroup." + Pass);
            return e;
        }

        // Where a child of size w x h goes in the group, and how far it moves the group's cursor.
        private static Rect Place(LayoutGroup g, float w, float h, RectOffset m)
        {
            Rect r;
            if (g.Vertical)
            {
                r = new Rect(g.rect.x + m.left, g.rect.y + g.cursor + m.top, w, h);
                g.cursor += m.top + h + m.bottom;
            }
            else
            {
                r = new Rect(g.rect.x + g.cursor + m.left, g.rect.y + m.top, w, h);
                g.cursor += m.left + w + m.right;
                g.tallest = Math.Max(g.tallest, m.top + h + m.bottom);
            }
            return r;
        }

        private static float Room(LayoutGroup g, RectOffset m)
        {
            float inner = g.rect.width - (g.shape == LayoutGroup.Shape.Scroll ? GUI.skin.verticalScrollbar.fixedWidth : 0f);
            return Math.Max(0f, (g.Vertical ? inner : inner - g.cursor) - m.left - m.right);
        }

        internal Rect Leaf(GUIContent content, GUIStyle style, GUILayoutOption[] options, float width = -1f, float height = -1f)
        {
            if (!Building) return LastRect = Next(false).rect;
            LayoutGroup g = Top;
            style = style ?? new GUIStyle();
            RectOffset m = style.margin;
            float room = Room(g, m);
            float w = GUILayoutOption.Get(options, GUILayoutOption.Kind.Width)
                      ?? (style.fixedWidth > 0f ? style.fixedWidth
                      : width >= 0f ? width
                      : g.Vertical ? room
                      : Math.Min(room, Math.Max(style.CalcSize(content).x, GUILayoutOption.Get(options, GUILayoutOption.Kind.MinWidth) ?? 0f)));
            float h = GUILayoutOption.Get(options, GUILayoutOption.Kind.Height)
                      ?? (style.fixedHeight > 0f ? style.fixedHeight
                      : height >= 0f ? height
                      : style.CalcHeight(content, w));
            Rect r = Place(g, w, h, m);
            g.entries.Add((r, null));
            return LastRect = r;
        }

        internal void Space(float pixels)
        {
            if (!Building) { LastRect = Next(false).rect; return; }
            LayoutGroup g = Top;
            Rect r = g.Vertical ? Place(g, 0f, pixels, new RectOffset(0, 0, 0, 0)) : Place(g, pixels, 0f, new RectOffset(0, 0, 0, 0));
            g.entries.Add((r, null));
        }

        internal void BeginArea(Rect screenRect)
        {
            if (!Building) { _stack.Push(Reset(Next(true).group)); return; }
            var area = new LayoutGroup { shape = LayoutGroup.Shape.Area, rect = screenRect, height = screenRect.height, bottom = screenRect.y + screenRect.height };
            Top.entries.Add((screenRect, area));
            _stack.Push(area);
        }

        internal void Begin(LayoutGroup.Shape shape, GUIStyle style, GUILayoutOption[] options)
        {
            if (!Building) { _stack.Push(Reset(Next(true).group)); return; }
            LayoutGroup parent = Top;
            RectOffset m = style?.margin ?? new RectOffset(0, 0, 0, 0);
            float w = GUILayoutOption.Get(options, GUILayoutOption.Kind.Width) ?? Room(parent, m);
            Rect at = parent.Vertical
                ? new Rect(parent.rect.x + m.left, parent.rect.y + parent.cursor + m.top, w, 0f)
                : new Rect(parent.rect.x + parent.cursor + m.left, parent.rect.y + m.top, w, 0f);
            var g = new LayoutGroup { shape = shape, rect = at, height = GUILayoutOption.Get(options, GUILayoutOption.Kind.Height), bottom = parent.bottom };
            parent.entries.Add((at, g));
            _stack.Push(g);
        }

        private static LayoutGroup Reset(LayoutGroup g) { g.index = 0; return g; }

        internal void End(LayoutGroup.Shape shape)
        {
            if (_stack.Count <= 1) throw new InvalidOperationException("EndLayoutGroup: BeginLayoutGroup must be called first.");
            LayoutGroup g = _stack.Pop();
            if (g.shape != shape)
                throw new InvalidOperationException("GUILayout: Mismatched Begin/End (" + g.shape + " ended as " + shape + ")");
            if (!Building || g.shape == LayoutGroup.Shape.Area) { LastRect = g.rect; return; }
            LayoutGroup parent = Top;
            float content = g.Vertical ? g.cursor : g.tallest;
            float h = g.height ?? content;
            if (g.shape == LayoutGroup.Shape.Scroll && g.height == null)
                h = Math.Min(content, Math.Max(0f, g.bottom - g.rect.y));
            RectOffset none = new RectOffset(0, 0, 0, 0);
            Rect r = Place(parent, g.rect.width, h, none);
            g.rect = r;
            int i = parent.entries.FindIndex(e => e.group == g);
            parent.entries[i] = (r, g);
            LastRect = r;
        }
    }

    // One control of a frame as the stand-in recorded it.
    public struct GUIControl
    {
        public string Kind;     // "label", "button", "field", "window", "dot", "fill", "outline"...
        public string Text;     // the control's text (a field's value)
        public string Label;    // a field's label: the text of the last label drawn before it
        public Rect Rect;
        public bool Enabled;

        public override string ToString()
        {
            var sb = new StringBuilder("[").Append(Kind);
            if (Label != null) sb.Append(' ').Append(Label);
            if (!Enabled) sb.Append(", off");
            sb.Append(']');
            if (Text != null) sb.Append(' ').Append(Text.Replace("\n", " / "));
            return sb.ToString();
        }
    }

    // The host's side of the IMGUI stand-in: runs a frame's OnGUI passes, publishes what they drew
    // and delivers queued input, one input a frame, first come first served.
    public static class GUIStandIn
    {
        private enum InputKind { Click, Type, Key }
        private sealed class Input
        {
            public InputKind Kind; public string Text; public string Label; public int Nth; public KeyCode Key;
            public int Frame = Time.frameCount;
        }

        internal static readonly LayoutState Layout = new LayoutState();
        private static readonly Queue<Input> s_queue = new Queue<Input>();
        private static Input s_now;                  // this frame's input, or null
        private static int s_takenFrame = -1;        // the frame s_now was taken for
        private static bool s_delivered;             // the input reached a control
        private static readonly List<EventType> s_passes = new List<EventType>();
        private static int s_pass;
        private static bool s_inFrame;
        private static List<GUIControl> s_pass_records = new List<GUIControl>();
        private static List<GUIControl> s_records = new List<GUIControl>();
        private static int s_controlId, s_buttonMatch, s_clickedId;
        private static string s_lastLabel;

        // The last frame's controls, one line each: "[button] Save changes", "[label] text",
        // "[field Name] value"; ", off" marks a control drawn while GUI.enabled was false.
        public static List<string> Controls { get; private set; } = new List<string>();
        public static IReadOnlyList<GUIControl> Records => s_records;
        // What became of the last input delivered: "clicked 'Save'", "no button 'X'"...
        public static string LastInput { get; private set; } = "";
        public static int Pending => s_queue.Count + (s_now != null && !s_delivered ? 1 : 0);

        private static bool s_installed;
        static GUIStandIn() { Install(); }

        // Hooks the frame into the engine's loop (done by itself the first time GUIStandIn is
        // used). The engine sends OnGUI once a frame between its BeforeGUI and AfterGUI hooks: that
        // is the Layout pass, and AfterGUI sends the frame's other passes to the same scripts.
        public static void Install()
        {
            if (s_installed) return;
            s_installed = true;
            Engine.BeforeGUI += () => { BeginFrame(); NextPass(); };
            Engine.AfterGUI += () =>
            {
                try
                {
                    while (NextPass())
                        foreach (MonoBehaviour mb in Lifecycle.s_Behaviours.ToArray())
                            if (mb.lifeStarted && !mb.m_Destroyed && mb.isActiveAndEnabled)
                                Lifecycle.Send(mb, Messages.For(mb.GetType()).OnGUI);
                }
                finally { EndFrame(); }
            };
        }

        public static void ClickButton(string text, int nth = 0) =>
            s_queue.Enqueue(new Input { Kind = InputKind.Click, Text = text ?? "", Nth = Math.Max(0, nth) });
        // The first text field drawn right after a label whose text is (or begins with) label
        // returns text in the next frame's KeyDown pass, and takes the keyboard.
        public static void TypeInto(string label, string text) =>
            s_queue.Enqueue(new Input { Kind = InputKind.Type, Label = label ?? "", Text = text ?? "" });
        public static void PressKey(KeyCode key) => s_queue.Enqueue(new Input { Kind = InputKind.Key, Key = key });

        // True in the frame a queued PressKey is delivered (for the game's key input stand-in).
        public static bool KeyDownThisFrame(KeyCode key)
        {
            Take();
            return s_now != null && s_now.Kind == InputKind.Key && s_now.Key == key;
        }

        // Takes this frame's input: the oldest one queued before this frame (Time.frameCount).
        private static void Take()
        {
            if (s_takenFrame == Time.frameCount) return;
            s_takenFrame = Time.frameCount;
            s_now = s_queue.Count > 0 && s_queue.Peek().Frame < Time.frameCount ? s_queue.Dequeue() : null;
            s_delivered = false;
        }

        // Starts a frame's OnGUI: afterwards NextPass() is called before each OnGUI pass until it
        // returns false, then EndFrame().
        public static void BeginFrame() => Begin();

        private static void Begin()
        {
            Take();
            s_passes.Clear();
            if (s_now == null) s_passes.AddRange(new[] { EventType.Layout, EventType.Repaint });
            else if (s_now.Kind == InputKind.Click)
                s_passes.AddRange(new[] { EventType.Layout, EventType.MouseDown, EventType.Layout, EventType.MouseUp, EventType.Layout, EventType.Repaint });
            else s_passes.AddRange(new[] { EventType.Layout, EventType.KeyDown, EventType.Layout, EventType.Repaint });
            s_pass = 0;
            s_inFrame = true;
            s_pass_records = new List<GUIControl>();
        }

        public static bool NextPass()
        {
            if (!s_inFrame) Begin();
            if (s_pass >= s_passes.Count) { Event.current = null; return false; }
            EventType type = s_passes[s_pass++];
            var e = new Event { type = type };
            Event.current = e;
            GUI.enabled = true;
            s_controlId = 0; s_buttonMatch = 0; s_lastLabel = null;
            s_pass_records = new List<GUIControl>();
            Layout.BeginPass();
            return true;
        }

        public static void EndFrame()
        {
            if (s_now != null && !s_delivered && s_now.Kind != InputKind.Key)
                LastInput = s_now.Kind == InputKind.Click ? $"no button '{s_now.Text}'" + (s_now.Nth > 0 ? $" #{s_now.Nth + 1}" : "")
                    : $"no field after the label '{s_now.Label}'";
            else if (s_now != null && s_now.Kind == InputKind.Key) LastInput = "pressed " + s_now.Key;
            s_records = s_pass_records;
            Controls = s_records.ConvertAll(c => c.ToString());
            Event.current = null;
            s_inFrame = false;
            s_delivered = true;
        }

        // Forgets queued input, the last frame's controls and the keyboard focus (for tests).
        public static void Reset()
        {
            s_queue.Clear(); s_now = null; s_takenFrame = -1; s_inFrame = false;
            s_records = new List<GUIControl>(); Controls = new List<string>(); LastInput = "";
            GUIUtility.keyboardControl = 0; GUIUtility.hotControl = 0; Event.current = null;
        }

        // Adds a drawn control to the current pass (also used by other stand-ins' drawing).
        public static void Record(string kind, string text, Rect rect, string label = null)
        {
            s_pass_records.Add(new GUIControl { Kind = kind, Text = text, Label = label, Rect = rect, Enabled = GUI.enabled });
            if (kind == "label") s_lastLabel = text;
        }

        internal static bool DoButton(string text, Rect rect)
        {
            int id = ++s_controlId;
            Record("button", text, rect);
            Event e = Event.current;
            if (e == null || s_now == null || s_now.Kind != InputKind.Click || text != s_now.Text) return false;
            if (s_buttonMatch++ != s_now.Nth) return false;
            if (e.type == EventType.MouseDown)
            {
                s_delivered = true;
                if (!GUI.enabled) { LastInput = $"button '{text}' is disabled"; return false; }
                // A click elsewhere takes the keyboard away from a text field.
                GUIUtility.keyboardControl = 0;
                GUIUtility.hotControl = id; s_clickedId = id;
                LastInput = $"pressed '{text}'";
                e.Use();
                return false;
            }
            if (e.type == EventType.MouseUp && GUIUtility.hotControl == id && s_clickedId == id)
            {
                GUIUtility.hotControl = 0; s_clickedId = 0;
                e.Use();
                LastInput = $"clicked '{text}'";
                return true;
            }
            return false;
        }

        internal static string DoTextField(string text, int maxLength, Rect rect)
        {
            int id = ++s_controlId;
            string label = s_lastLabel;
            Event e = Event.current;
            if (e != null && e.type == EventType.KeyDown && s_now != null && s_now.Kind == InputKind.Type
                && !s_delivered && label != null && label.StartsWith(s_now.Label, StringComparison.Ordinal))
            {
                s_delivered = true;
                if (!GUI.enabled) LastInput = $"the field after '{label}' is disabled";
                else
                {
                    string typed = s_now.Text;
                    text = maxLength > 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
                    GUIUtility.keyboardControl = id;
                    e.Use();
                    LastInput = $"typed into '{label}'";
                }
            }
            Record("field", text, rect, label ?? "");
            s_lastLabel = null;
            return text;
        }
    }
}
