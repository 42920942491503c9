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

public partial class Material : Object
{
    public Material(Material source) { }
    public Material(Shader shader) { }
    public void EnableKeyword(string keyword) { }
    public Color GetColor(string name) { return default; }
    public bool HasProperty(string name) { return default; }
    public void SetColor(string name, Color value) { }
    public Color color { get; set; }
}
