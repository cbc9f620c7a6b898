// Plain stand-in of Valheim's own classes: the Ragdoll members the mod calls beyond Combat.cs.
using UnityEngine;

public partial class Ragdoll
{
    /// <summary>The newer game's setup (level and whether it came from a death).</summary>
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop, int level, bool fromDeath)
    {
        Setup(velocity, hue, saturation, value, characterDrop);
    }

    /// <summary>Removes the body now, with its remove effect.</summary>
    public void DestroyNow()
    {
        m_removeEffect?.Create(GetAverageBodyPosition(), Quaternion.identity);
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }
}
