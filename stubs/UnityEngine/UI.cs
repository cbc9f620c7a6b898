// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public partial interface IEventSystemHandler { }
    public partial interface IPointerEnterHandler : IEventSystemHandler { }
    public partial interface IPointerExitHandler : IEventSystemHandler { }
    public partial interface IPointerDownHandler : IEventSystemHandler { }
    public partial interface IPointerUpHandler : IEventSystemHandler { }
    public partial interface IPointerClickHandler : IEventSystemHandler { }
    public partial interface IScrollHandler : IEventSystemHandler { }
    public partial interface ISubmitHandler : IEventSystemHandler { }

    public partial class AbstractEventData
    {
        public bool used { get; private set; }
        public virtual void Use() { used = true; }
        public virtual void Reset() { used = false; }
    }

    public partial class BaseEventData : AbstractEventData
    {
        /// <summary>
        /// currentInputModule is always null in this stub, unlike Unity, which reads it from the
        /// given event system.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { currentInputModule = null; this.eventSystem = eventSystem; }
        public EventSystem eventSystem { get; }
        public BaseInputModule currentInputModule { get; }
    }

    public partial class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
    }

    public abstract partial class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public partial class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public void Awake() { if (current == null) current = this; }
    }

    public abstract partial class BaseInputModule : UIBehaviour { }
    public abstract partial class BaseRaycaster : UIBehaviour { }
}

namespace UnityEngine.UI
{
    public partial interface ICanvasElement { }
    public partial interface IMaskable { }
    public partial interface IClippable { }
    public partial interface ILayoutElement { }

    /// <summary>Look of a UI element: color, material, the canvas it is under.</summary>
    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
    public abstract partial class Graphic : UIBehaviour, ICanvasElement
    {
        public static Material defaultGraphicMaterial => s_default ??= new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
        static Material s_default;

        public Color m_Color = Color.white;
        public Material m_Material;
        public bool m_RaycastTarget = true;

        public virtual Color color { get { return m_Color; } set { m_Color = value; } }
        public virtual Material material { get { return m_Material != null ? m_Material : defaultMaterial; } set { m_Material = value; } }
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Material materialForRendering => material;
        public virtual bool raycastTarget { get { return m_RaycastTarget; } set { m_RaycastTarget = value; } }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        /// <summary>
        /// Tests only whether the point falls in the rectangle, unlike Unity, which also returns
        /// false for an inactive graphic and asks raycast filters such as masks and canvas groups
        /// up the hierarchy.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera) => RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
    }

    public abstract partial class MaskableGraphic : Graphic, IMaskable, IClippable
    {
    }

    public partial class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Sliced = 1, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Radial360 = 4 }
        public enum Origin360 { Top = 2 }

        public Sprite m_Sprite;
        public Sprite sprite { get { return m_Sprite; } set { m_Sprite = value; } }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float m_FillAmount = 1f;
        public float fillAmount { get { return m_FillAmount; } set { m_FillAmount = Mathf.Clamp01(value); } }
        public int fillOrigin { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture m_Texture;
        public Texture texture { get { return m_Texture; } set { m_Texture = value; } }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public partial class Text : MaskableGraphic, ILayoutElement
    {
        public string m_Text = "";
        public virtual string text { get { return m_Text; } set { m_Text = value ?? ""; } }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1f;

        static readonly Regex s_tags = new Regex("<[^>]*>");
        string Plain => supportRichText ? s_tags.Replace(m_Text, "") : m_Text;

        /// <summary>Lines (wrapped at the rect width when wrapping) times the line height.</summary>
        public virtual float preferredHeight
        {
            get
            {
                // Estimates the height from character counts, unlike Unity, which measures the
                // text with the font's generator: each character is taken as half the font size
                // wide and each line as 1.15 font sizes high, so width 100 at size 20 fits 10
                // characters and a 25-character line counts as 3 lines, 69 units.
                float width = rectTransform != null ? rectTransform.rect.width : 0f;
                int perLine = horizontalOverflow == HorizontalWrapMode.Wrap && width > 0f ? Math.Max(1, (int)(width / (fontSize * 0.5f))) : int.MaxValue;
                int lines = 0;
                foreach (var line in Plain.Split('\n'))
                {
                    lines += perLine == int.MaxValue ? 1 : Math.Max(1, (line.Length + perLine - 1) / perLine);
                }
                return lines * fontSize * 1.15f * lineSpacing;
            }
        }
    }

    public partial class Selectable : UIBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        public bool m_Interactable = true;
        public bool interactable { get { return m_Interactable; } set { m_Interactable = value; } }
        public Graphic targetGraphic { get; set; }
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (g.enabled && !g.interactable) return false;
                    if (g.ignoreParentGroups) return true;
                }
            }
            return true;
        }
    }

    public partial class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public partial class ButtonClickedEvent : UnityEvent { public ButtonClickedEvent() { } }

        public ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get { return m_OnClick; } set { m_OnClick = value; } }

        /// <summary>
        /// Nothing in this stub calls Press, unlike Unity, where a left-button click and a submit
        /// event both reach it.
        /// </summary>
        void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Elastic = 1, Clamped = 2 }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class RectMask2D : UIBehaviour
    {
    }

    public abstract partial class BaseMeshEffect : UIBehaviour
    {
    }

    public partial class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public partial class Outline : Shadow { }

    [RequireComponent(typeof(RectTransform))]
    public partial class CanvasScaler : UIBehaviour
    {
    }

    public partial class GraphicRaycaster : BaseRaycaster
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { PreferredSize = 2 }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }
}

namespace UnityEngine
{
    [Serializable]
    public partial class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
}
