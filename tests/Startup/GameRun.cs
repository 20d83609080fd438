using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tests.Startup
{
    /// <summary>
    /// One run of the real runner with both plug-ins: on duty, two screenshots (radio closed, radio open), the settings
    /// menu (change Advanced/BabbleTimeout, Save, change it again, Reload, Activation), then quit once the activation
    /// nudge is due. Keeps what the tests need, then leaves the game folder as it found it.
    /// </summary>
    public sealed class GameRun
    {
        public readonly string Output, CustomIni, RadioState;
        public readonly DateTime RadioStateWritten, Started = DateTime.UtcNow;
        public readonly Bitmap RadioClosed, RadioOpen;

        public GameRun()
        {
            string nd = Path.Combine(Repo.Game, "plugins", "LSPDFR", "NexusDispatch"), custom = Path.Combine(nd, "custom.ini"), radio = Path.Combine(nd, "radio-state.ini");
            var kept = new[] { custom, radio }.Where(File.Exists).ToDictionary(f => f, File.ReadAllBytes);
            foreach (var f in kept.Keys) File.Delete(f);
            var before = new HashSet<string>(Directory.GetFiles(Repo.Game, "*", SearchOption.AllDirectories));
            try
            {
                // A key the player set that the menu does not show; Save must keep it.
                File.WriteAllText(custom, "[Voip]\r\nDefaultLobbyName=Night shift\r\n");
                var keys = new List<string> { "duty on", "wait 300", "screenshot radio-closed.png", "key NumPad5", "wait 300", "screenshot out.png",
                    "hold LControlKey", "key F2", "release LControlKey" };
                // Main page: 12 section pages, then Save (12), Reload (13), Activation (14). Advanced is page 11; BabbleTimeout its 2nd item.
                keys.AddRange(Enumerable.Repeat("key Down", 11));
                keys.AddRange(new[] { "key Return", "key Down", "key Right", "key Back", "key Down", "key Return",   // +1 step, Save
                    "key Up", "key Return", "key Right", "key Back", "key Down", "key Down", "key Return",            // +1 more, Reload
                    "key Down", "key Return" });                                                                     // Activation
                // The nudge comes 8 s after Start; each key takes at least ~100 ms.
                keys.Add("wait " + (8500 - 600 - 100 * keys.Count(k => k.StartsWith("key"))));
                keys.Add("quit");
                Output = Repo.RunGame(40000, keys.ToArray());
                CustomIni = File.Exists(custom) ? File.ReadAllText(custom) : "";
                RadioState = File.Exists(radio) ? File.ReadAllText(radio) : "";
                RadioStateWritten = File.Exists(radio) ? File.GetLastWriteTimeUtc(radio) : DateTime.MinValue;
                RadioClosed = Load("radio-closed.png");
                RadioOpen = Load("out.png");
            }
            finally
            {
                foreach (var f in Directory.GetFiles(Repo.Game, "*", SearchOption.AllDirectories)) if (!before.Contains(f)) File.Delete(f);
                foreach (var kv in kept) File.WriteAllBytes(kv.Key, kv.Value);
            }
        }

        private static Bitmap Load(string file)
        {
            var path = Path.Combine(Repo.Game, file);
            return File.Exists(path) ? new Bitmap(new MemoryStream(File.ReadAllBytes(path))) : null;
        }

        public string[] Lines => Output.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

        /// <summary>Index of the first printed line holding every fragment, or -1.</summary>
        public int Find(params string[] fragments) => Array.FindIndex(Lines, l => fragments.All(l.Contains));

        /// <summary>Every value a `[LogConfig] NAME = V` line printed, in order.</summary>
        public int[] Logged(string name) => Regex.Matches(Output, @"\[LogConfig\] " + name + @"\s+= (\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();

        /// <summary>Share of the pixels in <paramref name="r"/> that differ from the frame's background (top centre).</summary>
        public static double Painted(Bitmap b, Rectangle r)
        {
            Color bg = b.GetPixel(b.Width / 2, 2);
            int n = 0, hit = 0;
            for (int x = r.Left; x < r.Right; x += 2)
                for (int y = r.Top; y < r.Bottom; y += 2, n++)
                    if (b.GetPixel(x, y).ToArgb() != bg.ToArgb()) hit++;
            return (double)hit / n;
        }
    }
}
