using Jotunn.Managers;
using UnityEngine;

namespace GreydwarfSorter.Worker
{
    /// What the worker holds: items it is taking to a chest, which are his own, not the player's.
    /// A worker holds as many stacks as the config allows.
    public class WorkerCarry : MonoBehaviour
    {
        public Inventory Inventory { get; private set; }
        private ZNetView _nview;

        /// The worker who carries it: the bag sits on his own body.
        public SorterAI Bearer => GetComponent<SorterAI>();

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // The grid is sized from the config at wake, so a changed CarryStacks only applies to
            // workers spawned or loaded afterwards.
            Vector2i shape = Shape(ModConfig.CarryStacks.Value);
            Inventory = new Inventory("Peltedex", null, shape.x, shape.y);
            // Load runs before the change handler is attached, so restoring the saved bag does not
            // immediately write it back.
            Load();
            Inventory.m_onChanged += Save;
        }

        /// How a stack count is laid out on screen. Eight across is as wide as the container window gets.
        public static Vector2i Shape(int stacks)
        {
            stacks = Mathf.Max(1, stacks);
            // Rows round up by eights; width then spreads the stacks evenly, so 10 stacks give 2
            // rows of 5 rather than 8 and 2.
            int rows = (stacks + 7) / 8;
            return new Vector2i((stacks + rows - 1) / rows, rows);
        }

        public void Load()
        {
            // With no ZDO or no saved string the bag stays empty.
            if (!_nview || _nview.GetZDO() == null) return;
            string s = _nview.GetZDO().GetString(Keys.Carry, "");
            if (string.IsNullOrEmpty(s)) return;
            Inventory.Load(new ZPackage(s));

            // A bag saved at a bigger size may hold stacks outside the current grid.
            // Those stacks are cut off the screen; move them into a free slot where there is one.
            foreach (var it in Inventory.GetAllItems())
                if (it.m_gridPos.x >= Inventory.GetWidth() || it.m_gridPos.y >= Inventory.GetHeight())
                {
                    // With no free slot left the stack keeps its out-of-grid position.
                    Vector2i slot = Inventory.FindEmptySlot(false);
                    if (slot.x >= 0) it.m_gridPos = slot;
                }
        }

        public void Save()
        {
            // Only the owner writes the ZDO; other clients' changes are not saved here.
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner()) return;
            ZPackage pkg = new ZPackage();
            Inventory.Save(pkg);
            _nview.GetZDO().Set(Keys.Carry, pkg.GetBase64());
        }

        /// When the worker dies. The bag is dropped beside his body, like every other inventory.
        public void DropAll()
        {
            // Only the owner drops the bag, so the items are dropped once and not by every client.
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner()) return;
            Vector3 at = transform.position + Vector3.up * 0.5f;
            foreach (var it in Inventory.GetAllItems())
                ItemDrop.DropItem(it, 0, at + Random.insideUnitSphere * 0.3f,
                                  Quaternion.Euler(0f, Random.Range(0, 360), 0f));
            // The bag is emptied and saved after dropping, so a reload cannot bring the dropped
            // items back.
            Inventory.RemoveAll();
            Save();
        }
    }
}
