// Stand-in for the game host process: the runner. Sits in the game folder, loads the plug-ins in plugins/LSPDFR, calls
// Initialize(), paints ~30 frames a second on a bitmap, and reads one command a line from stdin (see Help below).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Rage.Attributes;
using SD = System.Drawing;
namespace Rage
{
    internal static class Runner
    {
        const string Help = "commands: duty on|off, key NAME, hold NAME, release NAME, button NAME, cmd NAME ARGS, spawn ped|vehicle MODEL [x y z], enter, leave, goto X Y Z, pullover, callout offer [NAME]|accept|end, wait MS, screenshot FILE.png, quit";
        static readonly List<object> plugins = new List<object>();
        static readonly List<Assembly> loaded = new List<Assembly>();
        static readonly object frameLock = new object();
        static Bitmap last;
        static string root;

        static void Main()
        {
            root = AppDomain.CurrentDomain.BaseDirectory;
            Directory.SetCurrentDirectory(root);
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            Host.Log = new StreamWriter(new FileStream("RagePluginHook.log", FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            var me = Game.LocalPlayer.Character;
            new Thread(FrameLoop) { IsBackground = true, Name = "frame" }.Start();
            LoadPlugins();
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                try { if (!Command(line)) break; }
                catch (Exception e) { Host.Out("runner", "error: " + (e is TargetInvocationException t ? t.InnerException : e)); }
            }
            Quit();
        }

        static Assembly Resolve(object s, ResolveEventArgs e)
        {
            var name = new AssemblyName(e.Name).Name;
            var have = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (have != null) return have;
            foreach (var dir in new[] { root, Path.Combine(root, "plugins", "LSPDFR"), Path.Combine(root, "plugins") })
                foreach (var ext in new[] { ".dll", ".exe" })
                    if (File.Exists(Path.Combine(dir, name + ext))) return Assembly.LoadFrom(Path.Combine(dir, name + ext));
            return null;
        }

        static void LoadPlugins()
        {
            var dir = Path.Combine(root, "plugins", "LSPDFR");
            if (!Directory.Exists(dir)) { Host.Out("runner", "no plugins/LSPDFR folder"); return; }
            foreach (var f in Directory.GetFiles(dir, "*.dll").OrderBy(f => f))
            {
                try
                {
                    var n = AssemblyName.GetAssemblyName(f).Name;
                    var a = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == n) ?? Assembly.LoadFrom(f);
                    loaded.Add(a);
                }
                catch (BadImageFormatException) { }
                catch (Exception e) { Host.Out("runner", $"cannot load {Path.GetFileName(f)}: {e.Message}"); }
            }
            foreach (var a in loaded)
                foreach (var t in Types(a).Where(t => t.IsClass && !t.IsAbstract && IsPlugin(t)))
                {
                    try
                    {
                        var p = Activator.CreateInstance(t, true);
                        plugins.Add(p);
                        Host.Out("runner", $"loaded plug-in {t.FullName} from {a.GetName().Name}");
                        var f = GameFiber.StartNew(() => Call(p, "Initialize"), t.Name + ".Initialize");
                        for (int i = 0; i < 600 && f.IsAlive; i++) Thread.Sleep(50);
                    }
                    catch (Exception e) { Host.Out("runner", $"cannot create {t.FullName}: {(e as TargetInvocationException)?.InnerException ?? e}"); }
                }
            Host.Out("runner", $"ready: {plugins.Count} plug-in(s). {Help}");
        }

        static IEnumerable<Type> Types(Assembly a)
        {
            try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } catch { return new Type[0]; }
        }
        static bool IsPlugin(Type t) { for (var b = t.BaseType; b != null; b = b.BaseType) if (b.FullName == "LSPD_First_Response.Mod.API.Plugin") return true; return false; }
        static void Call(object p, string method)
        {
            try { p.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null)?.Invoke(p, null); }
            catch (TargetInvocationException e) { Host.Out("error", $"{p.GetType().FullName}.{method}: {e.InnerException}"); }
        }

        static void FrameLoop()
        {
            Host.OnFrameThread = true;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            for (long n = 0; ; n++)
            {
                Interlocked.Increment(ref Host.Frame);
                try
                {
                    var bmp = new Bitmap(HostFrame.Size.Width, HostFrame.Size.Height, PixelFormat.Format32bppArgb);
                    using (var g = SD.Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.FromArgb(255, 54, 62, 58));
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                        HostFrame.Current = g;
                        try { Game.RaiseFrame(new GraphicsEventArgs(new Graphics(g))); DrawShown(g); }
                        finally { HostFrame.Current = null; }
                    }
                    lock (frameLock) { last?.Dispose(); last = bmp; }
                }
                catch (Exception e) { if (n == 0) Host.Out("runner", "cannot paint frames: " + e.Message); }
                lock (Host.FrameTick) Monitor.PulseAll(Host.FrameTick);
                var wait = (n + 1) * 1000 / 30 - sw.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
            }
        }

        /// <summary>Paints what the game would show as text: help top-left, notifications bottom-left, subtitle bottom-centre.</summary>
        static void DrawShown(SD.Graphics g)
        {
            List<(string kind, string text, long until)> shown;
            lock (Host.Shown) { Host.Shown.RemoveAll(s => s.until < Host.Clock.ElapsedMilliseconds); shown = Host.Shown.ToList(); }
            using (var f = new Font("Arial", 18f, GraphicsUnit.Pixel)) using (var bg = new SolidBrush(Color.FromArgb(190, 0, 0, 0)))
            {
                float ny = 1000;
                foreach (var s in shown)
                {
                    var t = System.Text.RegularExpressions.Regex.Replace(s.text ?? "", "~n~", "\n");
                    t = System.Text.RegularExpressions.Regex.Replace(t, "~[a-zA-Z]~", "");
                    var size = g.MeasureString(t, f, 420);
                    var p = s.kind == "help" ? new PointF(20, 20) : s.kind == "subtitle" ? new PointF(960 - size.Width / 2, 950) : new PointF(20, ny -= size.Height + 12);
                    g.FillRectangle(bg, p.X - 6, p.Y - 4, size.Width + 12, size.Height + 8);
                    g.DrawString(t, f, Brushes.White, new RectangleF(p, size));
                }
            }
        }

        static bool Command(string line)
        {
            var w = Split(line);
            string a1 = w.Count > 1 ? w[1] : "";
            switch (w[0].ToLowerInvariant())
            {
                case "quit": return false;
                case "duty": HostCommand("Duty", a1.Equals("on", StringComparison.OrdinalIgnoreCase)); break;
                case "pullover": HostCommand("Pullover"); break;
                case "callout": HostCommand("Callout", a1.ToLowerInvariant(), w.Count > 2 ? string.Join(" ", w.Skip(2)) : null); break;
                case "key": Press(KeyCode(a1)); break;
                case "button": Press(1000 + (int)Enum.Parse(typeof(ControllerButtons), a1, true)); break;
                case "hold": case "release":
                    {
                        bool down = w[0].ToLowerInvariant() == "hold";
                        if (Enum.TryParse(a1, true, out System.Windows.Forms.Keys k)) Game.KeyStates.Set((int)k, down);
                        else Game.KeyStates.Set(1000 + (int)Enum.Parse(typeof(ControllerButtons), a1, true), down);
                        break;
                    }
                case "wait": Thread.Sleep(int.Parse(a1)); break;
                case "screenshot": Screenshot(a1); break;
                case "spawn": Spawn(w); break;
                case "enter": case "leave": case "goto": Move(w); break;
                case "cmd": ConsoleCommand(a1, w.Skip(2).ToList()); break;
                default: Host.Out("runner", "unknown command: " + line + ". " + Help); break;
            }
            return true;
        }

        static List<string> Split(string line) =>
            System.Text.RegularExpressions.Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<System.Text.RegularExpressions.Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();

        static int KeyCode(string name) => (int)((System.Windows.Forms.Keys)Enum.Parse(typeof(System.Windows.Forms.Keys), name, true) & System.Windows.Forms.Keys.KeyCode);

        /// <summary>Press and release: down for 4 frames.</summary>
        static void Press(int code)
        {
            Game.KeyStates.Set(code, true);
            long until = Host.Frame + 4;
            while (Host.Frame < until) Thread.Sleep(10);
            Game.KeyStates.Set(code, false);
        }

        static void HostCommand(string name, params object[] args)
        {
            var lspdfr = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LSPD First Response.dll");
            if (File.Exists(lspdfr)) Assembly.LoadFrom(lspdfr);
            var t = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("LSPD_First_Response.StandIn.HostCommands", false)).FirstOrDefault(x => x != null);
            var m = t?.GetMethod(name, BindingFlags.Public | BindingFlags.Static);
            if (m == null) { Host.Out("runner", $"LSPD_First_Response.StandIn.HostCommands.{name} not found (is the LSPD First Response stand-in in the game folder?)"); return; }
            m.Invoke(null, args);
        }

        static void Spawn(List<string> w)
        {
            if (w.Count < 3) { Host.Out("runner", "usage: spawn ped|vehicle MODEL [x y z]"); return; }
            var me = Game.LocalPlayer.Character;
            var pos = w.Count >= 6 ? new Vector3(F(w[3]), F(w[4]), F(w[5])) : me.GetOffsetPositionFront(6f);
            var heading = (me.Position - pos).ToHeading();
            Entity e = w[1].ToLowerInvariant() == "vehicle" ? new Vehicle(w[2], pos, heading) : (Entity)new Ped(w[2], pos, heading);
            if (e is Vehicle v) Host.Out("runner", $"spawned vehicle {w[2]} handle {v.Handle.Value} plate {v.LicensePlate} at {pos}");
            else Host.Out("runner", $"spawned ped {w[2]} handle {e.Handle.Value} at {pos}");
        }
        /// <summary>The player into the driver's seat of the nearest vehicle within 10 m, out of the vehicle, or to a place (with the vehicle driven).</summary>
        static void Move(List<string> w)
        {
            var me = Game.LocalPlayer.Character;
            if (w[0].ToLowerInvariant() == "leave") me.LeaveCurrentVehicle();
            else if (w[0].ToLowerInvariant() == "goto") (me.CurrentVehicle ?? (Entity)me).Position = new Vector3(F(w[1]), F(w[2]), F(w[3]));
            else if (World.GetNearbyVehicles(me.Position, 10f, 1).FirstOrDefault() is Vehicle v) me.WarpIntoVehicle(v, -1);
            else { Host.Out("runner", "no vehicle within 10 m"); return; }
            Host.Out("runner", $"player at {me.Position}" + (me.CurrentVehicle != null ? $" driving {me.CurrentVehicle} plate {me.CurrentVehicle.LicensePlate}" : " on foot"));
        }
        static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

        static void Screenshot(string file)
        {
            for (int i = 0; i < 100 && last == null; i++) Thread.Sleep(20);
            lock (frameLock)
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(file));
                Directory.CreateDirectory(dir);
                last.Save(file, ImageFormat.Png);
            }
            Host.Out("runner", "screenshot saved " + Path.GetFullPath(file));
        }

        static void ConsoleCommand(string name, List<string> args)
        {
            var ms = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.Location.StartsWith(root)).SelectMany(Types)
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                .Where(m => { try { return m.GetCustomAttributes(false).Any(x => x.GetType().FullName == typeof(ConsoleCommandAttribute).FullName); } catch { return false; } }).ToList();
            var m0 = ms.FirstOrDefault(m => string.Equals((m.GetCustomAttribute<ConsoleCommandAttribute>()?.Name) ?? m.Name, name, StringComparison.OrdinalIgnoreCase));
            if (m0 == null) { Host.Out("runner", $"no console command '{name}'. known: {string.Join(", ", ms.Select(m => m.Name))}"); return; }
            var ps = m0.GetParameters();
            var values = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                var pt = ps[i].ParameterType;
                if (i == ps.Length - 1 && pt == typeof(string) && args.Count > ps.Length) values[i] = string.Join(" ", args.Skip(i));
                else if (i < args.Count) values[i] = pt.IsEnum ? Enum.Parse(pt, args[i], true) : pt == typeof(bool) && (args[i] == "1" || args[i] == "0") ? args[i] == "1"
                    : Convert.ChangeType(args[i], Nullable.GetUnderlyingType(pt) ?? pt, System.Globalization.CultureInfo.InvariantCulture);
                else values[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : pt.IsValueType ? Activator.CreateInstance(pt) : null;
            }
            object result = null;
            var f = GameFiber.StartNew(() =>
            {
                try { result = m0.Invoke(null, values); }
                catch (TargetInvocationException e) { Host.Out("error", $"cmd {name}: {e.InnerException}"); }
            }, "cmd " + name);
            for (int i = 0; i < 600 && f.IsAlive; i++) Thread.Sleep(50);
            Host.Out("runner", $"cmd {m0.DeclaringType.Name}.{m0.Name} done" + (m0.ReturnType != typeof(void) ? " -> " + result : ""));
        }

        [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "_exit")] static extern void HardExit(int code);
        static void Quit()
        {
            new Thread(() => { Thread.Sleep(15000); System.Console.Out.Flush(); HardExit(0); }) { IsBackground = true }.Start();
            foreach (var p in plugins) Call(p, "Finally");
            Host.Out("runner", "quit");
            System.Console.Out.Flush();
            HardExit(0);
        }
    }
}
