/*
 * Builds and drives one level-up window on Jotunn's front GUI layer. Changes to stats, craft
 * skills, the flask split, talisman slots and the worn spirit are held as pending values and
 * applied only by Confirm. Open builds one shared instance when needed, clears the pending values
 * and shows the panel. Each button edits pending state and then calls Refresh, which redraws the
 * page chosen by SetMode from SoulsData plus those pending values. Pages bought with runes price
 * each pending point at the level it buys; the flask page moves charges within a fixed pool. A
 * travel page lists discovered graces by distance and teleports the player after closing the
 * window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace IxleVik
{
    /// <summary>
    /// The level-up window. It shows the points you have spent, lets you add more, and
    /// only takes them when you confirm. Leave it without confirming and nothing changes.
    ///
    /// One wooden panel with tabs for levels, craft skills, flasks, equipment and travel.
    /// </summary>
    public class LevelScreen : MonoBehaviour
    {
        /// <summary>
        /// The single shared window. Every static entry point (Open, Close, Choose, ChooseSpirit
        /// and the rest) goes through it, and Open or Prebuild builds a new one when it or its
        /// panel is gone.
        /// </summary>
        private static LevelScreen instance;
        /// <summary>
        /// The wooden panel that every label, page and button sits under. Its activeSelf is what
        /// IsOpen, Close and Hide test.
        /// </summary>
        private GameObject panel;

        /// <summary>One tab's worth of pending work. Everything the shared Refresh/Confirm
        /// code needs to know about a page lives here, so every page shares the same code.</summary>
        private class Page
        {
            /// <summary>
            /// Parent of the page's rows. SetMode keeps exactly one page root active, or only the
            /// travel root.
            /// </summary>
            public GameObject Root;
            /// <summary>
            /// Parallel arrays with one entry per row, filled by BuildPage in row order. Refresh
            /// writes Values, and on some pages rewrites Names and Blurbs too.
            /// </summary>
            public Text[] Names, Values, Blurbs;
            /// <summary>
            /// Signed change per row that is not yet confirmed. Level and craft rows never go below
            /// zero, because - only steps down while a row is above zero. The flask page keeps
            /// Pending[0] equal to -Pending[1].
            /// </summary>
            public int[] Pending;
        }

        /// <summary>
        /// Invariant culture gives the same number formatting everywhere. For example, "N0" turns
        /// 12345 into "12,345".
        /// </summary>
        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
        private static readonly Color Soft = new Color(0.9f, 0.85f, 0.7f);
        private static readonly Color Dim = new Color(0.75f, 0.72f, 0.65f);
        /// <summary>
        /// Row 0 is the health flask and row 1 the eitr flask. ShiftFlask, Owned and the flask
        /// header in Refresh all rely on this order.
        /// </summary>
        private static readonly string[] FlaskNames = { "Health flask charges", "Eitr flask charges" };
        private static readonly string[] FlaskBlurbs = { "+ takes a charge from the eitr flask, - gives one to it",
                                                         "+ takes a charge from the health flask, - gives one to it" };
        private static readonly string[] SlotNames = { "Slot 1", "Slot 2", "Slot 3", "Slot 4" };
        /// <summary>
        /// Empty per-slot blurbs. RefreshTalismans rewrites every slot's name and blurb on each
        /// redraw.
        /// </summary>
        private static readonly string[] SlotBlurbs = { "", "", "", "" };

        // Talisman slots: what's worn here, waiting for Confirm, one entry per slot.
        private readonly string[] pendingTal = new string[Talismans.MaxSlots];

        /// <summary>
        /// Header and footer labels shared by all pages. Each Refresh path rewrites the ones its
        /// page uses.
        /// </summary>
        private Text titleText, levelText, heldText, costText, footer1, footer2;
        private Button confirmButton;
        /// <summary>
        /// Tab buttons in the same order as the first five Mode values. This lets SetMode disable
        /// the current tab by comparing its index with the mode cast to int.
        /// </summary>
        private Button[] tabs;
        /// <summary>
        /// Built once in Build. Their Pending arrays survive Hide and Close and are zeroed by Open.
        /// </summary>
        private Page combat, craft, flask, talisman, spirit;
        /// <summary>
        /// Index 0 is Talismans and index 1 is Spirits. They show only on the equipment pages.
        /// </summary>
        private Button[] subTabs;
        /// <summary>Spirit chosen here but not confirmed yet (null = unchanged).</summary>
        private string pendingSpirit;

        /// <summary>
        /// The last page shown. It is kept across Close and Open, so reopening returns to the same
        /// tab.
        /// </summary>
        private Mode mode = Mode.Combat;

        /// <summary>
        /// True only once the window is built and its panel is active. Hide and Close both make it
        /// false.
        /// </summary>
        public static bool IsOpen => instance != null && instance.panel != null && instance.panel.activeSelf;

        /// <summary>Open the screen. atGrace puts it over on the right.</summary>
        public static void Open(bool atGrace = false)
        {
            // Without player data loaded, nothing is built or shown.
            if (!SoulsData.Ensure())
            {
                return;
            }
            // Builds the window only if it doesn't exist yet; Prebuild may already have done this.
            if (instance == null || instance.panel == null)
            {
                // Jotunn's front custom GUI layer. If it isn't there yet, the window has no
                // parent, so Open logs a warning and gives up.
                var parent = GUIManager.CustomGUIFront;
                if (parent == null)
                {
                    Plugin.Log.LogWarning("CustomGUIFront not available; level-up screen not opened.");
                    return;
                }
                var obj = new GameObject("IxleVik_LevelScreen", typeof(RectTransform));
                obj.transform.SetParent(parent.transform, false);
                instance = obj.AddComponent<LevelScreen>();
                instance.Build();
            }

            // Start each visit with nothing pending.
            foreach (var page in new[] { instance.combat, instance.craft, instance.flask, instance.talisman })
            {
                // Every visit starts from the confirmed state, so picks left unconfirmed on the
                // last visit are dropped. The spirit page isn't in this list; its pending choice
                // is reset just below.
                Array.Clear(page.Pending, 0, page.Pending.Length);
            }
            Array.Clear(instance.pendingTal, 0, instance.pendingTal.Length);
            instance.pendingSpirit = null;
            var rt = (RectTransform)instance.panel.transform;
            // Anchors the panel at the screen centre, or 74% of the way across when opened at a
            // grace. Resetting anchoredPosition puts back a panel dragged on an earlier visit.
            rt.anchorMin = rt.anchorMax = new Vector2(atGrace ? 0.74f : 0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;

            bool wasShown = instance.panel.activeSelf;
            instance.panel.SetActive(true);
            // Draws the panel above its siblings under the same parent.
            instance.panel.transform.SetAsLastSibling();
            // Input is blocked only when the panel goes from hidden to shown. This pairs each
            // block with the single unblock in Close or Hide.
            if (!wasShown)
            {
                GUIManager.BlockInput(true);
            }
            // Re-applies the remembered tab, which also runs Refresh with the cleared pending
            // values.
            instance.SetMode(instance.mode);
        }

        /// <summary>Build the window now, without showing it, so the first Open doesn't
        /// have to build it.</summary>
        public static void Prebuild()
        {
            // Already built, so there is nothing to do.
            if (instance != null && instance.panel != null)
            {
                return;
            }
            var parent = GUIManager.CustomGUIFront;
            if (parent == null)
            {
                // The GUI layer isn't ready yet, so this returns quietly and the first Open will
                // build the window instead.
                return;
            }
            var obj = new GameObject("IxleVik_LevelScreen", typeof(RectTransform));
            obj.transform.SetParent(parent.transform, false);
            instance = obj.AddComponent<LevelScreen>();
            instance.Build();
        }

        /// <summary>Open the window as at a grace, straight onto the talismans page.</summary>
        public static void TestTalismans()
        {
            Open(true);
            // Open returns early when player data or the GUI layer isn't ready, leaving no
            // instance to switch.
            if (instance != null)
            {
                instance.SetMode(Mode.Talisman);
            }
        }

        /// <summary>
        /// Only switches a window that is already open; when it is closed, this does nothing.
        /// </summary>
        internal static void ShowTravel() { if (IsOpen) instance.SetMode(Mode.Travel); }

        public static void Close()
        {
            if (!IsOpen)
            {
                return;
            }
            instance.panel.SetActive(false);
            // Both Close and Hide unblock input here; only Close goes on to end the grace rest.
            GUIManager.BlockInput(false);
            GraceRest.End();
        }

        /// <summary>Hide the window without <see cref="GraceRest.End">closing out of rest</see>.</summary>
        public static void Hide()
        {
            if (!IsOpen)
            {
                return;
            }
            instance.panel.SetActive(false);
            GUIManager.BlockInput(false);
        }

        private void Build()
        {
            var center = new Vector2(0.5f, 0.5f);
            // A 700×770 draggable panel centred on this object. Every child position below is an
            // offset from its centre.
            panel = GUIManager.Instance.CreateWoodpanel(
                transform,
                anchorMin: center,
                anchorMax: center,
                position: Vector2.zero,
                width: 700,
                height: 770,
                draggable: true
            );
            var root = (RectTransform)panel.transform;

            // The tabs start 134 px apart around the centre; UpdateTabs hides some and recentres
            // the rest. The Travel tab hands control to GraceTravel.Begin instead of calling
            // SetMode.
            tabs = new[]
            {
                Button(root, "Level Up",    new Vector2(-268, 345), 126, () => SetMode(Mode.Combat)),
                Button(root, "Craft Skills", new Vector2(-134, 345), 126, () => SetMode(Mode.Craft)),
                Button(root, "Flasks",      new Vector2(0, 345), 126, () => SetMode(Mode.Flask)),
                Button(root, "Equipment", new Vector2(134, 345), 126, () => SetMode(Mode.Talisman)),
                Button(root, "Travel", new Vector2(268, 345), 126, GraceTravel.Begin),
            };

            titleText = Label(root, "", 32, new Vector2(0, 298), GUIManager.Instance.ValheimOrange, 500);
            levelText = Label(root, "", 22, new Vector2(0, 260), Color.white, 560);
            heldText = Label(root, "", 18, new Vector2(0, 228), Soft, 520);
            costText = Label(root, "", 18, new Vector2(0, 204), Soft, 520);

            // A page gets one row per entry in its names array, and its blurbs array is read at
            // the same indices.
            combat = BuildPage(root, Stats.Names, Stats.Blurbs);
            craft = BuildPage(root, CraftSkills.Names, CraftSkills.Blurbs);
            flask = BuildPage(root, FlaskNames, FlaskBlurbs);
            talisman = BuildPage(root, SlotNames, SlotBlurbs);
            // The spirit page has a single row, whose texts RefreshSpirits rewrites.
            spirit = BuildPage(root, new[] { "Spirit" }, new[] { "" });
            subTabs = new[]
            {
                Button(root, "Talismans", new Vector2(-70, 190), 130, () => SetMode(Mode.Talisman)),
                Button(root, "Spirits", new Vector2(70, 190), 130, () => SetMode(Mode.Spirit)),
            };
            // The travel page has its own row layout, with one Travel button per row instead of -
            // and +.
            BuildTravel(root);

            footer1 = Label(root, "", 15, new Vector2(0, -226), Soft, 640);
            footer2 = Label(root, "", 15, new Vector2(0, -252), Soft, 640);

            confirmButton = Button(root, "Confirm", new Vector2(0, -320), 170, Confirm);
            Button(root, "Close", new Vector2(190, -320), 170, Close);

            // The window is built hidden; Open shows it.
            panel.SetActive(false);
        }

        private Page BuildPage(RectTransform parent, string[] names, string[] blurbs)
        {
            var page = new Page
            {
                Names = new Text[names.Length],
                Values = new Text[names.Length],
                Blurbs = new Text[names.Length],
                Pending = new int[names.Length],
            };
            page.Root = new GameObject("Page", typeof(RectTransform));
            var pageRoot = (RectTransform)page.Root.transform;
            pageRoot.SetParent(parent, false);
            pageRoot.anchorMin = pageRoot.anchorMax = new Vector2(0.5f, 0.5f);
            pageRoot.sizeDelta = Vector2.zero;

            for (int i = 0; i < names.Length; i++)
            {
                // A copy of the loop index, so each button's lambda keeps its own row. Captured
                // directly, the loop variable would be read at its final value when the buttons
                // are clicked.
                int row = i;
                // Rows are 46 px apart starting at y = 152, so row 0 is at 152 and row 3 at 14.
                // The name sits 7 px above the value line and the blurb 12 px below it.
                float y = 152 - i * 46;
                page.Names[i] = Label(pageRoot, names[i], 20, new Vector2(-100, y + 7), Color.white, 430);
                page.Names[i].alignment = TextAnchor.MiddleLeft;
                page.Blurbs[i] = Label(pageRoot, blurbs[i], 12, new Vector2(-100, y - 12), Dim, 430);
                page.Blurbs[i].alignment = TextAnchor.MiddleLeft;
                page.Values[i] = Label(pageRoot, "", 20, new Vector2(100, y), Color.white, 150);

                // One handler serves every page. Flask, talisman and spirit rows hand - to their
                // own logic; only level and craft rows change Pending directly.
                Button(pageRoot, "-", new Vector2(205, y), 40, () =>
                {
                    if (page == flask)
                    {
                        ShiftFlask(row, -1);
                    }
                    else if (page == talisman)
                    {
                        CycleTalisman(row, -1);
                    }
                    else if (page == spirit)
                    {
                        CycleSpirit(-1);
                    }
                    else if (CanRemove(page, row))
                    {
                        page.Pending[row]--;
                        Refresh();
                    }
                    else
                    {
                        Hint("Nothing to take back: - only removes points you haven't confirmed yet.");
                    }
                });
                // Mirrors the - handler. On level and craft pages, a failed CanAdd falls through
                // to a hint that says which limit was hit.
                Button(pageRoot, "+", new Vector2(255, y), 40, () =>
                {
                    if (page == flask)
                    {
                        ShiftFlask(row, 1);
                    }
                    else if (page == talisman)
                    {
                        CycleTalisman(row, 1);
                    }
                    else if (page == spirit)
                    {
                        CycleSpirit(1);
                    }
                    else if (CanAdd(page, row))
                    {
                        page.Pending[row]++;
                        Refresh();
                    }
                    else if (Owned(page)[row] + page.Pending[row] >= Max(page, row))
                    {
                        Hint("Already at the maximum.");
                    }
                    else
                    {
                        // The same total that CanAdd compares with the wallet. For example, three
                        // pending points at 100, 110 and 120 plus a next point at 130 gives 460.
                        string cost = (PendingCost(page) + NextCost(page, row, 0)).ToString("N0", Ci);
                        Hint($"Not enough {(page == craft ? "craft runes" : "runes")}: the next point costs "
                             + $"{cost} in total, you have {Wallet(page).ToString("N0", Ci)}.");
                    }
                });

            }
            return page;
        }

        // ---- spirits -------------------------------------------------------

        /// <summary>The spirit that will be worn once you confirm: the one picked here,
        /// or else the one worn now.</summary>
        public static string ShownSpirit => instance != null && instance.pendingSpirit != null
            ? instance.pendingSpirit : Spirits.Worn;

        /// <summary>Pick a spirit to wear on Confirm.</summary>
        public static void ChooseSpirit(string id)
        {
            // Nothing to update until the window exists.
            if (instance == null)
            {
                return;
            }
            // Null is treated as "", meaning no spirit.
            id = id ?? "";
            // Picking the spirit already worn clears the pick to null, so Confirm stays disabled
            // when nothing would change.
            instance.pendingSpirit = id == Spirits.Worn ? null : id;
            instance.Refresh();
        }

        private void CycleSpirit(int dir)
        {
            // "" comes first so that cycling can reach "no spirit".
            var choices = new List<string> { "" };
            foreach (var s in Spirits.All)
            {
                if (Spirits.Owns(s.Id))
                {
                    choices.Add(s.Id);
                }
            }
            // Only "" is in the list, so no spirit is owned.
            if (choices.Count <= 1)
            {
                Hint("You don't have any spirits yet. Traders sell them (Hildir: the Mimic Veil).");
                return;
            }
            // If the shown spirit isn't among the choices, for example because it is no longer
            // owned, cycling starts from index 0.
            int i = Mathf.Max(0, choices.IndexOf(ShownSpirit));
            // Wraps in both directions. With 3 choices at index 0, - gives (0 - 1 + 3) % 3 = 2,
            // the last choice.
            ChooseSpirit(choices[(i + dir + choices.Count) % choices.Count]);
        }

        private void RefreshSpirits()
        {
            titleText.text = "SPIRITS";
            // Shows the pending pick if there is one, and the worn spirit otherwise.
            var def = Spirits.Find(ShownSpirit);
            int owned = Spirits.Owned().Count;
            levelText.text = $"{owned} spirit{(owned == 1 ? "" : "s")} unlocked";
            heldText.text = pendingSpirit != null
                ? "Press Confirm to wear your pick"
                : "Pick the spirit your Calling Bell calls with - / +, then Confirm";
            costText.text = "";
            string pend = pendingSpirit != null ? "  <color=#8a8070>(not confirmed)</color>" : "";
            spirit.Names[0].text = (def != null ? "Spirit: " + def.Name : "Spirit: none") + pend;
            // Cooldown is divided by 60 and shown as whole minutes, so 300 appears as "5 min".
            spirit.Blurbs[0].text = def != null
                ? $"{def.Blurb} {def.Eitr:0} eitr, {def.Life:0} s, {def.Cooldown / 60f:0} min to answer again."
                : "";
            spirit.Values[0].text = "";
            footer1.text = "Ring the Calling Bell (crafted at a forge) to call the spirit you wear.";
            footer2.text = "Spirits are sold by traders and unlocked on this character.";
        }

        private static void Hint(string text)
        {
            // A centre-screen message. Nothing is shown when there is no local player.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>What a talisman slot will hold once you press Confirm: what's worn,
        /// replaced by what you've picked here and not yet confirmed.</summary>
        public static string ShownInSlot(int slot)
        {
            // With no instance or an out-of-range slot, there is no pick, so this falls back to
            // what Talismans reports for the slot.
            string pending = instance != null && slot >= 0 && slot < instance.pendingTal.Length
                ? instance.pendingTal[slot] : null;
            // Null means no pick for the slot. "" is a real pick that empties the slot.
            return pending ?? Talismans.InSlot(slot);
        }

        /// <summary>The talismans worth offering for a slot: nothing, the ones you own
        /// that aren't in another slot, and what the slot holds now.</summary>
        public static List<string> ChoiceOptions(Player p, int slot)
        {
            // "" is always the first choice, so a slot can always be emptied.
            var list = new List<string> { "" };
            // A slot's talisman that is no longer owned goes in right after "nothing", so
            // CycleTalisman still finds it; owned ones keep their place in the order below.
            string now = ShownInSlot(slot);
            if (now != "" && !Talismans.Owns(now))
            {
                list.Add(now);
            }
            foreach (var def in Talismans.All)
            {
                // Skips ids already in the list and talismans that aren't owned.
                if (list.Contains(def.Id) || !Talismans.Owns(def.Id))
                {
                    continue;
                }
                bool elsewhere = false;
                // A talisman shown in another slot, counting that slot's pending pick, is left out
                // so it can't be offered for two slots.
                for (int s = 0; s < Talismans.Slots; s++)
                {
                    if (s != slot && ShownInSlot(s) == def.Id)
                    {
                        elsewhere = true;
                    }
                }
                if (!elsewhere)
                {
                    list.Add(def.Id);
                }
            }
            return list;
        }

        /// <summary>Put a talisman in a slot, or nothing. It goes on when you confirm.</summary>
        public static void Choose(Player p, int slot, string id)
        {
            if (instance == null || slot < 0 || slot >= instance.pendingTal.Length)
            {
                return;
            }
            id = id ?? "";
            // Choosing what the slot already holds clears the pick to null, so the slot counts as
            // unchanged.
            instance.pendingTal[slot] = id == Talismans.InSlot(slot) ? null : id;
            instance.Refresh();
        }

        private void CycleTalisman(int slot, int dir)
        {
            var local = Player.m_localPlayer;
            if (local == null)
            {
                return;
            }
            // Slots at or past the open-slot count are locked.
            if (slot >= Talismans.Slots)
            {
                Hint("This slot is locked. Use a Talisman Pouch to open it.");
                return;
            }
            var choices = ChoiceOptions(local, slot);
            // The only choice is "" and the slot is already empty, so there is nothing to cycle
            // through.
            if (choices.Count <= 1 && ShownInSlot(slot) == "")
            {
                Hint("You haven't learned any talismans yet. Talisman Scrolls teach them.");
                return;
            }
            // Wraps the same way as CycleSpirit, starting from 0 when the shown id isn't in the
            // list.
            int i = Mathf.Max(0, choices.IndexOf(ShownInSlot(slot)));
            Choose(local, slot, choices[(i + dir + choices.Count) % choices.Count]);
        }

        private bool TalismansChanged()
        {
            // Any non-null pick counts as a change, including "" for emptying a slot.
            foreach (var s in pendingTal)
            {
                if (s != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The two flask charges share one pool. Moving a charge from one to the
        /// other <i>is</i> what the split means.</summary>
        private void ShiftFlask(int row, int delta)
        {
            // Works in terms of the eitr share, so a + on the eitr row and a - on the health row
            // both move one charge to eitr.
            int dir = row == 1 ? delta : -delta; // eitr row grows on +, health row on -
            // Example: an eitr share of 2 out of 6 charges, nothing pending, and + on the eitr row
            // gives target 3 and move 1, so Pending becomes [-1, 1].
            int target = Mathf.Clamp(Flask.EitrShare + flask.Pending[1] + dir, 0, Flask.TotalCharges);
            int move = target - Flask.EitrShare;
            // The clamp was hit. With a share of 6 out of 6, another eitr + gives target 6 and
            // move 0, which equals Pending[1], so only a hint is shown.
            if (move == flask.Pending[1])
            {
                Hint(dir > 0 ? "No health charges left to move." : "No eitr charges left to move.");
                return;
            }
            flask.Pending[1] = move;
            // Health gets the opposite change, so the total number of charges stays fixed.
            flask.Pending[0] = -move;
            Refresh();
        }

        /// <summary>The Flasks tab goes if the flasks do, and the Travel tab goes without
        /// Elden Ring mode; the tabs left are centred again.</summary>
        private void UpdateTabs()
        {
            // Guards against being called before Build has made all five tabs.
            if (tabs == null || tabs.Length < 5)
            {
                return;
            }
            bool flasks = Flask.Enabled;
            bool travel = Plugin.EldenRingMode.Value;
            // Active state is only set when it actually differs.
            if (tabs[2].gameObject.activeSelf != flasks)
            {
                tabs[2].gameObject.SetActive(flasks);
            }
            if (tabs[4].gameObject.activeSelf != travel)
            {
                tabs[4].gameObject.SetActive(travel);
            }
            // Level Up, Craft Skills and Equipment are always visible, so at least three tabs
            // show.
            int visible = 3 + (flasks ? 1 : 0) + (travel ? 1 : 0);
            int shown = 0;
            for (int i = 0; i < tabs.Length; i++)
            {
                if (!tabs[i].gameObject.activeSelf)
                {
                    continue;
                }
                var tabRect = (RectTransform)tabs[i].transform;
                // Spreads the visible tabs 134 px apart around 0. Five tabs sit from -268 to 268;
                // four sit at -201, -67, 67 and 201.
                var pos = new Vector2((shown - (visible - 1) / 2f) * 134, tabRect.anchoredPosition.y);
                // Skips moves of under half a pixel.
                if ((tabRect.anchoredPosition - pos).sqrMagnitude > 0.25f)
                {
                    tabRect.anchoredPosition = pos;
                }
                shown++;
            }
            // && binds tighter than ||, so this leaves a page that has just been hidden (the
            // Spirits page too, with spirits off) for Level Up.
            if (!flasks && mode == Mode.Flask || !travel && mode == Mode.Travel || !Spirits.On && mode == Mode.Spirit)
            {
                SetMode(Mode.Combat);
            }
        }

        private void SetMode(Mode m)
        {
            mode = m;
            // Exactly one Page root stays active. In Travel mode, travelRoot is shown and all five
            // Page roots are hidden.
            combat.Root.SetActive(m == Mode.Combat);
            craft.Root.SetActive(m == Mode.Craft);
            flask.Root.SetActive(m == Mode.Flask);
            talisman.Root.SetActive(m == Mode.Talisman);
            spirit.Root.SetActive(m == Mode.Spirit);
            travelRoot.SetActive(m == Mode.Travel);
            if (m == Mode.Travel)
            {
                // The travel page always opens on its first page of graces.
                travelPage = 0;
            }

            // The Spirits page lives under the Equipment tab.
            var tab = m == Mode.Spirit ? Mode.Talisman : m;
            for (int i = 0; i < tabs.Length; i++)
            {
                // Disables the current page's tab. This relies on the tabs array order matching
                // Mode values 0 to 4.
                tabs[i].interactable = (int)tab != i;
            }
            // The sub-tabs show on the equipment pages, and only while spirits are on.
            bool equipment = m == Mode.Talisman || m == Mode.Spirit;
            bool spiritsOn = Spirits.On;
            subTabs[0].gameObject.SetActive(equipment && spiritsOn);
            subTabs[1].gameObject.SetActive(equipment && spiritsOn);
            // Each sub-tab is disabled while its own page is shown.
            subTabs[0].interactable = m != Mode.Talisman;
            subTabs[1].interactable = m != Mode.Spirit;
            // Refresh also runs UpdateTabs, which may switch back to Combat through a nested
            // SetMode.
            Refresh();
        }

        /// <summary>
        /// Both Travel and Combat map to the combat page, so in Travel mode Refresh works out stat
        /// values before it returns early.
        /// </summary>
        private Page Current => mode == Mode.Craft ? craft : mode == Mode.Flask
            ? flask : mode == Mode.Talisman ? talisman : mode == Mode.Spirit ? spirit : combat;
        /// <summary>
        /// Current value per row: SoulsData's arrays for levels and craft, the health and eitr
        /// charges for flasks, and zeros for the talisman and spirit rows, which have no numbers.
        /// </summary>
        private int[] Owned(Page p) => p == craft ? SoulsData.CraftValues
            : p == flask ? new[] { Flask.MaxCharges, Flask.EitrShare }
            : p == talisman ? new int[Talismans.MaxSlots] : p == spirit ? new int[1] : SoulsData.StatValues;
        /// <summary>
        /// The row cap: CraftSkills.Max for craft skills, the whole charge pool for flasks, and 99
        /// otherwise.
        /// </summary>
        private int Max(Page p, int row) => p == craft ? CraftSkills.Max : p == flask ? Flask.TotalCharges : 99;
        /// <summary>
        /// Craft pages are paid for with craft runes; every other page uses runes.
        /// </summary>
        private long Wallet(Page p) => p == craft ? SoulsData.CraftRunes : SoulsData.Runes;

        private int Total(Page p)
        {
            // Pages not bought with points count no pending levels, so every cost calculation
            // gives 0 for them.
            if (p == flask || p == talisman || p == spirit)
            {
                return 0;
            }
            // Sum of pending points. Since level and craft rows never go negative, this is the
            // number of levels being bought.
            int t = 0;
            foreach (int n in p.Pending)
            {
                t += n;
            }
            return t;
        }

        /// <summary>
        /// True when any row is non-zero, which includes the negative health row on the flask page.
        /// </summary>
        private static bool AnyChange(Page p)
        {
            foreach (int n in p.Pending)
            {
                if (n != 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool CanRemove(Page p, int row)
        {
            // Only unconfirmed points can be taken back; confirmed levels never go down on this
            // screen.
            return p.Pending[row] > 0;
        }

        /// <summary>What the next point on this page costs. Pages that aren't bought with
        /// runes (flasks, talismans, spirits) cost nothing here.</summary>
        private long NextCost(Page p, int row, int extraPending)
        {
            if (p == flask || p == talisman || p == spirit)
            {
                return 0;
            }
            // The price depends only on the level being reached, not on the row. At level 10 with
            // 2 pending points, the next point costs Cost(12) whichever row it goes into.
            int at = (p == craft ? SoulsData.CraftLevel : SoulsData.Level) + Total(p) + extraPending;
            return p == craft ? CraftSkills.Cost(at) : Stats.Cost(at);
        }

        private long PendingCost(Page p)
        {
            long total = 0;
            if (p == flask || p == talisman || p == spirit)
            {
                return 0;
            }
            int level = p == craft ? SoulsData.CraftLevel : SoulsData.Level;
            // Each pending point is priced at the level it buys. At level 10 with 3 pending, this
            // sums Cost(10) + Cost(11) + Cost(12).
            for (int i = 0; i < Total(p); i++)
            {
                total += p == craft ? CraftSkills.Cost(level + i) : Stats.Cost(level + i);
            }
            return total;
        }

        private bool CanAdd(Page p, int row)
        {
            // The cap is checked before any price is worked out.
            if (Owned(p)[row] + p.Pending[row] >= Max(p, row))
            {
                return false;
            }

            // Everything pending plus this one point must fit within the wallet.
            return PendingCost(p) + NextCost(p, row, 0) <= Wallet(p);
        }
        private int[] Preview(Page p)
        {
            // Adds owned and pending values row by row into a new array.
            int[] now = Owned(p);
            int[] v = new int[now.Length];
            for (int i = 0; i < now.Length; i++)
            {
                v[i] = now[i] + p.Pending[i];
            }
            return v;
        }

        private void Confirm()
        {
            // Runs first on every Confirm, before any check of whether anything changed.
            SoulsSave.Soon();
            var cur = Current;
            if (cur == spirit)
            {
                if (pendingSpirit == null)
                {
                    return;
                }
                Spirits.Wear(pendingSpirit);
                // When no definition is found for the pick, as with the "" choice, the message
                // reports the spirit taken off.
                var def = Spirits.Find(pendingSpirit);
                pendingSpirit = null;
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    def != null ? def.Name + " worn" : "Spirit taken off");
                Refresh();
                return;
            }
            if (cur == talisman)
            {
                var local = Player.m_localPlayer;
                // Nothing to apply without a player or without picks.
                if (local == null || !TalismansChanged())
                {
                    return;
                }
                // Take off everything that changes first, then put the picks on.
                for (int s = 0; s < pendingTal.Length; s++)
                {
                    if (pendingTal[s] != null)
                    {
                        // Emptying every changing slot before equipping anything means a talisman
                        // moved from slot 1 to slot 2 is already off slot 1 when it goes into slot
                        // 2.
                        Talismans.Equip(local, s, "");
                    }
                }
                for (int s = 0; s < pendingTal.Length; s++)
                {
                    // A "" pick leaves its slot empty after the first pass.
                    if (!string.IsNullOrEmpty(pendingTal[s]))
                    {
                        Talismans.Equip(local, s, pendingTal[s]);
                    }
                }
                // Once all picks are applied they are cleared back to null, so every slot reads as
                // unchanged.
                Array.Clear(pendingTal, 0, pendingTal.Length);
                local.Message(MessageHud.MessageType.Center, "Talismans equipped");
                Refresh();
                return;
            }
            // On the level, craft and flask pages, having nothing pending means there is nothing
            // to apply.
            if (!AnyChange(cur))
            {
                return;
            }
            // This is 0 on the flask page, which costs nothing.
            long cost = PendingCost(cur);
            string message;
            if (cur == flask)
            {
                // The new eitr share is the current share plus the pending move; the health count
                // follows from the shared pool.
                SoulsData.SetFlaskEitrShare(Flask.EitrShare + cur.Pending[1]);
                Flask.Refill();
                Plugin.Log.LogInfo($"Flask: split set to {Flask.MaxCharges} health / {Flask.MaxEitrCharges} eitr");
                message = $"Flasks: {Flask.MaxCharges} health, {Flask.MaxEitrCharges} eitr";
            }
            else if (cur == craft)
            {
                // If the runes can't be spent, this returns with the pending points kept and the
                // values unchanged.
                if (!SoulsData.SpendCraftRunes(cost))
                {
                    return;
                }
                // The previewed values are written only after the runes have been paid.
                SoulsData.SetCraftValues(Preview(cur));
                message = $"Craft level {SoulsData.CraftLevel}";
            }
            else
            {
                if (!SoulsData.SpendRunes(cost))
                {
                    return;
                }
                SoulsData.SetStats(Preview(cur));
                message = $"Level {SoulsData.Level}";
            }
            // Pending is cleared only after success, so the next Refresh shows the confirmed
            // values with no arrows.
            Array.Clear(cur.Pending, 0, cur.Pending.Length);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message);
            Refresh();
        }

        private string Shown(Page p, int row, int value)
        {
            // Formats the row's value as an invariant-culture integer.
            return value.ToString(Ci);
        }

        private void Refresh()
        {
            // Without player data, the screen is left as it was.
            if (!SoulsData.Ensure())
            {
                return;
            }
            // This may switch the mode to Combat, so Current is read only afterwards.
            UpdateTabs();
            var cur = Current;
            string rune = cur == craft ? "Craft runes" : "Runes";

            // These are computed before the early returns; in Travel mode they come from the
            // combat page and go unused.
            int total = Total(cur);
            int[] owned = Owned(cur);
            int[] preview = Preview(cur);
            if (mode == Mode.Travel)
            {
                RefreshTravel();
                confirmButton.interactable = false;
                return;
            }
            if (cur == talisman)
            {
                RefreshTalismans();
                confirmButton.interactable = TalismansChanged();
                return;
            }
            if (cur == spirit)
            {
                RefreshSpirits();
                confirmButton.interactable = pendingSpirit != null;
                return;
            }
            if (cur == flask)
            {
                titleText.text = "FLASKS";
                // Row 0 of the preview is the health count and row 1 the eitr count.
                levelText.text = $"<color=#f07060>{preview[0]} health</color>   +   <color=#7fa8e8>{preview[1]} eitr</color>   ({Flask.TotalCharges} charges)";
            }
            else
            {
                int level = cur == craft ? SoulsData.CraftLevel : SoulsData.Level;
                titleText.text = cur == craft ? "CRAFT SKILLS" : "LEVEL UP";
                // With 3 pending points at level 10, this shows "Level 10 → 13", with the new
                // level in orange.
                levelText.text = (cur == craft ? "Craft level " : "Level ")
                    + (total > 0 ? $"{level}  →  <color=#f0b45a>{level + total}</color>" : level.ToString(Ci));
            }
            // The flask page shows restore percentages where other pages show the wallet.
            heldText.text = cur == flask
                ? $"Health flask restores {Flask.HealFraction(SoulsData.FlaskPotencyUps, SoulsData.StatValues) * 100f:0}%, eitr flask {Flask.EitrFraction(SoulsData.FlaskPotencyUps) * 100f:0}%"
                : $"{rune} held   {Wallet(cur).ToString("N0", Ci)}";
            if (cur == flask)
            {
                costText.text = AnyChange(cur)
                    ? "Press Confirm to keep the new split (it refills both flasks)."
                    : "More charges can be bought from traders.";
            }
            else if (total > 0)
            {
                // The total price of all pending points.
                costText.text = $"{rune} to pay   {PendingCost(cur).ToString("N0", Ci)}";
            }
            else
            {
                long n = NextCost(cur, 0, 0);
                // With nothing pending, this shows the next point's price, in red when the wallet
                // can't cover it.
                costText.text = $"Next point costs   <color={(n <= Wallet(cur) ? "#ffffff" : "#e06050")}>{n.ToString("N0", Ci)}</color>";
            }

            for (int i = 0; i < owned.Length; i++)
            {
                // Rows with a pending change show "owned → preview"; other rows show the owned
                // value alone.
                cur.Values[i].text = cur.Pending[i] != 0
                    ? $"{Shown(cur, i, owned[i])} → <color=#f0b45a>{Shown(cur, i, preview[i])}</color>"
                    : Shown(cur, i, owned[i]);
            }
            if (cur == craft)
            {
                // Only the first seven craft rows are rewritten. A skill with points or pending
                // points shows its effect at the previewed values; the others keep their static
                // blurb.
                for (int i = 0; i < 7; i++)
                {
                    craft.Blurbs[i].text = owned[i] > 0 || craft.Pending[i] > 0
                        ? CraftSkills.Effect((CraftSkill)i, preview)
                        : CraftSkills.Blurbs[i];
                }
                footer1.text = "Earn craft runes by crafting, building, hunting, cooking, farming and exploring.";
                footer2.text = $"Each skill goes up to {CraftSkills.Max}.";
            }
            else if (cur == flask)
            {
                footer1.text = $"Health flask: {Plugin.FlaskKey.Value}   ·   Eitr flask: {Plugin.EitrFlaskKey.Value}   ·   refill by resting here or respawning";
                footer2.text = $"Faith adds +{Stats.FlaskBonus(SoulsData.StatValues) * 100f:0}% healing.";
            }
            else
            {
                // Bonuses come from the previewed values, so unconfirmed points already show in
                // the totals.
                footer1.text =
                    $"Health +{Stats.BonusHealth(preview):0}   Stamina +{Stats.BonusStamina(preview):0}   Eitr +{Stats.BonusEitr(preview):0}   Flask healing +{Stats.FlaskBonus(preview) * 100f:0}%";
                ItemDrop.ItemData weapon = Player.m_localPlayer?.GetCurrentWeapon();
                // The damage line appears only for a held weapon with at least one scaling entry.
                if (weapon != null && Stats.ScalingOf(weapon).Length > 0)
                {
                    // Bonus minus requirement penalty, as a percentage. For example, 0.25 and 0.10
                    // give "+15%".
                    float n = (Stats.DamageBonus(weapon, preview) - Stats.RequirementPenalty(weapon, preview)) * 100f;
                    footer2.text =
                        $"{Localization.instance.Localize(weapon.m_shared.m_name)}: damage {(n >= 0 ? "+" : "")}{n:0}%";
                }
                else
                {
                    footer2.text = "Equip a weapon to see its damage bonus";
                }
            }
            // Confirm is enabled only when something is pending on a level, craft or flask page.
            confirmButton.interactable = AnyChange(cur);
        }

        // ---- travel (between discovered graces; Elden Ring mode) -----------

        /// <summary>The Travel page: one row per discovered grace, nearest first,
        /// eight to a page.</summary>
        private readonly Text[] travelNames = new Text[TravelRows];
        /// <summary>
        /// Per-row widgets for the travel page, one per row, as with travelNames and travelButtons.
        /// </summary>
        private readonly Text[] travelInfo = new Text[TravelRows];
        private readonly Button[] travelButtons = new Button[TravelRows];
        /// <summary>
        /// Rebuilt on every RefreshTravel. TravelTo and the Next button read the list from the last
        /// redraw.
        /// </summary>
        private List<Vector3> travelList = new List<Vector3>();
        private const int TravelRows = 8;

        /// <summary>The Travel page's root, and its page counter.</summary>
        private GameObject travelRoot;
        private Text travelPageText;
        /// <summary>
        /// Zero-based. SetMode resets it on entering Travel, and RefreshTravel clamps it.
        /// </summary>
        private int travelPage;

        private void BuildTravel(RectTransform parent)
        {
            // Laid out like a Page root: centred, zero-size, under the panel.
            travelRoot = new GameObject("Travel", typeof(RectTransform));
            var page = (RectTransform)travelRoot.transform;
            page.SetParent(parent, false);
            page.anchorMin = page.anchorMax = new Vector2(0.5f, 0.5f);
            page.sizeDelta = Vector2.zero;

            for (int i = 0; i < TravelRows; i++)
            {
                int row = i;
                // Same row spacing as BuildPage, so travel rows line up with the other pages.
                float y = 152 - i * 46;
                travelNames[i] = Label(page, "", 18, new Vector2(-90, y + 7), Color.white, 460);
                travelNames[i].alignment = TextAnchor.MiddleLeft;
                travelInfo[i] = Label(page, "", 12, new Vector2(-90, y - 12), Dim, 460);
                travelInfo[i].alignment = TextAnchor.MiddleLeft;
                // Each button captures its own row; TravelTo adds the page offset when clicked.
                travelButtons[i] = Button(page, "Travel", new Vector2(240, y), 110, () => TravelTo(row));
            }
            Button(page, "< Prev", new Vector2(-150, -190), 110, () =>
            {
                // Prev does nothing on the first page.
                if (travelPage > 0)
                {
                    travelPage--;
                    Refresh();
                }
            });
            travelPageText = Label(page, "", 15, new Vector2(0, -190), Soft, 200);
            Button(page, "Next >", new Vector2(150, -190), 110, () =>
            {
                // Next moves on only if a later page has graces. With 17 graces on page index 1,
                // (1 + 1) * 8 = 16 < 17, so page index 2 is allowed.
                if ((travelPage + 1) * TravelRows < travelList.Count)
                {
                    travelPage++;
                    Refresh();
                }
            });
            travelRoot.SetActive(false);
        }

        private void RefreshTravel()
        {
            var local = Player.m_localPlayer;
            // Without a player, distances are measured from the world origin.
            var here = local != null ? local.transform.position : Vector3.zero;
            // Nearest grace first, ordered by squared distance.
            travelList = SoulsData.DiscoveredGraces()
                .OrderBy(g => (g - here).sqrMagnitude).ToList();
            // Ceiling division with at least one page: 17 graces give 3 pages, and none gives 1.
            int pageCount = Mathf.Max(1, (travelList.Count + TravelRows - 1) / TravelRows);
            // Keeps the page index valid if the list has shrunk since the last redraw.
            travelPage = Mathf.Clamp(travelPage, 0, pageCount - 1);

            titleText.text = "TRAVEL";
            levelText.text = $"{travelList.Count} grace{(travelList.Count == 1 ? "" : "s")} discovered";
            // Checked once and applied to every row's button.
            bool canTravel = local != null && local.IsTeleportable();
            heldText.text = "Travel to any Site of Grace you have discovered";
            costText.text = canTravel ? "" : "<color=#e06050>You can't travel while carrying ore or metals</color>";
            for (int i = 0; i < TravelRows; i++)
            {
                // Index into the whole list; page index 2, row 3 gives 19.
                int index = travelPage * TravelRows + i;
                bool shown = index < travelList.Count;
                travelNames[i].gameObject.SetActive(shown);
                travelInfo[i].gameObject.SetActive(shown);
                travelButtons[i].gameObject.SetActive(shown);
                if (!shown)
                {
                    continue;
                }
                var g = travelList[index];
                float dist = Vector3.Distance(g, here);
                // Within 6 m counts as the grace the player stands at, and its button is disabled.
                bool thisOne = dist < 6;
                travelNames[i].text = WorldGraces.NameFor(g);
                // 450 m shows as "450 m away"; 1500 m shows as "1.5 km away".
                travelInfo[i].text = thisOne ? "You are here"
                    : dist < 1000 ? $"{dist:0} m away" : $"{dist / 1000f:0.0} km away";
                travelButtons[i].interactable = canTravel && !thisOne;
            }
            travelPageText.text = $"Page {travelPage + 1} / {pageCount}";
            footer1.text = "Discover graces by touching them. Each one you find is marked on your map.";
            footer2.text = "Travelling is blocked while you carry ore or metals, as with portals.";
        }

        private void TravelTo(int row)
        {
            var local = Player.m_localPlayer;
            // Rebuilds the same index the row was drawn with.
            int index = travelPage * TravelRows + row;
            // The list may be shorter than the page implies.
            if (local == null || index >= travelList.Count)
            {
                return;
            }
            // The mode is checked again here, not only when the Travel tab is shown.
            if (!Plugin.EldenRingMode.Value)
            {
                Hint("Travelling between graces needs Elden Ring mode");
                return;
            }
            if (!local.IsTeleportable())
            {
                Hint("You can't travel while carrying ore or metals");
                return;
            }
            // Lands 2 m opposite the player's current facing from the grace, and 0.5 m up.
            var dest = travelList[index] + local.transform.forward * -2f + Vector3.up * 0.5f;
            // Closes before teleporting, which also unblocks input and ends the grace rest.
            Close();
            local.TeleportTo(dest, local.transform.rotation, true);
            Plugin.Log.LogInfo($"Travelled to {WorldGraces.NameFor(travelList[index])}");
        }

        private void RefreshTalismans()
        {
            // Number of open slots; rows at or past it are drawn as locked.
            int open = Talismans.Slots;
            titleText.text = "TALISMANS";
            levelText.text = $"{open} of 4 slots open";
            heldText.text = TalismansChanged()
                ? "Press Confirm to equip your picks"
                : "Pick talismans from your inventory with - / +, then Confirm";
            costText.text = "More slots: Talisman Pouches (Haldor, Hildir, the Bog Witch)";
            for (int i = 0; i < Talismans.MaxSlots; i++)
            {
                talisman.Values[i].text = "";
                if (i >= open)
                {
                    talisman.Names[i].text = $"<color=#8a8070>Slot {i + 1}: locked</color>";
                    talisman.Blurbs[i].text = "Use a Talisman Pouch to open this slot";
                    continue;
                }
                string id = ShownInSlot(i);
                var def = Talismans.Find(id);
                // Marks slots whose pick differs from what is worn.
                string pend = pendingTal[i] != null ? "  <color=#8a8070>(not confirmed)</color>" : "";
                talisman.Names[i].text = $"Slot {i + 1}: "
                    + (def != null ? def.ColoredName : "empty") + pend;
                talisman.Blurbs[i].text = def != null ? def.Full : "";
            }
            footer1.text = "Learn talismans from Talisman Scrolls in dungeon chests; rarer ones turn up less often.";
            footer2.text = "A scroll for a talisman you already know becomes Rune Arcs.";
        }

        private void Update()
        {
            // Closing when the player dies or is gone also unblocks input and ends the rest.
            if (IsOpen && (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()))
            {
                Close();
            }
        }

        /// <summary>
        /// Centred, non-fitting text with an outline. Rich text is on for the colour tags Refresh
        /// uses, and raycastTarget is off so labels never take clicks meant for buttons.
        /// </summary>
        private static Text Label(RectTransform parent, string text, int size, Vector2 pos, Color color, float width)
        {
            var center = new Vector2(0.5f, 0.5f);
            var obj = GUIManager.Instance.CreateText(
                text,
                parent,
                anchorMin: center,
                anchorMax: center,
                position: pos,
                font: GUIManager.Instance.AveriaSerifBold,
                fontSize: size,
                color: color,
                outline: true,
                outlineColor: new Color(0f, 0f, 0f, 0.8f),
                width: width,
                height: size + 12,
                addContentSizeFitter: false
            );
            var label = obj.GetComponent<Text>();
            label.alignment = TextAnchor.MiddleCenter;
            label.supportRichText = true;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// A 36 px high button centred on its position, with onClick added as a listener.
        /// </summary>
        private static Button Button(RectTransform parent, string text, Vector2 pos, float width,
                                     UnityAction onClick)
        {
            var center = new Vector2(0.5f, 0.5f);
            var obj = GUIManager.Instance.CreateButton(
                text,
                parent,
                anchorMin: center,
                anchorMax: center,
                position: pos,
                width: width,
                height: 36
            );
            var b = obj.GetComponent<Button>();
            b.onClick.AddListener(onClick);
            return b;
        }

        /// <summary>
        /// Order matters: SetMode compares the first five values with indices in tabs. Spirit comes
        /// last because it has no tab of its own.
        /// </summary>
        private enum Mode { Combat, Craft, Flask, Talisman, Travel, Spirit }
    }
}
