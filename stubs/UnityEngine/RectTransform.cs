// Plain stand-in of the Unity engine (written from the mod's callers).
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    [Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    /// <summary>UI layout rectangle: anchors, pivot, sizeDelta and anchoredPosition, linked to localPosition.</summary>
    public partial class RectTransform : Transform
    {
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }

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
        public Vector3 anchoredPosition3D { get { return new Vector3(m_AnchoredPosition.x, m_AnchoredPosition.y, m_localPosition.z); } set { m_AnchoredPosition = value; m_localPosition.z = value.z; } }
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

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 sd = m_SizeDelta;
            sd[i] = size - ParentSize[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            m_SizeDelta = sd;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float a = end ? 1f : 0f;
            Vector2 min = m_AnchorMin, max = m_AnchorMax;
            min[axis] = a; max[axis] = a;
            m_AnchorMin = min; m_AnchorMax = max;
            Vector2 sd = m_SizeDelta; sd[axis] = size; m_SizeDelta = sd;
            Vector2 ap = m_AnchoredPosition;
            ap[axis] = end ? -inset - size * (1f - m_Pivot[axis]) : inset + size * m_Pivot[axis];
            m_AnchoredPosition = ap;
        }

        public void ForceUpdateRectTransforms() { }
    }

    public static partial class RectTransformUtility
    {
        /// <summary>Screen space is taken as the canvas' world space (overlay canvases at scale 1).</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            Vector3 l = rect.InverseTransformPoint(ToWorld(screenPoint, cam));
            return rect.rect.Contains(new Vector2(l.x, l.y));
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam, Vector4 offset) => RectangleContainsScreenPoint(rect, screenPoint, cam);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector3 l = rect.InverseTransformPoint(ToWorld(screenPoint, cam));
            localPoint = new Vector2(l.x, l.y);
            return true;
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = ToWorld(screenPoint, cam);
            return true;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam != null ? (Vector2)cam.WorldToScreenPoint(worldPoint) : new Vector2(worldPoint.x, worldPoint.y);

        static Vector3 ToWorld(Vector2 p, Camera cam) => new Vector3(p.x, p.y, 0f);

        public static Rect PixelAdjustRect(RectTransform rectTransform, Canvas canvas) => rectTransform.rect;
        public static Vector2 PixelAdjustPoint(Vector2 point, Transform elementTransform, Canvas canvas) => point;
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

        public float referencePixelsPerUnit { get; set; } = 100f;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public bool isRootCanvas => rootCanvas == this;
        public Rect pixelRect => new Rect(0f, 0f, Screen.width, Screen.height);
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.m_parent; t != null; t = t.m_parent)
                {
                    var c = t.m_gameObject.GetComponent<Canvas>();
                    if (c != null) top = c;
                }
                return top;
            }
        }
        public static void ForceUpdateCanvases() { }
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
        public bool cull { get; set; }
        public Color m_color = Color.white;
        public float m_alpha = 1f;
        public void SetColor(Color color) { m_color = color; }
        public Color GetColor() => m_color;
        public void SetAlpha(float alpha) { m_alpha = alpha; }
        public float GetAlpha() => m_alpha;
        public void Clear() { }
    }
}
