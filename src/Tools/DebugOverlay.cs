/*
 * Draws an IMGUI label above each SorterAI within 40 m of the local player while the static
 * Enabled flag is on; gs_debug flips that flag. Update rescans the scene for SorterAI at most once
 * a second and caches the array. OnGUI uses that cache every frame, projecting a point above each
 * worker to the screen and drawing the text Describe builds. State and carry are read from the ZDO
 * on any client. Targets appear only on the client that owns the worker.
 */
using System.Linq;
using System.Text;
using GreydwarfSorter.Categories;
using GreydwarfSorter.Chests;
using GreydwarfSorter.Pieces;
using GreydwarfSorter.Worker;
using Jotunn.Entities;
using UnityEngine;

namespace GreydwarfSorter.Tools
{
    /// <summary>Floating label above each Peltedex near the player: state, target chest,
    /// station mode and what's in the carry — the first thing to read when a Peltedex
    /// misbehaves. Toggled by gs_debug; off by default.</summary>
    public class DebugOverlay : MonoBehaviour
    {
        /// <summary>
        /// Static, so the console command can toggle it without a reference to the overlay
        /// component.
        /// </summary>
        public static bool Enabled;
        private const float Range = 40f;

        /// <summary>
        /// Starts empty so OnGUI's loop has something to iterate before the first scan.
        /// </summary>
        private SorterAI[] _workers = new SorterAI[0];
        private float _nextScan;
        private GUIStyle _style;

        private void Update()
        {
            // _nextScan starts at 0, so the first enabled frame scans at once. While disabled the
            // cache isn't refreshed, but the next enabled frame rescans.
            if (!Enabled || Time.time < _nextScan) return;
            _nextScan = Time.time + 1f;
            _workers = UnityEngine.Object.FindObjectsByType<SorterAI>(FindObjectsSortMode.None);
        }

        private void OnGUI()
        {
            if (!Enabled || !Player.m_localPlayer || !Camera.main) return;
            // The style is created lazily inside OnGUI because GUI.skin may only be used during
            // OnGUI.
            if (_style == null) _style = new GUIStyle(GUI.skin.box)
            { alignment = TextAnchor.UpperLeft, fontSize = 13, richText = true };

            foreach (SorterAI ai in _workers)
            {
                // Destroyed workers and those with an invalid ZNetView are skipped, since Describe
                // reads their ZDO.
                if (!ai || !ai.m_nview || !ai.m_nview.IsValid()) continue;
                // The label is anchored 2.4 m above the Peltedex's origin, roughly over its head.
                Vector3 head = ai.transform.position + Vector3.up * 2.4f;
                // The 40 m range is measured from the label point, not from the worker's origin.
                if (Vector3.Distance(head, Player.m_localPlayer.transform.position) > Range) continue;
                Vector3 sp = Camera.main.WorldToScreenPoint(head);
                // A z of 0 or below means the point is behind the camera, yet it would still get
                // screen x and y, so the label is skipped.
                if (sp.z <= 0) continue;

                string text = Describe(ai);
                Vector2 size = _style.CalcSize(new GUIContent(text));
                // Screen points count y up from the bottom while GUI rects count down from the
                // top, hence Screen.height − sp.y. Subtracting the box height puts the box above
                // the point, and half the width centres it. For example, with a 1080 px screen,
                // sp.y 700 and a 40 px box, the top edge lands at 340.
                GUI.Box(new Rect(sp.x - size.x / 2, Screen.height - sp.y - size.y, size.x, size.y), text, _style);
            }
        }

        private static string Describe(SorterAI ai)
        {
            ZDO zdo = ai.m_nview.GetZDO();
            var sb = new StringBuilder();
            // The state is stored as an int and cast back to the enum, defaulting to 0 when unset.
            sb.Append("<b>Peltedex</b>  ").Append((SorterAI.State)zdo.GetInt(Keys.State, 0));

            // Targets come from fields on the local SorterAI, so they are shown only on the owning
            // client. The first set one is shown, in the order chest, smelter, upkeep, crop,
            // animal.
            if (ai.m_nview.IsOwner())
            {
                if (ai.Target)
                    sb.Append(" → ").Append(Localization.instance.Localize(ai.Target.m_name))
                      .Append(" [").Append(CategoryRegistry.DisplayName(ChestLabel.Get(ai.Target))).Append(']');
                else if (ai.SmelterTarget)
                    sb.Append(" → ").Append(Localization.instance.Localize(ai.SmelterTarget.m_name));
                else if (ai.UpkeepTarget)
                    sb.Append(" → ").Append(Utils.GetPrefabName(ai.UpkeepTarget.gameObject));
                else if (ai.CropTarget)
                    sb.Append(" → ").Append(Utils.GetPrefabName(ai.CropTarget.gameObject));
                else if (ai.AnimalTarget)
                    sb.Append(" → ").Append(Utils.GetPrefabName(ai.AnimalTarget.gameObject));
            }
            else
            {
                sb.Append("  (owned by another player)");
            }

            // The station is resolved by its stored id; when it isn't loaded here, the Mode line
            // is left out.
            GameObject st = ZNetScene.instance.FindInstance(ai.StationId);
            SorterStation station = st ? st.GetComponent<SorterStation>() : null;
            if (station) sb.Append("\nMode: ").Append(SorterStation.ModeName(station.CurrentMode));

            // The carry is rebuilt into a throwaway one-row inventory whose width is the
            // configured stack count. Mathf.Max keeps that width at least 1.
            var carry = new Inventory("debug", null, Mathf.Max(1, ModConfig.CarryStacks.Value), 1);
            string pkg = zdo.GetString(Keys.Carry);
            // An empty or missing package means nothing has been saved, which is shown as "empty".
            if (!string.IsNullOrEmpty(pkg)) carry.Load(new ZPackage(pkg));
            var items = carry.GetAllItems();
            sb.Append("\nCarry: ").Append(items.Count == 0 ? "empty"
                : string.Join(", ", items.Select(i => i.m_stack + " " + Localization.instance.Localize(i.m_shared.m_name))));
            return sb.ToString();
        }
    }

    internal class DebugCommand : ConsoleCommand
    {
        public override string Name => "gs_debug";
        public override string Help => "Toggle the Peltedex overlay (state, target, mode, carry)";

        public override void Run(string[] args)
        {
            // Flipping the shared static flag affects the overlay at once, with no other setup.
            DebugOverlay.Enabled = !DebugOverlay.Enabled;
            Console.instance.Print("gs_debug: overlay " + (DebugOverlay.Enabled ? "on" : "off"));
        }
    }
}
