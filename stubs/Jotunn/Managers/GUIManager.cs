// Small working replacement of Jotunn (written from the mod's callers).
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    /// <summary>Builds UI objects (wood panels, texts, buttons) from UnityEngine.UI components, under the CustomGUIFront canvas.</summary>
    public partial class GUIManager
    {
        private static GUIManager s_instance;
        public static GUIManager Instance => s_instance ?? (s_instance = new GUIManager());

        private static GameObject s_front;
        private static GameObject s_back;
        private static int s_blockCount;

        /// <summary>Canvas drawn over the game's own UI (created on first use).</summary>
        public static GameObject CustomGUIFront => s_front != null ? s_front : (s_front = NewCanvas("CustomGUIFront", 10000));

        /// <summary>Canvas drawn behind the game's own UI (created on first use).</summary>
        public static GameObject CustomGUIBack => s_back != null ? s_back : (s_back = NewCanvas("CustomGUIBack", -10000));

        /// <summary>Blocks (true) or releases (false) the game's keyboard and mouse input while a window is open; calls nest.</summary>
        public static void BlockInput(bool state)
        {
            if (state) s_blockCount++;
            else if (s_blockCount > 0) s_blockCount--;
        }

        internal static void Reset()
        {
            s_instance = null;
            s_front = null;
            s_back = null;
            s_blockCount = 0;
        }

        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);

        private Font _averiaSerifBold, _norseBold;

        public Font AveriaSerifBold => _averiaSerifBold ?? (_averiaSerifBold = NewFont("AveriaSerifLibre-Bold"));
        public Font NorseBold => _norseBold ?? (_norseBold = NewFont("Norsebold"));

        /// <summary>A wood-panel window: RectTransform + Image in the wood style, placed at position with the given size.</summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            var panel = new GameObject("Woodpanel", typeof(RectTransform));
            panel.transform.SetParent(parent, false);
            panel.AddComponent<Image>();
            ApplyWoodpanelStyle(panel.transform);
            var rt = (RectTransform)panel.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            // draggable: dragging windows with the mouse has no meaning without a screen.
            return panel;
        }

        /// <summary>Gives the object's Image (added if missing) the look of the game's wooden windows.</summary>
        public void ApplyWoodpanelStyle(Transform transform)
        {
            var image = transform.gameObject.GetComponent<Image>();
            if (image == null) image = transform.gameObject.AddComponent<Image>();
            image.type = Image.Type.Sliced;
            image.color = Color.white;
            image.pixelsPerUnitMultiplier = 2f;
        }

        /// <summary>A text object: RectTransform + Text (+ Outline, + ContentSizeFitter when asked).</summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            if (!addContentSizeFitter) rt.sizeDelta = new Vector2(width, height);

            var t = go.AddComponent<Text>();
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            t.text = text;
            if (outline)
            {
                var o = go.AddComponent<Outline>();
                o.effectColor = outlineColor;
            }
            if (addContentSizeFitter)
            {
                var fitter = go.AddComponent<ContentSizeFitter>();
                fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            return go;
        }

        /// <summary>A button: RectTransform + Image + Button, with a centred Text child holding the label.</summary>
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            var go = new GameObject(text, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);

            var image = go.AddComponent<Image>();
            image.type = Image.Type.Sliced;
            var button = go.AddComponent<Button>();
            button.targetGraphic = image;

            var label = new GameObject("Text", typeof(RectTransform));
            label.transform.SetParent(go.transform, false);
            var lrt = (RectTransform)label.transform;
            lrt.anchorMin = Vector2.zero;
            lrt.anchorMax = Vector2.one;
            lrt.offsetMin = Vector2.zero;
            lrt.offsetMax = Vector2.zero;
            var t = label.AddComponent<Text>();
            t.text = text;
            t.font = AveriaSerifBold;
            t.fontSize = 16;
            t.color = ValheimOrange;
            t.alignment = TextAnchor.MiddleCenter;
            return go;
        }

        private static GameObject NewCanvas(string name, int sortingOrder)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            go.AddComponent<CanvasScaler>();
            go.AddComponent<GraphicRaycaster>();
            Object.DontDestroyOnLoad(go);
            return go;
        }

        private static Font NewFont(string name)
        {
            var font = new Font();
            font.name = name;
            return font;
        }
    }
}
