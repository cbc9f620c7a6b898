/*
 * Pins the object to world position At, unrotated, every frame.
 */
using UnityEngine;

namespace Selnovia
{
    public class StayPut : MonoBehaviour
    {
        public Vector3 At;
        /// <summary>
        /// LateUpdate runs after Update, so this overrides movement made earlier each frame.
        /// </summary>
        private void LateUpdate()
        {
            transform.position = At;
            transform.rotation = Quaternion.identity;
        }
    }
}
