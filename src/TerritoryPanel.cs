/*
 * Runs the territory window as a static Unity IMGUI panel with two entry points: Tick, called
 * every frame, keeps the edit buffers in step with TerritoryIndex and handles the panel key and
 * Escape, and OnGUI draws the open tab. Clicks never change state while the window is being laid
 * out; each one stores an Action in _pending, and OnGUI runs it after the window is finished.
 * Edits go to clones: _editing is a copy of a record and _editingBase is the record it came from,
 * used to rebase the copy when the server's revision moves; with nothing being edited, the Rules
 * and Members tabs write to NewDraft. The armed fields (ReshapeId, ReshapePart, AddPartTo) are
 * read by SubmitPlacement when the hammer places, and turn that placement into an AddPart, Reshape
 * or Create request through TerritoryClient.Send. Lists derived from the index are cached by its
 * revision and rebuilt only on Layout events, so that Layout and Repaint draw the same controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SharedUI;
using UnityEngine;

namespace TerroritySmellatory
{
    /// <summary>
    /// The territory panel: a SharedUI.GiltFrameTheme window toggled with the panel key while playing.
    /// Here shows the territory the player stands in, All lists every territory as a tree.
    /// Admins also get Rules and Members, which edit a copy of a territory (or the rules the
    /// next new one is marked with) and send it with Save, and Place, which arms the hammer
    /// to mark, move, add or combine ground.
    /// </summary>
    internal static class TerritoryPanel
    {
        // Reported to SharedUI's UIFocus while a text box in the panel has the keyboard;
        // cleared on close.
        private const string FocusId = "TerroritySmellatory.Panel";

        /// <summary>
        /// The tab order matters: Open and Tick test `_tab &gt; Tab.All` to decide that a tab is
        /// admin-only, so Rules, Members and Place must stay after All.
        /// </summary>
        private enum Tab
        {
            Here,
            All,
            Rules,
            Members,
            Place,
        }

        /// <summary>
        /// Set only by Open and Close. OnGUI returns at once while this is false, but Tick still
        /// runs KeepInStep every frame.
        /// </summary>
        internal static bool IsOpen { get; private set; }

        // Frame of the last close.
        internal static int ClosedFrame { get; private set; } = -10;

        // The rules the next new territory is marked with; kept across panel opens.
        internal static Territory NewDraft { get; private set; } = FreshDraft();

        // The radius, in metres, of a circle marked where the player stands.
        internal static float HereRadius { get; private set; } = 20f;

        // 0, or the territory the hammer is moving a part of, and which part.
        internal static int ReshapeId { get; private set; }
        /// <summary>
        /// The index the part had when it was armed. ArmedPartIndex prefers the index at which the
        /// same shape is found now, and falls back to this one.
        /// </summary>
        internal static int ReshapePart { get; private set; }

        // 0, or the territory each hammer placement adds a new part to, until Cancel.
        internal static int AddPartTo { get; private set; }

        /// <summary>
        /// Open and Tick put this back to Here when a player who is not an admin would be left on
        /// Rules, Members or Place.
        /// </summary>
        private static Tab _tab = Tab.Here;
        /// <summary>
        /// Open resets this to an empty rect, so the size check in OnGUI never matches and the
        /// window is centred again.
        /// </summary>
        private static Rect _rect;
        /// <summary>
        /// Scroll position of the main view. It returns to the top on every tab change, BeginEdit
        /// and EndEdit.
        /// </summary>
        private static Vector2 _scroll;
        /// <summary>
        /// Text typed into the Player id box on the Members tab, capped at 20 characters by its
        /// TextField. It is cleared after a successful parse.
        /// </summary>
        private static string _manualId = "";
        /// <summary>
        /// Name typed for an offline player, capped at 32 characters. When it is blank, the parsed
        /// id is used as the name.
        /// </summary>
        private static string _manualName = "";
        /// <summary>
        /// The panel's own message, such as a refused hammer pick or a bad id. DrawStatus shows it
        /// for 12 s after _localNoteAt.
        /// </summary>
        private static string _localNote = "";
        /// <summary>
        /// Starts far in the past, so DrawStatus does not show the empty note before the first call
        /// to Note.
        /// </summary>
        private static float _localNoteAt = -1000f;

        // The index revision the buffers were last settled against.
        private static int _syncedRevision = -1;

        // The territory being edited (rules, members, ground), as a copy: Save sends it.
        // Null while the Rules and Members tabs edit the draft for a new one.
        private static Territory _editing;

        // The record _editing was copied from; when the server's revision moves past it,
        // the copy is rebased onto the new record.
        private static Territory _editingBase;

        // The part picked for a move, and the territory it was picked in.
        private static TerritoryShape _reshapeShape;
        /// <summary>
        /// ArmedPartIndex uses _reshapeShape only while this equals ReshapeId. Disarm sets it to 0,
        /// which leaves any old shape unused.
        /// </summary>
        private static int _reshapeShapeFor;

        // A click's action, run after the window is drawn so no buffer changes mid-layout.
        private static Action _pending;

        // Whether a text box owns the keyboard, as last drawn.
        private static bool _typing;

        // The width inside the scroll view, shared out among a row's buttons.
        private static float _contentW;

        // The part of the edited territory the player stood on when Edit was pressed.
        private static bool _hasHighlight;
        /// <summary>
        /// The id of the territory the highlight belongs to. DrawPartRow lights a row only when
        /// this matches the territory being drawn.
        /// </summary>
        private static int _highlightFor;
        /// <summary>
        /// Stored as a shape rather than an index, so the highlighted row is found again with
        /// SameAs after parts are added, removed or reordered.
        /// </summary>
        private static TerritoryShape _highlight;

        /// <summary>
        /// The record that the Rules and Members controls read and write: the edit copy while one
        /// exists, and otherwise the draft for the next territory.
        /// </summary>
        private static Territory Target => _editing ?? NewDraft;

        private static Territory FreshDraft()
        {
            // A new object is built on every call, so callers may change it freely. It starts
            // Automatic (AutoParent), follows everything (TerritoryFollow.All), and also serves as
            // the default source for PullSource, ToggleRule, Resync and PutInside.
            return new Territory
            {
                Name = "",
                Flags = TerritoryFlags.BuildProtect | TerritoryFlags.AccessProtect | TerritoryFlags.StructureProtect
                    | TerritoryFlags.NoMonsterSpawns | TerritoryFlags.Announce | TerritoryFlags.ShowOnMap
                    | TerritoryFlags.ShowBorder | TerritoryFlags.RunicBarrier,
                ParentId = Territory.AutoParent,
                FollowFlags = TerritoryFlags.BuildProtect | TerritoryFlags.AccessProtect | TerritoryFlags.HarvestProtect
                    | TerritoryFlags.StructureProtect | TerritoryFlags.NoMonsterSpawns | TerritoryFlags.NoRaids
                    | TerritoryFlags.NoSkillLoss | TerritoryFlags.Sanctuary | TerritoryFlags.Announce
                    | TerritoryFlags.ShowOnMap | TerritoryFlags.ShowBorder | TerritoryFlags.RunicBarrier
                    | TerritoryFlags.BarrierKeepsOutVisitors | TerritoryFlags.AutoCloseDoors
                    | TerritoryFlags.MapNameOnly | TerritoryFlags.Guards,
                Follow = TerritoryFollow.All,
            };
        }

        internal static void Toggle()
        {
            // Opening may still do nothing, because Open returns early when there is no local
            // player.
            if (IsOpen)
            {
                Close();
                return;
            }
            Open();
        }

        internal static void Open()
        {
            // Opening needs a character in the world, because every tab reads the player's
            // position or id.
            if (Player.m_localPlayer == null)
            {
                return;
            }
            IsOpen = true;
            _scroll = Vector2.zero;
            _rect = default(Rect);
            // The parent picker always starts closed on a fresh open, even when the tab is kept
            // from the last time.
            _pickerOpen = false;
            // The last tab is kept across opens, unless it is admin-only and admin rights have
            // gone since then.
            if (!IsAdminView && _tab > Tab.All)
            {
                _tab = Tab.Here;
            }
        }

        internal static void Close()
        {
            // ClosedFrame records only a real open-to-closed transition, so extra Close calls
            // while already closed leave the frame of the last real close unchanged.
            if (IsOpen)
            {
                ClosedFrame = Time.frameCount;
            }
            IsOpen = false;
            _typing = false;
            _pending = null;
            _pickerOpen = false;
            // Dropping IMGUI keyboard focus and clearing the UIFocus flag hands the keyboard back
            // to the game as soon as the panel closes.
            GUIUtility.keyboardControl = 0;
            UIFocus.SetHasTextFocus(FocusId, false);
        }

        /// <summary>
        /// Read on every use, so a change in admin status shows in the next Tick and the next draw.
        /// </summary>
        private static bool IsAdminView => TerritoryClient.IsAdmin;

        /// <summary>
        /// Run once per frame: keeps the panel in step with the player and the server, and
        /// owns the panel key and Escape.
        /// </summary>
        internal static void Tick()
        {
            // Runs before any open check, so armed moves, drafts and highlights follow the server
            // even while the panel is closed and the hammer is in use.
            KeepInStep();

            Player player = Player.m_localPlayer;
            // Dying, leaving the world, or losing the character closes the panel and releases the
            // keyboard.
            if (IsOpen && (player == null || ZNet.instance == null || player.IsDead()))
            {
                Close();
                return;
            }

            // Records that the panel key acted this frame, so that Escape is not also applied to
            // the same frame's toggle.
            bool toggled = false;
            // While a text box has the keyboard, the panel key is taken as typed text and does not
            // close the panel.
            if (!_typing && player != null)
            {
                if (TSConfig.PanelKey.Value.IsDown() && CanToggle())
                {
                    Toggle();
                    toggled = true;
                }
            }

            // Escape only closes the panel; it never opens it, so pressing Escape in play does
            // nothing here while the panel is closed.
            if (!toggled && IsOpen && ZInput.GetKeyDown(KeyCode.Escape))
            {
                Close();
            }

            // Someone who is no longer an admin falls back to the tabs everyone has.
            if (IsOpen && !IsAdminView && _tab > Tab.All)
            {
                _tab = Tab.Here;
            }

            // Reported every frame, so other SharedUI users see keyboard ownership only while the
            // panel is both open and holding a text box.
            UIFocus.SetHasTextFocus(FocusId, IsOpen && _typing);
        }

        /// <summary>
        /// Settles the buffers against the server's records: a territory being edited that
        /// has been changed on the server is rebased, and the drafts follow their parents.
        /// </summary>
        private static void KeepInStep()
        {
            // With no world running, nothing being edited or armed can go anywhere, and a
            // draft marked inside a territory goes back to Automatic.
            if (ZNet.instance == null)
            {
                // Disarming here means that a move or add-ground aimed at a territory from a world
                // that has been left cannot fire later in another world.
                if (_editing != null || IsArmed || _hasHighlight)
                {
                    EndEdit();
                    Disarm();
                }
                // A positive ParentId names a territory in the old world's index, so the draft
                // goes back to Automatic before it can point at a wrong record.
                if (NewDraft.ParentId > 0)
                {
                    PutInside(NewDraft, Territory.AutoParent);
                }
                _pickerOpen = false;
                // With -1 stored, the next frame inside a world always differs from LocalRevision,
                // which forces SyncWithParents to run once.
                _syncedRevision = -1;
                return;
            }

            // The rebase runs only when the edited record is still in the index. A deleted record
            // leaves the copy as it is, and the banner reports that it is gone.
            if (_editing != null && _editingBase != null)
            {
                Territory current = TerritoryIndex.Find(_editing.Id);
                if (current != null && current.Revision != _editingBase.Revision)
                {
                    // PanelMath.Rebase merges the local edits onto the newer server record. Its
                    // base is then replaced, so the same server change is not applied twice.
                    _editing = PanelMath.Rebase(_editing, _editingBase, current);
                    _editingBase = current.Clone();
                    // Any half-confirmed Delete, Split or Join is cancelled, so a second click
                    // cannot act on a record that has changed since the first.
                    _confirmKey = "";
                }
            }

            // SyncWithParents runs once per index revision rather than once per frame.
            if (_syncedRevision != TerritoryIndex.LocalRevision)
            {
                _syncedRevision = TerritoryIndex.LocalRevision;
                SyncWithParents();
            }
        }

        private static bool CanToggle()
        {
            // The console, text input and menu block both opening and closing, so the panel key
            // typed into them does nothing to the panel.
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible())
            {
                return false;
            }
            // Inventory, map and store block only opening. When one of them appears over an open
            // panel, the key can still close the panel.
            if (!IsOpen && (InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()))
            {
                return false;
            }
            // Chat typing also blocks the key, so its letter can be typed in a message.
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return false;
            }
            return true;
        }

        internal static bool IsArmed => ReshapeId != 0 || AddPartTo != 0;

        internal static void Disarm()
        {
            // Resets every armed field, so after this IsArmed is false and SubmitPlacement creates
            // a new territory.
            ReshapeId = 0;
            ReshapePart = 0;
            AddPartTo = 0;
            // _reshapeShape is left in place; with this at 0, ArmedPartIndex stops trusting it
            // until ArmReshape records a new one.
            _reshapeShapeFor = 0;
        }

        private static void ArmReshape(Territory t, int part)
        {
            // Disarm first, so a move and an add-ground are never armed at the same time.
            Disarm();
            ReshapeId = t.Id;
            ReshapePart = part;
            // Keeps a snapshot of the part's shape so the part can be found again after the server
            // reorders or drops parts.
            _reshapeShape = t.GetPart(part);
            _reshapeShapeFor = t.Id;
        }

        private static void ArmAddPart(Territory t)
        {
            Disarm();
            // Only the id is stored. The part limit is checked afresh in ArmedAction and on the
            // Place tab each time they draw.
            AddPartTo = t.Id;
        }

        /// <summary>
        /// The index the armed part is at now, found by its shape rather than by where it was
        /// listed. -1 when that part is no longer in the territory.
        /// </summary>
        private static int ArmedPartIndex()
        {
            // With the record missing, or no shape recorded for this territory, the stored
            // ReshapePart is returned unchanged.
            Territory t = TerritoryIndex.Find(ReshapeId);
            if (t == null || _reshapeShapeFor != ReshapeId)
            {
                return ReshapePart;
            }
            // Example: part 2 of 3 (index 1) is armed and part 1 is then removed on the server.
            // The same shape is now found at index 0, so the move goes to index 0.
            for (int i = 0; i < t.PartCount; i++)
            {
                if (t.GetPart(i).SameAs(_reshapeShape))
                {
                    return i;
                }
            }
            // A result of -1 is what ArmedPartChanged reports, and what makes SubmitPlacement
            // refuse to move anything.
            return -1;
        }

        /// <summary>
        /// What the next placement will do, in words - null when nothing is armed. The name
        /// is looked up live, so it reads as the territory is now.
        /// </summary>
        internal static string ArmedAction
        {
            get
            {
                // Adding ground takes precedence over a move when both ids are somehow set, the
                // same order SubmitPlacement uses.
                int id = AddPartTo != 0 ? AddPartTo : ReshapeId;
                if (id == 0)
                {
                    return null;
                }
                Territory t = TerritoryIndex.Find(id);
                // A missing record counts as deleted only after the server's list has arrived;
                // before that, the action is described as armed.
                if (t == null && TerritoryClient.HasSnapshot)
                {
                    return $"is refused: #{id} no longer exists - Cancel";
                }
                if (AddPartTo != 0)
                {
                    // The server setting is floored at 1, so a misconfigured 0 still allows one
                    // part.
                    int max = Mathf.Max(1, TSConfig.MaxParts.Value);
                    // Example: with MaxParts 4 and a territory already holding 4 parts, the next
                    // placement is described as refused.
                    if (t != null && t.PartCount >= max)
                    {
                        return $"is refused: {Named(AddPartTo)} has the most parts a territory may have here ({max}) - Cancel";
                    }
                    return $"adds ground to {Named(AddPartTo)}, as does every one after it until you Cancel";
                }
                return ArmedPartChanged
                    ? $"moves nothing: the part picked in {Named(ReshapeId)} has changed - pick it again, or Cancel"
                    : $"moves {ArmedPartName()}";
            }
        }

        /// <summary>
        /// True while a part move is armed but the picked part is no longer in the territory.
        /// </summary>
        private static bool ArmedPartChanged => ReshapeId != 0 && ArmedPartIndex() < 0;

        private static string ArmedPartName()
        {
            Territory t = TerritoryIndex.Find(ReshapeId);
            int part = ArmedPartIndex();
            // A single-part territory is named by itself. Otherwise the part is given 1-based,
            // falling back to the stored ReshapePart when the shape can no longer be found.
            return part >= 0 && (t == null || t.PartCount < 2)
                ? Named(ReshapeId)
                : $"part {(part < 0 ? ReshapePart : part) + 1} of {Named(ReshapeId)}";
        }

        private static string Named(int id)
        {
            Territory t = TerritoryIndex.Find(id);
            // Ids whose record is missing are shown as "#id" alone, so stale armed state still has
            // readable text.
            return t == null ? $"#{id}" : $"'{t.DisplayName}' (#{id})";
        }

        /// <summary>
        /// Send a finished placement: a new part when adding ground, a moved part when one is
        /// armed, and otherwise a new territory with the draft's rules.
        /// </summary>
        internal static void SubmitPlacement(Territory geometry)
        {
            // The add-ground request carries only the id and the new geometry; rules and members
            // are not sent with it.
            if (AddPartTo != 0)
            {
                // Copied to a local before building the request, so the request does not depend on
                // later changes to the static field.
                int addId = AddPartTo;
                Territory added = new Territory { Id = addId };
                added.CopyGeometryFrom(geometry);
                // Left armed: every placement adds another part until Cancel.
                TerritoryClient.Send(RequestOp.AddPart, added, addId, 0, 0, 0);
                return;
            }

            if (ReshapeId != 0)
            {
                int id = ReshapeId;
                // The index is recomputed at placement time rather than taken from the time of
                // arming.
                int armedPart = ArmedPartIndex();
                if (armedPart < 0)
                {
                    // Refuses on screen and in the console, and stays armed so the player can pick
                    // the part again or Cancel.
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                        "That part has changed - pick it again, or Cancel");
                    TerritoryClient.Print($"Nothing moved: {ArmedPartName()} has changed since it was picked. Pick it again on the panel's Place tab, or Cancel there.");
                    return;
                }
                Territory t = TerritoryIndex.Find(id);
                // Disarms only when the record is still in the index; otherwise the move stays
                // armed and ArmedAction reports the missing territory.
                if (t != null)
                {
                    Disarm();
                }
                // The revision the part index was read against, or 0 when the record is not in the
                // index, sent alongside the part index.
                int seen = t == null ? 0 : t.Revision;
                Territory geom = new Territory { Id = id };
                geom.CopyGeometryFrom(geometry);
                TerritoryClient.Send(RequestOp.Reshape, geom, id, 0, armedPart, seen);
                return;
            }

            // A clone, so the draft's rules stay on the Rules tab for the next territory. Id 0
            // marks the request as a new record.
            Territory fresh = NewDraft.Clone();
            fresh.Id = 0;
            fresh.CopyGeometryFrom(geometry);
            TerritoryClient.Send(RequestOp.Create, fresh, 0, 0, 0, 0);
        }

        // A circle of HereRadius centred where the player stands.
        private static Territory CircleHere()
        {
            // Returns null with no local player, and both callers then do nothing.
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return null;
            }
            Vector3 at = p.transform.position;
            // A circle uses equal HalfX and HalfZ, both set to HereRadius, around the player's
            // full position.
            return new Territory
            {
                Kind = TerritoryShapeKind.Circle,
                X = at.x, Y = at.y, Z = at.z,
                HalfX = HereRadius, HalfZ = HereRadius,
            };
        }

        private static void PlaceCircleHere()
        {
            // Goes through SubmitPlacement, so it follows whatever is armed: it adds a part, moves
            // the armed part, or marks a new territory.
            Territory circle = CircleHere();
            if (circle != null)
            {
                SubmitPlacement(circle);
            }
        }

        // The same circle as another part of the territory, sent straight as an AddPart request.
        private static void AddCircleHere(int id)
        {
            // Unlike PlaceCircleHere, this ignores the armed state and always sends AddPart for
            // the given id.
            Territory circle = CircleHere();
            if (circle == null)
            {
                return;
            }
            // The id is written into the record as well as passed as the request's target.
            circle.Id = id;
            TerritoryClient.Send(RequestOp.AddPart, circle, id, 0, 0, 0);
        }

        private static void Note(string text)
        {
            // Replaces any earlier note; only the latest one is shown.
            _localNote = text;
            // Uses real time rather than game time, so the 12 s display still runs out while the
            // game is paused.
            _localNoteAt = Time.realtimeSinceStartup;
        }

        internal static void OnGUI()
        {
            // Unity calls OnGUI once per IMGUI event, Layout and Repaint among them; a closed
            // panel draws nothing on any of them.
            if (!IsOpen)
            {
                return;
            }

            // The theme is built at the configured scale first, because EnsureStyles copies its
            // styles and compares its Button style.
            GiltFrameTheme.EnsureBuilt(GiltFrameTheme.Gold, TSConfig.PanelScale.Value);
            EnsureStyles();

            // Each side is the scaled design size, capped at the screen less 40 px. Example: a
            // design width of 660 on a 600 px screen gives 560.
            float w = Mathf.Min(GiltFrameTheme.S(660f), Screen.width - 40f);
            float h = Mathf.Min(GiltFrameTheme.S(740f), Screen.height - 40f);
            // Centred again whenever its size changes, and on every open.
            if (_rect.width != w || _rect.height != h)
            {
                _rect = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
            }

            GiltFrameTheme.DrawWindow(_rect, "Territories");
            Rect body = GiltFrameTheme.Body(_rect);
            GUIStyle scrollbar = GUI.skin.verticalScrollbar;
            // The usable width inside the scroll view: body width less the scrollbar and its
            // margin, less 4 px of slack. DrawPvP and DrawColour share it out between their
            // buttons.
            _contentW = Mathf.Floor(body.width) - (scrollbar.fixedWidth + scrollbar.margin.left) - 4f;

            GUILayout.BeginArea(body);
            GUILayout.BeginVertical();

            DrawTabs();
            GUILayout.Space(GiltFrameTheme.S(6f));
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.ExpandHeight(true));
            // Only the current tab's controls are drawn. Changing _tab takes effect through
            // _pending, after this switch has finished.
            switch (_tab)
            {
                case Tab.Here: DrawHere(); break;
                case Tab.All: DrawAll(); break;
                case Tab.Rules: DrawRules(); break;
                case Tab.Members: DrawMembers(); break;
                case Tab.Place: DrawPlace(); break;
            }
            GUILayout.EndScrollView();

            // The status line sits below the scroll view, so it stays visible whatever the scroll
            // position.
            DrawStatus();

            GUILayout.EndVertical();
            GUILayout.EndArea();

            GUI.Label(GiltFrameTheme.FooterLine(_rect), $"{TSConfig.PanelKey.Value} or Esc closes.", GiltFrameTheme.Footer);

            // Any IMGUI control holding keyboard focus counts as typing, measured after this
            // frame's draw. Tick reads it the next frame.
            _typing = GUIUtility.keyboardControl != 0;

            // The action is cleared before it runs, so an action that sets _pending again queues
            // that new action for the next event.
            if (_pending != null)
            {
                Action act = _pending;
                _pending = null;
                // A failing action is logged and not thrown, so one bad click does not stop the
                // panel from drawing on later events.
                try { act(); }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning($"Territory panel action failed: {exception}");
                }
            }
        }

        /// <summary>
        /// The admin tabs are drawn only for admins, which keeps the control count the same within
        /// a frame because IsAdminView does not change between events.
        /// </summary>
        private static void DrawTabs()
        {
            GUILayout.BeginHorizontal();
            TabButton(Tab.Here, "Here", first: true);
            TabButton(Tab.All, "All");
            if (IsAdminView)
            {
                TabButton(Tab.Rules, "Rules");
                TabButton(Tab.Members, "Members");
                TabButton(Tab.Place, "Place");
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// The first tab has no leading gap, so the row starts flush with the body.
        /// </summary>
        private static void TabButton(Tab tab, string label, bool first = false)
        {
            if (!first)
            {
                GUILayout.Space(Gap);
            }
            if (GUILayout.Button(label, _tab == tab ? _btnOn : _btn))
            {
                // A copy for the lambda. The change waits for _pending, so the tab being drawn is
                // not swapped in the middle of layout.
                Tab to = tab;
                _pending = () => { _tab = to; _scroll = Vector2.zero; };
            }
        }

        // What the territory the player stands in means to them.
        private static void DrawHere()
        {
            // Without a local player there is nothing to measure from, so the tab stays empty.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Until the first snapshot arrives, an empty Presence.Current would wrongly read as
            // open country, so the tab waits.
            if (!TerritoryClient.HasSnapshot)
            {
                GUILayout.Label("Waiting for the server's territory list.", _hint);
                GUILayout.Label("It arrives once your character is in the world. If it never does, the server may not be running TerroritySmellatory.", _hint);
                return;
            }

            // Presence decides which territory governs the player's position; the panel only shows
            // it.
            Territory t = Presence.Current;
            if (t == null)
            {
                GUILayout.Label("Open country", _head);
                GUILayout.Label("No territory governs where you stand.", _hint);
                // Only the distance to the nearest territory is shown; nothing is drawn when the
                // index has none.
                Territory nearest = TerritoryIndex.Nearest(player.transform.position, out float away);
                if (nearest != null)
                {
                    GUILayout.Space(GiltFrameTheme.S(6f));
                    GUILayout.Label($"Nearest: {nearest.DisplayName}, {away:0} m away.", _wrap);
                }
                return;
            }

            DrawTerritoryCard(t, player);

            if (IsAdminView)
            {
                GUILayout.Space(GiltFrameTheme.S(10f));
                if (GUILayout.Button($"Edit '{t.DisplayName}'", _act))
                {
                    // Copied for the lambda, so the click edits the territory shown now even if
                    // Presence changes before the action runs.
                    Territory pick = t;
                    // The part the player stands on is the one highlighted in the ground list.
                    int part = t.Ground.PartAt(player.transform.position);
                    _pending = () => BeginEdit(pick, part);
                }
            }
        }

        private static void DrawTerritoryCard(Territory t, Player player)
        {
            GUILayout.BeginHorizontal();
            Swatch(t.Color);
            GUILayout.Space(Gap);
            GUILayout.Label(t.DisplayName, _head);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            // The ground description and id on one line; "Inside" follows only when
            // PanelMath.InsideChain returns a non-empty chain.
            GUILayout.Label($"{t.Ground.Describe()}, #{t.Id}", _hintCard);
            string chain = PanelMath.InsideChain(TerritoryIndex.All, t);
            if (chain.Length > 0)
            {
                GUILayout.Label("Inside: " + chain, _hintCard);
            }
            GUILayout.Label("Owner: " + (string.IsNullOrEmpty(t.OwnerName) ? "none" : t.OwnerName), _wrap);
            GUILayout.Label("Members: " + (t.Members.Count == 0 ? "none" : string.Join(", ", t.Members.Select(m => m.Name))), _wrap);

            // The status is checked in order: owner, then member, then the admin bypass. An owner
            // who is also listed as a member therefore reads as owner.
            long playerId = player.GetPlayerID();
            GUILayout.Label(
                playerId == t.OwnerId ? "You own this territory."
                : t.IsMember(playerId) ? "You are a member."
                : (TerritoryClient.Bypass ? "You are not a member - as an admin, its protections do not stop you." : "You are a visitor: its protections apply to you."),
                _status);

            GUILayout.Space(GiltFrameTheme.S(6f));
            // The door delay is passed in, so the rule lines can state the server's current
            // timing.
            List<string> rows = t.FeatureLines(TSConfig.AutoCloseDelay.Value).ToList();
            if (rows.Count == 0)
            {
                GUILayout.Label("No rules - a named place only.", _hint);
            }
            foreach (string line in rows)
            {
                GUILayout.Label(line, _item);
            }
        }

        // Every territory in the world as a tree: who owns it, how far it is from here, and
        // for an admin a way straight into editing it.
        private static void DrawAll()
        {
            // The distances need a position, so the tab draws nothing without a player.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            IReadOnlyList<Territory> all = TerritoryIndex.All;
            // The same empty list means either no territories or no snapshot yet; HasSnapshot
            // tells which.
            if (all.Count == 0)
            {
                GUILayout.Label(TerritoryClient.HasSnapshot ? "This world has no territories yet." : "Waiting for the server's territory list.", _hint);
                return;
            }

            Vector3 at = player.transform.position;

            // Rows arrive in tree order with their depth. _treeParents is filled in the same call
            // and matches them index for index.
            List<Inheritance.TreeRow> rows = TreeRows(all);
            for (int i = 0; i < rows.Count; i++)
            {
                Territory t = rows[i].Territory;
                // Depth 0 draws flush, and each level adds IndentW. The info line below uses the
                // same indent.
                float indent = rows[i].Depth * IndentW;
                GUILayout.BeginHorizontal();
                if (indent > 0f) GUILayout.Space(indent);
                Swatch(t.Color);
                GUILayout.Space(Gap);
                GUILayout.Label(t.DisplayName, _head, GUILayout.MinWidth(0f));
                GUILayout.FlexibleSpace();

                // Distance from the edge; standing inside reads "you are here".
                float away = t.Ground.DistanceOutside(at);
                GUILayout.Label(away <= 0f ? "you are here" : $"{away:0} m", _key);

                if (IsAdminView)
                {
                    GUILayout.Space(Gap);
                    if (GUILayout.Button("Edit", _btn, GUILayout.Width(GiltFrameTheme.S(70f))))
                    {
                        Territory pick = t;
                        // Editing from the list passes -1, so no part is highlighted.
                        _pending = () => BeginEdit(pick, -1);
                    }
                }

                GUILayout.EndHorizontal();

                string owner = string.IsNullOrEmpty(t.OwnerName) ? "no owner" : ("owner " + t.OwnerName);
                // The parent name is null for a top-level or Automatic territory, or when the
                // parent is missing; the " - inside" text is then left out.
                string chain = _treeParents[i] != null ? " - inside " + _treeParents[i] : "";
                string info = $"#{t.Id} - {t.Ground.Describe()}{chain} - {owner} - {t.Members.Count} member(s)";
                if (indent > 0f)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Space(indent);
                    GUILayout.Label(info, _hintCard);
                    GUILayout.EndHorizontal();
                }
                else
                {
                    GUILayout.Label(info, _hintCard);
                }
                GUILayout.Space(GiltFrameTheme.S(4f));
            }
        }

        // The rows of TerritoryIndex.All in tree order, with the name of each one's parent
        // kept alongside; rebuilt on a layout pass once the index changes.
        private static List<Inheritance.TreeRow> _treeRows;
        /// <summary>
        /// Parent names for _treeRows, one per row at the same index.
        /// </summary>
        private static List<string> _treeParents;
        /// <summary>
        /// The index revision the tree was built from; -1 forces a build on first use.
        /// </summary>
        private static int _treeRevision = -1;

        private static List<Inheritance.TreeRow> TreeRows(IReadOnlyList<Territory> all)
        {
            // Rebuilding only on Layout keeps the row count fixed between a frame's Layout and
            // Repaint, which IMGUI needs to match controls.
            bool assemble = Event.current != null && Event.current.type == EventType.Layout;
            // `&&` binds tighter than `||`: a tree that was never built is built at once on any
            // event; a stale one waits for the next Layout.
            if (_treeRows == null || _treeRevision != TerritoryIndex.LocalRevision && assemble)
            {
                _treeRows = Inheritance.TreeOrder(all, PanelMath.ByNameThenId);
                // Id-to-name lookup for the parent column; when ids repeat, the later entry wins.
                Dictionary<int, string> names = new Dictionary<int, string>(all.Count);
                foreach (Territory t in all)
                {
                    names[t.Id] = t.DisplayName;
                }
                _treeParents = new List<string>(_treeRows.Count);
                foreach (Inheritance.TreeRow row in _treeRows)
                {
                    // Only a positive ParentId that resolves to a record gets a name. Automatic,
                    // top level and missing parents all give null.
                    _treeParents.Add(row.Territory.ParentId > 0 && names.TryGetValue(row.Territory.ParentId, out string parent) ? parent : null);
                }
                // Stamped after building, so this revision does not rebuild again.
                _treeRevision = TerritoryIndex.LocalRevision;
            }
            return _treeRows;
        }

        private static void BeginEdit(Territory t, int part)
        {
            // Always against the current record: the caller's copy may be a few seconds old.
            Territory current = TerritoryIndex.Find(t.Id) ?? t;
            // Two separate clones, one the editable copy and one a frozen base. Mutating _editing
            // must never reach the index record or the base.
            _editing = current.Clone();
            _editingBase = current.Clone();
            // Starting or switching an edit cancels any half-confirmed action and closes the
            // picker, so neither can carry over from another territory.
            _confirmKey = "";
            _pickerOpen = false;
            _pickNote = "";

            // A part index outside 0..PartCount-1, such as -1 from the All tab or from PartAt,
            // turns the highlight off.
            _hasHighlight = part >= 0 && part < current.PartCount;
            if (_hasHighlight)
            {
                _highlightFor = current.Id;
                // The part's shape is stored, not its index; DrawPartRow finds it again with
                // SameAs.
                _highlight = current.GetPart(part);
            }
            // Every edit opens on Rules, whichever tab or tool started it.
            _tab = Tab.Rules;
            _scroll = Vector2.zero;
        }

        private static void EndEdit()
        {
            // Drops the copy without sending anything, so unsaved changes are lost. The draft and
            // any armed hammer action are left as they are.
            _editing = null;
            _editingBase = null;
            _confirmKey = "";
            _pickerOpen = false;
            _pickNote = "";
            _hasHighlight = false;
            // The scroll is reset because the Rules and Members tabs then switch from the edited
            // record back to the draft.
            _scroll = Vector2.zero;
        }

        /// <summary>
        /// The record currently in the index for the copy being edited, or null when it has
        /// been deleted.
        /// </summary>
        private static Territory EditingLive => _editing == null ? null : TerritoryIndex.Find(_editing.Id);

        private static void DrawRules()
        {
            // Every control below writes straight into Target, either the edit copy or NewDraft;
            // nothing reaches the server until Save or a placement.
            Territory t = Target;
            DrawEditingBanner();

            GUILayout.Label("Name", _key);
            // The hint goes by the name as it stood before this pass's typing, so every pass draws
            // as many controls as its Layout pass did.
            bool unnamed = Territory.CleanName(t.Name, Territory.MaxNameLength, false).Length == 0;
            // The typed text is cleaned and capped on every event, so Name never holds more than
            // MaxNameLength characters or text CleanName would strip.
            t.Name = Territory.CleanName(GUILayout.TextField(t.Name ?? "", Territory.MaxNameLength, _field), Territory.MaxNameLength, false);
            if (unnamed)
            {
                // While editing, a blank label is drawn instead of the server-naming hint; that
                // hint applies only to a new territory.
                GUILayout.Label(_editing == null ? "Left empty, the server names it 'Territory <id>'." : " ", _hint);
            }

            DrawInside(t);
            GUILayout.Space(GiltFrameTheme.S(6f));
            DrawColour(t);
            // The Stepper works in floats, and the result is rounded back to an int in the range
            // -1000 to 1000.
            t.Priority = Mathf.RoundToInt(Stepper("Priority", t.Priority, 1f, -1000f, 1000f, "0",
                "Where territories overlap, higher priority rules; on a tie the smaller one does. A sub-territory always rules its own ground over the one it is inside.",
                false, Mark.Of(t, TerritoryFollow.Priority)));

            Section("Protection - applies to everyone who is not a member");
            // Each Flag row reads its own rule through Mark, so it shows ON, off, or follows, and
            // clicking it goes through ToggleRule.
            Flag(t, TerritoryFlags.BuildProtect, "Building", "Placing, removing, repairing and digging.");
            Flag(t, TerritoryFlags.AccessProtect, "Doors, chests & stations", "Everything a ward locks: doors, chests, portals, signs, stands, fermenters, beehives...");
            Flag(t, TerritoryFlags.HarvestProtect, "Harvesting", "Crops, berries, mushrooms and other pickables, and mining world pieces (black marble, grausten, ruins) where buildings cannot be damaged.");

            Section("World");
            Flag(t, TerritoryFlags.AutoCloseDoors, "Doors close by themselves", DoorHint());
            Flag(t, TerritoryFlags.StructureProtect, "Buildings cannot be damaged", "No hit harms what players built: creatures, fire and every player, members and admins included. Take a piece down with the hammer instead. Weather and support still apply. World pieces (black marble, grausten, ruins) can still be mined, as Harvesting allows.");
            Flag(t, TerritoryFlags.NoMonsterSpawns, "No monster spawns", "World spawns, raid spawns, spawn points and nests. Animals still spawn.");
            // RunicBarrier is usable only while NoMonsterSpawns applies, and is indented one level
            // under it.
            SubFlag(t, TerritoryFlags.RunicBarrier, Applies(t, TerritoryFlags.NoMonsterSpawns), 1, "Runic barrier", "Monsters cannot walk in: they are held at the edge, and the barrier flares blue where they push. Tamed creatures and peaceful animals pass.");
            // Two levels deep: it needs both NoMonsterSpawns and RunicBarrier to apply, or it is
            // disabled and shows off.
            SubFlag(t, TerritoryFlags.BarrierKeepsOutVisitors, Applies(t, TerritoryFlags.NoMonsterSpawns) && Applies(t, TerritoryFlags.RunicBarrier), 2, "Keep non-members out too", "Players who are not members are held at the edge as well. Members and admins pass.");
            Flag(t, TerritoryFlags.NoRaids, "No raids", "A raid never picks a player standing here.");
            Flag(t, TerritoryFlags.Guards, "Guards", GuardHint());

            Section("Players inside");
            Flag(t, TerritoryFlags.NoSkillLoss, "No skill loss on death", null);
            DrawPvP(t);
            GUILayout.Label("Forced: the inventory's PvP toggle locks while a player is inside, and their own choice returns when they leave.", _hint);
            Flag(t, TerritoryFlags.Sanctuary, "Sanctuary effect", "A status effect naming the territory, with the bonuses below.");

            // GUI.enabled is saved and put back around each disabled stretch, so the rest of the
            // tab draws with the state it started with.
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && Applies(t, TerritoryFlags.Sanctuary);
            // One Mark serves all five values, so pressing - or + on any of them takes the whole
            // sanctuary group off following.
            Mark values = Mark.Of(t, TerritoryFollow.SanctuaryValues);
            // The regen values are snapped to steps of 0.25 and kept between 0.25 and 5. Example:
            // a stored 1.3 becomes round(5.2) × 0.25 = 1.25.
            t.HealthRegen = Stepper("Health regen", t.HealthRegen, 0.25f, 0.25f, 5f, "x0.##", null, true, values);
            t.StaminaRegen = Stepper("Stamina regen", t.StaminaRegen, 0.25f, 0.25f, 5f, "x0.##", null, true, values);
            t.EitrRegen = Stepper("Eitr regen", t.EitrRegen, 0.25f, 0.25f, 5f, "x0.##", null, true, values);
            // Carry weight goes in steps of 25, from 0 to 1000; armour goes in steps of 5, from 0
            // to 200.
            t.CarryBonus = Stepper("Carry weight", t.CarryBonus, 25f, 0f, 1000f, "+0", null, true, values);
            t.ArmorBonus = Stepper("Armour", t.ArmorBonus, 5f, 0f, 200f, "+0", null, true, values);
            GUI.enabled = enabled;

            Section("Messages & map");
            Flag(t, TerritoryFlags.Announce, "Entry / exit banner", "{name} and {owner} are filled in. A PvP change shows on the banner's second line.");
            // The two message fields are greyed out while the banner is off, but they keep their
            // text.
            GUI.enabled = enabled && Applies(t, TerritoryFlags.Announce);
            GUILayout.Label("On entry (empty: \"Entering {name}\")", _hintFlag);
            // IndentedField returns the old value when nothing was typed, so a message that
            // follows its parent is not overwritten just by being drawn.
            t.EnterMessage = IndentedField(t.EnterMessage, Mark.Of(t, TerritoryFollow.EnterText));
            GUILayout.Label("On exit (empty: \"Leaving {name}\")", _hintFlag);
            t.LeaveMessage = IndentedField(t.LeaveMessage, Mark.Of(t, TerritoryFollow.LeaveText));
            GUI.enabled = enabled;
            Flag(t, TerritoryFlags.ShowOnMap, "Show on the map", "Its outline and name on the large map and the minimap.");
            // MapNameOnly is usable only while ShowOnMap applies.
            SubFlag(t, TerritoryFlags.MapNameOnly, Applies(t, TerritoryFlags.ShowOnMap), 1, "Name only", "Just its name on the maps and in the minimap's biome label, with no outline or tint. For a continent or a region, which would colour the whole map.");
            Flag(t, TerritoryFlags.ShowBorder, "Show its border on the ground", "Players near the edge see where it runs. Off keeps it hidden from all but admins with this panel open.");

            GUILayout.Space(GiltFrameTheme.S(12f));
            DrawRuleActions();
        }

        // The door hint is rebuilt only when the server's delay or clearance changes.
        private static float _doorHintDelay = -1f;
        /// <summary>
        /// The clearance the cached door hint was built for; -1 forces a build on first use.
        /// </summary>
        private static float _doorHintClearance = -1f;
        /// <summary>
        /// The cached hint text, so the string is not rebuilt on every draw.
        /// </summary>
        private static string _doorHint;

        /// <summary>
        /// The hint is built only when one of the two server values differs from the cached pair.
        /// </summary>
        private static string DoorHint()
        {
            float delay = TSConfig.AutoCloseDelay.Value;
            // Both values come from TSConfig, which the existing hint text says the server sets.
            float clearance = TSConfig.AutoClosePlayerClearance.Value;
            if (_doorHint == null || delay != _doorHintDelay || clearance != _doorHintClearance)
            {
                _doorHintDelay = delay;
                _doorHintClearance = clearance;
                // Invariant culture keeps the decimal point the same on every locale. Example:
                // delay 5 and clearance 3 give "shuts after 5 s, unless a player is within 3 m"; a
                // clearance of 0 drops that clause.
                string unless = clearance > 0f ? ", unless a player is within " + clearance.ToString("0.#", CultureInfo.InvariantCulture) + " m" : "";
                _doorHint = "A door or gate left open shuts after " + delay.ToString("0.#", CultureInfo.InvariantCulture) + " s" + unless
                    + ", whoever opened it. Drawbridges and window shutters are left alone. Times are set by the server.";
            }
            return _doorHint;
        }

        /// <summary>
        /// Cached guard hint, rebuilt when GuardsPerPart, MaxGuardsPerTerritory or GuardCallWords
        /// changes.
        /// </summary>
        private static string _guardHint;
        private static int _guardHintPer = -1;
        private static int _guardHintMax = -1;
        private static string _guardHintWords;

        /// <summary>
        /// A null word list is treated as empty, so a missing setting compares equal to an empty
        /// one.
        /// </summary>
        private static string GuardHint()
        {
            int per = TSConfig.GuardsPerPart.Value;
            int max = TSConfig.MaxGuardsPerTerritory.Value;
            string words = TSConfig.GuardCallWords.Value ?? "";
            if (_guardHint == null || per != _guardHintPer || max != _guardHintMax || words != _guardHintWords)
            {
                _guardHintPer = per;
                _guardHintMax = max;
                _guardHintWords = words;
                // Only the first call word is quoted. With no word, the chat sentence is left out
                // of the hint.
                string word = GuardMath.FirstWord(words);
                _guardHint = $"Guards posted round its middle ({per} a part, at most {max}). They fight monsters that come into sight, cannot be hurt and never turn on a player.{(word.Length > 0 ? " Type \"" + word + "\" in chat inside and the nearest comes to fight what is after you." : "")}";
            }
            return _guardHint;
        }

        private static void DrawEditingBanner()
        {
            // A single header row: the draft title, or the edited id with Back to new.
            GUILayout.BeginHorizontal();
            if (_editing == null)
            {
                GUILayout.Label("The next territory you mark", _head);
                GUILayout.FlexibleSpace();
            }
            else
            {
                // Several parts are one territory, named by their count.
                Territory live = EditingLive ?? _editing;
                // A multi-part territory is described by its part count; a single part by its own
                // shape description.
                string shape = live.PartCount > 1 ? $"{live.PartCount} parts" : live.Shape.Describe();
                GUILayout.Label($"Editing #{_editing.Id} - {shape}", _head, GUILayout.MinWidth(0f), GUILayout.ExpandWidth(true));
                GUILayout.Space(Gap);
                if (GUILayout.Button("Back to new", _btn, GUILayout.Width(GiltFrameTheme.S(130f))))
                {
                    // Leaves the edit through the pending queue, so the Rules tab finishes drawing
                    // the edited copy first.
                    _pending = EndEdit;
                }
            }
            GUILayout.EndHorizontal();
            // A deleted record is reported, but the copy stays editable; Save would still send it.
            if (_editing != null && EditingLive == null)
            {
                GUILayout.Label("This territory no longer exists on the server.", _hint);
            }
            GUILayout.Space(GiltFrameTheme.S(4f));
        }

        private static void ResetDraft()
        {
            // A fresh object puts every rule back to its default, including an Automatic parent.
            NewDraft = FreshDraft();
            _pickerOpen = false;
            _pickNote = "";
        }

        // The Rules tab's actions: mark or reset the draft, or save, move and delete the
        // territory being edited.
        private static void DrawRuleActions()
        {
            // id and kept are 0 for the draft. kept counts every territory anywhere below the
            // edited one, not only its direct children.
            int id = _editing != null ? _editing.Id : 0;
            int kept = _editing != null ? Inheritance.Descendants(TerritoryIndex.All, id).Count : 0;

            GUILayout.BeginHorizontal();
            if (_editing == null)
            {
                // Marking closes the panel and hands over to the hammer; the draft's rules are
                // applied when SubmitPlacement runs.
                if (GUILayout.Button("Mark it with the hammer", _actMain))
                {
                    _pending = StartNewTerritory;
                }
                GUILayout.Space(Gap);
                if (GUILayout.Button("Reset these rules", _act))
                {
                    _pending = ResetDraft;
                }
            }
            else
            {
                if (GUILayout.Button("Save changes", _actMain))
                {
                    // Cloned at click time, so typing later in the same frame does not change what
                    // is sent. The edit stays open after Save.
                    Territory send = _editing.Clone();
                    _pending = () => TerritoryClient.Send(RequestOp.Update, send, send.Id, 0, 0, 0);
                }
                GUILayout.Space(Gap);
                bool enabled = GUI.enabled;
                // Moving needs the live record, because the move is armed against its current
                // parts.
                GUI.enabled = enabled && EditingLive != null;
                if (GUILayout.Button("Move / reshape", _act))
                {
                    // The live record is preferred, so the part count reflects the server and not
                    // the copy.
                    Territory shown = EditingLive ?? _editing;
                    // Several parts are moved one by one from the Place tab's ground list.
                    if (shown.PartCount > 1)
                    {
                        _pending = () =>
                        {
                            _tab = Tab.Place;
                            _scroll = Vector2.zero;
                        };
                    }
                    else
                    {
                        // A single-part territory is moved straight away as part 0.
                        _pending = () => StartMovePart(shown, 0);
                    }
                }
                GUI.enabled = enabled;

                // With nothing inside, Delete sits on the action row; with descendants, the two
                // delete choices get their own rows below.
                if (kept == 0)
                {
                    GUILayout.Space(Gap);
                    // The confirm key includes the id, so a click armed on one territory does not
                    // confirm a delete of another.
                    if (ConfirmButton($"delete {id}", "Delete", "Click again to delete", _act, _actMain))
                    {
                        _pending = () =>
                        {
                            TerritoryClient.Send(RequestOp.Delete, null, id, 0, 0, 0);
                            // The edit ends as soon as the request is sent, without waiting for
                            // the server's answer.
                            EndEdit();
                        };
                    }
                }
            }
            GUILayout.EndHorizontal();

            if (_editing != null && kept > 0)
            {
                // Only one confirm key exists at a time, so arming either delete button disarms
                // the other.
                if (ConfirmButton($"delete {id}", PanelMath.DeleteKeepsLabel(kept), "Click again to delete", _act, _actMain, GUILayout.MinWidth(0f)))
                {
                    _pending = () =>
                    {
                        TerritoryClient.Send(RequestOp.Delete, null, id, 0, 0, 0);
                        EndEdit();
                    };
                }
                // The message counts the territory itself. Example: 2 territories inside give
                // "Click again to delete all 3".
                if (ConfirmButton($"delete tree {id}", $"Delete with everything inside ({kept})",
                    $"Click again to delete all {kept + 1}", _act, _actMain, GUILayout.MinWidth(0f)))
                {
                    _pending = () =>
                    {
                        TerritoryClient.Send(RequestOp.DeleteTree, null, id, 0, 0, 0);
                        EndEdit();
                    };
                }
            }

            if (_editing == null)
            {
                GUILayout.Label("Members and owner are on the Members tab; they are marked along with these rules.", _hint);
            }
            else
            {
                GUILayout.Label(
                    "Nothing changes for players until you Save. Move / reshape keeps these rules and asks the hammer for new ground; a territory of several parts is moved part by part on the Place tab." +
                    (kept > 0 ? " Delete leaves the " + PanelMath.Plural(kept, "territory", "territories") + " inside it standing, each with the rules it had, one level up; Delete with everything inside removes them too." : ""),
                    _hint);
            }
        }

        private static void DrawMembers()
        {
            // Works on Target, like Rules, so member changes to the draft go with the next marked
            // territory.
            Territory t = Target;
            DrawEditingBanner();

            // The owner and members are followed or owned together as one People group.
            Mark people = Mark.Of(t, TerritoryFollow.People);
            // The follow caption and switch appear only when the territory has follow marks at
            // all.
            if (people.Shown)
            {
                DrawPeople(t, people);
            }
            bool follows = people.Follows;
            bool unknown = people.Unknown;

            GUILayout.BeginHorizontal();
            // While the people follow an unknown parent, the owner cannot be shown and reads as
            // "follows".
            GUILayout.Label(unknown ? "Owner: follows" : "Owner: " + (t.OwnerId == 0L ? "none" : $"{t.OwnerName} ({t.OwnerId})"), _text);
            GUILayout.FlexibleSpace();
            // Clear owner is disabled while the people follow, or when there is no owner to clear.
            GUI.enabled = !follows && t.OwnerId != 0L;
            if (GUILayout.Button("Clear owner", _btn, GUILayout.Width(GiltFrameTheme.S(130f))))
            {
                _pending = () =>
                {
                    // Owning the people first means the cleared owner is not replaced again by the
                    // parent's on the next resync. Target is read when the action runs, not when
                    // it was drawn.
                    OwnPeople(Target);
                    Target.OwnerId = 0L;
                    Target.OwnerName = "";
                };
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Label("The owner is a member like any other - the territory is simply said to be theirs.", _hint);

            Section(unknown ? "Members (follow)" : $"Members ({t.Members.Count})");
            if (unknown)
            {
                GUILayout.Label("Its members are those of the territory it is marked in.", _hint);
            }
            else if (t.Members.Count == 0)
            {
                GUILayout.Label("No members yet.", _hint);
            }
            // The member list is drawn even when following, but each Remove is disabled while the
            // people follow.
            foreach (TerritoryMember member in t.Members)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label($"{member.Name}  ({member.Id})", _text);
                GUILayout.FlexibleSpace();
                GUI.enabled = !follows;
                if (GUILayout.Button("Remove", _btn, GUILayout.Width(GiltFrameTheme.S(100f))))
                {
                    // Copied for the lambda, so the removal matches this member's id and not the
                    // loop variable.
                    long id = member.Id;
                    _pending = () =>
                    {
                        OwnPeople(Target);
                        Target.Members.RemoveAll(x => x.Id == id);
                    };
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }

            Section("Online now");
            // The list comes from TerritoryClient; the hint below explains the empty case.
            List<TerritoryMember> online = TerritoryClient.OnlinePlayers;
            if (online.Count == 0)
            {
                GUILayout.Label("The server has not sent the player list (it does for admins).", _hint);
            }
            foreach (TerritoryMember p in online)
            {
                // The owner is kept apart from the member list, so a player is marked either owner
                // or member.
                bool isOwner = p.Id == t.OwnerId;
                bool isMember = t.Members.Exists(x => x.Id == p.Id);
                GUILayout.BeginHorizontal();
                GUILayout.Label(p.Name + (isOwner ? "  (owner)" : isMember ? "  (member)" : ""), _text);
                GUILayout.FlexibleSpace();
                // Make owner is disabled for the current owner, and for anyone while the people
                // follow.
                GUI.enabled = !follows && !isOwner;
                if (GUILayout.Button("Make owner", _btn, GUILayout.Width(GiltFrameTheme.S(120f))))
                {
                    TerritoryMember pick = p;
                    _pending = () =>
                    {
                        OwnPeople(Target);
                        Target.OwnerId = pick.Id;
                        Target.OwnerName = pick.Name;
                        // The new owner is taken out of Members, matching AddMember, which never
                        // adds the owner's id.
                        Target.Members.RemoveAll(x => x.Id == pick.Id);
                    };
                }
                // Add is also disabled for someone already listed; AddMember checks the same cases
                // again when it runs.
                GUI.enabled = !follows && !isOwner && !isMember;
                GUILayout.Space(Gap);
                if (GUILayout.Button("Add", _btn, GUILayout.Width(GiltFrameTheme.S(80f))))
                {
                    TerritoryMember pick = p;
                    _pending = () => AddMember(pick.Id, pick.Name);
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }

            Section("Someone who is offline");
            // The offline-entry fields and their button are disabled together while the people
            // follow.
            GUI.enabled = !follows;
            GUILayout.BeginHorizontal();
            GUILayout.Label("Player id", _text, GUILayout.Width(GiltFrameTheme.S(90f)));
            GUILayout.Space(Gap);
            _manualId = GUILayout.TextField(_manualId, 20, _field, GUILayout.Width(GiltFrameTheme.S(190f)));
            GUILayout.Space(Gap * 2f);
            GUILayout.Label("Name", _text, GUILayout.Width(GiltFrameTheme.S(60f)));
            GUILayout.Space(Gap);
            _manualName = GUILayout.TextField(_manualName, 32, _field);
            GUILayout.EndHorizontal();
            GUILayout.Space(GiltFrameTheme.S(4f));
            if (GUILayout.Button("Add by id", _act))
            {
                // The text is captured at click time; the action parses that text, not the live
                // buffers.
                string idText = _manualId;
                string name = _manualName;
                _pending = () =>
                {
                    // Accepts an optional sign and surrounding spaces. Example: " 42 " gives 42;
                    // "abc" or "0" leaves a note and keeps the buffers.
                    if (!long.TryParse(idText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed) || parsed == 0L)
                    {
                        Note("A player id is a whole number - they can read theirs with terr_whoami.");
                        return;
                    }
                    // A blank name falls back to the id written out in invariant digits.
                    AddMember(parsed, string.IsNullOrEmpty(name.Trim()) ? parsed.ToString(CultureInfo.InvariantCulture) : name.Trim());
                    // The buffers are cleared whenever the id parsed, even if AddMember then
                    // skipped a duplicate or a full list.
                    _manualId = "";
                    _manualName = "";
                };
            }
            GUI.enabled = true;
            GUILayout.Label("The id is the player's character id (terr_whoami prints it), the same number a ward keeps in its permitted list.", _hint);

            // The draft has no Save; its members go out with the next placement.
            if (_editing != null)
            {
                GUILayout.Space(GiltFrameTheme.S(10f));
                if (GUILayout.Button("Save changes", _actMain))
                {
                    Territory send = _editing.Clone();
                    _pending = () => TerritoryClient.Send(RequestOp.Update, send, send.Id, 0, 0, 0);
                }
            }
        }

        // Whether the people follow the territory it is marked in, and the way to change that.
        private static void DrawPeople(Territory t, Mark people)
        {
            // The parent record is null for top level, for Automatic, or when the parent is
            // missing; the PanelMath captions handle each case.
            Territory parent = ParentRecord(t);
            bool follows = people.Follows;
            GUILayout.BeginHorizontal();
            GUILayout.Label(PanelMath.PeopleCaption(t, parent, follows), _head, GUILayout.MinWidth(0f), GUILayout.ExpandWidth(true));
            // The own/follows cell for People asks for confirmation, because switching back to
            // following discards the own list.
            MarkCell(people, "people follow");
            GUILayout.EndHorizontal();
            if (follows)
            {
                if (GUILayout.Button("Set its own list", _act, GUILayout.MinWidth(0f)))
                {
                    // Switching to an own list copies the current members first, so nothing
                    // vanishes from view.
                    _pending = SetOwnPeople;
                }
            }
            else
            {
                bool enabled = GUI.enabled;
                // Following needs a source: defaults while Automatic, or a parent that is in the
                // index.
                GUI.enabled = enabled && CanPull(t);
                if (ConfirmButton("people follow", "Follow " + PanelMath.ParentName(t, parent), "Click again to follow - this list is dropped", _act, _actMain, GUILayout.MinWidth(0f)))
                {
                    Mark pull = people;
                    // Copied for the lambda, so the follow applies to the Mark drawn here.
                    _pending = () => PullMark(pull);
                }
                GUI.enabled = enabled;
            }
            GUILayout.Label(PanelMath.PeopleHint(t, parent, follows), _hint);
            GUILayout.Space(GiltFrameTheme.S(4f));
        }

        // Starts an own list from the people it followed until now.
        private static void SetOwnPeople()
        {
            Territory t = Target;
            // Null at top level or with a missing parent. The own list then starts from whatever
            // the record holds now.
            Territory source = PullSource(t);
            if (source != null)
            {
                // The parent's or default people are copied in before they are owned, so the new
                // list starts as what was being followed.
                Inheritance.Pull(t, source, TerritoryFollow.People);
            }
            OwnPeople(t);
        }

        private static void OwnPeople(Territory t)
        {
            // Marks the People group as owned, so later resyncs leave the owner and members alone.
            Inheritance.Own(t, TerritoryFollow.People);
        }

        private static void AddMember(long id, string name)
        {
            Territory t = Target;
            // Id 0, the owner, or an existing member is skipped without a note.
            if (id == 0L || id == t.OwnerId || t.Members.Exists(x => x.Id == id))
            {
                return;
            }
            // At MaxMembers a note explains the refusal and nothing changes.
            if (t.Members.Count >= Territory.MaxMembers)
            {
                Note($"A territory holds at most {Territory.MaxMembers} members.");
                return;
            }
            // Adding a member makes the list the territory's own, then appends a cleaned name
            // capped at 32 characters.
            OwnPeople(t);
            t.Members.Add(new TerritoryMember(id, Territory.CleanName(name, 32, true)));
        }

        private static void DrawPlace()
        {
            // The armed line comes first on this tab, so the effect of the next placement is
            // always visible.
            DrawArmedLine();
            GUILayout.Space(GiltFrameTheme.S(8f));
            // Editing a territory shows its ground and combine tools; the draft shows the
            // new-territory tools.
            if (_editing != null)
            {
                DrawPlaceEditing();
            }
            else
            {
                DrawPlaceNew();
            }
            GUILayout.Space(GiltFrameTheme.S(12f));
            GUILayout.Label("Console: terr_here [radius], terr_list, terr_delete <id>, terr_combine <into> <from>, terr_reload, terr_whoami.", _hint);
        }

        // What the next placement will do, with Cancel while something is armed.
        private static void DrawArmedLine()
        {
            // Null means nothing is armed, and decides both the heading and the Cancel button.
            string action = ArmedAction;
            bool armed = action != null;
            GUILayout.BeginHorizontal();
            GUILayout.Label(armed ? "Armed" : "Not armed", armed ? _head : _key);
            GUILayout.FlexibleSpace();
            bool enabled = GUI.enabled;
            // Cancel is greyed out unless something is armed.
            GUI.enabled = enabled && armed;
            if (GUILayout.Button("Cancel", _btn, GUILayout.Width(RowButtonW)))
            {
                // Cancel runs through _pending, like every other click on the panel.
                _pending = Disarm;
            }
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
            // While editing and unarmed, the line warns that a placement uses the draft's rules,
            // not the edited territory's.
            GUILayout.Label(
                armed ? "The next placement " + action + "."
                : _editing == null ? "The next placement marks a new territory with the rules on the Rules tab, " + PanelMath.PlacedWhere(NewDraft, ParentRecord(NewDraft)) + "."
                : $"The next placement marks a new territory, with the rules for new ones - not #{_editing.Id}'s.",
                armed ? _wrap : _hint);
        }

        private static void DrawPlaceNew()
        {
            // Every hammer button on the panel is disabled when the InfinityHammerBridge reports
            // the mod missing.
            GUILayout.Label("With Infinity Hammer", _head);
            GUILayout.Label("The Territory tool shows the area on the ground. Scroll to resize, use the hammer's shape key for circle / square / rectangle, rotate as you would a piece, then place. The rules on the Rules and Members tabs go with it.", _hint);
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && InfinityHammerBridge.Installed;
            if (GUILayout.Button("Pick up the hammer to mark a new territory", _actMain))
            {
                _pending = StartNewTerritory;
            }
            GUI.enabled = enabled;
            if (!InfinityHammerBridge.Installed)
            {
                GUILayout.Label("Infinity Hammer is not installed on this machine.", _hint);
            }

            GUILayout.Space(GiltFrameTheme.S(8f));
            GUILayout.Label("Fixing a bad placement, or joining two territories: aim at a territory with one of these and place.", _hint);
            DrawToolButtons(true);
            GUILayout.Label("Remove asks you to place a second time on the same territory, so a stray click cannot delete one.", _hint);
            GUILayout.Label(string.Format("Combine: place inside the territory to keep, then inside another within {0:0} s - that one joins it.", Commands.CombineSeconds), _hint);

            GUILayout.Space(GiltFrameTheme.S(12f));
            GUILayout.Label("Without the hammer", _head);
            // The radius goes in steps of 5 m, from 5 m up to the server's MaxHalfExtent, never
            // below 5. Example: MaxHalfExtent 2 gives a fixed 5 m.
            HereRadius = Stepper("Radius", HereRadius, 5f, 5f, Mathf.Max(5f, TSConfig.MaxHalfExtent.Value), "0 m", "A circle centred where you stand.");
            // The label follows the armed state, because PlaceCircleHere goes through
            // SubmitPlacement.
            string circleLabel = AddPartTo != 0 ? "Add a circle here to " + Named(AddPartTo)
                : ReshapeId != 0 ? "Move " + ArmedPartName() + " to a circle here"
                : "Mark a circle here";
            // Disabled while an armed move has lost its part, since SubmitPlacement would refuse
            // it anyway.
            GUI.enabled = enabled && !ArmedPartChanged;
            if (GUILayout.Button(circleLabel, _act, GUILayout.MinWidth(0f)))
            {
                _pending = PlaceCircleHere;
            }
            GUI.enabled = enabled;

            Section("Ground");
            GUILayout.Label("A territory being edited shows its parts here: add ground to give it any shape, move or split off a part, or join another territory into it. Pick one with Edit on the All tab, or with the hammer's Territory edit.", _hint);
        }

        private static void DrawPlaceEditing()
        {
            // live is null once the server has deleted the record; shown then falls back to the
            // local copy for display.
            Territory live = EditingLive;
            Territory shown = live ?? _editing;
            // The same floor of 1 part used in ArmedAction.
            int maxParts = Mathf.Max(1, TSConfig.MaxParts.Value);
            bool enabled = GUI.enabled;

            Section("Ground");
            int parts = shown.PartCount;
            if (live == null)
            {
                GUILayout.Label("This territory no longer exists on the server.", _hint);
            }
            else if (parts == 1)
            {
                GUILayout.Label("Add ground to give it any shape: each part is a circle, square or rectangle, and together they are one territory with one set of rules.", _hint);
            }
            else
            {
                GUILayout.Label($"{parts} parts, one territory: one set of rules, one banner, one outline.", _hint);
            }

            // Part rows are listed from the copy when the record is gone, but all their buttons
            // are disabled.
            GUI.enabled = enabled && live != null;
            for (int i = 0; i < parts; i++)
            {
                DrawPartRow(shown, i);
            }
            GUILayout.Space(GiltFrameTheme.S(4f));

            // Whether another part fits under MaxParts, judged on the part count shown.
            bool canAdd = parts < maxParts;
            GUI.enabled = enabled && live != null && canAdd && InfinityHammerBridge.Installed;
            if (GUILayout.Button("Add ground with the hammer", _act))
            {
                // shown is captured, so the armed id is the edited territory's, read from the live
                // record where it exists.
                _pending = () => StartAddGround(shown);
            }
            GUI.enabled = enabled && live != null;
            HereRadius = Stepper("Radius", HereRadius, 5f, 5f, Mathf.Max(5f, TSConfig.MaxHalfExtent.Value), "0 m", null);
            // Counts as moving only when the armed move targets this territory; a move armed
            // elsewhere shows Add a circle here.
            bool moving = ReshapeId == shown.Id;
            // A move needs its picked part to still exist; an add needs room under MaxParts.
            GUI.enabled = enabled && live != null && (moving ? !ArmedPartChanged : canAdd);
            if (GUILayout.Button(moving ? "Move " + ArmedPartName() + " to a circle here" : "Add a circle here", _act, GUILayout.MinWidth(0f)))
            {
                int id = shown.Id;
                // The cast gives the conditional a delegate type for both branches.
                _pending = moving ? (Action)PlaceCircleHere : () => AddCircleHere(id);
            }
            GUI.enabled = enabled;
            GUILayout.Label(canAdd
                ? "Add ground: every Territory tool placement becomes a new part, until you Cancel. Add a circle here adds one centred where you stand."
                : $"It has the most parts a territory may have here ({maxParts}, the server's MaxParts).", _hint);
            GUILayout.Label("Move picks up the hammer for that part. Split off makes a part a territory of its own, with these rules; Remove drops it. Both ask for a second click.", _hint);

            Section("Combine");
            GUILayout.Label(maxParts < 2
                ? "Combining is off on this server (MaxParts is 1)."
                : "Join into this: its ground becomes part of this territory, its owner and members join this one's members, and its own name and rules are dropped. Territories inside it keep their rules and move inside this one. Click twice.", _hint);
            if (live != null)
            {
                // Every other territory, nearest first.
                List<Neighbour> neighbours = NeighboursOf(live);
                // At most 8 rows are drawn; the rest are only counted in the line below.
                int count = Math.Min(neighbours.Count, NeighboursShown);
                if (neighbours.Count == 0)
                {
                    GUILayout.Label("There is no other territory to join.", _hint);
                }
                for (int i = 0; i < count; i++)
                {
                    DrawNeighbour(live, neighbours[i], maxParts);
                }
                if (neighbours.Count > count)
                {
                    GUILayout.Label($"...and {neighbours.Count - count} more, further away. The hammer tool below, or terr_combine, reaches any of them.", _hint);
                }
            }
            GUILayout.Space(GiltFrameTheme.S(4f));
            GUI.enabled = enabled && InfinityHammerBridge.Installed && maxParts > 1;
            if (GUILayout.Button("Hammer: combine two territories", _act))
            {
                _pending = StartCombineTool;
            }
            GUI.enabled = enabled;
            GUILayout.Label(string.Format("Place it inside the territory to keep, then inside another within {0:0} s: that one joins it.", Commands.CombineSeconds), _hint);

            Section("More hammer tools");
            DrawToolButtons(false);
            GUILayout.Label("Remove asks you to place a second time on the same territory, so a stray click cannot delete one.", _hint);
            if (!InfinityHammerBridge.Installed)
            {
                GUILayout.Label("Infinity Hammer is not installed on this machine.", _hint);
            }
        }

        private static void DrawPartRow(Territory t, int i)
        {
            // Parts are drawn from the record passed in, the live one when it exists.
            TerritoryShape part = t.GetPart(i);
            // The highlight matches by shape and id, so it follows the part even if its index
            // changed.
            bool lit = _hasHighlight && _highlightFor == t.Id && part.SameAs(_highlight);
            // Split off and Remove need at least two parts; Move works for any part.
            bool several = t.PartCount > 1;
            bool enabled = GUI.enabled;

            GUILayout.BeginHorizontal(lit ? _rowLit : _rowPlain);
            GUILayout.Label($"Part {i + 1} - {PanelMath.PartSummary(part)}", lit ? _partLit : _part, GUILayout.MinWidth(0f), GUILayout.ExpandWidth(true));
            GUILayout.Space(Gap);
            GUI.enabled = enabled && InfinityHammerBridge.Installed;
            if (GUILayout.Button("Move", _btn, GUILayout.Width(GiltFrameTheme.S(70f))))
            {
                Territory pick = t;
                int index = i;
                _pending = () => StartMovePart(pick, index);
            }
            GUILayout.Space(Gap);
            // One enabled state covers both Split off and Remove, so both need at least two parts.
            GUI.enabled = enabled && several;
            // The key includes id and index, so only the exact row's second click confirms.
            if (ConfirmButton($"split {t.Id} {i}", "Split off", "Click again", _btn, _btnOn, GUILayout.Width(RowButtonW)))
            {
                int id = t.Id;
                int index = i;
                // The revision and index are captured as drawn and sent with the request.
                int seen = t.Revision;
                _pending = () => TerritoryClient.Send(RequestOp.SplitPart, null, id, 0, index, seen);
            }
            GUILayout.Space(Gap);
            if (ConfirmButton($"remove {t.Id} {i}", "Remove", "Click again", _btn, _btnOn, GUILayout.Width(RowButtonW)))
            {
                int id = t.Id;
                int index = i;
                int seen = t.Revision;
                _pending = () => TerritoryClient.Send(RequestOp.RemovePart, null, id, 0, index, seen);
            }
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
        }

        private static void DrawNeighbour(Territory live, Neighbour n, int maxParts)
        {
            Territory other = n.Territory;
            // The parts the kept territory would have after the join, checked against the limit.
            int together = live.PartCount + other.PartCount;
            // CombineRefusal is asked afresh on every draw; a non-null reason disables Join and is
            // appended to the info line.
            string refusal = TerritoryEdits.CombineRefusal(TerritoryIndex.All, live, other);
            bool enabled = GUI.enabled;

            GUILayout.BeginHorizontal();
            Swatch(other.Color);
            GUILayout.Space(Gap);
            GUILayout.Label(other.DisplayName, _head, GUILayout.MinWidth(0f), GUILayout.ExpandWidth(true));
            GUILayout.Space(Gap);
            GUILayout.Label(PanelMath.Where(n.Gap), _key, GUILayout.Width(GiltFrameTheme.S(110f)));
            GUILayout.Space(Gap);
            // Join needs the joined part count within MaxParts and no refusal.
            GUI.enabled = enabled && together <= maxParts && refusal == null;
            if (ConfirmButton($"join {live.Id} {other.Id}", "Join into this", "Click again", _btn, _btnOn, GUILayout.Width(GiltFrameTheme.S(130f))))
            {
                int into = live.Id;
                int from = other.Id;
                // into keeps its name and rules; from is the territory joined into it.
                _pending = () => TerritoryClient.Send(RequestOp.Combine, null, into, from, 0, 0);
            }
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();

            string owner = string.IsNullOrEmpty(other.OwnerName) ? "no owner" : "owner " + other.OwnerName;
            string info = $"#{other.Id} - {other.Ground.Describe()} - {owner} - {other.Members.Count} member(s)";
            // Over the limit is mentioned only when combining is allowed at all; with MaxParts 1
            // the section's heading already says so.
            if (together > maxParts && maxParts > 1)
            {
                info += $" - together {together} parts, over the limit of {maxParts}";
            }
            if (refusal != null)
            {
                info = info + " - " + refusal;
            }
            GUILayout.Label(info, _hintCard);
            GUILayout.Space(GiltFrameTheme.S(4f));
        }

        private static void DrawToolButtons(bool withCombine)
        {
            // The caller's enabled state is combined with the hammer check and restored at the
            // end.
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && InfinityHammerBridge.Installed;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Hammer: remove a territory", _act, GUILayout.Width(ToolW)))
            {
                _pending = StartRemoveTool;
            }
            GUILayout.Space(Gap);
            if (GUILayout.Button("Hammer: edit a territory", _act, GUILayout.Width(ToolW)))
            {
                _pending = StartEditTool;
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            if (withCombine)
            {
                // Combine needs MaxParts above 1, the same rule as the Place tab's combine button.
                GUI.enabled = enabled && InfinityHammerBridge.Installed && TSConfig.MaxParts.Value > 1;
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Hammer: combine two territories", _act, GUILayout.Width(ToolW)))
                {
                    _pending = StartCombineTool;
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            GUI.enabled = enabled;
        }

        // The other territories, nearest first; rebuilt on a layout pass once the edited
        // territory or the index changes.
        private const int NeighboursShown = 8;
        /// <summary>
        /// Reused across draws and cleared before each rebuild; a caller that keeps the list sees
        /// it change.
        /// </summary>
        private static readonly List<Neighbour> _neighbours = new List<Neighbour>();
        /// <summary>
        /// The territory the cached list was built for.
        /// </summary>
        private static int _neighboursOf;
        /// <summary>
        /// The index revision of the cached list; -1 forces a build on the first Layout.
        /// </summary>
        private static int _neighboursRevision = -1;

        /// <summary>
        /// A stale list is rebuilt only on Layout; any other event returns the existing list, so
        /// Layout and Repaint draw the same rows.
        /// </summary>
        private static List<Neighbour> NeighboursOf(Territory live)
        {
            bool stale = _neighboursOf != live.Id || _neighboursRevision != TerritoryIndex.LocalRevision;
            if (stale && Event.current != null && Event.current.type == EventType.Layout)
            {
                _neighbours.Clear();
                TerritoryGround ground = live.Ground;
                foreach (Territory other in TerritoryIndex.All)
                {
                    if (other.Id != live.Id)
                    {
                        // PanelMath.Gap gives the distance between the two grounds, used for
                        // ordering and for the distance label.
                        _neighbours.Add(new Neighbour { Territory = other, Gap = PanelMath.Gap(ground, other.Ground) });
                    }
                }
                // Ties in distance are ordered by id, so rows do not swap places between rebuilds.
                _neighbours.Sort((a, b) => a.Gap != b.Gap ? a.Gap.CompareTo(b.Gap) : a.Territory.Id.CompareTo(b.Territory.Id));
                _neighboursOf = live.Id;
                _neighboursRevision = TerritoryIndex.LocalRevision;
            }
            return _neighbours;
        }

        // Puts the Territory tool in the player's hand and closes the panel, or says why not.
        private static void StartHammer(string centreMessage)
        {
            // When the tool cannot be selected, the reason becomes the panel's note and any arm
            // set just before is undone, so no stale move or add stays pending.
            if (!InfinityHammerBridge.SelectPlace(out string why))
            {
                Disarm();
                Note(why);
                return;
            }
            // The panel closes only after the tool is in hand, so a failure keeps it open with its
            // note.
            Close();
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, centreMessage);
        }

        private static void StartNewTerritory()
        {
            // Clears any move or add, so the placement creates a territory from the draft.
            Disarm();
            StartHammer("Place the Territory tool to mark the territory");
        }

        private static void StartMovePart(Territory t, int part)
        {
            // The current record is used where it exists, so the part count and names are up to
            // date.
            Territory current = TerritoryIndex.Find(t.Id) ?? t;
            // An index outside the parts does nothing, without a note.
            if (part < 0 || part >= current.PartCount)
            {
                return;
            }
            ArmReshape(current, part);
            // The centre message names the part only when there are several.
            StartHammer(current.PartCount > 1
                ? $"Place the Territory tool to move part {part + 1} of '{current.DisplayName}'"
                : "Place the Territory tool to move '" + current.DisplayName + "'");
        }

        private static void StartAddGround(Territory t)
        {
            // Arms before selecting the tool; StartHammer undoes the arm if the tool cannot be
            // selected.
            ArmAddPart(t);
            StartHammer("Each Territory tool placement adds ground to '" + t.DisplayName + "' - Cancel on the Place tab when done");
        }

        private static void StartRemoveTool()
        {
            // The remove tool leaves the armed state alone, as do the edit and combine tools.
            if (!InfinityHammerBridge.SelectRemove(out string why))
            {
                Note(why);
                return;
            }
            Close();
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "Place inside a territory, twice, to remove it");
        }

        private static void StartEditTool()
        {
            // The hammer's edit tool is a second way into BeginEdit, through OpenEditing.
            if (!InfinityHammerBridge.SelectEdit(out string why))
            {
                Note(why);
                return;
            }
            Close();
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "Place inside a territory to edit it");
        }

        private static void StartCombineTool()
        {
            // Closes the panel only once the combine tool is selected; otherwise the reason is
            // noted.
            if (!InfinityHammerBridge.SelectCombine(out string why))
            {
                Note(why);
                return;
            }
            Close();
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "Place inside the territory to keep, then inside the one to join into it");
        }

        /// <summary>
        /// Opens the panel on a territory's rules, with the given part highlighted.
        /// </summary>
        internal static void OpenEditing(Territory t, int part = -1)
        {
            // Needs a player and a territory; a null territory is ignored.
            if (Player.m_localPlayer == null || t == null)
            {
                return;
            }
            if (!IsOpen)
            {
                // Opens first so a closed panel shows the edit. Open may still refuse, and
                // BeginEdit then sets up an edit the closed panel does not show.
                Open();
            }
            BeginEdit(t, part);
        }

        // The panel's own note for 12 s, else the server's last answer for 20 s.
        private static void DrawStatus()
        {
            // Real time, so both windows keep running while the game is paused.
            float now = Time.realtimeSinceStartup;
            string line = null;
            // A local note wins while it is fresh. Example: a note at 100 s and a server answer at
            // 105 s show the note until 112 s, then the answer until 125 s.
            if (now - _localNoteAt < 12f)
            {
                line = _localNote;
            }
            else if (now - TerritoryClient.LastResultAt < 20f)
            {
                // A failed answer is prefixed with "Refused: ".
                line = (TerritoryClient.LastResultOk ? "" : "Refused: ") + TerritoryClient.LastResult;
            }
            GUILayout.Space(GiltFrameTheme.S(4f));
            // A single space keeps the line's height when there is nothing to show, so the layout
            // does not jump.
            GUILayout.Label(line ?? " ", _status);
        }

        private static void Section(string title)
        {
            // The spacing above each section is scaled with the theme.
            GUILayout.Space(GiltFrameTheme.S(10f));
            GUILayout.Label(title, GiltFrameTheme.SubTitle);
        }

        // A button that acts only on a second click within ConfirmWindow seconds.
        private const float ConfirmWindow = 4f;
        /// <summary>
        /// The single pending confirmation; arming a second button replaces it.
        /// </summary>
        private static string _confirmKey = "";
        /// <summary>
        /// When _confirmKey was armed; starts far in the past so nothing is armed at start.
        /// </summary>
        private static float _confirmAt = -1000f;

        private static bool ConfirmButton(string key, string label, string armedLabel, GUIStyle style, GUIStyle armedStyle, params GUILayoutOption[] options)
        {
            // Armed only for the same key within 4 s. Example: a click at 10 s arms it, a click at
            // 12 s confirms, and a click at 15 s arms it again.
            bool armed = _confirmKey == key && Time.realtimeSinceStartup - _confirmAt < ConfirmWindow;
            if (!GUILayout.Button(armed ? armedLabel : label, armed ? armedStyle : style, options))
            {
                return false;
            }
            if (armed)
            {
                // Consumed on confirm, so a third click starts over.
                _confirmKey = "";
                return true;
            }
            _confirmKey = key;
            _confirmAt = Time.realtimeSinceStartup;
            return false;
        }

        private static void Flag(Territory t, TerritoryFlags flag, string label, string hint)
        {
            // A Mark for this single rule, which decides follows or own and the ON or off face.
            Mark mark = Mark.Of(t, flag);
            bool on = t.Has(flag);
            GUILayout.BeginHorizontal();
            // Clicking goes through ToggleRule, which also handles a rule that follows its parent.
            if (RuleButton(on, mark))
            {
                ToggleRule(t, flag);
            }
            GUILayout.Space(Gap);
            RowLabel(label, mark);
            MarkCell(mark);
            GUILayout.EndHorizontal();
            // A null hint draws no line at all.
            if (hint != null)
            {
                GUILayout.Label(hint, _hintFlag);
            }
        }

        // A rule that only means something while the rule above it applies.
        private static void SubFlag(Territory t, TerritoryFlags flag, bool applies, int depth, string label, string hint)
        {
            // Same as Flag but indented and disabled unless its parent rule applies.
            Mark mark = Mark.Of(t, flag);
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && applies;
            // Shows off while its parent rule does not apply, whatever is stored.
            bool on = applies && t.Has(flag);
            GUILayout.BeginHorizontal();
            // Each level indents by one button width and gap, to line up under the rule above.
            GUILayout.Space(depth * (FlagW + Gap));
            if (RuleButton(on, mark))
            {
                ToggleRule(t, flag);
            }
            GUILayout.Space(Gap);
            RowLabel(label, mark);
            MarkCell(mark);
            GUILayout.EndHorizontal();
            // Level 1 uses the two-step hint indent, and deeper levels the three-step one.
            GUILayout.Label(hint, depth == 1 ? _hintSub : _hintSubSub);
            GUI.enabled = enabled;
        }

        /// <summary>
        /// These labels are shared with EnsureStyles, which measures them for the PvP buttons'
        /// minimum widths.
        /// </summary>
        private const string PvPChoose = "Players choose";
        private const string PvPOff = "Forced off";
        private const string PvPOn = "Forced on";

        /// <summary>
        /// Each button sets one PvPRule and owns the PvP value first.
        /// </summary>
        private static void PvPButton(Territory t, PvPRule rule, string label, Mark mark, float width)
        {
            // No button is lit while PvP follows a parent that is not known.
            bool on = t.PvP == rule && !mark.Unknown;
            if (GUILayout.Button(label, on ? _btnOnTight : _btnTight, GUILayout.Width(width)))
            {
                Touch(mark);
                t.PvP = rule;
            }
        }

        private static void DrawPvP(Territory t)
        {
            Mark mark = Mark.Of(t, TerritoryFollow.PvP);
            // Room for the three buttons: the content width less the label, three gaps, and the
            // mark cell when shown; FitWidths shares it out from a preferred width with the
            // measured minimums.
            float[] widths = PanelMath.FitWidths(_contentW - (LabelW + 3f * Gap + (mark.Shown ? Gap + MarkW : 0f)), GiltFrameTheme.S(130f), _pvpMins);
            GUILayout.BeginHorizontal();
            GUILayout.Label("PvP", _text, GUILayout.Width(LabelW));
            GUILayout.Space(Gap);
            PvPButton(t, PvPRule.Unchanged, PvPChoose, mark, widths[0]);
            GUILayout.Space(Gap);
            PvPButton(t, PvPRule.ForcedOff, PvPOff, mark, widths[1]);
            GUILayout.Space(Gap);
            PvPButton(t, PvPRule.ForcedOn, PvPOn, mark, widths[2]);
            GUILayout.FlexibleSpace();
            MarkCell(mark);
            GUILayout.EndHorizontal();
        }

        // A number with - and + buttons, snapped to its step and clamped.
        private static float Stepper(string label, float value, float step, float min, float max, string format, string hint, bool indent = false, Mark mark = default(Mark))
        {
            // An indented stepper shortens its label by the indent, so the buttons still line up
            // with the ones above.
            float lead = indent ? FlagW + Gap : 0f;
            GUILayout.BeginHorizontal();
            if (indent)
            {
                GUILayout.Space(lead);
            }
            GUILayout.Label(label, _text, GUILayout.Width(LabelW - lead));
            GUILayout.Space(Gap);
            if (GUILayout.Button("-", _btn, GUILayout.Width(NudgeW)))
            {
                // Owning the value comes before changing it, so the new value is not pulled back
                // by the next resync.
                Touch(mark);
                value -= step;
            }
            // A value following an unknown parent shows the follows text instead of a number.
            GUILayout.Label(mark.Unknown ? PanelMath.MarkFollows : value.ToString(format, CultureInfo.InvariantCulture), _number, GUILayout.Width(ValueW));
            if (GUILayout.Button("+", _btn, GUILayout.Width(NudgeW)))
            {
                Touch(mark);
                value += step;
            }
            GUILayout.FlexibleSpace();
            MarkCell(mark);
            GUILayout.EndHorizontal();
            if (hint != null)
            {
                GUILayout.Label(hint, indent ? _hintFlag : _hint);
            }
            // The value is snapped to its step and clamped on every draw, even with no click.
            // Example: step 5 and 12 give 10; -3 with a minimum of 5 gives 5.
            return Mathf.Clamp(Mathf.Round(value / step) * step, min, max);
        }

        // A text field under a rule; a value that follows the parent shows empty with a hint.
        private static string IndentedField(string value, Mark mark = default(Mark))
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(FlagW + Gap);
            // A value following an unknown parent is shown as empty, not as its stored text.
            string shown = mark.Unknown ? "" : (value ?? "");
            string typed = GUILayout.TextField(shown, Territory.MaxMessageLength, _field, GUILayout.MinWidth(0f), GUILayout.ExpandWidth(true));
            if (mark.Unknown && typed.Length == 0)
            {
                // The hint is drawn over the empty field's own rect, so it looks like placeholder
                // text.
                GUI.Label(GUILayoutUtility.GetLastRect(), "follows the territory it is marked in", _fieldHint);
            }
            // Only a real edit counts as a change; drawing an empty following field changes
            // nothing.
            bool changed = typed != shown;
            if (changed)
            {
                Touch(mark);
            }
            MarkCell(mark);
            GUILayout.EndHorizontal();
            // Returns the typed text on a change, otherwise the stored value with null turned into
            // empty.
            return changed ? typed : (value ?? "");
        }

        private static void Swatch(Color32 colour)
        {
            // Takes a row-high slot and centres a square dot in it, so the swatch lines up with
            // the row's text.
            Rect r = GUILayoutUtility.GetRect(SwatchW, RowH, _text, GUILayout.Width(SwatchW));
            GiltFrameTheme.DrawDot(new Rect(r.x, r.y + (r.height - SwatchW) * 0.5f, SwatchW, SwatchW), colour);
        }

        // A rule applies when it is on, or when it follows a parent not yet known.
        private static bool Applies(Territory t, TerritoryFlags rule)
        {
            // Counting an unknown follower as applying keeps its sub-rules usable until the parent
            // is known.
            return t.Has(rule) || PanelMath.UnknownRule(t, rule);
        }

        private static Territory ParentRecord(Territory t)
        {
            // Zero is top level and a negative id is Automatic; neither has a parent record.
            return t.ParentId <= 0 ? null : TerritoryIndex.Find(t.ParentId);
        }

        // Where a followed value comes from: the parent, or the default rules while Automatic.
        private static Territory PullSource(Territory t)
        {
            // A positive parent gives its record, which may be null once deleted.
            if (t.ParentId > 0)
            {
                return TerritoryIndex.Find(t.ParentId);
            }
            // Automatic follows the default rules; top level has nothing to follow.
            return t.ParentId < 0 ? FreshDraft() : null;
        }

        private static bool CanPull(Territory t)
        {
            // True exactly when PullSource would return a record.
            return t.ParentId < 0 || t.ParentId > 0 && TerritoryIndex.Find(t.ParentId) != null;
        }

        // A value edited by hand stops following.
        private static void Touch(Mark m)
        {
            // Rows with no follow marks need no ownership change.
            if (!m.Shown)
            {
                return;
            }
            // A single rule takes precedence; otherwise the group is owned.
            if (m.Rule != default(TerritoryFlags))
            {
                Inheritance.Own(m.T, m.Rule);
            }
            else if (m.Group != default(TerritoryFollow))
            {
                Inheritance.Own(m.T, m.Group);
            }
        }

        private static void PullMark(Mark m)
        {
            // Pulling needs a source; without one the click does nothing.
            Territory source = PullSource(m.T);
            if (source == null)
            {
                return;
            }
            if (m.Rule != default(TerritoryFlags))
            {
                // Copies the source's value for the rule, or for the group below, and makes it
                // follow again.
                Inheritance.Pull(m.T, source, m.Rule);
            }
            else if (m.Group != default(TerritoryFollow))
            {
                Inheritance.Pull(m.T, source, m.Group);
            }
        }

        // "follows" or "own" at a row's end; "own" switches the value back to following.
        private static void MarkCell(Mark m, string confirmKey = null)
        {
            // Territories with no follow marks draw no cell, and the row keeps its width.
            if (!m.Shown)
            {
                return;
            }
            GUILayout.Space(Gap);
            bool enabled = GUI.enabled;
            // Forced on so the cell reads clearly even in a greyed-out row; the previous state is
            // restored below.
            GUI.enabled = true;
            if (m.Follows)
            {
                // The follows face is a button with no effect, styled so it does not look
                // clickable.
                GUILayout.Button(PanelMath.MarkFollows, _markFollows, GUILayout.Width(MarkW));
            }
            else
            {
                // The own face is enabled only when there is somewhere to pull the value from.
                GUI.enabled = CanPull(m.T);
                // With a key given, as for People, a first click shows "sure?" and only a second
                // click pulls.
                bool clicked = confirmKey == null
                    ? GUILayout.Button(PanelMath.MarkOwn, _markOwn, GUILayout.Width(MarkW))
                    : ConfirmButton(confirmKey, PanelMath.MarkOwn, "sure?", _markOwn, _markOwn, GUILayout.Width(MarkW));
                if (clicked)
                {
                    Mark pull = m;
                    _pending = () => PullMark(pull);
                }
            }
            GUI.enabled = enabled;
        }

        private static void RowLabel(string label, Mark mark)
        {
            // With a mark cell after it, the label stretches to push the cell to the row's right
            // edge.
            if (mark.Shown)
            {
                GUILayout.Label(label, _text, GUILayout.MinWidth(0f), GUILayout.ExpandWidth(true));
                return;
            }
            GUILayout.Label(label, _text);
        }

        private static bool RuleButton(bool on, Mark mark)
        {
            // A rule following an unknown parent shows the follows text in a narrow button.
            if (mark.Unknown)
            {
                return GUILayout.Button(PanelMath.MarkFollows, _btnTight, GUILayout.Width(FlagW));
            }
            // Bright ON and plain off use the two button styles built in EnsureStyles.
            return GUILayout.Button(on ? "ON" : "off", on ? _btnOn : _btn, GUILayout.Width(FlagW));
        }

        private static void DrawColour(Territory t)
        {
            // One Mark for the colour, so picking any chip owns it.
            Mark mark = Mark.Of(t, TerritoryFollow.Color);
            // The chip width is the first of FitWidths' results, and every chip uses it. The
            // available width is the content width less the label, the gaps between chips, and the
            // mark cell when shown.
            float chipW = PanelMath.FitWidths(_contentW - (LabelW + Gap + (Palette.Length - 1) * GiltFrameTheme.S(4f) + (mark.Shown ? Gap + MarkW : 0f)), GiltFrameTheme.S(34f), _chipMins)[0];
            GUILayout.BeginHorizontal();
            GUILayout.Label("Colour", _text, GUILayout.Width(LabelW));
            for (int i = 0; i < Palette.Length; i++)
            {
                Color32 colour = Palette[i];
                GUILayout.Space(i == 0 ? Gap : GiltFrameTheme.S(4f));
                // A rect is reserved from layout and drawn with GUI.Button, so the fill and
                // outline can be painted over the same rect.
                Rect r = GUILayoutUtility.GetRect(chipW, RowH, _btn, GUILayout.Width(chipW));
                if (GUI.Button(r, GUIContent.none, _btn))
                {
                    Touch(mark);
                    t.Color = colour;
                }
                // The colour is inset 5 px on each side, leaving the button's frame visible around
                // it.
                GiltFrameTheme.DrawFill(new Rect(r.x + 5f, r.y + 5f, r.width - 10f, r.height - 10f), colour);
                // The outline marks the chip matching the stored colour, compared by red, green
                // and blue only. Nothing is outlined while following an unknown parent.
                if (!mark.Unknown && Same(colour, t.Color))
                {
                    GiltFrameTheme.DrawOutline(r, GiltFrameTheme.GoldBright, 2f);
                }
            }
            GUILayout.FlexibleSpace();
            MarkCell(mark);
            GUILayout.EndHorizontal();
        }

        private static void Resync(Territory t)
        {
            // Fresh defaults are passed in, so Automatic and followed values have a base to read
            // from.
            PanelMath.Resync(t, TerritoryIndex.Find, FreshDraft());
        }

        private static void ToggleRule(Territory t, TerritoryFlags rule)
        {
            // Toggling is delegated with defaults and the index lookup, so PanelMath can also
            // handle a rule that follows its parent.
            PanelMath.ToggleRule(t, rule, FreshDraft(), TerritoryIndex.Find);
        }

        // After the index changes: followed values are read again from the parents, and a
        // draft whose parent is gone goes back to Automatic.
        private static void SyncWithParents()
        {
            // The missing-parent check runs first, so the Resync below sees an Automatic draft
            // rather than a dangling id.
            if (NewDraft.ParentId > 0 && TerritoryIndex.Find(NewDraft.ParentId) == null)
            {
                PutInside(NewDraft, Territory.AutoParent);
                Note("The territory it was to be marked inside has gone: it is Automatic again.");
            }
            if (NewDraft.ParentId > 0)
            {
                // An Automatic or top-level draft is not resynced here.
                Resync(NewDraft);
            }
            // With no edit, only the draft needs syncing.
            if (_editing == null)
            {
                return;
            }
            // The edit copy's followed values are read again from its parent.
            Resync(_editing);
            Territory current = TerritoryIndex.Find(_editing.Id);
            // When revisions match, the base is refreshed from the current record; a differing
            // revision is left to the rebase in KeepInStep.
            if (current != null && _editingBase != null && current.Revision == _editingBase.Revision)
            {
                _editingBase = current.Clone();
            }
        }

        private static void PutInside(Territory t, int parentId)
        {
            // PanelMath is told whether this is the draft, which is what allows the Automatic
            // choice, and gets defaults and the index lookup.
            PanelMath.PutInside(t, parentId, ReferenceEquals(t, NewDraft), FreshDraft(), TerritoryIndex.Find);
        }

        private static void ChooseParent(int parentId)
        {
            // The parent is set on Target, so the choice applies to the copy or to the draft.
            PutInside(Target, parentId);
            _pickerOpen = false;
            _pickNote = "";
            // Clears focus so no text box keeps the keyboard after the picker closes.
            GUIUtility.keyboardControl = 0;
        }

        /// <summary>
        /// Whether the parent picker is shown under the Inside row.
        /// </summary>
        private static bool _pickerOpen;
        private static Vector2 _pickScroll;
        /// <summary>
        /// The last refusal shown under the picker; cleared when it opens, closes or a choice is
        /// made.
        /// </summary>
        private static string _pickNote = "";
        /// <summary>
        /// Cached picker rows, rebuilt like the tree when the target or the index revision changes.
        /// </summary>
        private static List<PanelMath.PickRow> _pickRows;
        private static int _pickRowsFor = -1;
        private static int _pickRowsRevision = -1;

        /// <summary>
        /// Resets the scroll and the note each time, so a reopened picker starts clean.
        /// </summary>
        private static void TogglePicker()
        {
            _pickerOpen = !_pickerOpen;
            _pickScroll = Vector2.zero;
            _pickNote = "";
            GUIUtility.keyboardControl = 0;
        }

        private static void FollowAll()
        {
            // Follows everything from the parent, or from the defaults while Automatic.
            Territory t = Target;
            Territory source = PullSource(t);
            if (source != null)
            {
                // Nothing is pulled when there is no source.
                Inheritance.PullAll(t, source);
            }
        }

        private static List<PanelMath.PickRow> PickerRows(int targetId)
        {
            // Rows are built on the first call or rebuilt on a Layout event, keeping Layout and
            // Repaint in step.
            bool assemble = Event.current != null && Event.current.type == EventType.Layout;
            bool stale = _pickRows == null || _pickRowsFor != targetId || _pickRowsRevision != TerritoryIndex.LocalRevision;
            // `&&` binds first: a list never built is built on any event; a stale one waits for
            // Layout.
            if (_pickRows == null || stale && assemble)
            {
                _pickRows = PanelMath.PickerRows(TerritoryIndex.All, targetId);
                _pickRowsFor = targetId;
                _pickRowsRevision = TerritoryIndex.LocalRevision;
            }
            return _pickRows;
        }

        // Which territory this one is marked inside, with the picker to change it.
        private static void DrawInside(Territory t)
        {
            // The Inside row shows the parent line and the button that opens or closes the picker.
            GUILayout.Space(GiltFrameTheme.S(6f));
            GUILayout.BeginHorizontal();
            GUILayout.Label("Inside", _text, GUILayout.Width(LabelW));
            GUILayout.Space(Gap);
            GUILayout.Label(PanelMath.ParentLine(t, ParentRecord(t)), _head, GUILayout.MinWidth(0f), GUILayout.ExpandWidth(true));
            GUILayout.Space(Gap);
            // The button face switches between Change and Close; ChangeW is measured to fit both.
            if (GUILayout.Button(_pickerOpen ? "Close" : "Change", _btn, GUILayout.Width(ChangeW)))
            {
                _pending = TogglePicker;
            }
            GUILayout.EndHorizontal();
            if (_pickerOpen)
            {
                DrawPicker(t);
            }
            // Follow all is offered only where the territory has follow marks.
            if (PanelMath.HasMarks(t))
            {
                DrawFollowAll(t);
            }
        }

        private static void DrawPicker(Territory t)
        {
            // The draft is asked for with id 0; an edit uses its own id, so PanelMath can refuse
            // choices for it.
            bool isDraft = _editing == null;
            List<PanelMath.PickRow> rows = PickerRows(isDraft ? 0 : t.Id);
            _pickScroll = GUILayout.BeginScrollView(_pickScroll, GUILayout.Height(PickerH));
            if (isDraft)
            {
                // Only the draft may be Automatic; an existing territory gets just top level and
                // the listed territories.
                PickerEntry("Automatic: inside whatever it is marked in", 0, t.ParentId < 0, null, Territory.AutoParent);
            }
            PickerEntry("Nothing (top level)", 0, t.ParentId == 0, null, 0);
            foreach (PanelMath.PickRow row in rows)
            {
                // A tag and a refusal come from PanelMath; a refused entry is dimmed and explains
                // itself when clicked.
                PickerEntry($"{row.Territory.DisplayName} (#{row.Territory.Id})" + (row.Tag != null ? " - " + row.Tag : ""),
                    row.Depth, t.ParentId == row.Territory.Id, row.Refusal, row.Territory.Id);
            }
            GUILayout.EndScrollView();
            // A single space keeps the note's height even when it is empty.
            GUILayout.Label(string.IsNullOrEmpty(_pickNote) ? " " : _pickNote, _hint);
        }

        // A refused choice only says why.
        private static void PickerEntry(string face, int depth, bool current, string refusal, int parentId)
        {
            // Indented by depth, to show the tree under the picker.
            GUILayout.BeginHorizontal();
            if (depth > 0)
            {
                GUILayout.Space(depth * IndentW);
            }
            if (GUILayout.Button(face, refusal != null ? _pickDim : current ? _pickOn : _pick, GUILayout.MinWidth(0f)))
            {
                if (refusal != null)
                {
                    string why = refusal;
                    // Clicking a refused entry only shows its reason and changes nothing.
                    _pending = () => _pickNote = why;
                }
                else
                {
                    // A valid choice sets the parent and closes the picker.
                    _pending = () => ChooseParent(parentId);
                }
            }
            GUILayout.EndHorizontal();
        }

        private static void DrawFollowAll(Territory t)
        {
            // The parent name in the button reads from the record or from PanelMath's fallback.
            Territory parent = ParentRecord(t);
            string parentName = PanelMath.ParentName(t, parent);
            bool enabled = GUI.enabled;
            // Disabled when there is nothing to follow, or when everything already follows.
            GUI.enabled = enabled && CanPull(t) && !PanelMath.AllFollow(t);
            if (ConfirmButton("follow all", "Follow all of " + parentName, "Click again to follow everything", _act, _actMain, GUILayout.MinWidth(0f)))
            {
                _pending = FollowAll;
            }
            GUI.enabled = enabled;
            GUILayout.Label(PanelMath.MarksHint(t, parent), _hint);
        }

        /// <summary>
        /// Every size below is a design size scaled by the theme, so the panel grows with
        /// PanelScale.
        /// </summary>
        private static float Gap => GiltFrameTheme.S(8f);
        private static float LabelW => GiltFrameTheme.S(160f);
        private static float FlagW => GiltFrameTheme.S(64f);
        private static float NudgeW => GiltFrameTheme.S(34f);
        private static float ValueW => GiltFrameTheme.S(80f);
        private static float SwatchW => GiltFrameTheme.S(14f);
        /// <summary>
        /// Set by EnsureStyles to fit the wider of "Change" and "Close", and at least the scaled
        /// 64.
        /// </summary>
        private static float ChangeW { get; set; }
        private static float IndentW => GiltFrameTheme.S(16f);
        private static float PickerH => GiltFrameTheme.S(190f);
        /// <summary>
        /// Set by EnsureStyles to fit the widest of the follows, own and "sure?" faces, and at
        /// least the scaled 52.
        /// </summary>
        private static float MarkW { get; set; }
        private static float RowButtonW => GiltFrameTheme.S(100f);
        private static float ToolW => GiltFrameTheme.S(250f);
        /// <summary>
        /// The tallest of button, field and value text height, set by EnsureStyles.
        /// </summary>
        private static float RowH { get; set; }
        /// <summary>
        /// The row height, raised to the primary button's height when that is taller.
        /// </summary>
        private static float ActionH { get; set; }

        /// <summary>
        /// The theme Button the styles were last built from; a different instance means the theme
        /// was rebuilt.
        /// </summary>
        private static GUIStyle _themeButton;
        /// <summary>
        /// Doubles as the built flag: while it is null, EnsureStyles always builds.
        /// </summary>
        private static GUIStyle _btn;
        private static GUIStyle _btnOn;
        private static GUIStyle _act;
        private static GUIStyle _actMain;
        private static GUIStyle _text;
        private static GUIStyle _key;
        private static GUIStyle _number;
        private static GUIStyle _head;
        private static GUIStyle _field;
        private static GUIStyle _wrap;
        private static GUIStyle _item;
        private static GUIStyle _status;
        private static GUIStyle _hint;
        private static GUIStyle _hintFlag;
        private static GUIStyle _hintSub;
        private static GUIStyle _hintSubSub;
        private static GUIStyle _hintCard;
        private static GUIStyle _part;
        private static GUIStyle _partLit;
        private static GUIStyle _rowPlain;
        private static GUIStyle _rowLit;
        private static GUIStyle _btnTight;
        private static GUIStyle _btnOnTight;
        private static GUIStyle _markFollows;
        private static GUIStyle _markOwn;
        private static GUIStyle _pick;
        private static GUIStyle _pickOn;
        private static GUIStyle _pickDim;
        private static GUIStyle _fieldHint;
        /// <summary>
        /// Measured minimum widths for the three PvP buttons, passed to FitWidths.
        /// </summary>
        private static float[] _pvpMins;
        /// <summary>
        /// One minimum per palette chip, all the scaled 14.
        /// </summary>
        private static float[] _chipMins;

        // Built from the theme's styles, and again whenever the theme rebuilds them.
        private static void EnsureStyles()
        {
            // Unchanged theme instances mean the styles are current; copying them every draw would
            // allocate on every event.
            if (_btn != null && ReferenceEquals(_themeButton, GiltFrameTheme.Button))
            {
                return;
            }
            _themeButton = GiltFrameTheme.Button;

            GUIContent sample = new GUIContent("Ag");
            // "Ag" measures ascender and descender height at a fixed 200 px width; the tallest of
            // the three styles, rounded up, becomes the row height.
            RowH = Mathf.Ceil(Mathf.Max(GiltFrameTheme.Button.CalcHeight(sample, 200f),
                Mathf.Max(GiltFrameTheme.Field.CalcHeight(sample, 200f), GiltFrameTheme.Value.CalcHeight(sample, 200f))));
            ActionH = Mathf.Ceil(Mathf.Max(RowH, GiltFrameTheme.Primary.CalcHeight(sample, 200f)));

            _btn = InRow(GiltFrameTheme.Button, RowH);
            _btnOn = InRow(GiltFrameTheme.Button, RowH);
            // The "on" look reuses the pressed background for normal and hover, with bright text.
            _btnOn.normal.background = GiltFrameTheme.Button.active.background;
            _btnOn.hover.background = GiltFrameTheme.Button.active.background;
            _btnOn.normal.textColor = GiltFrameTheme.GoldBright;
            _act = InRow(GiltFrameTheme.Button, ActionH);
            _actMain = InRow(GiltFrameTheme.Primary, ActionH);
            _text = InRow(GiltFrameTheme.Value, RowH);
            _key = InRow(GiltFrameTheme.Key, RowH);
            _number = InRow(GiltFrameTheme.Key, RowH);
            _number.alignment = TextAnchor.MiddleCenter;
            _head = InRow(GiltFrameTheme.Header, RowH);
            _field = InRow(GiltFrameTheme.Field, RowH);

            _part = InRow(GiltFrameTheme.Value, RowH);
            RectOffset partPad = _part.padding;
            // Part labels are pushed right by a scaled 6 px inside the highlighted row.
            _part.padding = new RectOffset(partPad.left + Mathf.RoundToInt(GiltFrameTheme.S(6f)), partPad.right, partPad.top, partPad.bottom);
            _partLit = new GUIStyle(_part);
            _partLit.normal.textColor = GiltFrameTheme.GoldBright;
            // A row with no margin or padding, so lit and plain rows take the same space.
            _rowPlain = new GUIStyle { margin = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0) };
            RectOffset rowBorder = GiltFrameTheme.Row.border;
            // The lit row copies the theme Row border, so its pressed background stretches as the
            // theme draws it.
            _rowLit = new GUIStyle(_rowPlain) { border = new RectOffset(rowBorder.left, rowBorder.right, rowBorder.top, rowBorder.bottom) };
            _rowLit.normal.background = GiltFrameTheme.Row.active.background;
            _rowLit.hover.background = GiltFrameTheme.Row.active.background;

            _wrap = Wrapped(GiltFrameTheme.Value, 0f);
            // Wrapped styles are indented to sit under a swatch, one flag button, or two or three
            // levels of flag.
            _item = Wrapped(GiltFrameTheme.Value, SwatchW + Gap);
            _status = Wrapped(GiltFrameTheme.Key, 0f);
            _hint = Wrapped(GiltFrameTheme.Note, 0f);
            _hintFlag = Wrapped(GiltFrameTheme.Note, FlagW + Gap);
            _hintSub = Wrapped(GiltFrameTheme.Note, 2f * (FlagW + Gap));
            _hintSubSub = Wrapped(GiltFrameTheme.Note, 3f * (FlagW + Gap));
            _hintCard = Wrapped(GiltFrameTheme.Note, SwatchW + Gap);

            // Tight padding is the scaled 3 px, never below 2, for buttons that must fit their
            // text.
            int tight = Mathf.Max(2, Mathf.RoundToInt(GiltFrameTheme.S(3f)));
            RectOffset btnPad = GiltFrameTheme.Button.padding;
            _btnTight = InRow(GiltFrameTheme.Button, RowH);
            _btnTight.padding = new RectOffset(tight, tight, btnPad.top, btnPad.bottom);
            _btnOnTight = new GUIStyle(_btnTight);
            _btnOnTight.normal.background = GiltFrameTheme.Button.active.background;
            _btnOnTight.hover.background = GiltFrameTheme.Button.active.background;
            _btnOnTight.normal.textColor = GiltFrameTheme.GoldBright;

            _markFollows = InRow(GiltFrameTheme.Key, RowH);
            _markFollows.alignment = TextAnchor.MiddleCenter;
            // Hover, pressed and focused text match the normal text, so the follows cell gives no
            // click feedback.
            _markFollows.hover.textColor = _markFollows.normal.textColor;
            _markFollows.active.textColor = _markFollows.normal.textColor;
            _markFollows.focused.textColor = _markFollows.normal.textColor;
            _markOwn = new GUIStyle(_btnTight);
            _markOwn.normal.textColor = GiltFrameTheme.GoldBright;

            _pick = InRow(GiltFrameTheme.Button, RowH);
            _pick.alignment = TextAnchor.MiddleLeft;
            _pick.padding = new RectOffset(Mathf.RoundToInt(GiltFrameTheme.S(10f)), btnPad.right, btnPad.top, btnPad.bottom);
            _pickOn = new GUIStyle(_pick);
            _pickOn.normal.background = GiltFrameTheme.Button.active.background;
            _pickOn.hover.background = GiltFrameTheme.Button.active.background;
            _pickOn.normal.textColor = GiltFrameTheme.GoldBright;
            _pickDim = new GUIStyle(_pick);
            _pickDim.normal.textColor = GiltFrameTheme.Muted;
            _pickDim.hover.textColor = GiltFrameTheme.Muted;
            _pickDim.active.textColor = GiltFrameTheme.Muted;
            // The dimmed pick keeps the normal background on hover and press, so refused entries
            // do not light up.
            _pickDim.hover.background = _pickDim.normal.background;
            _pickDim.active.background = _pickDim.normal.background;

            _fieldHint = InRow(GiltFrameTheme.Note, RowH);
            _fieldHint.alignment = TextAnchor.MiddleLeft;
            _fieldHint.wordWrap = false;
            // Left padding matches the field's, so the placeholder hint lines up with typed text.
            _fieldHint.padding = new RectOffset(GiltFrameTheme.Field.padding.left, 0, 0, 0);

            // 2 px of slack above the widest face, rounded up.
            MarkW = Mathf.Ceil(Mathf.Max(GiltFrameTheme.S(52f), 2f + Mathf.Max(FaceW(_markFollows, PanelMath.MarkFollows), Mathf.Max(FaceW(_markOwn, PanelMath.MarkOwn), FaceW(_markOwn, "sure?")))));
            ChangeW = Mathf.Ceil(Mathf.Max(GiltFrameTheme.S(64f), 2f + Mathf.Max(FaceW(_btn, "Change"), FaceW(_btn, "Close"))));
            _pvpMins = new[] { FaceW(_btnTight, PvPChoose), FaceW(_btnTight, PvPOff), FaceW(_btnTight, PvPOn) };
            // One minimum per palette entry, so FitWidths gets a value for every chip.
            _chipMins = new float[Palette.Length];
            for (int i = 0; i < _chipMins.Length; i++)
            {
                _chipMins[i] = GiltFrameTheme.S(14f);
            }
        }

        private static float FaceW(GUIStyle style, string face)
        {
            // The rounded-up width of the face in that style, including the style's padding.
            return Mathf.Ceil(style.CalcSize(new GUIContent(face)).x);
        }

        // A one-line style of a fixed row height, its text centred vertically.
        private static GUIStyle InRow(GUIStyle from, float height)
        {
            // A fixed height and 2 px vertical margins make rows of any mix of controls the same
            // height.
            GUIStyle style = new GUIStyle(from) { fixedHeight = height, margin = new RectOffset(0, 0, 2, 2) };
            // Top- and bottom-left text is centred vertically; other alignments are kept.
            if (style.alignment == TextAnchor.UpperLeft || style.alignment == TextAnchor.LowerLeft)
            {
                style.alignment = TextAnchor.MiddleLeft;
            }
            return style;
        }

        // A wrapping text style, indented from the left.
        private static GUIStyle Wrapped(GUIStyle from, float indent)
        {
            // Height is left free, so the text can wrap onto several lines.
            GUIStyle style = new GUIStyle(from)
            {
                alignment = TextAnchor.UpperLeft,
                wordWrap = true,
                fixedHeight = 0f,
                margin = new RectOffset(0, 0, 1, 3),
            };
            RectOffset pad = from.padding;
            // The indent is added to the left padding, so wrapped lines all start at the same
            // inset.
            style.padding = new RectOffset(pad.left + Mathf.RoundToInt(indent), pad.right, pad.top, pad.bottom);
            return style;
        }

        private static bool Same(Color32 a, Color32 b)
        {
            // Alpha is ignored, so a stored colour with a different alpha still shows its chip as
            // chosen.
            return a.r == b.r && a.g == b.g && a.b == b.b;
        }

        /// <summary>
        /// The chips DrawColour offers, one per entry, all fully opaque.
        /// </summary>
        private static readonly Color32[] Palette =
        {
            new Color32(214, 170, 72, 255),
            new Color32(200, 70, 60, 255),
            new Color32(225, 130, 50, 255),
            new Color32(95, 170, 80, 255),
            new Color32(60, 165, 160, 255),
            new Color32(75, 120, 210, 255),
            new Color32(150, 95, 200, 255),
            new Color32(215, 215, 205, 255),
        };

        // One row's rule (or group of values) and whether it follows the parent territory.
        private struct Mark
        {
            /// <summary>
            /// The record the mark reads; a default Mark has none.
            /// </summary>
            public Territory T;
            /// <summary>
            /// Set by the rule overload; when both are set, Follows, Unknown, Touch and PullMark
            /// use this before Group.
            /// </summary>
            public TerritoryFlags Rule;
            /// <summary>
            /// Set by the group overload, for values that follow together such as People or the
            /// sanctuary values.
            /// </summary>
            public TerritoryFollow Group;

            public static Mark Of(Territory t, TerritoryFlags rule) => new Mark { T = t, Rule = rule };

            public static Mark Of(Territory t, TerritoryFollow group) => new Mark { T = t, Group = group };

            /// <summary>
            /// Whether the territory has follow marks at all; rows hide their cells when it does
            /// not.
            /// </summary>
            public bool Shown => PanelMath.HasMarks(T);

            /// <summary>
            /// A rule is asked about itself; a group mark is asked about its group; a mark with
            /// neither never follows.
            /// </summary>
            public bool Follows => Rule == default(TerritoryFlags)
                ? Group != default(TerritoryFollow) && PanelMath.FollowsGroup(T, Group)
                : PanelMath.FollowsRule(T, Rule);

            /// <summary>
            /// True when the value follows a parent that is not known, in which case rows show the
            /// follows text instead of a value.
            /// </summary>
            public bool Unknown => Rule == default(TerritoryFlags)
                ? Group != default(TerritoryFollow) && PanelMath.UnknownGroup(T, Group)
                : PanelMath.UnknownRule(T, Rule);
        }

        private struct Neighbour
        {
            /// <summary>
            /// The other territory offered for joining.
            /// </summary>
            public Territory Territory;
            /// <summary>
            /// Distance between the two grounds, from PanelMath.Gap; sorts the list and labels the
            /// row.
            /// </summary>
            public float Gap;
        }
    }
}
