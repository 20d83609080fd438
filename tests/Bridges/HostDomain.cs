using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Tests.Bridges
{
    /// <summary>
    /// Both parts started as the runner starts them (the DLLs of plugins/LSPDFR loaded from there, each Plugin's
    /// Initialize, then on duty), in-process but in an AppDomain based at a copy of the game folder: the LSPDFR
    /// stand-in's GetAllUserPlugins lists what was loaded from BaseDirectory/plugins/LSPDFR, which is how NexusDispatch
    /// finds EltaRen. The copy has an AI key for the AI stand-in (secrets.ini); the rest of the test run keeps its own
    /// statics. Test steps run in the domain with <see cref="Run{T}"/>.
    /// </summary>
    public sealed class HostDomain : IDisposable
    {
        public readonly HostAgent Agent;
        private readonly AppDomain domain;
        private readonly string root = Path.Combine(Path.GetTempPath(), "host-game-" + Guid.NewGuid().ToString("N"));

        public HostDomain()
        {
            Copy(Repo.Game, root);
            File.WriteAllText(Path.Combine(root, "plugins", "LSPDFR", "EltaRen", "secrets.ini"), "ApiKey=test-key\nModel=local\n");
            File.Delete(Path.Combine(root, "plugins", "LSPDFR", "EltaRen", "callout-history.json"));
            // The test assembly goes beside the runner, so that its references bind to the plug-ins in plugins/LSPDFR.
            foreach (var f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => Path.GetFileName(f).StartsWith("xunit") || Path.GetFileName(f).StartsWith("Tests.")))
                File.Copy(f, Path.Combine(root, Path.GetFileName(f)));
            domain = AppDomain.CreateDomain("host", null, new AppDomainSetup { ApplicationBase = root, PrivateBinPath = Path.Combine("plugins", "LSPDFR") });
            Agent = (HostAgent)domain.CreateInstanceAndUnwrap(typeof(HostAgent).Assembly.FullName, typeof(HostAgent).FullName);
            Agent.Start();
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (var d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }

        /// <summary>Runs <paramref name="owner"/>'s public static <paramref name="method"/> inside the host domain.</summary>
        public T Run<T>(Type owner, string method, params object[] args) => (T)Agent.Run(owner.FullName, method, args);

        public void Dispose()
        {
            try { Agent.Quit(); } catch { }
            var unload = new Thread(() => { try { AppDomain.Unload(domain); } catch { } }) { IsBackground = true };
            unload.Start();
            unload.Join(10000);
            try { Directory.Delete(root, true); } catch { }
        }
    }

    /// <summary>Runs inside the host domain: the runner's start-up and quit, a capture of what is printed, and test steps.</summary>
    public sealed class HostAgent : MarshalByRefObject
    {
        private readonly List<object> plugins = new List<object>();
        private static readonly List<string> lines = new List<string>();

        public override object InitializeLifetimeService() => null;

        public void Start()
        {
            Console.SetOut(new Capture());
            foreach (var f in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins", "LSPDFR"), "*.dll").OrderBy(f => f))
            {
                Type[] types;
                try { types = Assembly.Load(AssemblyName.GetAssemblyName(f)).GetTypes(); }   // found in plugins/LSPDFR (PrivateBinPath)
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch { continue; }
                foreach (var t in types.Where(IsPlugin))
                {
                    var p = Activator.CreateInstance(t, true);
                    plugins.Add(p);
                    t.GetMethod("Initialize").Invoke(p, null);
                }
            }
            LSPD_First_Response.StandIn.HostCommands.Duty(true);
        }

        private static bool IsPlugin(Type t)
        {
            try { return t.IsClass && !t.IsAbstract && t.IsSubclassOf(typeof(LSPD_First_Response.Mod.API.Plugin)); } catch { return false; }
        }

        public void Quit()
        {
            foreach (var p in plugins) try { p.GetType().GetMethod("Finally").Invoke(p, null); } catch { }
        }

        public object Run(string type, string method, object[] args)
        {
            try { return typeof(HostAgent).Assembly.GetType(type, true).GetMethod(method).Invoke(null, args); }
            catch (TargetInvocationException e) { throw new Exception(e.InnerException.ToString()); }   // xunit's exceptions do not cross domains
        }

        /// <summary>In the host domain: waits until a printed line contains every fragment; returns it, or null after the timeout.</summary>
        public static string WaitFor(int ms, params string[] fragments)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            do
            {
                lock (lines)
                {
                    var hit = lines.FirstOrDefault(l => fragments.All(f => l.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0));
                    if (hit != null) return hit;
                }
                Thread.Sleep(50);
            } while (DateTime.UtcNow < end);
            return null;
        }

        public static void ClearLines() { lock (lines) lines.Clear(); }

        /// <summary>In the host domain: the last lines printed, for a failure message.</summary>
        public static string Tail() { lock (lines) return string.Join("\n", lines.Skip(Math.Max(0, lines.Count - 40))); }

        /// <summary>In the host domain: polls until the condition holds; false after the timeout.</summary>
        public static bool Until(Func<bool> cond, int ms)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!cond()) { if (DateTime.UtcNow > end) return false; Thread.Sleep(100); }
            return true;
        }

        private sealed class Capture : TextWriter
        {
            private readonly StringBuilder line = new StringBuilder();
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char c)
            {
                lock (lines)
                {
                    if (c == '\n') { lines.Add(line.ToString()); line.Clear(); }
                    else if (c != '\r') line.Append(c);
                }
            }
        }
    }
}
