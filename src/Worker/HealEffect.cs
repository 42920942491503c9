using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;

namespace GreydwarfSorter.Worker
{
    /// <summary>
    /// The status effect shown while a Peltedex's heal aura is on you, with the greydwarf
    /// shaman trophy as its icon. It lasts two seconds longer than the heal interval,
    /// so it drops off on its own once it stops being refreshed.
    /// </summary>
    internal static class HealEffect
    {
        public const string Name = "SE_PeltedexHeal";
        /// <summary>
        /// The stable hash is what status effects are looked up by, so it must be computed from
        /// this exact name.
        /// </summary>
        public static readonly int Hash = Name.GetStableHashCode();

        public static void Register()
        {
            var se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = Name;
            se.m_name = "Peltedex's care";
            se.m_tooltip = "A Peltedex following you heals you every few seconds while you're near him.";
            // Read once at registration; changing the heal interval later does not change this
            // duration.
            se.m_ttl = ModConfig.HealSeconds.Value + 2f;
            var shaman = PrefabManager.Instance.GetPrefab("TrophyGreydwarfShaman");
            Sprite[] icons = shaman ? shaman.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_icons : null;
            if (icons != null && icons.Length > 0) se.m_icon = icons[0];
            // Unregistered, the effect could not be found by Hash when the aura applies it.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
            Plugin.Log.LogInfo($"Registered {Name} (icon {(se.m_icon ? se.m_icon.name : "none")})");
        }
    }
}
