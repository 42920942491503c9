using System.Collections.Generic;
using GreydwarfSorter.Categories;
using UnityEngine;

namespace GreydwarfSorter.Chests
{
    // chest ownership is handed to the peer that wants to move items,
    // so every change to a chest happens on its ZDO's owner
    public static class ContainerAccess
    {
        public const string RpcRequest = "gs_RequestAccess";
        public const string RpcResponse = "gs_AccessResponse";

        public enum State { Pending, Granted, Denied }

        private static readonly Dictionary<ZDOID, float> _pending = new Dictionary<ZDOID, float>();
        // the owner's yes/no can arrive before our own zdo shows us as owner
        private static readonly Dictionary<ZDOID, bool> _answers = new Dictionary<ZDOID, bool>();
        /// <summary>
        /// Seconds before an unanswered request is sent again; until then Request keeps returning
        /// Pending without resending.
        /// </summary>
        private const float ResponseTimeout = 3f;

        // asks the owner to hand the chest over; Pending until its answer is in
        public static State Request(Container c)
        {
            ZNetView nview = c.m_nview;
            if (!nview || !nview.IsValid()) return State.Denied;

            ZDOID id = nview.GetZDO().m_uid;
            if (nview.IsOwner())
            {
                _pending.Remove(id); _answers.Remove(id);
                // Even the owner is refused while the chest or its cart is open, so items never
                // move under a player's open inventory.
                return IsOpen(c) ? State.Denied : State.Granted;
            }

            if (_answers.TryGetValue(id, out bool granted))
            {
                // An answer is consumed once; a yes before ownership arrives falls through and
                // asks again.
                _answers.Remove(id); _pending.Remove(id);
                // a yes only counts once ownership has actually arrived
                if (granted && nview.IsOwner())
                    return IsOpen(c) ? State.Denied : State.Granted;
                if (!granted) return State.Denied;
            }

            if (_pending.TryGetValue(id, out float sent) && Time.time - sent < ResponseTimeout)
                return State.Pending;

            _pending[id] = Time.time;
            nview.InvokeRPC(RpcRequest);
            return State.Pending;
        }

        // open by a player, or the cart it sits on is in use
        private static bool IsOpen(Container c) => c.IsInUse() || (c.m_wagon && c.m_wagon.InUse());

        public static void Open(Container c)
        {
            // Only the owner marks a chest in use, and a chest already open is left untouched.
            if (!c || !c.m_nview || !c.m_nview.IsValid() || !c.m_nview.IsOwner() || c.m_inUse) return;
            c.m_inUse = true;
            c.UpdateUseVisual();
            c.m_openEffects.Create(c.transform.position, c.transform.rotation);
        }

        public static void Close(Container c)
        {
            if (!c || !c.m_nview || !c.m_nview.IsValid() || !c.m_inUse) return;
            c.m_inUse = false;
            // only flip the lid if we own the chest - otherwise we'd drive a ZDO another peer owns
            if (c.m_nview.IsOwner()) c.UpdateUseVisual();
            c.m_closeEffects.Create(c.transform.position, c.transform.rotation);
        }

        // runs on the owner: refuses while the chest is open, otherwise hands ownership to the asker
        public static void RPC_Request(Container c, long sender)
        {
            ZNetView nview = c.m_nview;
            if (!nview.IsValid() || !nview.IsOwner()) return;

            if (IsOpen(c))
            {
                nview.InvokeRPC(sender, RpcResponse, false);
                return;
            }

            // send the current data first, then pass ownership
            ZDOMan.instance.ForceSendZDO(sender, nview.GetZDO().m_uid);
            nview.GetZDO().SetOwner(sender);
            nview.InvokeRPC(sender, RpcResponse, true);
        }

        // the asker records the answer; Request picks it up on its next call
        public static void RPC_Response(Container c, long sender, bool granted)
        {
            // Stored by ZDO id so the answer survives until the next Request call for that chest.
            if (c.m_nview && c.m_nview.IsValid()) _answers[c.m_nview.GetZDO().m_uid] = granted;
        }

        // moves up to max of the stack into whatever room the target has
        // and returns how many items actually arrived
        public static int Move(Inventory from, Inventory to, ItemDrop.ItemData item, Vector3 dropAt, int max = int.MaxValue)
        {
            int space = SpaceFor(to, item);
            if (space <= 0 || max <= 0) return 0;

            // E.g. space 40, stack 50, max 25 moves 25 as a clone, leaving 25 behind.
            int amount = Mathf.Min(space, item.m_stack, max);
            ItemDrop.ItemData carried;
            bool wholeStack = amount == item.m_stack;
            // a partial move carries a clone holding the split-off part
            if (wholeStack)
            {
                if (!from.RemoveItem(item)) return 0;
                carried = item;
            }
            else
            {
                carried = item.Clone();
                carried.m_stack = amount;
                // Stack counts are only taken if removal succeeds, so a failed removal moves
                // nothing.
                if (!from.RemoveItem(item, amount)) return 0;
            }
            int sent = carried.m_stack;

            if (!to.AddItem(carried))
            {
                // whatever didn't fit is dropped and logged rather than lost silently
                Plugin.Log.LogWarning($"Move: {carried.m_stack} x {carried.m_shared.m_name} didn't fit; dropping");
                ItemDrop.DropItem(carried, 0, dropAt, Quaternion.identity);
                // Returns what actually landed, e.g. 20 sent with 5 dropped returns 15.
                return sent - carried.m_stack;
            }
            return amount;
        }

        // room in partial stacks of the same item plus whole empty slots
        public static int SpaceFor(Inventory inv, ItemDrop.ItemData item)
        {
            // Stackless items (max 1) count only empty slots, each holding one.
            return (item.m_shared.m_maxStackSize > 1 ? inv.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) : 0)
                   + inv.GetEmptySlots() * item.m_shared.m_maxStackSize;
        }
    }
}
