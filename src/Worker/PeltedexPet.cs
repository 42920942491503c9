using UnityEngine;
using GreydwarfSorter.Pieces;

namespace GreydwarfSorter.Worker
{
    /// <summary>
    /// Using a Peltedex with nothing in hand — petting it, mostly.
    /// </summary>
    /// <remarks>
    /// A held use does nothing. A following Peltedex opens its backpack instead when the
    /// backpack option is on and alt is not held.
    /// </remarks>
    public class PeltedexPet : MonoBehaviour, Interactable
    {
        public EffectList m_petEffect = new EffectList();

        private float _lastPet = -10f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Returning false leaves a held use unhandled; a user-less call is ignored.
            if (hold || !user) return false;

            // A following Peltedex carries the backpack, so using it opens that.
            SorterAI ai = GetComponent<SorterAI>();
            // Alt bypasses the backpack so a following Peltedex can still be petted.
            if (ai && ai.Following && !alt && ModConfig.FollowBackpack.Value) return ai.OpenBackpack(user);

            // A repeat within a second is reported as handled but does nothing, so spam shows one
            // greeting.
            if (Time.time - _lastPet < 1f) return true;
            _lastPet = Time.time;

            // Greet it, at most once a second.
            m_petEffect.Create(transform.position, transform.rotation, null, 1f);
            Character c = GetComponent<Character>();
            string who = c ? c.GetHoverName() : "Peltedex";
            user.Message(MessageHud.MessageType.Center, who + " loves you");
            return true;
        }

        /// <summary>
        /// No item does anything on a Peltedex; false lets the game fall back to its usual reaction.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        /// <summary>Receives the text of the naming dialog for a station's worker.</summary>
        public class NameInput : TextReceiver
        {
            private readonly SorterStation _station;
            public NameInput(SorterStation station) { _station = station; }
            /// <summary>
            /// A missing station yields an empty string so the dialog still opens.
            /// </summary>
            public string GetText() { return _station ? _station.WorkerName : ""; }
            public void SetText(string text) { if (_station) _station.RequestSetName(text); }
        }
    }
}
