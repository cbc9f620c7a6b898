// Plain stand-in of the Unity engine (written from the mod's callers).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's RenderMode, RectTransform layout math, RectTransformUtility, Canvas,
    /// CanvasGroup and CanvasRenderer; this RenderMode lacks ScreenSpaceCamera, which Unity defines
    /// as 1.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay = 0, WorldSpace = 2 }

    /// <summary>UI layout rectangle: anchors, pivot, sizeDelta and anchoredPosition, linked to localPosition.</summary>
    public partial class RectTransform : Transform
    {
        public Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 m_AnchoredPosition;
        public Vector2 m_SizeDelta = new Vector2(100f, 100f);
        public Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        internal override Vector3 GetLocalPosition()
        {
            Vector2 r = AnchorReference();
            return new Vector3(m_AnchoredPosition.x + r.x, m_AnchoredPosition.y + r.y, m_localPosition.z);
        }

        internal override void SetLocalPosition(Vector3 v)
        {
            Vector2 r = AnchorReference();
            m_AnchoredPosition = new Vector2(v.x - r.x, v.y - r.y);
            m_localPosition = v;
        }

        /// <summary>Point in the parent's local space that anchoredPosition is measured from.</summary>
        Vector2 AnchorReference()
        {
            if (!(m_parent is RectTransform p)) return Vector2.zero;
            Rect pr = p.rect;
            Vector2 a = new Vector2(Mathf.LerpUnclamped(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x), Mathf.LerpUnclamped(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
            return new Vector2(pr.x + pr.width * a.x, pr.y + pr.height * a.y);
        }

        Vector2 ParentSize => m_parent is RectTransform p ? p.rect.size : Vector2.zero;

        public Vector2 anchorMin { get { return m_AnchorMin; } set { m_AnchorMin = value; } }
        public Vector2 anchorMax { get { return m_AnchorMax; } set { m_AnchorMax = value; } }
        public Vector2 anchoredPosition { get { return m_AnchoredPosition; } set { m_AnchoredPosition = value; } }
        public Vector2 sizeDelta { get { return m_SizeDelta; } set { m_SizeDelta = value; } }
        public Vector2 pivot { get { return m_Pivot; } set { m_Pivot = value; } }

        public Rect rect
        {
            get
            {
                Vector2 ps = ParentSize;
                Vector2 size = m_SizeDelta + Vector2.Scale(ps, m_AnchorMax - m_AnchorMin);
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get { return m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot); }
            set
            {
                Vector2 d = value - offsetMin;
                m_SizeDelta -= d;
                m_AnchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot); }
            set
            {
                Vector2 d = value - offsetMax;
                m_SizeDelta += d;
                m_AnchoredPosition += Vector2.Scale(d, m_Pivot);
            }
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
    }

    public static partial class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            Vector3 l = rect.InverseTransformPoint(ToWorld(screenPoint, cam));
            return rect.rect.Contains(new Vector2(l.x, l.y));
        }

        /// <summary>
        /// The camera is ignored and the screen point is taken as a world point, unlike Unity,
        /// which projects it through a given camera onto the rect's plane.
        /// </summary>
        static Vector3 ToWorld(Vector2 p, Camera cam) => new Vector3(p.x, p.y, 0f);
    }

    /// <summary>A root screen-space canvas lays its rect over the screen (world units = screen pixels), as the engine does.</summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed partial class Canvas : Behaviour
    {
        public RenderMode m_RenderMode;
        public float m_ScaleFactor = 1f;

        public RenderMode renderMode { get { return m_RenderMode; } set { m_RenderMode = value; Drive(); } }
        public float scaleFactor { get { return m_ScaleFactor; } set { m_ScaleFactor = value; Drive(); } }

        internal override void OnAttach() => Drive();

        /// <summary>
        /// Runs only on attach and when renderMode or scaleFactor is set, so later screen resizes
        /// are missed, unlike Unity, which keeps a root canvas fitted to the screen.
        /// </summary>
        void Drive()
        {
            if (m_RenderMode == RenderMode.WorldSpace || !(transform is RectTransform rt)) return;
            for (Transform t = rt.m_parent; t != null; t = t.m_parent) if (t.m_gameObject.GetComponent<Canvas>() != null) return;
            float s = m_ScaleFactor <= 0f ? 1f : m_ScaleFactor;
            rt.m_AnchorMin = Vector2.zero;
            rt.m_AnchorMax = Vector2.zero;
            rt.m_Pivot = new Vector2(0.5f, 0.5f);
            rt.m_SizeDelta = new Vector2(Screen.width / s, Screen.height / s);
            rt.m_localScale = new Vector3(s, s, s);
            rt.m_localRotation = Quaternion.identity;
            rt.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        }

        public int sortingOrder { get; set; }
    }

    public sealed partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed partial class CanvasRenderer : Component
    {
        /// <summary>
        /// Empty here, unlike Unity, where Clear drops the renderer's cached vertices.
        /// </summary>
        public void Clear() { }
    }
}
