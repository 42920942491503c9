/*
 * Reads the label key for the local player each frame and decides what it acts on from the hovered
 * object. A shifted press over a creature that ButcherToggle accepts toggles its butcher mark.
 * Over the sorter station it only reports the current mode. Ctrl over a chest opens LabelPicker,
 * and a plain or shifted press steps the chest's label. Every chest change needs PrivateArea
 * access and is sent through ChestLabel.Request.
 */
using GreydwarfSorter.Categories;
using GreydwarfSorter.Farming;
using GreydwarfSorter.Pieces;
using UnityEngine;

namespace GreydwarfSorter.Chests
{
    // one key for chest labels and butcher marks
    public class LabelInput : MonoBehaviour
    {
        private void Update()
        {
            Player p = Player.m_localPlayer;
            // Nothing happens without a local player whose TakeInput allows input.
            if (!p || !p.TakeInput()) return;

            if (!Input.GetKeyDown(ModConfig.LabelKey.Value)) return;

            // shift over a creature marks it for butchering instead of labelling
            GameObject hg = p.GetHoverObject();
            bool modified = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            Character hc = hg ? hg.GetComponentInParent<Character>() : null;
            if (hc && modified && ButcherToggle.CanToggle(hc))
            {
                ButcherToggle.Toggle(p, hc);
                return;
            }
            // Null when the hovered object has no Container; InScope(null) is false, so a null
            // chest stops at the in-scope checks below.
            Container ch = hg ? hg.GetComponentInParent<Container>() : null;

            // the sorter's own output storage is never a chest to label
            if (ch && ch.GetComponent<Worker.SorterAI>()) ch = null;
            SorterStation sorter = ch ? ch.GetComponent<SorterStation>() : null;
            if (sorter)
            {
                p.Message(MessageHud.MessageType.TopLeft,
                    $"Peltedex's job: {SorterStation.ModeName(sorter.CurrentMode)}. Press {ModConfig.TasksKey.Value} to change it.");
                return;
            }

            if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && ChestLabel.InScope(ch))
            {
                // Ctrl without area access still returns, so a Ctrl press never falls through to
                // cycling.
                if (PrivateArea.CheckAccess(ch.transform.position))
                    LabelPicker.Open(ch);
                return;
            }

            if (!ChestLabel.InScope(ch)) return;
            if (!PrivateArea.CheckAccess(ch.transform.position)) return;

            // Same keys as the creature check above; reaching here shifted means the hover wasn't
            // a toggleable creature.
            bool backwards = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            string cur = ChestLabel.Get(ch);
            // unlabelled chest: first press reads what's in it.
            // shift still cycles from empty rather than guessing
            string guess = cur.Length == 0 && !backwards ? ChestLabel.MostCommonCategory(ch) : null;
            // An empty chest, or one holding only incoming loot, gives no guess and steps from ""
            // instead.
            string next = guess ?? CategoryRegistry.NextLabel(cur, backwards ? -1 : 1);
            ChestLabel.Request(ch, next);
            string shown = next.Length == 0 ? "No label" : CategoryRegistry.DisplayName(next);
            if (guess != null) shown += " (from its contents)";
            p.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(ch.m_name) + ": " + shown);
        }
    }
}
