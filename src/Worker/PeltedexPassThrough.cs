using System.Collections.Generic;
using UnityEngine;

namespace GreydwarfSorter.Worker
{
    /// <summary>
    /// Stops your Peltedex bumping into you. Once a player or a tamed creature comes within
    /// range, collisions between its colliders and the Peltedex's are ignored for good.
    /// </summary>
    public class PeltedexPassThrough : MonoBehaviour
    {
        /// <summary>
        /// Instance ids already handled; a character is processed once and never revisited, even if
        /// its colliders change.
        /// </summary>
        private readonly HashSet<int> _done = new HashSet<int>();
        private const float CheckSeconds = 1f;
        private const float Range = 12f;

        private Collider[] _mine;
        private float _next;

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + CheckSeconds;

            // Taken once and kept; refilled only while none were found.
            if (_mine == null || _mine.Length == 0) _mine = GetComponentsInChildren<Collider>();

            foreach (Character c in Character.GetAllCharacters())
            {
                if (!c || c.gameObject == gameObject) continue;
                if (!c.IsPlayer() && !c.IsTamed()) continue;
                if (_done.Contains(c.GetInstanceID())) continue;
                if (Vector3.Distance(c.transform.position, transform.position) > Range) continue;

                // Triggers are left alone so interaction and detection volumes still fire.
                foreach (Collider theirs in c.GetComponentsInChildren<Collider>())
                    foreach (Collider mine in _mine)
                        if (mine && theirs && !theirs.isTrigger && !mine.isTrigger)
                            Physics.IgnoreCollision(mine, theirs, true);

                _done.Add(c.GetInstanceID());
            }
        }
    }
}
