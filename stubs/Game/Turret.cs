// Stand-in for the game's Turret: the ammunition it fires.
using System.Collections.Generic;
using UnityEngine;

public class Turret : MonoBehaviour
{
    public class AmmoType
    {
        public ItemDrop m_ammo;
    }

    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();
}
