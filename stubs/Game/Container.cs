// Stand-in for the game's Container: a chest around an Inventory, saved to its ZDO whenever the
// inventory changes and loaded from it when the chest wakes.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    private static readonly int s_items = "items".GetStableHashCode();

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public ZNetView m_rootObjectOverride;
    public Vagon m_wagon;
    public DropTable m_defaultItems;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_nview;
    public Inventory m_inventory;
    // Open in a player's inventory window.
    public bool m_inUse;
    public bool m_loading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    // The open lid shows nothing here.
    public void UpdateUseVisual() { }

    // A private chest opens only for the player who built it.
    public bool CheckAccess(long playerID)
    {
        if (m_privacy != PrivacySetting.Private) return true;
        Piece piece = GetComponent<Piece>();
        return !piece || piece.GetCreator() == playerID;
    }

    public void OnContainerChanged()
    {
        if (!m_loading && m_nview && m_nview.IsOwner()) Save();
    }

    public void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(s_items, pkg.GetBase64());
    }

    public void Load()
    {
        string items = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_items) : "";
        if (items.Length == 0) return;
        m_loading = true;
        m_inventory.Load(new ZPackage(items));
        m_loading = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = GetHoverName() + (m_inventory.NrOfItems() == 0 ? " (empty)" : "");
        return text + "\n[E] Open";
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);

    // Opens the chest in the inventory window, if the ward and its privacy let the player in.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        Player player = user as Player;
        if (!PrivateArea.CheckAccess(transform.position) || player && !CheckAccess(player.GetPlayerID()))
        {
            user.Message(MessageHud.MessageType.Center, "You can't open this");
            return true;
        }
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public enum PrivacySetting
    {
        Private, Group, Public
    }
}
