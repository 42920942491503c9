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

namespace UnityEngine.UI;

public partial class Text : MaskableGraphic
{
    public TextAnchor alignment { get; set; }
    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public HorizontalWrapMode horizontalOverflow { get; set; }
    public bool resizeTextForBestFit { get; set; }
    public int resizeTextMaxSize { get; set; }
    public int resizeTextMinSize { get; set; }
    public bool supportRichText { get; set; }
    public string text { get; set; }
}
