// Stand-in for the game's ZNet: network time and peers. One process is the server and the only
// client, so the local peer is the only one.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; set; }
    public static bool IsSinglePlayer { get; set; } = true;

    public ZNetPeer m_localPeer = new ZNetPeer { m_uid = ZDOMan.GetSessionID() };

    public void Awake()
    {
        instance = this;
        new ZDOMan();
        new ZRoutedRpc();
    }

    public void Update()
    {
        if (Player.m_localPlayer) m_localPeer.m_refPos = Player.m_localPlayer.transform.position;
    }

    // The world clock starts at 2000 s so that "some time ago" is never before the start.
    public double GetTimeSeconds() => 2000 + Time.time;

    public DateTime GetTime() => new DateTime(TimeSpan.FromSeconds(GetTimeSeconds()).Ticks);

    public List<ZNetPeer> GetPeers() => new List<ZNetPeer> { m_localPeer };

    public ZNetPeer GetPeer(long uid) => uid == m_localPeer.m_uid ? m_localPeer : null;

    // This process is the server, so it has no server peer.
    public ZNetPeer GetServerPeer() => null;
}
