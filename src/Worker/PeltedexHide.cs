using UnityEngine;

namespace GreydwarfSorter.Worker
{
    /// <summary>
    /// Makes a worker physically disappear when its synced Hidden flag is set, and opens
    /// its backpack to everyone while it follows someone. Runs on every peer, so a hidden
    /// Peltedex vanishes for the whole server.
    /// </summary>
    /// <remarks>
    /// Renderers wander in and out of the hierarchy as equipment and status effects attach,
    /// so this gathers them every time it switches rather than holding references across
    /// sleep and world load.
    /// </remarks>
    public class PeltedexHide : MonoBehaviour
    {
        private ZNetView _nview;
        private bool _hidden;
        private float _next;
        private Container _pack;
        private Character _character;

        private void Awake() { _nview = GetComponent<ZNetView>(); }

        private void Update()
        {
            if (Time.time < _next || !_nview || !_nview.IsValid()) return;
            // Polled four times a second rather than every frame to keep per-worker cost low.
            _next = Time.time + 0.25f;

            bool h = _nview.GetZDO().GetBool(SorterAI.HiddenKey);
            // Applied only on change, so renderers are not toggled every poll.
            if (h != _hidden) Apply(h);

            // A nonzero follow key means someone is being followed; zero is the default for none.
            bool follows = _nview.GetZDO().GetLong(SorterAI.FollowKeyHash, 0L) != 0;

            // The pack is public while it follows someone with the backpack option on,
            // otherwise group-only.
            if (!_pack) _pack = GetComponent<Container>();
            if (_pack) _pack.m_privacy = follows && ModConfig.FollowBackpack.Value
                ? Container.PrivacySetting.Public : Container.PrivacySetting.Group;

            // A Peltedex that is following is not somebody else's to fight: enemies stop
            // choosing it.
            if (!_character) _character = GetComponent<Character>();
            // Cleared again as soon as it stops following.
            if (_character) _character.m_aiSkipTarget = follows;
        }

        /// <summary>Toggles renderers, physics and the HUD — safe to call on every peer.</summary>
        public void Apply(bool hidden)
        {
            _hidden = hidden;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = !hidden;
            foreach (Collider c in GetComponentsInChildren<Collider>(true)) c.enabled = !hidden;

            var body = GetComponent<Rigidbody>();
            if (body)
            {
                // Kinematic while hidden so a body without colliders does not fall through the
                // ground.
                body.isKinematic = hidden;
                // Velocity is zeroed on showing so it does not resume a fall speed picked up
                // before hiding.
                if (!hidden) body.linearVelocity = Vector3.zero;
            }

            // Do not show "Peltedex" floating in the middle of nowhere while hidden.
            var character = GetComponent<Character>();
            if (character) character.m_hideHud = hidden;
        }
    }
}
