// Stand-in for the CalloutInterface plug-in: its incident list (incidents opened, noted, closed), notes on the current callout,
// and the terminal settings; every note is printed as a line, and the open incident is painted while the terminal is shown.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using CalloutInterfaceAPI;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace CalloutInterface
{
    public class Main : Plugin
    {
        public override void Initialize() => Game.RawFrameRender += CalloutInterface.Instance.terminal.Draw;
        public override void Finally() => Game.RawFrameRender -= CalloutInterface.Instance.terminal.Draw;
    }

    public class CalloutInterface
    {
        public static CalloutInterface Instance { get; } = new CalloutInterface();
        internal readonly Terminal terminal = new Terminal();
    }

    public class Terminal
    {
        public IncidentViewController IncidentViewController { get; } = new IncidentViewController();

        /// <summary>Shows the newest open incident while MDTToggledOn is set (and, with MDTOnlyInVehicle, the player is in a vehicle).</summary>
        internal void Draw(object sender, GraphicsEventArgs e)
        {
            var cfg = Config.Instance;
            if (!(bool)cfg.MDTToggledOn.GetValue() || (bool)cfg.MDTOnlyInVehicle.GetValue() && !Game.LocalPlayer.Character.IsInAnyVehicle(false)) return;
            Incident inc;
            string[] lines;
            lock (IncidentViewController.Model.Items)
            {
                inc = IncidentViewController.Model.Items.LastOrDefault(i => i.Status != Incident.IncidentStatus.Closed);
                if (inc == null) return;
                lines = inc.Messages.Skip(inc.Messages.Count - 5).ToArray();
            }
            float x = Game.Resolution.Width - 560, y = 120;
            e.Graphics.DrawRectangle(new RectangleF(x, y, 540, 40 + 24 * lines.Length), Color.FromArgb(220, 10, 20, 40));
            e.Graphics.DrawText(inc.FriendlyName + " [" + inc.Status + "]", "DejaVu Sans", 18f, new PointF(x + 10, y + 8), Color.LightSkyBlue);
            for (int i = 0; i < lines.Length; i++)
                e.Graphics.DrawText(lines[i], "DejaVu Sans", 16f, new PointF(x + 10, y + 36 + 24 * i), Color.White);
        }
    }

    public class IncidentViewController
    {
        public TerminalModel Model { get; } = new TerminalModel();

        public Incident CreateIncident(Incident parent, CalloutInterfaceAttribute attribute, Incident.IncidentStatus status)
        {
            var inc = new Incident(attribute.Name, status);
            lock (Model.Items) Model.Items.Add(inc);
            Game.LogTrivial($"CalloutInterface: incident opened: {inc.FriendlyName} ({attribute.Priority}) {attribute.Description}");
            return inc;
        }
    }

    public class TerminalModel
    {
        public List<Incident> Items { get; } = new List<Incident>();
    }

    public class Incident
    {
        public enum IncidentStatus { Accepted, Active, Closed }

        internal readonly List<string> Messages = new List<string>();

        internal Incident(string name, IncidentStatus status) { FriendlyName = name; Status = status; }
        public string FriendlyName { get; }
        public IncidentStatus Status { get; private set; }

        public void AddMessage(string message)
        {
            lock (CalloutInterface.Instance.terminal.IncidentViewController.Model.Items) Messages.Add(message);
            Game.LogTrivial($"CalloutInterface: {FriendlyName}: {message}");
        }

        public void Close()
        {
            Status = IncidentStatus.Closed;
            Game.LogTrivial($"CalloutInterface: incident closed: {FriendlyName}");
        }
    }

    public class Config
    {
        public static Config Instance { get; } = new Config();
        public SettingBool MDTToggledOn = new SettingBool(false);
        public SettingBool MDTOnlyInVehicle = new SettingBool(true);
    }

    public class SettingBool
    {
        private volatile object value;
        public SettingBool(bool value) { this.value = value; }
        public object GetValue() => value;
        public void SetValue(object value) => this.value = (bool)value;
    }
}

namespace CalloutInterface.API
{
    public static class Functions
    {
        private static readonly Dictionary<Callout, Incident> Incidents = new Dictionary<Callout, Incident>();

        /// <summary>Adds a note to the incident of the callout (opened the first time the callout gets one).</summary>
        public static void SendMessage(Callout callout, string message)
        {
            if (callout == null) return;
            Incident inc;
            lock (Incidents)
                if (!Incidents.TryGetValue(callout, out inc))
                    Incidents[callout] = inc = CalloutInterface.Instance.terminal.IncidentViewController.CreateIncident(null,
                        new CalloutInterfaceAttribute(callout.CalloutMessage ?? callout.GetType().Name, CalloutProbability.Medium, "Callout", "", ""),
                        Incident.IncidentStatus.Active);
            inc.AddMessage(message);
        }

        /// <summary>The callout behind the mod's handle (held by the handle object).</summary>
        public static Callout GetCalloutFromHandle(LHandle handle) =>
            handle?.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(f => typeof(Callout).IsAssignableFrom(f.FieldType))?.GetValue(handle) as Callout;
    }
}
