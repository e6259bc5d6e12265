/*
 * Adds the helm pieces as boxes on the head bone, sized from the distance between the head and top
 * points and placed along the forward axis and the side axis crossed from it; female helms get two
 * wings and a ponytail, male ones a crest.
 */
using Godot;

namespace Sword;

public static partial class KnightModel
{
    sealed partial class Builder
    {
        /// <summary>The great helm on the Head bone with its visor slit; a
        /// crest for the male knight, side wings and a ponytail for the
        /// female one.</summary>
        void BuildHead(Vector3 head, Vector3 top)
        {
            const string bone = Rig + "Head";
            // A 0.20 head-to-top span gives a helm 0.23 tall.
            float height = head.DistanceTo(top) * 1.15f;
            Vector3 size = _female ? new Vector3(0.23f, height, 0.26f)
                                   : new Vector3(0.25f, height, 0.28f);
            Vector3 center = (head + top) * 0.5f;
            Vector3 side = Vector3.Up.Cross(_fwd);

            Box(bone, "Helmet", center, size, _plate);
            // The slit sits just in front of the face at half the depth plus 0.005, so 0.145
            // forward for the 0.28-deep male helm.
            Box(bone, "VisorSlit", center + Vector3.Up * 0.02f + _fwd * (size.Z * 0.5f + 0.005f),
                new Vector3(size.X * 0.75f, 0.025f, 0.02f), _slit, skinExempt: true);
            if (_female)
            {
                foreach (float s in new[] { -1f, 1f })
                    Box(bone, "Wing", center + Vector3.Up * 0.04f + side * s * (size.X * 0.5f + 0.02f),
                        new Vector3(0.03f, 0.10f, 0.14f), _wing, skinExempt: true);
                Box(bone, "Ponytail", center - _fwd * (size.Z * 0.5f + 0.03f) - Vector3.Up * 0.12f,
                    new Vector3(0.07f, 0.22f, 0.06f), _hair, skinExempt: true);
            }
            else
            {
                Box(bone, "Crest", top + Vector3.Up * 0.04f, new Vector3(0.03f, 0.08f, size.Z * 0.9f),
                    _crest, skinExempt: true);
            }
        }
    }
}
