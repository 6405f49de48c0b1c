/*
 * Component that records an origin kind, a root flag and a spell id, which defaults to -1.
 */
using UnityEngine;

namespace Renrozo.AttributeMatrix {
    public enum OriginKind { Sword, Goblet, Spell, DropWeapon, DropConsumable, Ranged, Thrown, Summon }

    public sealed class MatrixOrigin : MonoBehaviour {
        public OriginKind Kind;
        public bool Root;
        public int SpellId = -1;
    }
}
