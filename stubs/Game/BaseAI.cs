// Stand-in for the game's BaseAI: the brain that walks its character over the ground, once per physics step.
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public static List<BaseAI> BaseAIInstances = new List<BaseAI>();

    public Pathfinding.AgentType m_pathAgentType;
    public bool m_avoidWater;
    public string m_spawnMessage = "";
    public string m_deathMessage = "";
    // Something scared it, or someone made it angry.
    public bool m_alerted;
    public bool m_aggravated;
    public float m_lastFindPathTime;

    public ZNetView m_nview;
    public Character m_character;
    public Rigidbody m_body;
    public ZSyncAnimation m_animator;
    private List<Vector3> m_path = new List<Vector3>();

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_body = GetComponent<Rigidbody>();
        m_animator = GetComponent<ZSyncAnimation>();
        if (m_spawnMessage.Length > 0) TellLocalPlayer(m_spawnMessage);
    }

    private void OnEnable()
    {
        BaseAIInstances.Add(this);
    }

    public virtual void OnDisable()
    {
        BaseAIInstances.Remove(this);
    }

    private void FixedUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_character.IsDead()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    // False when this peer must not think for it.
    public virtual bool UpdateAI(float dt) => m_nview.IsValid() && m_nview.IsOwner();

    public virtual void OnDeath()
    {
        if (m_deathMessage.Length > 0) TellLocalPlayer(m_deathMessage);
    }

    private static void TellLocalPlayer(string message)
    {
        if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
    }

    public bool IsAlerted() => m_alerted;

    public bool IsAggravated() => m_aggravated;

    // One step towards the point along the path Pathfinding finds (the straight line); true once
    // within dist, or when there is no path to the point, as the game's MoveTo answers.
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        float left = to.magnitude;
        if (left <= dist || !Pathfinding.instance.GetPath(transform.position, point, m_path, m_pathAgentType)) return true;
        m_character.Move(to / left * Mathf.Min(Speed(run) * dt, left));
        return false;
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        m_character.Move(dir.normalized * (Speed(run) * Time.deltaTime));
    }

    private float Speed(bool run) => run ? m_character.m_runSpeed : m_character.m_walkSpeed;

    // The body moves only when stepped, so there is nothing to stop.
    public void StopMoving() { }

    public void LookAt(Vector3 point)
    {
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(dir);
    }
}
