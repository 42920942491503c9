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

public partial class ZPackage
{
    public ZPackage() { }
    public ZPackage(byte[] data) { }
    public ZPackage(string base64String) { }
    public byte[] GetArray() { return default; }
    public string GetBase64() { return default; }
    public bool ReadBool() { return default; }
    public int ReadInt() { return default; }
    public long ReadLong() { return default; }
    public float ReadSingle() { return default; }
    public void Write(bool data) { }
    public void Write(float data) { }
    public void Write(int data) { }
    public void Write(long data) { }
}
