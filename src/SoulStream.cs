/*
 * Each LateUpdate rebuilds the tether in world space from From, To and Power, which are set from
 * outside. It places every point of each strand as an opposite-phase helix around the straight
 * From–To line, then sets the Core endpoints. ShrineFx.Stream creates the renderers this component
 * drives.
 */
using UnityEngine;

namespace Selnovia
{
    // Live helix tether drawn between two points: two strands coil around a straight core line, and Power
    // drives their radius, spin and width.
    public class SoulStream : MonoBehaviour
    {
        public const int Points = 24;

        public readonly System.Collections.Generic.List<LineRenderer> Strands = new System.Collections.Generic.List<LineRenderer>();
        public LineRenderer Core;
        public Vector3 From, To;
        public float Power;

        private float m_t;
        private void LateUpdate()
        {
            // A zero-length tether has no direction to build a frame from, so nothing is updated.
            if (From == To) return;
            m_t += Time.deltaTime;

            var dir = To - From;
            var axis = dir.normalized;
            var side = Vector3.Cross(axis, Vector3.up);
            // When the axis is nearly vertical, the cross product with up collapses, so world
            // right is used as the side vector instead.
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            side.Normalize();
            var perp = Vector3.Cross(axis, side);

            // At Power 1 the radius is 0.13, spin runs at 10 radians per second and strand width
            // is 0.04; at Power 0 these are 0.06, 4 and 0.018.
            float radius = 0.06f + 0.07f * Power;
            float rot = m_t * (4f + 6f * Power);
            float width = 0.018f + 0.022f * Power;

            for (int s = 0; s < Strands.Count; s++)
            {
                var lr = Strands[s];
                if (lr == null) continue;
                float phase = s * Mathf.PI;
                for (int i = 0; i < Points; i++)
                {
                    float u = i / (float)(Points - 1);
                    // The sine envelope pins both ends to the axis. The u·3π term gives one and a
                    // half turns along the length.
                    float env = Mathf.Sin(u * Mathf.PI);
                    float a = rot + phase + u * Mathf.PI * 3f;
                    var off = (side * Mathf.Cos(a) + perp * Mathf.Sin(a)) * radius * env;
                    lr.SetPosition(i, From + dir * u + off);
                }
                lr.widthMultiplier = width * (1f + Mathf.Sin(m_t * 20f + s) * 0.15f);
            }

            if (Core != null)
            {
                Core.SetPosition(0, From);
                Core.SetPosition(1, To);
                Core.widthMultiplier = 0.08f + 0.1f * Power;
            }
        }
    }
}
