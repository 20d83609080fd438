// Stand-in for the game host's Game, GameFiber and key-state API (namespace Rage): shown text is printed as one line on stdout,
// fibers are real threads, key and controller state comes from the runner's commands.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
namespace Rage
{
    public static class Game
    {
        internal static Player player;
        static readonly object mk = new object();
        public static Player LocalPlayer { get { lock (mk) return player ?? (player = new Player(new Ped("mp_m_freemode_01", new Vector3(425f, -980f, 30f), 90f) { IsPersistent = true, RelationshipGroup = "PLAYER" })); } }
        public static event EventHandler<GraphicsEventArgs> FrameRender, RawFrameRender;
        internal static void RaiseFrame(GraphicsEventArgs e) { Raise(FrameRender, e); Raise(RawFrameRender, e); }
        static void Raise(EventHandler<GraphicsEventArgs> h, GraphicsEventArgs e)
        {
            if (h == null) return;
            foreach (EventHandler<GraphicsEventArgs> d in h.GetInvocationList())
                try { d(null, e); } catch (Exception ex) { Host.Out("error", "frame handler " + d.Method.DeclaringType + "." + d.Method.Name + ": " + ex.Message); }
        }
        public static bool IsPaused { get; set; }
        public static Size Resolution => HostFrame.Size;
        public static class Console { public static bool IsOpen { get; set; } }

        public static uint DisplayNotification(string text) => Host.Show("notify", text);
        public static uint DisplayNotification(string textureDictionary, string textureName, string title, string subtitle, string text)
            => Host.Show("notify", $"{title} | {subtitle} | {text}");
        public static void DisplaySubtitle(string text) => DisplaySubtitle(text, 2500);
        public static void DisplaySubtitle(string text, int duration) => Host.Show("subtitle", text);
        public static void LogTrivial(string text) => Host.Out("log", text);

        public static bool IsKeyDown(Keys k) => KeyStates.Pressed(Code(k));
        public static bool IsKeyDownRightNow(Keys k) => KeyStates.IsDown(Code(k));
        public static bool IsControllerButtonDownRightNow(ControllerButtons b) => KeyStates.IsDown(1000 + (int)b);
        static int Code(System.Windows.Forms.Keys k) => (int)(k & System.Windows.Forms.Keys.KeyCode);
        internal static readonly KeyState KeyStates = new KeyState();

        public static Texture CreateTextureFromFile(string path)
        {
            try { return System.IO.File.Exists(path) ? new Texture(Image.FromFile(path)) : null; } catch { return null; }
        }
    }

    /// <summary>The runner's key and controller-button state (keys by Windows VK code, buttons at 1000+value), mirrored into the user32 stand-in.</summary>
    internal sealed class KeyState
    {
        readonly bool[] down = new bool[2000];
        readonly int[] presses = new int[2000];
        [ThreadStatic] static Dictionary<int, (int seen, long frame)> mine;
        [DllImport("user32.dll", EntryPoint = "StandInSetKey")] static extern void NativeSet(int vk, int down);
        static bool nativeOk = true;
        public bool IsDown(int c) => c >= 0 && c < down.Length && down[c];
        /// <summary>True in the frame a press is first seen by the calling thread (each thread sees each press once).</summary>
        public bool Pressed(int c)
        {
            if (c < 0 || c >= down.Length) return false;
            var m = mine ?? (mine = new Dictionary<int, (int, long)>());
            int n = presses[c];
            if (!m.TryGetValue(c, out var s)) m[c] = s = (down[c] ? n - 1 : n, -1);
            if (n > s.seen) { m[c] = (n, Host.Frame); return true; }
            return s.frame == Host.Frame;
        }
        public void Set(int c, bool d)
        {
            if (c < 0 || c >= down.Length) return;
            if (d && !down[c]) presses[c]++;
            down[c] = d;
            if (c < 256 && nativeOk) try { NativeSet(c, d ? 1 : 0); } catch (Exception e) { nativeOk = false; Host.Out("error", "user32 stand-in not reached: " + e.Message); }
            int g = c == 160 || c == 161 ? 16 : c == 162 || c == 163 ? 17 : c == 164 || c == 165 ? 18 : -1;
            if (g > 0) Set(g, d || IsDown(c ^ 1));
        }
    }

    public sealed class GameFiber
    {
        readonly Thread thread;
        [ThreadStatic] static GameFiber current;
        public GameFiber(ThreadStart start, string name)
        {
            Name = name ?? "fiber";
            thread = new Thread(() =>
            {
                current = this;
                try { start(); }
                catch (ThreadAbortException) { Thread.ResetAbort(); }
                catch (Exception e) { Host.Out("error", $"GameFiber \"{Name}\" crashed: {e}"); }
            }) { IsBackground = true, Name = Name };
        }
        public string Name { get; }
        public bool IsAlive => thread.IsAlive;
        public static GameFiber CurrentFiber => current;
        public void Start() => thread.Start();
        public static GameFiber StartNew(ThreadStart start) => StartNew(start, null);
        public static GameFiber StartNew(ThreadStart start, string name) { var f = new GameFiber(start, name); f.Start(); return f; }
        public static void Sleep(int ms) { if (ms > 0) Thread.Sleep(ms); else Yield(); }
        /// <summary>Waits for the next frame (returns at once on the frame thread).</summary>
        public static void Yield() { if (Host.OnFrameThread) return; lock (Host.FrameTick) Monitor.Wait(Host.FrameTick, 100); }
    }

    /// <summary>Runner internals the stand-in types share: output lines, frame counter and tick.</summary>
    internal static class Host
    {
        internal static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        internal static readonly object FrameTick = new object();
        internal static long Frame;
        [ThreadStatic] internal static bool OnFrameThread;
        static uint nextNote;
        internal static readonly List<(string kind, string text, long until)> Shown = new List<(string, string, long)>();
        /// <summary>The host's log file (RagePluginHook.log in the game folder), opened by the runner.</summary>
        internal static System.IO.TextWriter Log;
        internal static void Out(string prefix, string text)
        {
            var line = $"[{prefix}] {(text ?? "").Replace("\r", "").Replace("\n", "\\n")}";
            lock (Clock) { System.Console.Out.WriteLine(line); System.Console.Out.Flush(); Log?.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {line}"); }
        }
        internal static uint Show(string kind, string text)
        {
            Out(kind, text);
            lock (Shown) { Shown.RemoveAll(s => s.kind == kind && kind != "notify" || s.until < Clock.ElapsedMilliseconds); Shown.Add((kind, text, Clock.ElapsedMilliseconds + 5000)); }
            return ++nextNote;
        }
    }
}
