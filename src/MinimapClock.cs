/*
 * Shows the in-game day and time as text. Add hangs the text below the given rect, centred on its
 * bottom edge with the pivot at its top, and Update rewrites the text only when the minute
 * changes.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Selnovia
{
    /// <summary>The in-game day and time, under the round minimap's biome name.</summary>
    public class MinimapClock : MonoBehaviour
    {
        private Text m_text;
        private int m_shown = -1;

        public static void Add(RectTransform under)
        {
            GameObject go = GUIManager.Instance.CreateText("", under, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, -2f), GUIManager.Instance.AveriaSerifBold, 16,
                new Color(0.98f, 0.90f, 0.72f), true, new Color(0.05f, 0.03f, 0.02f, 0.95f), 200f, 22f, false);
            go.name = "CB_MinimapClock";
            ((RectTransform)go.transform).pivot = new Vector2(0.5f, 1f);
            Text t = go.GetComponent<Text>();
            t.alignment = TextAnchor.UpperCenter;
            t.raycastTarget = false;
            go.AddComponent<MinimapClock>().m_text = t;
        }

        private void Update()
        {
            if (EnvMan.instance == null) return;
            int day = EnvMan.instance.GetDay();
            // Example: a day fraction of 0.5 gives 720 minutes, shown as 12:00; the % 1440 turns a
            // fraction of 1 into 00:00.
            int minutes = Mathf.FloorToInt(EnvMan.instance.GetDayFraction() * 24f * 60f) % (24 * 60);
            // Day and minute fold into one number, so the text changes once per in-game minute;
            // the starting value of -1 forces the first write.
            if (day * 24 * 60 + minutes == m_shown) return;
            m_shown = day * 24 * 60 + minutes;
            m_text.text = string.Format("Day {0}  {1:00}:{2:00}", day, minutes / 60, minutes % 60);
        }
    }
}
