using System.Collections.Generic;

namespace Selnovia
{
    // Scrollback per chat channel, with a count of lines that arrived while the channel was not
    // in view.
    public static class ChatLog
    {
        public const int Keep = 200;
        public static int Version;                       // bumped on every new line, so the view knows
        static readonly Dictionary<Chan, List<string>> s_lines = new Dictionary<Chan, List<string>>();
        static readonly Dictionary<Chan, int> s_unread = new Dictionary<Chan, int>();

        public static List<string> Lines(Chan c)
        {
            List<string> l;
            return s_lines.TryGetValue(c, out l) ? l : s_lines[c] = new List<string>();
        }

        public static int Unread(Chan c) { int n; return s_unread.TryGetValue(c, out n) ? n : 0; }

        // Called when the window switches to a channel.
        public static void Seen(Chan c) { s_unread[c] = 0; }

        public static void Add(Chan c, string line)
        {
            List<string> l = Lines(c);
            l.Add(string.Format("<color=#8a8f96>[{0:HH:mm}]</color> {1}", System.DateTime.Now, line));
            if (l.Count > Keep) { l.RemoveAt(0); }
            // Counts as unread unless the window is open on this channel.
            if (ChatWindow.Current != c || !ChatWindow.IsOpen) { s_unread[c] = Unread(c) + 1; }
            Version++;
        }

        // Author name with the guild tag ahead of it, looked up by player id.
        public static string Who(string name, long playerId, string color)
        {
            Guilds.Guild g = playerId != 0 ? Guilds.Of(playerId) : null;
            string tag = g != null ? "<color=" + g.Color + ">[" + g.Tag + "]</color> " : "";
            return tag + "<color=" + color + "><b>" + name + "</b></color>";
        }
    }
}
