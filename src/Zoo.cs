using UnityEngine;

namespace Selnovia
{
    /// <summary>The aspect zoo: creatures the zoo command sets out, standing still until cleared.</summary>
    public static class Zoo
    {
        public static readonly int ZZoo = "cb_zoo".GetStableHashCode();

        /// <summary>Tags a zoo creature and keeps it where it stands.</summary>
        public static void Mark(Character c)
        {
            if (c == null) return;
            c.m_nview.GetZDO().Set(ZZoo, true);
            c.gameObject.AddComponent<StayPut>().At = c.transform.position;
        }

        /// <summary>Removes the zoo creatures within radius and returns how many.</summary>
        public static int Clear(Vector3 at, float radius)
        {
            int n = 0;
            foreach (Character c in Companions.Snapshot())
            {
                if (c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.GetZDO().GetBool(ZZoo, false)) continue;
                if (Vector3.Distance(c.transform.position, at) > radius) continue;
                c.m_nview.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
                n++;
            }
            return n;
        }
    }
}
