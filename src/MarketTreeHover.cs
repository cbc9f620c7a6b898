using UnityEngine;
using UnityEngine.EventSystems;

namespace Selnovia
{
    /// <summary>On the market's category tree: Over while the pointer is on it, so the mouse wheel scrolls the tree.</summary>
    public class MarketTreeHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Shared by every instance, and cleared on disable so a tree that has gone cannot leave it
        /// true.
        /// </summary>
        public static bool Over;

        public void OnPointerEnter(PointerEventData e) { Over = true; }
        public void OnPointerExit(PointerEventData e) { Over = false; }
        // The tree is rebuilt on each redraw and goes with the window.
        private void OnDisable() { Over = false; }
    }
}
