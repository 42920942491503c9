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

namespace UnityEngine;

public partial class LineRenderer : Renderer
{
    public void SetPosition(int index, Vector3 position) { }
    public Color endColor { get; set; }
    public float endWidth { get; set; }
    public int positionCount { get; set; }
    public Color startColor { get; set; }
    public float startWidth { get; set; }
    public bool useWorldSpace { get; set; }
}
