using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NexusDispatch.Cloud;
using NexusDispatch.Handlers;
using NexusDispatch.UI.Radio;
using NexusDispatch.Util;
using Rage;
using RAGENativeUI;

namespace NexusDispatch.UI
{
    /// <summary>
    /// The settings menu, opened by [Controls] SettingsModifier + SettingsKey or the radio's MENU button: one page per
    /// custom.ini section with one item per value SaveConfig writes, then Save, Reload and Activation.
    /// </summary>
    internal static class SettingsMenuUI
    {
        // Each row: the custom.ini section, then the ConfigHandler fields SaveConfig writes under it.
        private static readonly string[][] Pages =
        {
            new[] { "General", "Callsign", "Language", "AgencyCodes", "EnableSpeechRecognition" },
            new[] { "Controls", "DispatchKey", "UnitTalkKey", "InterfaceKey", "InterfaceModifierKey", "SettingsKey", "SettingsModifierKey", "RadioKey", "RadioModifierKey" },
            new[] { "Hotkeys", "HotkeysModifierKey", "BusyKey", "ClearKey", "NoKey", "PanicKey", "SceneKey", "TrafficControlClearKey", "TrafficControlSlowKey", "TrafficControlStopKey", "TrafficStopKey", "YesKey" },
            new[] { "Buttons", "DispatchPrimaryButton", "DispatchSecondaryButton", "UnitTalkButton", "InterfacePrimaryButton", "InterfaceSecondaryButton", "RadioPrimaryButton", "RadioSecondaryButton" },
            new[] { "Display", "ShowNotifications", "ShowPlayerStatus", "ShowTargetPlate", "StatusTextPosX", "StatusTextPosY", "StatusTextScale", "RadioPosX", "RadioPosY", "RadioScale", "RadioAutoClose", "RadioUseLSPDFRAnim" },
            new[] { "PTT", "HoldToTalk", "HoldToTalkDelay", "PTTPushSound", "PTTReleaseSound", "PrefaceResponse", "ShowInCarAnimation", "PushSoundDelay", "ActionDelay" },
            new[] { "Immersion", "AttemptToInitiatePursuit", "EnableJailWaypoint", "EnablePriorityTone", "EnableAutoPriorityTone", "EnableTrafficStop", "HandleAvailability", "HandleDeath", "OfficerCheckInterval", "PriorityToneInterval", "UseGenericResponse" },
            new[] { "Backup", "PanicResponse", "TrafficControlRadius", "TrafficControlSpeed", "OfferBackupAir", "OfferBackupInvestigating", "OfferBackupOnScene", "OfferBackupTaser", "OfferTransportSuspectCustody" },
            new[] { "Pit", "PitSurrenderRate", "PitPedDistance", "PitMaxPeds", "PitVehicleDistance", "PitMaxVehicles" },
            new[] { "Pursuit", "PursuitAuthorityEnabled", "PursuitAuthorityPedDistance", "PursuitAuthorityMaxPeds", "PursuitAuthorityVehicleDistance", "PursuitAuthorityMaxVehicles", "PursuitCheckInInterval" },
            new[] { "BackupHandler", "HandleAir", "HandleAnimal", "HandleCode2", "HandleCode3", "HandleCoroner", "HandleEMS", "HandleFelonyStop", "HandleFemale", "HandleFire", "HandleGroup", "HandleK9",
                    "HandleOfficerDown", "HandlePanic", "HandlePedCheck", "HandlePlateCheck", "HandlePursuit", "HandleSpikeStrips", "HandleSWAT", "HandleTow", "HandleTransport", "HandleTrafficStop" },
            new[] { "Advanced", "DisableMenuMouse", "BabbleTimeout", "InitialSilenceTimeout", "EndSilenceTimeout", "LoggingLevel" },
        };

        // Plain numbers: min, max, step (the clamps LoadINI applies where it has one).
        private static readonly Dictionary<string, double[]> Steps = new Dictionary<string, double[]>
        {
            ["StatusTextPosX"] = new double[] { 0, 1900, 10 }, ["StatusTextPosY"] = new double[] { 0, 1060, 10 }, ["StatusTextScale"] = new double[] { 0.2, 1.5, 0.05 },
            ["RadioPosX"] = new double[] { 0, 1900, 10 }, ["RadioPosY"] = new double[] { 0, 1060, 10 }, ["RadioScale"] = new double[] { 25, 200, 5 },
            ["HoldToTalkDelay"] = new double[] { 0, 1000, 50 }, ["PTTPushSound"] = new double[] { 0, 10, 1 }, ["PTTReleaseSound"] = new double[] { 0, 10, 1 },
            ["PrefaceResponse"] = new double[] { 0, 4, 1 }, ["PushSoundDelay"] = new double[] { 0, 500, 25 }, ["ActionDelay"] = new double[] { 0, 3000, 100 },
            ["OfficerCheckInterval"] = new double[] { 0, 10, 1 }, ["PriorityToneInterval"] = new double[] { 0, 300, 10 }, ["PanicResponse"] = new double[] { 0, 10, 1 },
            ["TrafficControlRadius"] = new double[] { 30, 300, 10 }, ["TrafficControlSpeed"] = new double[] { 0, 30, 1 },
            ["PitSurrenderRate"] = new double[] { 1, 100, 1 }, ["PitPedDistance"] = new double[] { 1, 100, 1 }, ["PitMaxPeds"] = new double[] { 0, 10, 1 },
            ["PitVehicleDistance"] = new double[] { 1, 100, 1 }, ["PitMaxVehicles"] = new double[] { 0, 10, 1 },
            ["PursuitAuthorityPedDistance"] = new double[] { 10, 200, 10 }, ["PursuitAuthorityMaxPeds"] = new double[] { 0, 20, 1 },
            ["PursuitAuthorityVehicleDistance"] = new double[] { 10, 200, 10 }, ["PursuitAuthorityMaxVehicles"] = new double[] { 0, 20, 1 }, ["PursuitCheckInInterval"] = new double[] { 0, 10, 1 },
            ["BabbleTimeout"] = new double[] { 0, 10000, 250 }, ["InitialSilenceTimeout"] = new double[] { 0, 10000, 250 }, ["EndSilenceTimeout"] = new double[] { 0, 10000, 250 },
        };

        // HandleX: 0 native, 1 UltimateBackup/StopThePed, 2 PolicingRedefined (the names [Backup] Handler accepts).
        private static readonly string[] Sources = { "Natives", "UltimateBackup", "PolicingRedefined" };

        private static bool _running;
        private static MenuPool _pool;
        private static UIMenu _main, _page, _next;
        private static UIMenuItem _save, _reload, _activation;
        private static readonly List<UIMenu> _menus = new List<UIMenu>();
        private static readonly Dictionary<UIMenuItem, UIMenu> _pageOf = new Dictionary<UIMenuItem, UIMenu>();
        private static readonly Dictionary<UIMenuItem, FieldInfo> _fields = new Dictionary<UIMenuItem, FieldInfo>();

        public static void Start()
        {
            if (_running) { return; }
            if (_pool == null) { Build(); }
            Game.FrameRender += OnFrameRender;
            _running = true;
            Logging.Info("started - " + ConfigHandler.SettingsKeyHint() + " opens the settings", "SettingsMenuUI");
        }

        public static void Stop()
        {
            if (!_running) { return; }
            Game.FrameRender -= OnFrameRender;
            _running = false;
            Close();
            Logging.Info("stopped", "SettingsMenuUI");
        }

        /// <summary>Opens the main page, or closes whatever page is open.</summary>
        public static void Toggle()
        {
            if (!_running) { return; }
            if (_pool.IsAnyMenuOpen()) { Close(); Logging.Debug("closed", "SettingsMenuUI"); return; }
            Sync();
            _main.Visible = true;
            Logging.Debug("opened", "SettingsMenuUI");
        }

        private static void Close()
        {
            _page = _next = null;
            foreach (UIMenu m in _menus) { m.Visible = false; }
        }

        /// <summary>Once a frame: the open key, the open page's keys, then page changes.</summary>
        private static void OnFrameRender(object sender, GraphicsEventArgs e)
        {
            try
            {
                Keys mod = ConfigHandler.SettingsModifierKey;
                if ((mod == Keys.None || Game.IsKeyDownRightNow(mod)) && Game.IsKeyDown(ConfigHandler.SettingsKey)) { Toggle(); }
                _pool.ProcessMenus();
                // A page opens only after this frame's keys are handled; Back on a page returns to the main page.
                if (_next != null) { _main.Visible = false; _next.Visible = true; _page = _next; _next = null; }
                else if (_page != null && !_page.Visible) { _page = null; _main.Visible = true; }
            }
            catch (Exception ex) { Logging.Error("menu frame: " + ex.Message, "SettingsMenuUI", ex); }
        }

        private static void Build()
        {
            _pool = new MenuPool();
            _main = new UIMenu("NexusDispatch", "Settings");
            _main.OnItemSelect += OnMainSelect;
            foreach (string[] row in Pages)
            {
                var page = new UIMenu("NexusDispatch", row[0]);
                foreach (string name in row.Skip(1))
                {
                    FieldInfo f = typeof(ConfigHandler).GetField(name, BindingFlags.Public | BindingFlags.Static);
                    UIMenuItem item = f.FieldType == typeof(bool) ? new UIMenuCheckboxItem(name, false, "[" + row[0] + "]")
                        : f.FieldType == typeof(string) ? new UIMenuItem(name, "")
                        : new UIMenuListItem(name, "[" + row[0] + "]", Options(f).ToArray<object>());
                    _fields[item] = f;
                    page.AddItem(item);
                }
                page.OnCheckboxChange += (m, item, on) => Set(item, on);
                page.OnListChange += (m, item, i) => Set(item, ((Opt)item.SelectedItem).V);
                page.OnItemSelect += (m, item, i) => Game.DisplaySubtitle("Set ~y~[" + row[0] + "] " + item.Text + "~s~ in custom.ini, then ~y~Reload~s~.");
                var open = new UIMenuItem(row[0], "Open the " + row[0] + " settings");
                _pageOf[open] = page;
                _main.AddItem(open);
                _menus.Add(page);
                _pool.Add(page);
            }
            _main.AddItem(_save = new UIMenuItem("Save", "Write these settings to custom.ini"));
            _main.AddItem(_reload = new UIMenuItem("Reload", "Read custom.ini again"));
            _main.AddItem(_activation = new UIMenuItem("Activation", ""));
            _menus.Add(_main);
            _pool.Add(_main);
        }

        private static IEnumerable<Opt> Options(FieldInfo f)
        {
            if (f.FieldType.IsEnum) { return Enum.GetValues(f.FieldType).Cast<object>().Distinct().Select(v => new Opt(v, v.ToString())); }
            if (f.Name == "LoggingLevel") { return Enum.GetValues(typeof(LoggingLevel)).Cast<LoggingLevel>().Select(v => new Opt((int)v, v.ToString())); }
            if (f.Name.StartsWith("Handle")) { return Sources.Select((s, i) => new Opt(i, s)); }
            double[] s3 = Steps[f.Name];
            int n = (int)Math.Round((s3[1] - s3[0]) / s3[2]);
            return Enumerable.Range(0, n + 1).Select(i => Convert.ChangeType(Math.Round(s3[0] + i * s3[2], 2), f.FieldType)).Select(v => new Opt(v, v.ToString()));
        }

        /// <summary>Shows the current ConfigHandler values on every item.</summary>
        private static void Sync()
        {
            foreach (KeyValuePair<UIMenuItem, FieldInfo> b in _fields)
            {
                object cur = b.Value.GetValue(null);
                if (b.Key is UIMenuCheckboxItem box) { box.Checked = (bool)cur; }
                else if (b.Key is UIMenuListItem list)
                {
                    int i = list.Items.FindIndex(o => Equals(((Opt)o).V, cur));
                    if (i < 0) { list.Items.Add(new Opt(cur, cur.ToString())); i = list.Items.Count - 1; }
                    list.Index = i;
                }
                else { b.Key.Description = "Current: " + cur; }
            }
            _activation.Description = NexusAuth.IsEntitled ? "Activated" : NexusAuth.HasToken ? "Activated, no dispatch entitlement" : "Not activated";
        }

        private static void Set(UIMenuItem item, object value)
        {
            FieldInfo f = _fields[item];
            f.SetValue(null, value);
            Logging.Debug(f.Name + " = " + value, "SettingsMenuUI");
            if (f.Name.StartsWith("Radio")) { RadioUI.UpdateLayout(); }
        }

        private static void OnMainSelect(UIMenu sender, UIMenuItem item, int index)
        {
            if (_pageOf.TryGetValue(item, out UIMenu page)) { _next = page; }
            else if (item == _save) { ConfigHandler.SaveConfig(); }
            else if (item == _reload) { ConfigHandler.ReloadConfig(); Sync(); RadioUI.UpdateLayout(); }
            else if (item == _activation)
            {
                // NexusAuth activates with a code; there is no text entry here, so the console command takes it.
                Game.DisplayNotification("3dtextures", "mpgroundlogo_cops", "NexusDispatch", "~y~Activation", NexusAuth.IsEntitled ? "~g~Activated." :
                    "Get a code at ~b~dispatch-codes.example~s~,~n~then run ~y~NexusActivate <code>~s~ in the RPH console.");
            }
        }

        /// <summary>A list choice: the value stored in ConfigHandler and the text shown.</summary>
        private sealed class Opt
        {
            public readonly object V;
            private readonly string _label;
            public Opt(object v, string label) { V = v; _label = label; }
            public override string ToString() => _label;
        }
    }
}
