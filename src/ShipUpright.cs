using System.Linq;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace Selnovia;

/// <summary>
/// Loading can hand back a ship lying on its side. For thirty seconds after a ship wakes, an owned ship with an awake body that is capsized
/// is set upright on its own yaw, no lower than just above the water.
/// </summary>
public class ShipUpright : MonoBehaviour
{
    private Ship m_ship;
    private float m_until;

    private float m_next;

    private void Start()
    {
        m_ship = GetComponent<Ship>();
        m_until = Time.time + 30f;
        if (m_ship == null || Player.IsPlacementGhost(gameObject))
        {
            enabled = false;
        }
    }

    private void Update()
    {
        if (Time.time > m_until)
        {
            enabled = false;
            return;
        }
        if (Time.time < m_next)
        {
            return;
        }
        // Checks at most twice a second.
        m_next = Time.time + 0.5f;
        // Only the owner moves the ship, and a sinking ship is left alone.
        if (m_ship.m_nview == null || !m_ship.m_nview.IsValid() || !m_ship.m_nview.IsOwner() || ShipSinkingCheck.Sinking(m_ship))
        {
            return;
        }
        Rigidbody body = m_ship.m_body;
        // An up.y of 0.25 or less is a tilt of about 75 degrees or more from upright.
        if (body == null || body.isKinematic || transform.up.y > 0.25f)
        {
            return;
        }
        float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        Vector3 pos = transform.position;
        // This only raises the ship. With sea 30 and y 28 it goes to 30.3, while y 35 stays 35.
        pos.y = Mathf.Max(pos.y, sea + 0.3f);
        Quaternion rot = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        transform.SetPositionAndRotation(pos, rot);
        // Set on the body as well as the transform so the physics state agrees with the new pose.
        body.position = pos;
        body.rotation = rot;
        Plugin.Log.LogInfo("ships: " + Utils.GetPrefabName(gameObject) + " came out of loading capsized: turned upright");
        // A ship is set upright at most once per wake.
        enabled = false;
    }
}
