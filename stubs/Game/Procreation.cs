// Stand-in scaffold (generated from shared/host-surface.md): signatures only.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.AI;
using UnityEngine.Rendering;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Configs;
using Jotunn.Utils;
using Object = UnityEngine.Object;

public partial class Procreation : MonoBehaviour
{
    public int m_maxCreatures;
    public bool m_noPartnerOffspring;
    public GameObject m_offspring;
    public float m_partnerCheckRange;
    public float m_pregnancyChance;
    public float m_pregnancyDuration;
    public int m_requiredLovePoints;
    public GameObject m_seperatePartner;
    public float m_totalCheckRange;
    public float m_updateInterval;
}
