// Stand-in for the game's Player: his id and name, what he looks at, his use key, building, teleports and death.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using UnityEngine;

public class Player : Humanoid
{
    private static readonly List<Player> s_players = new List<Player>();
    private static readonly int PlayerIdKey = "playerID".GetStableHashCode();
    private static readonly int PlayerNameKey = "playerName".GetStableHashCode();

    public static Player m_localPlayer;
    // What he looks at: the host or a test points him at it.
    public GameObject m_hovering;
    // Building costs nothing (the game's "nocost").
    public bool m_noPlacementCost;
    // Sitting at something, such as a ship's helm.
    public bool m_attached;
    public bool m_attachedToShip;
    public GameObject m_snowShovelDefault;
    public EffectList m_snowShovelEffect = new EffectList();

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    public static List<Player> GetAllPlayers() => s_players;

    public override bool IsPlayer() => true;

    public void SetPlayerID(long playerID, string name)
    {
        m_nview.GetZDO().Set(PlayerIdKey, playerID);
        m_nview.GetZDO().Set(PlayerNameKey, name);
    }

    public long GetPlayerID() => m_nview.IsValid() ? m_nview.GetZDO().GetLong(PlayerIdKey) : 0L;

    public string GetPlayerName() => m_nview.IsValid() ? m_nview.GetZDO().GetString(PlayerNameKey, "") : "";

    public GameObject GetHoverObject() => m_hovering;

    // The keys are his unless he is dead or a window has taken them.
    public bool TakeInput() => !IsDead() && !GUIManager.InputBlocked;

    private void Update()
    {
        if (this != m_localPlayer || !TakeInput()) return;
        if (Input.GetKeyDown(KeyCode.E)) Interact(m_hovering, false, Input.GetKey(KeyCode.LeftAlt));
    }

    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (!go) return;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable != null) interactable.Interact(this, hold, alt);
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool unknown5th = false)
    {
        if (this == m_localPlayer) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public Ship GetStandingOnShip() => IsOnGround() && m_lastGroundCollider ? m_lastGroundCollider.GetComponentInParent<Ship>() : null;

    public bool IsAttachedToShip() => m_attached && m_attachedToShip;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsDead()) return false;
        m_airVelocity = Vector3.zero;
        transform.rotation = rot;
        Place(pos);
        return true;
    }

    // He stays where he fell, dead, with his things in a tombstone, until the game brings a new him.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        if (m_inventory.NrOfItems() == 0) return;
        GameObject grave = Instantiate(ZNetScene.instance.GetPrefab("Player_tombstone"), GetCenterPoint(), transform.rotation);
        grave.GetComponent<Container>().GetInventory().MoveAll(m_inventory);
        grave.GetComponent<TombStone>().Setup(GetPlayerName(), GetPlayerID());
    }

    // Builds as the game does: the station in range, the cost from his inventory, then the piece with him as its creator.
    public GameObject PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        CraftingStation station = piece.m_craftingStation;
        if (station && !CraftingStation.HaveBuildStationInRange(station.m_name, pos))
        {
            Message(MessageHud.MessageType.Center, "Requires a " + Localization.instance.Localize(station.m_name) + " nearby");
            return null;
        }
        if (!m_noPlacementCost)
        {
            foreach (Piece.Requirement req in piece.m_resources)
            {
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                if (m_inventory.GetAllItems().Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack) >= req.m_amount) continue;
                Message(MessageHud.MessageType.Center, "Missing " + Localization.instance.Localize(name) + " x" + req.m_amount);
                return null;
            }
            foreach (Piece.Requirement req in piece.m_resources) Consume(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        }
        GameObject placed = Instantiate(piece.gameObject, pos, rot);
        // Ground work (hoe, cultivator, pickaxe) is a terrain op that has done its work and gone.
        if (placed) placed.GetComponent<Piece>().SetCreator(GetPlayerID());
        return placed;
    }

    private void Consume(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().Where(i => i.m_shared.m_name == name).ToList())
        {
            if (amount <= 0) return;
            int take = Mathf.Min(amount, item.m_stack);
            m_inventory.RemoveItem(item, take);
            amount -= take;
        }
    }
}
