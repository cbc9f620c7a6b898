using UnityEngine;
using UnityEngine.EventSystems;

namespace Selnovia
{
    /// <summary>On a market row: while the pointer is on it, the item's tooltip shows beside the cursor.</summary>
    public class MarketItemHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public string Topic, Text;

        /// <summary>
        /// e.position is in screen pixels; ShowInfo divides it by the canvas scale before placing
        /// the popup.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) { MarketPanel.ShowInfo(Topic, Text, e.position); }
        public void OnPointerExit(PointerEventData e) { MarketPanel.HideInfo(); }
    }
}
