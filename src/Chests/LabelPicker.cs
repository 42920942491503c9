/*
 * Shows a draggable Jotunn wood panel for choosing one chest's label. The component registered in
 * Awake serves the static Open. Show lays out "No label", "Auto" and every category as a
 * three-column grid of buttons, highlighting the chest's current label. Beneath the grid sit a
 * bulk-label button and Close. Game input stays blocked while the panel exists, and Close is the
 * single place that destroys it and releases the block.
 */
using System.Collections.Generic;
using System.Linq;
using GreydwarfSorter.Categories;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace GreydwarfSorter.Chests
{
    public class LabelPicker : MonoBehaviour
    {
        private const float Pad = 20f, BtnW = 200f, BtnH = 30f, BtnGap = 6f, TitleH = 56f;
        private const float NearbyMetres = 20f;
        private const int Columns = 3;

        /// <summary>
        /// Set in Awake; Open does nothing until a LabelPicker has woken.
        /// </summary>
        private static LabelPicker _instance;
        private GameObject _panel;
        private Container _chest;

        private void Awake() { _instance = this; }

        public static bool IsOpen => _instance && _instance._panel;
        public static void Open(Container chest) { if (_instance) _instance.Show(chest); }

        // Escape or a vanished chest closes the panel
        private void Update()
        {
            if (!_panel) return;
            if (!_chest || Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        private void Show(Container chest)
        {
            if (!GUIManager.CustomGUIFront || !chest) return;
            // Closing first means a second Open replaces the panel, keeping one BlockInput(true)
            // per live panel.
            Close();
            _chest = chest;

            GUIManager gui = GUIManager.Instance;
            var options = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("", "No label"),
                new KeyValuePair<string, string>("auto", "Auto")
            };
            options.AddRange(CategoryRegistry.All.Select(c => new KeyValuePair<string, string>(c.Id, c.Name)));

            // Rounds up, e.g. 12 options fill 4 rows and 13 need 5.
            int rows = Mathf.CeilToInt(options.Count / (float)Columns);
            // 20 + 3 × 206 − 6 + 20 = 652 wide.
            const float W = Pad + Columns * (BtnW + BtnGap) - BtnGap + Pad;
            // Grid rows, a double gap, two rows for the bulk and Close buttons, then padding: 4
            // rows give 56 + 144 + 12 + 72 + 20 = 304.
            float h = TitleH + rows * (BtnH + BtnGap) + 2 * BtnGap
                      + 2 * (BtnH + BtnGap) + Pad;

            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, W, h, draggable: true);

            string cur = ChestLabel.Get(chest);
            gui.CreateText("Label: " + Localization.instance.Localize(chest.m_name), _panel.transform,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(W / 2, -28),
                gui.AveriaSerifBold, 22, gui.ValheimOrange, true, Color.black, W - 40, 36).GetComponent<Text>().alignment = TextAnchor.MiddleCenter;

            // Button centres from the top-left anchor: 120, 326 and 532.
            var colX = new[] { Pad + BtnW / 2, Pad + BtnW + BtnGap + BtnW / 2, Pad + 2 * (BtnW + BtnGap) + BtnW / 2 };
            for (int i = 0; i < options.Count; i++)
            {
                int row = i / Columns, col = i % Columns;
                var opt = options[i];
                // Negative because positions run down from the top edge; row 0 centres at −71.
                float y = -(TitleH + row * (BtnH + BtnGap) + BtnH / 2);
                GameObject btn = gui.CreateButton(opt.Value, _panel.transform,
                    new Vector2(0, 1), new Vector2(0, 1), new Vector2(colX[col], y), BtnW, BtnH);
                Text label = btn.GetComponentInChildren<Text>();
                label.fontSize = 14;
                // Get returns the migrated id, so an unlabelled chest highlights "No label".
                bool isCur = opt.Key == cur;
                label.color = isCur ? gui.ValheimYellow : gui.ValheimBeige;
                label.fontStyle = isCur ? FontStyle.Bold : FontStyle.Normal;
                // opt is declared inside the loop, so each listener keeps its own key.
                btn.GetComponent<Button>().onClick.AddListener(() => Pick(opt.Key));
            }

            // Two gaps below the grid, e.g. −227 with 4 rows.
            float settingsY = -(TitleH + rows * (BtnH + BtnGap) + 2 * BtnGap + BtnH / 2);
            GameObject change = gui.CreateButton("Label unlabelled chests near me from what they hold", _panel.transform,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(W / 2, settingsY), W - 40, BtnH);
            change.GetComponentInChildren<Text>().fontSize = 14;
            change.GetComponent<Button>().onClick.AddListener(LabelNearby);

            GameObject close = gui.CreateButton("Close", _panel.transform,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(W / 2, settingsY - (BtnH + BtnGap)), 140, BtnH);
            close.GetComponent<Button>().onClick.AddListener(Close);

            GUIManager.BlockInput(true);
        }

        // applies the picked label to the chest the panel was opened for
        private void Pick(string label)
        {
            // Kept before Close clears _chest.
            Container c = _chest;
            Close();
            // Access is checked at click time; a vanished chest or refused access drops the pick
            // silently.
            if (!c || !PrivateArea.CheckAccess(c.transform.position)) return;
            ChestLabel.Request(c, label);
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize(c.m_name) + ": " + (label.Length == 0 ? "No label" : CategoryRegistry.DisplayName(label)));
        }

        // labels every unlabelled chest nearby from what it holds
        private void LabelNearby()
        {
            Close();
            Player p = Player.m_localPlayer;
            if (!p) return;
            int done = 0;
            // Scans every loaded Container within 20 m of the player rather than ChestIndex's
            // labelled set.
            foreach (Container c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                if (!c || Vector3.Distance(c.transform.position, p.transform.position) > NearbyMetres) continue;
                // Already-labelled chests are skipped, so this never overwrites a label.
                if (!ChestLabel.InScope(c) || ChestLabel.Get(c).Length > 0) continue;
                // the sorter's own storage is never labelled
                if (c.GetComponent<Worker.SorterAI>()) continue;
                // Chests in areas the player cannot access are skipped.
                if (!PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) continue;
                string guess = ChestLabel.MostCommonCategory(c);
                // Empty chests, or ones holding only incoming loot, yield null; only requested
                // chests count.
                if (guess == null) continue;
                ChestLabel.Request(c, guess);
                done++;
            }
            p.Message(MessageHud.MessageType.Center,
                done == 0 ? "No unlabelled chests with things in them near you"
                          : $"Labelled {done} chest{(done == 1 ? "" : "s")} from what they hold");
        }

        /// <summary>
        /// Safe to call with no panel; the input block is released only when a panel is actually
        /// destroyed.
        /// </summary>
        private void Close()
        {
            if (_panel)
            {
                Destroy(_panel);
                GUIManager.BlockInput(false);
            }
            _panel = null;
            _chest = null;
        }

        /// <summary>
        /// Removing the component takes the panel and the input block with it.
        /// </summary>
        private void OnDestroy() => Close();
    }
}
