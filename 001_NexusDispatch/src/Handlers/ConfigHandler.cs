/*
 * Holds the plugin's settings as public static fields and fills them from INI files. Initialize
 * reads default.ini and then custom.ini. Most reads pass the field's current value as their
 * default, so custom values override default ones and missing keys fall through to earlier values.
 * It then picks the speech key from the INI values or secrets.ini, lets one [Backup] Handler value
 * overwrite the per-action handler codes, loads SignalConfig and logs the final values with API
 * keys masked. Each key read goes through SafeRead, so a bad value is logged and the field is left
 * as it was. ReloadConfig re-reads custom.ini alone, and SaveINI writes a subset of the fields
 * back to custom.ini.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using Rage;
using System.Reflection;
using NexusDispatch.Signal;
using NexusDispatch.Util;

namespace NexusDispatch.Handlers
{
    /// <summary>
    /// Every member is static, so these settings are process-wide state that callers read directly
    /// once Initialize has run. Nothing in this class takes a lock around the loads or the writes.
    /// </summary>
    static class ConfigHandler
    {
		//General
		public static string Callsign = "1-LINCOLN-18";
		/// <summary>
		/// Chooses the grammar folder and interface XML. Any value starting with "en" is replaced
		/// by "en-" plus the upper-cased AgencyCodes in GetLanguageFolder and GetLanguageXML. Other
		/// values are used as the folder or file name exactly as written.
		/// </summary>
		public static string Language = "en-US";
		/// <summary>
		/// Upper-cased before it goes into the English paths, so "generic" and "GENERIC" resolve to
		/// the same folder. It has no effect when Language does not start with "en".
		/// </summary>
		public static string AgencyCodes = "GENERIC";
		public static bool EnableSpeechRecognition = true;

		//Controls
        public static Keys DispatchKey = Keys.RMenu;
        /// <summary>
        /// Key bindings start from these initializers and are replaced by default.ini and then
        /// custom.ini through GetKeysFromString. SaveINI writes them back as Keys.ToString() names,
        /// which the loader parses on the next start.
        /// </summary>
        public static Keys UnitTalkKey = Keys.None;
        public static Keys RadioToggleKey = Keys.NumPad5;
        public static Keys InterfaceKey = Keys.F3;
        /// <summary>
        /// Stored in the INI as Controls:InterfaceModifier, without the Key suffix. Only the
        /// warning label in LoadINI uses the field's own name.
        /// </summary>
        public static Keys InterfaceModifierKey = Keys.LControlKey;
		/// <summary>
		/// SettingsKeyHint pairs this with SettingsModifierKey. With both initial values the hint
		/// reads "LCtrl + F2".
		/// </summary>
		public static Keys SettingsKey = Keys.F2;
		public static Keys SettingsModifierKey = Keys.LControlKey;
		public static Keys RadioKey = Keys.C;
		/// <summary>
		/// Keys.None here means no modifier. The value is read from Controls:RadioModifier, with an
		/// empty INI default rather than the current key name.
		/// </summary>
		public static Keys RadioModifierKey = Keys.None;

		// Shortcuts
		public static Keys HotkeysModifierKey = Keys.None;
		/// <summary>
		/// These shortcut keys start as Keys.None and are all read from the [Hotkeys] section, each
		/// with an empty INI default.
		/// </summary>
		public static Keys BusyKey = Keys.None;
		public static Keys ClearKey = Keys.None;
        public static Keys NoKey = Keys.None;
        public static Keys PanicKey = Keys.None;
        public static Keys SceneKey = Keys.None;
		public static Keys TrafficControlClearKey = Keys.None;
		public static Keys TrafficControlSlowKey = Keys.None;
		public static Keys TrafficControlStopKey = Keys.None;
		public static Keys TrafficStopKey = Keys.None;
		public static Keys YesKey = Keys.None;
		
		//Buttons.
		public static ControllerButtons DispatchPrimaryButton = ControllerButtons.None;
		/// <summary>
		/// Controller buttons are parsed by the INI library's ReadEnum, and SaveINI writes back
		/// their enum names.
		/// </summary>
		public static ControllerButtons DispatchSecondaryButton = ControllerButtons.None;
		public static ControllerButtons UnitTalkButton = ControllerButtons.None;
		public static ControllerButtons InterfacePrimaryButton = ControllerButtons.None;
		public static ControllerButtons InterfaceSecondaryButton = ControllerButtons.None;
		public static ControllerButtons RadioPrimaryButton = ControllerButtons.None;
		public static ControllerButtons RadioSecondaryButton = ControllerButtons.None;

		//Display Settings
		public static bool ShowNotifications = true;
        public static bool ShowPlayerStatus = true;
        public static bool ShowRadio = true;
        public static bool ShowTargetPlate = true;
		/// <summary>
		/// Parsed leniently in LoadINI. A value that matches no StatusUIStyle member leaves the
		/// style as it was.
		/// </summary>
		public static StatusUIStyle StatusUIStyle = StatusUIStyle.Card;
		public static int StatusTextPosX = 20;
        public static int StatusTextPosY = 500;
        /// <summary>
        /// Held as a float but loaded through ReadDouble and Convert.ToSingle, because the INI
        /// reader hands back a double.
        /// </summary>
        public static float StatusTextScale = 0.45f;
		public static int RadioPosX = 1640;
		public static int RadioPosY = 330;
		public static int RadioScale = 65;
		public static bool RadioAutoClose = true;
		public static bool EnableRadio = true;
		public static bool EnableSignalLoss = true;
		/// <summary>
		/// LoadINI removes any trailing ';' or '//' comment from this text before storing it, so
		/// only the leading word remains.
		/// </summary>
		public static string RadioStartPower = "Remember";
		public static bool RadioAutoShowInCar = true;
		/// <summary>
		/// Forced into 0..60 after every load, so 90 in the INI becomes 60 and -3 becomes 0.
		/// </summary>
		public static int RadioAutoShowDelaySeconds = 5;
		public static bool RadioUseLSPDFRAnim = false;

		// PTT
		public static bool HoldToTalk = true;
		/// <summary>
		/// Read as a raw integer with no range check, unlike PushSoundDelay and ActionDelay below.
		/// </summary>
		public static int HoldToTalkDelay = 250;
		public static int PTTPushSound = 1;
		public static int PTTReleaseSound = 1;
		public static int PrefaceResponse = 4;
		public static bool ShowInCarAnimation = true;
		/// <summary>
		/// Passed through Calc.Clamp with bounds 0 and 500 when loaded.
		/// </summary>
		public static int PushSoundDelay = 100;

		/// <summary>
		/// Loaded from the [PTT] section, with Calc.Clamp bounds 0 and 3000.
		/// </summary>
		public static int ActionDelay = 1400;

		//Immersion
		public static bool AttemptToInitiatePursuit = false;
        public static bool EnableJailWaypoint = true;
		public static bool EnablePriorityTone = true;
		public static bool EnableAutoPriorityTone = true;
		public static bool EnableTrafficStop = false;
		public static bool HandleAvailability = true;
		/// <summary>
		/// Inline comments are stripped on load, so "Available ; note" is stored as "Available".
		/// </summary>
		public static string Code4Status = "Available";
        public static bool HandleDeath = true;
		/// <summary>
		/// Calc.Clamp bounds on load are 0 to 10 for this field and 0 to 300 for
		/// PriorityToneInterval.
		/// </summary>
		public static int OfficerCheckInterval = 3;
		public static int PriorityToneInterval = 30;
		public static bool UseGenericResponse = true;

		// Backup Handler
		public static int PanicResponse = 5;
		/// <summary>
		/// Loaded with Calc.Clamp bounds 30 to 300. TrafficControlSpeed uses bounds 0 to 30.
		/// </summary>
		public static float TrafficControlRadius = 60.0f;
		public static float TrafficControlSpeed = 5.0f;
		public static bool OfferBackupAir = false;
		public static bool OfferBackupInvestigating = false;
		public static bool OfferBackupOnScene = false;
		public static bool OfferBackupTaser = false;
		public static bool OfferTransportSuspectCustody = false;

		//PIT Settings
		public static float PitSurrenderRate = 5f;
		/// <summary>
		/// The three Pit float settings, PitSurrenderRate included, get Calc.Clamp bounds 1 to 100
		/// on load. The two Max counts are read with no bounds.
		/// </summary>
		public static float PitPedDistance = 20f;
		public static int PitMaxPeds = 1;
		public static float PitVehicleDistance = 20f;
		public static int PitMaxVehicles = 1;

		//Pursuit
		public static bool PursuitAuthorityEnabled = false;
		/// <summary>
		/// Stored in the INI as PursuitAuthorityPedRadius, and the vehicle distance as
		/// PursuitAuthorityVehicleRadius. LoadINI and SaveINI use the same key names, so the values
		/// survive a save and reload.
		/// </summary>
		public static int PursuitAuthorityPedDistance = 40;
		public static int PursuitAuthorityMaxPeds = 5;
		public static int PursuitAuthorityVehicleDistance = 20;
		public static int PursuitAuthorityMaxVehicles = 5;
		/// <summary>
		/// Gets Calc.Clamp bounds 0 to 10 on load. The other Pursuit integers have no bounds.
		/// </summary>
		public static int PursuitCheckInInterval = 2;

		//Backup Handler
		public static int HandleAir = 2;
		/// <summary>
		/// Per-action handler codes, read from [BackupHandler] with no range check. When
		/// BackupHandler maps to a code, ApplyBackupHandlerPreference overwrites all twenty-one of
		/// them with that one value, which is 0, 1 or 2.
		/// </summary>
		public static int HandleAnimal = 2;
		public static int HandleCode2 = 2;
		public static int HandleCode3 = 2;
		public static int HandleCoroner = 2;
		public static int HandleEMS = 2;
		public static int HandleFelonyStop = 2;
		public static int HandleFemale = 2;
		public static int HandleFire = 2;
		public static int HandleGroup = 2;
		public static int HandleK9 = 2;
		public static int HandleOfficerDown = 2;
		public static int HandlePanic = 2;
		public static int HandlePedCheck = 2;
		public static int HandlePlateCheck = 2;
		public static int HandlePursuit = 2;
		public static int HandleSpikeStrips = 2;
		public static int HandleSWAT = 2;
		public static int HandleTow = 2;
		public static int HandleTransport = 2;
		public static int HandleTrafficStop = 2;
		
		//Adv
		public static bool DisableMenuMouse = true;
        /// <summary>
        /// The speech timeouts and the logging level are read as plain integers with no bounds.
        /// </summary>
        public static int BabbleTimeout = 2000;
        public static int InitialSilenceTimeout = 2000;
        public static int EndSilenceTimeout = 2000;
        public static int LoggingLevel = 0;
		/// <summary>
		/// Raw text of [Backup] Handler. When it is blank, the per-action HandleX values stand.
		/// Otherwise ApplyBackupHandlerPreference normalises the text and maps it to one code.
		/// </summary>
		public static string BackupHandler = "";

		// Multi-unit dispatch
		public static int MultiActionDelaySeconds = 4; // stagger between units on multi-unit dispatch
		public static int MaxUnitsPerRequest = 5;      // cap per CHP-style request
		/// <summary>
		/// Load bounds are 50 to 500 here and 0 to 120 for StagingTimeoutMinutes.
		/// </summary>
		public static int StagingDistance = 150;       // metres from player for staging point
		public static int StagingTimeoutMinutes = 10;  // auto-dismiss staged backup after N minutes (0 = forever)
		public static bool ShowStagingBlips = true;    // show map blips for staging positions
		/// <summary>
		/// Load bounds are 1 to 10 here and 0 to 100 for MdtPushChance. MdtPushAudio has inline
		/// comments stripped.
		/// </summary>
		public static int MaxStagedPerType = 3;        // max staged units per backup type at once
		public static int MdtPushChance = 35;		   // % chance backup has already run the plate
		public static string MdtPushAudio = "auto";	   // "auto","beep","chirp","short","seq"
		public static bool ShowRadioAnimation = true;  // full-screen radio prop animation
		
		//OpenAI / Whisper / Intent
		public static string OpenAiApiKey = "";
		public static string OpenAiBaseUrl = "https://api.openai.com/v1";
		/// <summary>
		/// ResolveApiKey chooses the final value after both INI files load. It may end up as the
		/// legacy ApiKey or as a key from secrets.ini.
		/// </summary>
		public static string WhisperApiKey = "";                                  
		public static string WhisperBaseUrl = "https://api.groq.com/openai/v1";   
		public static string WhisperModel = "whisper-large-v3";                   
		public static string WhisperPromptExtra = "";                             
		/// <summary>
		/// Whatever the INI holds here, ResolveApiKey sets this to an empty string once loading is
		/// done.
		/// </summary>
		public static string IntentApiKey = "";
		public static string IntentBaseUrl = "https://api.openai.com/v1";
		// IntentModel is no longer a setting; a value left in an INI only
		// triggers a warning at INI load and is ignored.
		public static double IntentConfidenceThreshold = 0.6;
		public static bool UseIntentFastPath = false;
		public static bool UseDispatchEndpoint = true;
		/// <summary>
		/// Read with no bounds.
		/// </summary>
		public static int RequestTimeoutSeconds = 30;                             

		// Audio
		public static string MicDevice = "";

		// Speech
		public static int MaxRecordingSeconds = 15;

		// NexusNET VOIP
		public static bool EnableVoip = false;
		/// <summary>
		/// Initial server address, which the [Voip] VoipServer key can replace.
		/// </summary>
		public static string VoipServer = "wss://voip.radio-relay.example/ws";
		/// <summary>
		/// Read from a [Cloud] section, separate from the [Voip] settings.
		/// </summary>
		public static string ActivationServer = "";

		// Silence dispatcher/backup audio while the officer's NexusNET chatter
		// is playing, so radio chatter and dispatch TTS do not overlap.
		public static bool SilenceDispatchDuringChatter = true;

		// Hotkey/config auto-connect. The Settings menu can type a code, but
		// players should be able to put a ready-to-talk lobby in custom.ini and
		// enter/leave the radio by hotkey without opening the menu at all.
		public static string VoipDefaultLobbyName = "";
		/// <summary>
		/// Gets Calc.Clamp bounds 1 to 15 on load.
		/// </summary>
		public static int VoipDefaultLobbySize = 10;

		// Radio FX on remote VOIP playback, toggleable.
		public static bool VoipRadioFxEnabled = true;

		// Talk-over leading-edge guard (ms). A remote talker is only heard once
		// they have spoken continuously for this long, so a single click/bump does
		// not fire 'X is talking'. Range 0-2000.
		public static int TalkOverGuardMs = 150;

		// Toggle VOIP radio list.
		public static bool ShowRadioList = true;
		/// <summary>
		/// Both radio-list flags are plain booleans from [Voip].
		/// </summary>
		public static bool RadioListAutoHide = true;

		// Audio mix (0..1).
		public static float MasterVolume = 1.0f;
		/// <summary>
		/// All five volumes are forced into 0..1 by Vol01 on load, so 1.5 becomes 1 and -0.2
		/// becomes 0.
		/// </summary>
		public static float DispatcherVoiceVolume = 1.0f;
		public static float RadioSfxVolume = 1.0f;
		public static float SignalStaticVolume = 1.0f;
		public static float VoipVolume = 1.0f;
		
		//File/Folder Paths
		public static string PluginPath = AppDomain.CurrentDomain.BaseDirectory + "/plugins/LSPDFR/NexusDispatch";          //Plugin base directory
		/// <summary>
		/// These paths are fixed when the type initialises, from the process base directory, and no
		/// INI key replaces them.
		/// </summary>
		public static string AudioPath = AppDomain.CurrentDomain.BaseDirectory + "/plugins/LSPDFR/NexusDispatch/audio";      //Audio File directory
		public static string TexturePath = AppDomain.CurrentDomain.BaseDirectory + "/plugins/LSPDFR/NexusDispatch/textures"; //Texture File directory

		/// <summary>
		/// Builds the on-screen hint for opening settings. When a modifier is set, the modifier and
		/// the key are joined by " + ", so LControlKey with F2 gives "LCtrl + F2". When
		/// SettingsModifierKey is None, the hint is just "F2".
		/// </summary>
		public static string SettingsKeyHint()
		{
			var mainKey = PrettyKeyName(SettingsKey);
			return SettingsModifierKey != Keys.None
				? PrettyKeyName(SettingsModifierKey) + " + " + mainKey
				: mainKey;
		}

		/// <summary>
		/// Gives short names for the Control, Shift and Alt variants. Windows Forms calls Alt
		/// "Menu", so RMenu shows as "RAlt". Every other key falls back to its enum name, for
		/// example "NumPad5".
		/// </summary>
		private static string PrettyKeyName(Keys k)
		{
			switch (k)
			{
				case Keys.LControlKey: return "LCtrl";
				case Keys.RControlKey: return "RCtrl";
				case Keys.ControlKey: return "Ctrl";
				case Keys.LShiftKey: return "LShift";
				case Keys.RShiftKey: return "RShift";
				case Keys.ShiftKey: return "Shift";
				case Keys.LMenu: return "LAlt";
				case Keys.RMenu: return "RAlt";
				case Keys.Menu: return "Alt";
				default: return k.ToString();
			}
		}

		/// <summary>
		/// Clamps a volume into 0..1: -0.2 gives 0, 1.5 gives 1 and 0.4 is kept.
		/// </summary>
		private static float Vol01(float v) => v < 0 ? 0f : (v > 1 ? 1f : v);

		//Initialize the INI config
		public static void Initialize()
        {
            // The order below matters. Defaults load first and custom second so it wins, then come
            // the steps that depend on the merged values, and logging runs last so it shows the
            // final state.
            Logging.Debug("initializing...");
			// Each read uses the field's current value as its default, so default.ini only
			// replaces the initializers for keys it actually contains.
			LoadINI("default");
			// custom.ini runs second and overrides default.ini key by key. A missing file is
			// logged and skipped, and the load result is not checked here.
			LoadINI("custom");
			// Must follow both loads because it chooses among the WhisperApiKey and ApiKey values
			// they produced.
			ResolveApiKey();
			// Runs after the loads so that a [Backup] Handler value overwrites the per-action
			// HandleX codes from either file.
			ApplyBackupHandlerPreference();
			// A failure in SignalConfig.Load is logged as a warning and does not stop the settings
			// from being logged.
			try { SignalConfig.Load(); } catch (Exception e) { Logging.Warning("SignalConfig.Load threw: " + e.Message); }
			LogConfig();
		}

		/// <summary>
		/// Resolve the Whisper API key with this priority:
		///   1. A usable (non-placeholder) WhisperApiKey from the INI files.
		///   2. Otherwise a usable legacy ApiKey from the INI files.
		///   3. Otherwise WhisperApiKey, then ApiKey, from secrets.ini next to the plugin.
		///   4. Otherwise leave the value as the parser set it and log a warning.
		/// </summary>
		private static void ResolveApiKey()
		{
			// Read secrets.ini if present; keys from the INI files take priority over it.
			string secretsWhisper = null;
			// Both stay null when secrets.ini is missing or cannot be read. IsPlaceholderOrEmpty
			// treats null as unusable, so the later branches skip them.
			string secretsLegacy = null;

			try
			{
				// Uses the same relative path form as LoadINI, with the file sitting beside
				// default.ini and custom.ini.
				var sInit = new InitializationFile("plugins/LSPDFR/NexusDispatch/secrets.ini");
				if (sInit.Exists())
				{
					// Both keys come from the [OpenAI] section of secrets.ini, with empty
					// defaults.
					secretsWhisper = sInit.ReadString("OpenAI", "WhisperApiKey", "");
					secretsLegacy  = sInit.ReadString("OpenAI", "ApiKey", "");
				}
			}
			catch (Exception e)
			{
				Logging.Warning("Could not read secrets.ini: " + e.Message);
			}

			// Records which source was chosen, for the log. It stays "none" when all four
			// candidates are empty, whitespace or placeholders.
			string src = "none";

			// 1. INI WhisperApiKey (highest priority unless it is a placeholder).
			if (!IsPlaceholderOrEmpty(WhisperApiKey))
			{
				// The INI value is kept exactly as read here, without trimming, unlike the
				// secrets.ini values below.
				src = "ini WhisperApiKey";
			}
			// 2. INI legacy ApiKey.
			else if (!IsPlaceholderOrEmpty(OpenAiApiKey))
			{
				// The legacy key is copied over so that code reading WhisperApiKey needs no
				// fallback of its own. OpenAiApiKey itself is left as read.
				WhisperApiKey = OpenAiApiKey;
				src = "ini ApiKey (legacy)";
			}
			// 3. secrets.ini WhisperApiKey.
			else if (!IsPlaceholderOrEmpty(secretsWhisper))
			{
				// Values taken from secrets.ini are trimmed before they are stored.
				WhisperApiKey = secretsWhisper.Trim();
				src = "secrets.ini WhisperApiKey";
			}
			// 4. secrets.ini legacy ApiKey.
			else if (!IsPlaceholderOrEmpty(secretsLegacy))
			{
				WhisperApiKey = secretsLegacy.Trim();
				src = "secrets.ini ApiKey";
			}

			// Intent is proxied server-side; no user-facing key is kept.
			IntentApiKey = "";
			// Only the name of the source is logged here. LogConfig later prints the key itself in
			// MaskKey form.
			Logging.Info("Whisper key source: " + src);
			Logging.Info("Intent: proxied via radio-relay.example (no key in build; gated by activation token)");

			// When no source qualifies, WhisperApiKey keeps whatever the INI files left, which may
			// be empty or a placeholder. The only other effect is this warning.
			if (src == "none")
			{
				Logging.Warning("No Whisper key configured - speech recognition will not work. "
					+ "Get a FREE Groq key at https://console.groq.com/keys and paste it into "
					+ "custom.ini under [OpenAI] WhisperApiKey=.");
			}
		}

		/// <summary>
		/// Treats null, empty or whitespace text as unusable, and also any text containing PASTE in
		/// any letter case. A template value such as "PASTE_KEY_HERE" therefore never counts as a
		/// key.
		/// </summary>
		private static bool IsPlaceholderOrEmpty(string s)
		{
			return string.IsNullOrWhiteSpace(s) || s.IndexOf("PASTE", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		// Rage Lite INI values often include an inline comment like
		// "Remember  ; [Remember/LastUsed/On/Off]" or "Remember // comment". Some
		// string keys can keep the raw comment text, causing the setting to be
		// treated as the whole line.
		private static string StripIniInlineComment(string s)
		{
			// Null and empty input are returned unchanged, without trimming.
			if (string.IsNullOrEmpty(s)) return s;
			int cut = -1;
			// Finds the first ';' and the first '//'. Whichever comes earlier marks the cut.
			int semi = s.IndexOf(';');
			int slash = s.IndexOf("//", StringComparison.Ordinal);
			if (semi >= 0) cut = semi;
			// Example: in "beep // alt ; x" the '//' is at index 5 and the ';' at 12, so the cut
			// is at 5 and the result is "beep".
			if (slash >= 0 && (cut < 0 || slash < cut)) cut = slash;
			if (cut >= 0) s = s.Substring(0, cut);
			// Whitespace is trimmed in every non-empty case, so "Remember  " also becomes
			// "Remember". Any text after a ';' or '//' is dropped, even when it belongs to the
			// value.
			return s.Trim();
		}

		/// <summary>
		/// Produces a form of the key that is shown in the log. Null or empty gives "(none)", and
		/// eight characters or fewer give "***". Longer keys show their first six characters,
		/// "...", their last two and the length, so a 20-character key ends with " (len 20)".
		/// </summary>
		private static string MaskKey(string key)
		{
			if (string.IsNullOrEmpty(key)) return "(none)";
			if (key.Length <= 8) return "***";
			return key.Substring(0, 6) + "..." + key.Substring(key.Length - 2) + $" (len {key.Length})";
		}
		
		/// <summary>
		/// Reload the settings in the custom configuration.
		/// </summary>
		public static void ReloadConfig()
        {
            // Only custom.ini is re-read, on top of the current values. default.ini,
            // ResolveApiKey, ApplyBackupHandlerPreference and SignalConfig.Load are not run again
            // here.
            Logging.Info("reloading custom settings");
            // False means neither custom.ini nor custom.ini.ini was found. In that case no field
            // changed, and the player sees a subtitle.
            bool custom = LoadINI("custom");
            if (!custom)
                Game.DisplaySubtitle("NexusDispatch custom INI file not found.");
            LogConfig();
        }

		/// <summary>
		/// Create and Save the current configuration to the INI.
		/// </summary>
		public static void SaveConfig()
        {
            // SaveINI uses the same section and key names that LoadINI reads, so the written
            // values are picked up by the next load or reload.
            Logging.Info("saving config to custom.ini");
            SaveINI();
        }
		
		/// <summary>
		/// Returns the language folder based on the configuration
		/// </summary>
		public static string GetLanguageFolder()
		{
			// English variants share one grammar tree per agency. Language "en-US" with
			// AgencyCodes "generic" gives .../grammar/en-GENERIC, while "de-DE" gives
			// .../grammar/de-DE.
			if (Language.StartsWith("en"))
				return AppDomain.CurrentDomain.BaseDirectory + "/plugins/LSPDFR/NexusDispatch/grammar/en-" + AgencyCodes.ToUpper();
			else return AppDomain.CurrentDomain.BaseDirectory + "/plugins/LSPDFR/NexusDispatch/grammar/" + Language;
		}
		
		/// <summary>
		/// Returns the language XML location based on the configuration
		/// </summary>
		public static string GetLanguageXML()
		{
			// Same rule as GetLanguageFolder, but for the interface XML, so the English example
			// gives .../interface/en-GENERIC.xml.
			if (Language.StartsWith("en"))
				return AppDomain.CurrentDomain.BaseDirectory + "/plugins/LSPDFR/NexusDispatch/interface/en-" + AgencyCodes.ToUpper() + ".xml";
			else return AppDomain.CurrentDomain.BaseDirectory + "/plugins/LSPDFR/NexusDispatch/interface/" + Language + ".xml";
		}

		//Load the INI and store all settings to the settings class
		private static bool LoadINI(string filename)
        {
            // The callers in this class pass "default" or "custom", which name default.ini and
            // custom.ini in the plugin folder.
            Logging.Info("loading " + filename + " settings...");
            InitializationFile ini = new InitializationFile("plugins/LSPDFR/NexusDispatch/" + filename + ".ini");
            if (!ini.Exists())
            {
                // Also accepts name.ini.ini. When both files are missing, the method returns false
                // before touching any field.
                ini = new InitializationFile("plugins/LSPDFR/NexusDispatch/" + filename + ".ini.ini"); // Handle double extension by accident
                if (!ini.Exists())
                {
                    Logging.Warning("cannot find file for " + filename + " settings, skipping");
                    return false;
                }
            }

			// Per-key exception safety: each key is wrapped individually so one bad
			// value (typo, mismatched type, unsupported key) does not stop the rest
			// of the file from loading.
			Callsign = SafeRead(() => ini.ReadString("General", "Callsign", Callsign), Callsign, "General:Callsign");
			Language = SafeRead(() => ini.ReadString("General", "Language", Language), Language, "General:Language");
			AgencyCodes = SafeRead(() => ini.ReadString("General", "AgencyCodes", AgencyCodes), AgencyCodes, "General:AgencyCodes");
			EnableSpeechRecognition = SafeRead(() => ini.ReadBoolean("General", "EnableSpeechRecognition", EnableSpeechRecognition), EnableSpeechRecognition, "General:EnableSpeechRecognition");
			// DispatchKey, UnitTalkKey, InterfaceKey, InterfaceModifier and RadioKey pass the
			// current key's name as the INI default, so when custom.ini lacks one of them the
			// binding keeps what default.ini (or the field initializer) set. The current value is
			// also used when the text does not convert.
			DispatchKey = SafeRead(() => GetKeysFromString(ini.ReadString("Controls", "DispatchKey", DispatchKey.ToString()), DispatchKey), DispatchKey, "Controls:DispatchKey");
			UnitTalkKey = SafeRead(() => GetKeysFromString(ini.ReadString("Controls", "UnitTalkKey", UnitTalkKey.ToString()), UnitTalkKey), UnitTalkKey, "Controls:UnitTalkKey");
			RadioToggleKey = SafeRead(() => GetKeysFromString(ini.ReadString("Controls", "RadioToggleKey", RadioToggleKey.ToString()), RadioToggleKey), RadioToggleKey, "Controls:RadioToggleKey");
			InterfaceKey = SafeRead(() => GetKeysFromString(ini.ReadString("Controls", "InterfaceKey", InterfaceKey.ToString()), InterfaceKey), InterfaceKey, "Controls:InterfaceKey");
			InterfaceModifierKey = SafeRead(() => GetKeysFromString(ini.ReadString("Controls", "InterfaceModifier", InterfaceModifierKey.ToString()), InterfaceModifierKey), InterfaceModifierKey, "Controls:InterfaceModifierKey");
			SettingsKey = SafeRead(() => GetKeysFromString(ini.ReadString("Controls", "SettingsKey", SettingsKey.ToString()), SettingsKey), SettingsKey, "Controls:SettingsKey");
			SettingsModifierKey = SafeRead(() => GetKeysFromString(ini.ReadString("Controls", "SettingsModifier", SettingsModifierKey.ToString()), SettingsModifierKey), SettingsModifierKey, "Controls:SettingsModifierKey");
			RadioKey = SafeRead(() => GetKeysFromString(ini.ReadString("Controls", "RadioKey", RadioKey.ToString()), RadioKey), RadioKey, "Controls:RadioKey");
			// This read and the [Hotkeys] reads pass an empty string as the INI default instead of
			// the current key name. An absent key reaches GetKeysFromString as empty text, and the
			// result is whatever KeysConverter gives for it, or the current value if that throws.
			RadioModifierKey = SafeRead(() => GetKeysFromString(ini.ReadString("Controls", "RadioModifier", ""), RadioModifierKey), RadioModifierKey, "Controls:RadioModifierKey");

			HotkeysModifierKey = SafeRead(() => GetKeysFromString(ini.ReadString("Hotkeys", "HotkeysModifierKey", ""), HotkeysModifierKey), HotkeysModifierKey, "Hotkeys:HotkeysModifierKey");
			BusyKey = SafeRead(() => GetKeysFromString(ini.ReadString("Hotkeys", "BusyKey", ""), BusyKey), BusyKey, "Hotkeys:BusyKey");
			ClearKey = SafeRead(() => GetKeysFromString(ini.ReadString("Hotkeys", "ClearKey", ""), ClearKey), ClearKey, "Hotkeys:ClearKey");
			NoKey = SafeRead(() => GetKeysFromString(ini.ReadString("Hotkeys", "NoKey", ""), NoKey), NoKey, "Hotkeys:NoKey");
			PanicKey = SafeRead(() => GetKeysFromString(ini.ReadString("Hotkeys", "PanicKey", ""), PanicKey), PanicKey, "Hotkeys:PanicKey");
			SceneKey = SafeRead(() => GetKeysFromString(ini.ReadString("Hotkeys", "SceneKey", ""), SceneKey), SceneKey, "Hotkeys:SceneKey");
			TrafficControlClearKey = SafeRead(() => GetKeysFromString(ini.ReadString("Hotkeys", "TrafficControlClearKey", ""), TrafficControlClearKey), TrafficControlClearKey, "Hotkeys:TrafficControlClearKey");
			TrafficControlSlowKey = SafeRead(() => GetKeysFromString(ini.ReadString("Hotkeys", "TrafficControlSlowKey", ""), TrafficControlSlowKey), TrafficControlSlowKey, "Hotkeys:TrafficControlSlowKey");
			TrafficControlStopKey = SafeRead(() => GetKeysFromString(ini.ReadString("Hotkeys", "TrafficControlStopKey", ""), TrafficControlStopKey), TrafficControlStopKey, "Hotkeys:TrafficControlStopKey");
			TrafficStopKey = SafeRead(() => GetKeysFromString(ini.ReadString("Hotkeys", "TrafficStopKey", ""), TrafficStopKey), TrafficStopKey, "Hotkeys:TrafficStopKey");
			YesKey = SafeRead(() => GetKeysFromString(ini.ReadString("Hotkeys", "YesKey", ""), YesKey), YesKey, "Hotkeys:YesKey");

			// ReadEnum gets the current button as its default. Any exception it raises for a bad
			// name is caught by SafeRead.
			DispatchPrimaryButton = SafeRead(() => ini.ReadEnum<ControllerButtons>("Buttons", "DispatchPrimaryButton", DispatchPrimaryButton), DispatchPrimaryButton, "Buttons:DispatchPrimaryButton");
			DispatchSecondaryButton = SafeRead(() => ini.ReadEnum<ControllerButtons>("Buttons", "DispatchSecondaryButton", DispatchSecondaryButton), DispatchSecondaryButton, "Buttons:DispatchSecondaryButton");
			UnitTalkButton = SafeRead(() => ini.ReadEnum<ControllerButtons>("Buttons", "UnitTalkButton", UnitTalkButton), UnitTalkButton, "Buttons:UnitTalkButton");
			InterfacePrimaryButton = SafeRead(() => ini.ReadEnum<ControllerButtons>("Buttons", "InterfacePrimaryButton", InterfacePrimaryButton), InterfacePrimaryButton, "Buttons:InterfacePrimaryButton");
			InterfaceSecondaryButton = SafeRead(() => ini.ReadEnum<ControllerButtons>("Buttons", "InterfaceSecondaryButton", InterfaceSecondaryButton), InterfaceSecondaryButton, "Buttons:InterfaceSecondaryButton");
			RadioPrimaryButton = SafeRead(() => ini.ReadEnum<ControllerButtons>("Buttons", "RadioPrimaryButton", RadioPrimaryButton), RadioPrimaryButton, "Buttons:RadioPrimaryButton");
			RadioSecondaryButton = SafeRead(() => ini.ReadEnum<ControllerButtons>("Buttons", "RadioSecondaryButton", RadioSecondaryButton), RadioSecondaryButton, "Buttons:RadioSecondaryButton");

			ShowNotifications = SafeRead(() => ini.ReadBoolean("Display", "ShowNotifications", ShowNotifications), ShowNotifications, "Display:ShowNotifications");
			ShowPlayerStatus = SafeRead(() => ini.ReadBoolean("Display", "ShowPlayerStatus", ShowPlayerStatus), ShowPlayerStatus, "Display:ShowPlayerStatus");
			ShowRadio = SafeRead(() => ini.ReadBoolean("Display", "ShowRadio", ShowRadio), ShowRadio, "Display:ShowRadio");
			ShowTargetPlate = SafeRead(() => ini.ReadBoolean("Display", "ShowTargetPlate", ShowTargetPlate), ShowTargetPlate, "Display:ShowTargetPlate");
			// The lambda lets the whole parse run inside SafeRead, so an exception while reading
			// also keeps the current style.
			StatusUIStyle = SafeRead(() =>
			{
				// Parsed case-insensitively after trimming, so "card" and " Modern " are both
				// accepted. Unrecognised text keeps the current style without a warning.
				var raw = ini.ReadString("Display", "StatusUIStyle", StatusUIStyle.ToString())?.Trim();
				return Enum.TryParse<StatusUIStyle>(raw, true, out var parsed) ? parsed : StatusUIStyle;
			}, StatusUIStyle, "Display:StatusUIStyle");
			StatusTextPosX = SafeRead(() => ini.ReadInt32("Display", "StatusTextPosX", StatusTextPosX), StatusTextPosX, "Display:StatusTextPosX");
			StatusTextPosY = SafeRead(() => ini.ReadInt32("Display", "StatusTextPosY", StatusTextPosY), StatusTextPosY, "Display:StatusTextPosY");
			// ReadDouble returns a double, and Convert.ToSingle narrows it to the float field.
			StatusTextScale = SafeRead(() => Convert.ToSingle(ini.ReadDouble("Display", "StatusTextScale", StatusTextScale)), StatusTextScale, "Display:StatusTextScale");
			RadioPosX = SafeRead(() => ini.ReadInt32("Display", "RadioPosX", RadioPosX), RadioPosX, "Display:RadioPosX");
			RadioPosY = SafeRead(() => ini.ReadInt32("Display", "RadioPosY", RadioPosY), RadioPosY, "Display:RadioPosY");
			RadioScale = SafeRead(() => ini.ReadInt32("Display", "RadioScale", RadioScale), RadioScale, "Display:RadioScale");
			EnableRadio = SafeRead(() => ini.ReadBoolean("Display", "EnableRadio", EnableRadio), EnableRadio, "Display:EnableRadio");
			// Rage Lite does not always strip inline comments written on the same
			// line, so RadioStartPower could receive
			// "Remember  ; [Remember/LastUsed/On/Off]" instead of "Remember".
			RadioStartPower = SafeRead(() => StripIniInlineComment(ini.ReadString("Display", "RadioStartPower", RadioStartPower)), RadioStartPower, "Display:RadioStartPower");
			EnableSignalLoss = SafeRead(() => ini.ReadBoolean("Display", "EnableSignalLoss", EnableSignalLoss), EnableSignalLoss, "Display:EnableSignalLoss");
			RadioAutoShowInCar = SafeRead(() => ini.ReadBoolean("Display", "RadioAutoShowInCar", RadioAutoShowInCar), RadioAutoShowInCar, "Display:RadioAutoShowInCar");
			RadioAutoShowDelaySeconds = SafeRead(() => ini.ReadInt32("Display", "RadioAutoShowDelaySeconds", RadioAutoShowDelaySeconds), RadioAutoShowDelaySeconds, "Display:RadioAutoShowDelaySeconds");
			// These bounds are applied outside SafeRead, so they also hold when the read failed
			// and the old value was kept.
			if (RadioAutoShowDelaySeconds < 0) RadioAutoShowDelaySeconds = 0;
			if (RadioAutoShowDelaySeconds > 60) RadioAutoShowDelaySeconds = 60;
			RadioAutoClose = SafeRead(() => ini.ReadBoolean("Display", "RadioAutoClose", RadioAutoClose), RadioAutoClose, "Display:RadioAutoClose");
			RadioUseLSPDFRAnim = SafeRead(() => ini.ReadBoolean("Display", "RadioUseLSPDFRAnim", RadioUseLSPDFRAnim), RadioUseLSPDFRAnim, "Display:RadioUseLSPDFRAnim");

			HoldToTalk = SafeRead(() => ini.ReadBoolean("PTT", "HoldToTalk", HoldToTalk), HoldToTalk, "PTT:HoldToTalk");
			HoldToTalkDelay = SafeRead(() => ini.ReadInt32("PTT", "HoldToTalkDelay", HoldToTalkDelay), HoldToTalkDelay, "PTT:HoldToTalkDelay");
			PTTPushSound = SafeRead(() => ini.ReadInt32("PTT", "PTTPushSound", PTTPushSound), PTTPushSound, "PTT:PTTPushSound");
			PTTReleaseSound = SafeRead(() => ini.ReadInt32("PTT", "PTTReleaseSound", PTTReleaseSound), PTTReleaseSound, "PTT:PTTReleaseSound");
			PrefaceResponse = SafeRead(() => ini.ReadInt32("PTT", "PrefaceResponse", PrefaceResponse), PrefaceResponse, "PTT:PrefaceResponse");
			ShowInCarAnimation = SafeRead(() => ini.ReadBoolean("PTT", "ShowInCarAnimation", ShowInCarAnimation), ShowInCarAnimation, "PTT:ShowInCarAnimation");
			// The Calc.Clamp bounds of 0 and 500 run inside the lambda. A failing read returns the
			// fallback, which skips them.
			PushSoundDelay = SafeRead(() => Calc.Clamp(ini.ReadInt32("PTT", "PushSoundDelay", PushSoundDelay), 0, 500), PushSoundDelay, "PTT:PushSoundDelay");

			// ActionDelay shares the [PTT] section, with bounds 0 and 3000.
			ActionDelay = SafeRead(() => Calc.Clamp(ini.ReadInt32("PTT", "ActionDelay", ActionDelay), 0, 3000), ActionDelay, "PTT:ActionDelay");

			AttemptToInitiatePursuit = SafeRead(() => ini.ReadBoolean("Immersion", "AttemptToInitiatePursuit", AttemptToInitiatePursuit), AttemptToInitiatePursuit, "Immersion:AttemptToInitiatePursuit");
			EnableJailWaypoint = SafeRead(() => ini.ReadBoolean("Immersion", "EnableJailWaypoint", EnableJailWaypoint), EnableJailWaypoint, "Immersion:EnableJailWaypoint");
			EnablePriorityTone = SafeRead(() => ini.ReadBoolean("Immersion", "EnablePriorityTone", EnablePriorityTone), EnablePriorityTone, "Immersion:EnablePriorityTone");
			EnableAutoPriorityTone = SafeRead(() => ini.ReadBoolean("Immersion", "EnableAutoPriorityTone", EnableAutoPriorityTone), EnableAutoPriorityTone, "Immersion:EnableAutoPriorityTone");
			EnableTrafficStop = SafeRead(() => ini.ReadBoolean("Immersion", "EnableTrafficStop", EnableTrafficStop), EnableTrafficStop, "Immersion:EnableTrafficStop");
			HandleAvailability = SafeRead(() => ini.ReadBoolean("Immersion", "HandleAvailability", HandleAvailability), HandleAvailability, "Immersion:HandleAvailability");
			// Stripped like RadioStartPower, so a trailing ';' comment does not become part of the
			// status text.
			Code4Status = SafeRead(() => StripIniInlineComment(ini.ReadString("Immersion", "Code4Status", Code4Status)), Code4Status, "Immersion:Code4Status");
			HandleDeath = SafeRead(() => ini.ReadBoolean("Immersion", "HandleDeath", HandleDeath), HandleDeath, "Immersion:HandleDeath");
			OfficerCheckInterval = SafeRead(() => Calc.Clamp(ini.ReadInt32("Immersion", "OfficerCheckInterval", OfficerCheckInterval), 0, 10), OfficerCheckInterval, "Immersion:OfficerCheckInterval");
			PriorityToneInterval = SafeRead(() => Calc.Clamp(ini.ReadInt32("Immersion", "PriorityToneInterval", PriorityToneInterval), 0, 300), PriorityToneInterval, "Immersion:PriorityToneInterval");
			UseGenericResponse = SafeRead(() => ini.ReadBoolean("Immersion", "UseGenericResponse", UseGenericResponse), UseGenericResponse, "Immersion:UseGenericResponse");

			// Read with no bounds.
			PanicResponse = SafeRead(() => ini.ReadInt32("Backup", "PanicResponse", PanicResponse), PanicResponse, "Backup:PanicResponse");
			TrafficControlRadius = SafeRead(() => Calc.Clamp(Convert.ToSingle(ini.ReadDouble("Backup", "TrafficControlRadius", TrafficControlRadius)), 30f, 300f), TrafficControlRadius, "Backup:TrafficControlRadius");
			TrafficControlSpeed = SafeRead(() => Calc.Clamp(Convert.ToSingle(ini.ReadDouble("Backup", "TrafficControlSpeed", TrafficControlSpeed)), 0f, 30f), TrafficControlSpeed, "Backup:TrafficControlSpeed");
			OfferBackupAir = SafeRead(() => ini.ReadBoolean("Backup", "OfferBackupAir", OfferBackupAir), OfferBackupAir, "Backup:OfferBackupAir");
			OfferBackupInvestigating = SafeRead(() => ini.ReadBoolean("Backup", "OfferBackupInvestigating", OfferBackupInvestigating), OfferBackupInvestigating, "Backup:OfferBackupInvestigating");
			OfferBackupOnScene = SafeRead(() => ini.ReadBoolean("Backup", "OfferBackupOnScene", OfferBackupOnScene), OfferBackupOnScene, "Backup:OfferBackupOnScene");
			OfferBackupTaser = SafeRead(() => ini.ReadBoolean("Backup", "OfferBackupTaser", OfferBackupTaser), OfferBackupTaser, "Backup:OfferBackupTaser");
			OfferTransportSuspectCustody = SafeRead(() => ini.ReadBoolean("Backup", "OfferTransportSuspectCustody", OfferTransportSuspectCustody), OfferTransportSuspectCustody, "Backup:OfferTransportSuspectCustody");

			// The three Pit distances and the surrender rate get Calc.Clamp bounds 1 to 100. The
			// Max counts after them have none.
			PitSurrenderRate = SafeRead(() => Calc.Clamp(Convert.ToSingle(ini.ReadDouble("Pit", "PitSurrenderRate", PitSurrenderRate)), 1f, 100f), PitSurrenderRate, "Pit:PitSurrenderRate");
			PitPedDistance = SafeRead(() => Calc.Clamp(Convert.ToSingle(ini.ReadDouble("Pit", "PitPedDistance", PitPedDistance)), 1f, 100f), PitPedDistance, "Pit:PitPedDistance");
			PitMaxPeds = SafeRead(() => ini.ReadInt32("Pit", "PitMaxPeds", PitMaxPeds), PitMaxPeds, "Pit:PitMaxPeds");
			PitVehicleDistance = SafeRead(() => Calc.Clamp(Convert.ToSingle(ini.ReadDouble("Pit", "PitVehicleDistance", PitVehicleDistance)), 1f, 100f), PitVehicleDistance, "Pit:PitVehicleDistance");
			PitMaxVehicles = SafeRead(() => ini.ReadInt32("Pit", "PitMaxVehicles", PitMaxVehicles), PitMaxVehicles, "Pit:PitMaxVehicles");

			PursuitAuthorityEnabled = SafeRead(() => ini.ReadBoolean("Pursuit", "PursuitAuthorityEnabled", PursuitAuthorityEnabled), PursuitAuthorityEnabled, "Pursuit:PursuitAuthorityEnabled");
			// The INI key is PursuitAuthorityPedRadius while the field is
			// PursuitAuthorityPedDistance. The warning label uses the INI key name.
			PursuitAuthorityPedDistance = SafeRead(() => ini.ReadInt32("Pursuit", "PursuitAuthorityPedRadius", PursuitAuthorityPedDistance), PursuitAuthorityPedDistance, "Pursuit:PursuitAuthorityPedRadius");
			PursuitAuthorityMaxPeds = SafeRead(() => ini.ReadInt32("Pursuit", "PursuitAuthorityMaxPeds", PursuitAuthorityMaxPeds), PursuitAuthorityMaxPeds, "Pursuit:PursuitAuthorityMaxPeds");
			PursuitAuthorityVehicleDistance = SafeRead(() => ini.ReadInt32("Pursuit", "PursuitAuthorityVehicleRadius", PursuitAuthorityVehicleDistance), PursuitAuthorityVehicleDistance, "Pursuit:PursuitAuthorityVehicleRadius");
			PursuitAuthorityMaxVehicles = SafeRead(() => ini.ReadInt32("Pursuit", "PursuitAuthorityMaxVehicles", PursuitAuthorityMaxVehicles), PursuitAuthorityMaxVehicles, "Pursuit:PursuitAuthorityMaxVehicles");
			PursuitCheckInInterval = SafeRead(() => Calc.Clamp(ini.ReadInt32("Pursuit", "PursuitCheckInInterval", PursuitCheckInInterval), 0, 10), PursuitCheckInInterval, "Pursuit:PursuitCheckInInterval");

			// Read one by one with no range check. In Initialize, ApplyBackupHandlerPreference may
			// replace all of them afterwards.
			HandleAir = SafeRead(() => ini.ReadInt32("BackupHandler", "HandleAir", HandleAir), HandleAir, "BackupHandler:HandleAir");
			HandleAnimal = SafeRead(() => ini.ReadInt32("BackupHandler", "HandleAnimal", HandleAnimal), HandleAnimal, "BackupHandler:HandleAnimal");
			HandleCode2 = SafeRead(() => ini.ReadInt32("BackupHandler", "HandleCode2", HandleCode2), HandleCode2, "BackupHandler:HandleCode2");
			HandleCode3 = SafeRead(() => ini.ReadInt32("BackupHandler", "HandleCode3", HandleCode3), HandleCode3, "BackupHandler:HandleCode3");
			HandleCoroner = SafeRead(() => ini.ReadInt32("BackupHandler", "HandleCoroner", HandleCoroner), HandleCoroner, "BackupHandler:HandleCoroner");
			HandleEMS = SafeRead(() => ini.ReadInt32("BackupHandler", "HandleEMS", HandleEMS), HandleEMS, "BackupHandler:HandleEMS");
			HandleFelonyStop = SafeRead(() => ini.ReadInt32("BackupHandler", "HandleFelonyStop", HandleFelonyStop), HandleFelonyStop, "BackupHandler:HandleFelonyStop");
			HandleFemale = SafeRead(() => ini.ReadInt32("BackupHandler", "HandleFemale", HandleFemale), HandleFemale, "BackupHandler:HandleFemale");
			HandleFire = SafeRead(() => ini.ReadInt32("BackupHandler", "HandleFire", HandleFire), HandleFire, "BackupHandler:HandleFire");
			HandleGroup = SafeRead(() => ini.ReadInt32("BackupHandler", "HandleGroup", HandleGroup), HandleGroup, "BackupHandler:HandleGroup");
			HandleK9 = SafeRead(() => ini.ReadInt32("BackupHandler", "HandleK9", HandleK9), HandleK9, "BackupHandler:HandleK9");
			HandleOfficerDown = SafeRead(() => ini.ReadInt32("BackupHandler", "HandleOfficerDown", HandleOfficerDown), HandleOfficerDown, "BackupHandler:HandleOfficerDown");
			HandlePanic = SafeRead(() => ini.ReadInt32("BackupHandler", "HandlePanic", HandlePanic), HandlePanic, "BackupHandler:HandlePanic");
			HandlePedCheck = SafeRead(() => ini.ReadInt32("BackupHandler", "HandlePedCheck", HandlePedCheck), HandlePedCheck, "BackupHandler:HandlePedCheck");
			HandlePlateCheck = SafeRead(() => ini.ReadInt32("BackupHandler", "HandlePlateCheck", HandlePlateCheck), HandlePlateCheck, "BackupHandler:HandlePlateCheck");
			HandlePursuit = SafeRead(() => ini.ReadInt32("BackupHandler", "HandlePursuit", HandlePursuit), HandlePursuit, "BackupHandler:HandlePursuit");
			HandleSpikeStrips = SafeRead(() => ini.ReadInt32("BackupHandler", "HandleSpikeStrips", HandleSpikeStrips), HandleSpikeStrips, "BackupHandler:HandleSpikeStrips");
			HandleSWAT = SafeRead(() => ini.ReadInt32("BackupHandler", "HandleSWAT", HandleSWAT), HandleSWAT, "BackupHandler:HandleSWAT");
			HandleTow = SafeRead(() => ini.ReadInt32("BackupHandler", "HandleTow", HandleTow), HandleTow, "BackupHandler:HandleTow");
			HandleTransport = SafeRead(() => ini.ReadInt32("BackupHandler", "HandleTransport", HandleTransport), HandleTransport, "BackupHandler:HandleTransport");
			HandleTrafficStop = SafeRead(() => ini.ReadInt32("BackupHandler", "HandleTrafficStop", HandleTrafficStop), HandleTrafficStop, "BackupHandler:HandleTrafficStop");

			DisableMenuMouse = SafeRead(() => ini.ReadBoolean("Advanced", "DisableMenuMouse", DisableMenuMouse), DisableMenuMouse, "Advanced:DisableMenuMouse");
			BabbleTimeout = SafeRead(() => ini.ReadInt32("Advanced", "BabbleTimeout", BabbleTimeout), BabbleTimeout, "Advanced:BabbleTimeout");
			InitialSilenceTimeout = SafeRead(() => ini.ReadInt32("Advanced", "InitialSilenceTimeout", InitialSilenceTimeout), InitialSilenceTimeout, "Advanced:InitialSilenceTimeout");
			EndSilenceTimeout = SafeRead(() => ini.ReadInt32("Advanced", "EndSilenceTimeout", EndSilenceTimeout), EndSilenceTimeout, "Advanced:EndSilenceTimeout");
			LoggingLevel = SafeRead(() => ini.ReadInt32("Advanced", "LoggingLevel", LoggingLevel), LoggingLevel, "Advanced:LoggingLevel");

			// The legacy ApiKey is stored in OpenAiApiKey, and ResolveApiKey uses it only as a
			// fallback source for WhisperApiKey.
			OpenAiApiKey = SafeRead(() => ini.ReadString("OpenAI", "ApiKey", OpenAiApiKey), OpenAiApiKey, "OpenAI:ApiKey");
			OpenAiBaseUrl = SafeRead(() => ini.ReadString("OpenAI", "BaseUrl", OpenAiBaseUrl), OpenAiBaseUrl, "OpenAI:BaseUrl");
			// Read raw here. Placeholder detection and the fallback chain happen later, in
			// ResolveApiKey.
			WhisperApiKey = SafeRead(() => ini.ReadString("OpenAI", "WhisperApiKey", WhisperApiKey), WhisperApiKey, "OpenAI:WhisperApiKey");
			WhisperBaseUrl = SafeRead(() => ini.ReadString("OpenAI", "WhisperBaseUrl", WhisperBaseUrl), WhisperBaseUrl, "OpenAI:WhisperBaseUrl");
			WhisperModel = SafeRead(() => ini.ReadString("OpenAI", "WhisperModel", WhisperModel), WhisperModel, "OpenAI:WhisperModel");
			// Stripping inline comments also removes any prompt text after a ';' or '//'.
			WhisperPromptExtra = SafeRead(() => StripIniInlineComment(ini.ReadString("OpenAI", "WhisperPromptExtra", WhisperPromptExtra)), WhisperPromptExtra, "OpenAI:WhisperPromptExtra");
			// Read here, but ResolveApiKey empties it after both files have loaded.
			IntentApiKey = SafeRead(() => ini.ReadString("OpenAI", "IntentApiKey", IntentApiKey), IntentApiKey, "OpenAI:IntentApiKey");
			IntentBaseUrl = SafeRead(() => ini.ReadString("OpenAI", "IntentBaseUrl", IntentBaseUrl), IntentBaseUrl, "OpenAI:IntentBaseUrl");

			// Deprecation warning for IntentModel: the key is still read so a
			// leftover value can be reported, but it is not used.
			try
			{
				// Probed with an empty default. Only a value that is not blank triggers the
				// warning, and the value is not stored anywhere.
				var probe = ini.ReadString("OpenAI", "IntentModel", "");
				if (!string.IsNullOrWhiteSpace(probe))
				{
					Logging.Warning("OpenAI.IntentModel='" + probe.Trim() + "' in " + filename +
						".ini is IGNORED. The model is now a hardcoded fallback chain " +
						"(gpt-4o-mini → gpt-4.1-mini → gpt-4o) with automatic retry on " +
						"429/5xx. Remove the IntentModel line from your custom.ini to silence this warning.");
				}
			}
			catch (Exception e)
			{
				// Non-fatal: probe failure just means we can't tell; nothing else broken.
				Logging.Warning("could not probe deprecated IntentModel key: " + e.Message);
			}

			// Read as a double with no bounds.
			IntentConfidenceThreshold = SafeRead(() => ini.ReadDouble("OpenAI", "IntentConfidenceThreshold", IntentConfidenceThreshold), IntentConfidenceThreshold, "OpenAI:IntentConfidenceThreshold");
			UseIntentFastPath = SafeRead(() => ini.ReadBoolean("OpenAI", "UseIntentFastPath", UseIntentFastPath), UseIntentFastPath, "OpenAI:UseIntentFastPath");
			UseDispatchEndpoint = SafeRead(() => ini.ReadBoolean("OpenAI", "UseDispatchEndpoint", UseDispatchEndpoint), UseDispatchEndpoint, "OpenAI:UseDispatchEndpoint");
			RequestTimeoutSeconds = SafeRead(() => ini.ReadInt32("OpenAI", "RequestTimeoutSeconds", RequestTimeoutSeconds), RequestTimeoutSeconds, "OpenAI:RequestTimeoutSeconds");

			MicDevice = SafeRead(() => ini.ReadString("Audio", "MicDevice", MicDevice), MicDevice, "Audio:MicDevice");
			MaxRecordingSeconds = SafeRead(() => ini.ReadInt32("Audio", "MaxRecordingSeconds", MaxRecordingSeconds), MaxRecordingSeconds, "Audio:MaxRecordingSeconds");

			EnableVoip = SafeRead(() => ini.ReadBoolean("Voip", "EnableVoip", EnableVoip), EnableVoip, "Voip:EnableVoip");
			VoipServer = SafeRead(() => ini.ReadString("Voip", "VoipServer", VoipServer), VoipServer, "Voip:VoipServer");
			// Comes from the [Cloud] section, not [Voip].
			ActivationServer = SafeRead(() => ini.ReadString("Cloud", "ActivationServer", ActivationServer), ActivationServer, "Cloud:ActivationServer");
			SilenceDispatchDuringChatter = SafeRead(() => ini.ReadBoolean("Voip", "SilenceDispatchDuringChatter", SilenceDispatchDuringChatter), SilenceDispatchDuringChatter, "Voip:SilenceDispatchDuringChatter");
			// A null read becomes an empty string before trimming, so this path never stores null.
			VoipDefaultLobbyName = SafeRead(() => (ini.ReadString("Voip", "DefaultLobbyName", VoipDefaultLobbyName) ?? "").Trim(), VoipDefaultLobbyName, "Voip:DefaultLobbyName");
			// Gets bounds 1 to 15 via Calc.Clamp.
			VoipDefaultLobbySize = SafeRead(() => Calc.Clamp(ini.ReadInt32("Voip", "DefaultLobbySize", VoipDefaultLobbySize), 1, 15), VoipDefaultLobbySize, "Voip:DefaultLobbySize");
			VoipRadioFxEnabled = SafeRead(() => ini.ReadBoolean("Voip", "RadioFxEnabled", VoipRadioFxEnabled), VoipRadioFxEnabled, "Voip:RadioFxEnabled");
			TalkOverGuardMs = SafeRead(() => Calc.Clamp(ini.ReadInt32("Voip", "TalkOverGuardMs", TalkOverGuardMs), 0, 2000), TalkOverGuardMs, "Voip:TalkOverGuardMs");
			ShowRadioList = SafeRead(() => ini.ReadBoolean("Voip", "ShowRadioList", ShowRadioList), ShowRadioList, "Voip:ShowRadioList");
			RadioListAutoHide = SafeRead(() => ini.ReadBoolean("Voip", "RadioListAutoHide", RadioListAutoHide), RadioListAutoHide, "Voip:RadioListAutoHide");

			// Volumes use a plain (float) cast rather than Convert.ToSingle, and Vol01 then forces
			// them into 0..1.
			MasterVolume = SafeRead(() => Vol01((float)ini.ReadDouble("Audio", "MasterVolume", MasterVolume)), MasterVolume, "Audio:MasterVolume");
			DispatcherVoiceVolume = SafeRead(() => Vol01((float)ini.ReadDouble("Audio", "DispatcherVoiceVolume", DispatcherVoiceVolume)), DispatcherVoiceVolume, "Audio:DispatcherVoiceVolume");
			RadioSfxVolume = SafeRead(() => Vol01((float)ini.ReadDouble("Audio", "RadioSfxVolume", RadioSfxVolume)), RadioSfxVolume, "Audio:RadioSfxVolume");
			SignalStaticVolume = SafeRead(() => Vol01((float)ini.ReadDouble("Audio", "SignalStaticVolume", SignalStaticVolume)), SignalStaticVolume, "Audio:SignalStaticVolume");
			VoipVolume = SafeRead(() => Vol01((float)ini.ReadDouble("Audio", "VoipVolume", VoipVolume)), VoipVolume, "Audio:VoipVolume");
			// Stored as text only. It takes effect when Initialize later calls
			// ApplyBackupHandlerPreference.
			BackupHandler = SafeRead(() => ini.ReadString("Backup", "Handler", BackupHandler), BackupHandler, "Backup:Handler");

			// Multi-unit dispatch + staging + MDT-push chance.
			MultiActionDelaySeconds = SafeRead(() => Calc.Clamp(ini.ReadInt32("Backup", "MultiActionDelaySeconds", MultiActionDelaySeconds), 0, 30), MultiActionDelaySeconds, "Backup:MultiActionDelaySeconds");
			MaxUnitsPerRequest = SafeRead(() => Calc.Clamp(ini.ReadInt32("Backup", "MaxUnitsPerRequest", MaxUnitsPerRequest), 1, 20), MaxUnitsPerRequest, "Backup:MaxUnitsPerRequest");
			StagingDistance = SafeRead(() => Calc.Clamp(ini.ReadInt32("Staging", "StagingDistance", StagingDistance), 50, 500), StagingDistance, "Staging:StagingDistance");
			StagingTimeoutMinutes = SafeRead(() => Calc.Clamp(ini.ReadInt32("Staging", "StagingTimeoutMinutes", StagingTimeoutMinutes), 0, 120), StagingTimeoutMinutes, "Staging:StagingTimeoutMinutes");
			ShowStagingBlips = SafeRead(() => ini.ReadBoolean("Staging", "ShowStagingBlips", ShowStagingBlips), ShowStagingBlips, "Staging:ShowStagingBlips");
			MaxStagedPerType = SafeRead(() => Calc.Clamp(ini.ReadInt32("Staging", "MaxStagedPerType", MaxStagedPerType), 1, 10), MaxStagedPerType, "Staging:MaxStagedPerType");
			// MdtPushChance is a percentage, bounded to 0..100.
			MdtPushChance = SafeRead(() => Calc.Clamp(ini.ReadInt32("MDT", "MdtPushChance", MdtPushChance), 0, 100), MdtPushChance, "MDT:MdtPushChance");
			MdtPushAudio = SafeRead(() => StripIniInlineComment(ini.ReadString("MDT", "MdtPushAudio", MdtPushAudio)), MdtPushAudio, "MDT:MdtPushAudio");
			// Radio UI animation toggle.
			ShowRadioAnimation = SafeRead(() => ini.ReadBoolean("PTT", "ShowRadioAnimation", ShowRadioAnimation), ShowRadioAnimation, "PTT:ShowRadioAnimation");

			// True only means a file was found. Bad individual keys have already been logged by
			// SafeRead and skipped.
			return true;
        }

		/// <summary>
		/// Apply a sparse [Backup] Handler=... preference AFTER INI load.
		/// When Handler is set it overrides every per-action HandleX value;
		/// when it is empty the per-action values are used.
		/// </summary>
		private static void ApplyBackupHandlerPreference()
		{
			// A blank or whitespace Handler leaves every HandleX code as loaded.
			if (string.IsNullOrWhiteSpace(BackupHandler)) return;

			int mapped;
			// Normalises the text before matching: it is trimmed, lower-cased, and stripped of
			// spaces, hyphens and underscores. For example, " P-R " becomes "pr" and maps to 2,
			// and "Native" maps to 0.
			switch (BackupHandler.Trim().ToLowerInvariant().Replace(" ", "").Replace("-", "").Replace("_", ""))
			{
				case "natives":
				case "native":
				case "lspdfr":
				case "0":
					mapped = 0;
					break;
				case "ultimatebackup":
				case "ub":
				case "stoptheped":
				case "stp":
				case "1":
					mapped = 1;
					break;
				case "pr":
				case "policingredefined":
				case "2":
					mapped = 2;
					break;
				// Unknown text is logged, and the method returns before any HandleX is changed.
				default:
					Logging.Warning("Unknown [Backup] Handler value '" + BackupHandler + "' - expected Natives, UltimateBackup, or PolicingRedefined. Using per-action values.");
					return;
			}

			// Every per-action code gets the same mapped value, replacing what was read from
			// [BackupHandler]. A later SaveINI writes these replaced values into custom.ini.
			HandleTrafficStop = mapped;
			HandleTransport = mapped;
			HandleTow = mapped;
			HandleSWAT = mapped;
			HandleSpikeStrips = mapped;
			HandlePursuit = mapped;
			HandlePlateCheck = mapped;
			HandlePedCheck = mapped;
			HandlePanic = mapped;
			HandleOfficerDown = mapped;
			HandleK9 = mapped;
			HandleGroup = mapped;
			HandleFire = mapped;
			HandleFemale = mapped;
			HandleFelonyStop = mapped;
			HandleEMS = mapped;
			HandleCoroner = mapped;
			HandleCode3 = mapped;
			HandleCode2 = mapped;
			HandleAnimal = mapped;
			HandleAir = mapped;
			Logging.Info("Backup handler preference '" + BackupHandler + "' applied: all handlers -> " + mapped);
		}

		//Save the INI by creating the file and setting its contents
		private static void SaveINI()
		{
			// Only custom.ini is written here. default.ini is not modified.
			InitializationFile ini = new InitializationFile("plugins/LSPDFR/NexusDispatch/custom.ini");
			
			// The file is created only when missing. The keys written below overwrite their
			// values in custom.ini, and any other key a player had put there is kept. That
			// includes RadioToggleKey, ShowRadio, EnableRadio, RadioStartPower, the [OpenAI],
			// [Voip], [Audio], [Staging] and [MDT] settings, and [Backup] Handler.
			if (!ini.Exists()) ini.Create();
			//General
			ini.Write("General", "Callsign", Callsign);
			ini.Write("General", "Language", Language);
			ini.Write("General", "AgencyCodes", AgencyCodes);
			ini.Write("General", "EnableSpeechRecognition", EnableSpeechRecognition);
			//Controls
			ini.Write("Controls", "DispatchKey", DispatchKey.ToString());
			ini.Write("Controls", "UnitTalkKey", UnitTalkKey.ToString());
			ini.Write("Controls", "InterfaceKey", InterfaceKey.ToString());
			ini.Write("Controls", "InterfaceModifier", InterfaceModifierKey.ToString());
			ini.Write("Controls", "SettingsKey", SettingsKey.ToString());
			ini.Write("Controls", "SettingsModifier", SettingsModifierKey.ToString());
			ini.Write("Controls", "RadioKey", RadioKey.ToString());
			ini.Write("Controls", "RadioModifier", RadioModifierKey.ToString());
			//Hotkeys
			ini.Write("Hotkeys", "HotkeysModifierKey", HotkeysModifierKey.ToString());
			ini.Write("Hotkeys", "BusyKey", BusyKey.ToString());
			ini.Write("Hotkeys", "ClearKey", ClearKey.ToString());
			ini.Write("Hotkeys", "NoKey", NoKey.ToString());
			ini.Write("Hotkeys", "PanicKey", PanicKey.ToString());
			ini.Write("Hotkeys", "SceneKey", SceneKey.ToString());
			ini.Write("Hotkeys", "TrafficControlClearKey", TrafficControlClearKey.ToString());
			ini.Write("Hotkeys", "TrafficControlSlowKey", TrafficControlSlowKey.ToString());
			ini.Write("Hotkeys", "TrafficControlStopKey", TrafficControlStopKey.ToString());
			ini.Write("Hotkeys", "TrafficStopKey", TrafficStopKey.ToString());
			ini.Write("Hotkeys", "YesKey", YesKey.ToString());
			//Buttons
			ini.Write("Buttons", "DispatchPrimaryButton", DispatchPrimaryButton.ToString());
			ini.Write("Buttons", "DispatchSecondaryButton", DispatchSecondaryButton.ToString());
			ini.Write("Buttons", "UnitTalkButton", UnitTalkButton.ToString());
			ini.Write("Buttons", "InterfacePrimaryButton", InterfacePrimaryButton.ToString());
			ini.Write("Buttons", "InterfaceSecondaryButton", InterfaceSecondaryButton.ToString());
			ini.Write("Buttons", "RadioPrimaryButton", RadioPrimaryButton.ToString());
			ini.Write("Buttons", "RadioSecondaryButton", RadioSecondaryButton.ToString());
			//Display
			ini.Write("Display", "ShowNotifications", ShowNotifications);
			ini.Write("Display", "ShowPlayerStatus", ShowPlayerStatus);
			ini.Write("Display", "ShowTargetPlate", ShowTargetPlate);
			ini.Write("Display", "StatusTextPosX", StatusTextPosX);
			ini.Write("Display", "StatusTextPosY",StatusTextPosY);
			ini.Write("Display", "StatusTextScale", StatusTextScale);
			ini.Write("Display", "RadioPosX", RadioPosX);
			ini.Write("Display", "RadioPosY", RadioPosY);
			ini.Write("Display", "RadioScale", RadioScale);
			ini.Write("Display", "RadioAutoClose", RadioAutoClose);
			ini.Write("Display", "RadioUseLSPDFRAnim", RadioUseLSPDFRAnim);
			//PTT
			ini.Write("PTT", "HoldToTalk", HoldToTalk);
			ini.Write("PTT", "HoldToTalkDelay", HoldToTalkDelay);
			ini.Write("PTT", "PTTPushSound", PTTPushSound);
			ini.Write("PTT", "PTTReleaseSound", PTTReleaseSound);
			ini.Write("PTT", "PrefaceResponse", PrefaceResponse);
			ini.Write("PTT", "ShowInCarAnimation", ShowInCarAnimation);
			ini.Write("PTT", "PushSoundDelay", PushSoundDelay);
			ini.Write("PTT", "ActionDelay", ActionDelay);
			//Immersion
			ini.Write("Immersion", "AttemptToInitiatePursuit", AttemptToInitiatePursuit);
			ini.Write("Immersion", "EnableJailWaypoint", EnableJailWaypoint);
			ini.Write("Immersion", "EnablePriorityTone", EnablePriorityTone);
			ini.Write("Immersion", "EnableAutoPriorityTone", EnableAutoPriorityTone);
			ini.Write("Immersion", "EnableTrafficStop", EnableTrafficStop);
			ini.Write("Immersion", "HandleAvailability", HandleAvailability);
			ini.Write("Immersion", "HandleDeath", HandleDeath);
			ini.Write("Immersion", "OfficerCheckInterval", OfficerCheckInterval);
			ini.Write("Immersion", "PriorityToneInterval", PriorityToneInterval);
			ini.Write("Immersion", "UseGenericResponse", UseGenericResponse);

			//Backup Handler
			ini.Write("Backup", "PanicResponse", PanicResponse);
			// Float settings are written as they stand after clamping, so a clamped value replaces
			// the text the player originally entered.
			ini.Write("Backup", "TrafficControlRadius", TrafficControlRadius);
			ini.Write("Backup", "TrafficControlSpeed", TrafficControlSpeed);
			ini.Write("Backup", "OfferBackupAir", OfferBackupAir);
			ini.Write("Backup", "OfferBackupInvestigating", OfferBackupInvestigating);
			ini.Write("Backup", "OfferBackupOnScene", OfferBackupOnScene);
			ini.Write("Backup", "OfferBackupTaser", OfferBackupTaser);
			ini.Write("Backup", "OfferTransportSuspectCustody", OfferTransportSuspectCustody);

			//PIT Settings
			ini.Write("Pit", "PitSurrenderRate", PitSurrenderRate);
			ini.Write("Pit", "PitPedDistance", PitPedDistance);
			ini.Write("Pit", "PitMaxPeds", PitMaxPeds);
			ini.Write("Pit", "PitVehicleDistance", PitVehicleDistance);
			ini.Write("Pit", "PitMaxVehicles", PitMaxVehicles);

			//Pursuit
			ini.Write("Pursuit", "PursuitAuthorityEnabled", PursuitAuthorityEnabled);
			// Uses the same Radius key names that LoadINI reads, so the Distance fields survive a
			// save and reload.
			ini.Write("Pursuit", "PursuitAuthorityPedRadius", PursuitAuthorityPedDistance);
			ini.Write("Pursuit", "PursuitAuthorityMaxPeds", PursuitAuthorityMaxPeds);
			ini.Write("Pursuit", "PursuitAuthorityVehicleRadius", PursuitAuthorityVehicleDistance);
			ini.Write("Pursuit", "PursuitAuthorityMaxVehicles", PursuitAuthorityMaxVehicles);
			ini.Write("Pursuit", "PursuitCheckInInterval", PursuitCheckInInterval);

			//Backup Handler
			ini.Write("BackupHandler", "HandleAir", HandleAir);
			ini.Write("BackupHandler", "HandleAnimal", HandleAnimal);
			ini.Write("BackupHandler", "HandleCode2", HandleCode2);
			ini.Write("BackupHandler", "HandleCode3", HandleCode3);
			ini.Write("BackupHandler", "HandleCoroner", HandleCoroner);
			ini.Write("BackupHandler", "HandleEMS", HandleEMS);
			ini.Write("BackupHandler", "HandleFelonyStop", HandleFelonyStop);
			ini.Write("BackupHandler", "HandleFemale", HandleFemale);
			ini.Write("BackupHandler", "HandleFire", HandleFire);
			ini.Write("BackupHandler", "HandleGroup", HandleGroup);
			ini.Write("BackupHandler", "HandleK9", HandleK9);
			ini.Write("BackupHandler", "HandleOfficerDown", HandleOfficerDown);
			ini.Write("BackupHandler", "HandlePanic", HandlePanic);
			ini.Write("BackupHandler", "HandlePedCheck", HandlePedCheck);
			ini.Write("BackupHandler", "HandlePlateCheck", HandlePlateCheck);
			ini.Write("BackupHandler", "HandlePursuit", HandlePursuit);
			ini.Write("BackupHandler", "HandleSpikeStrips", HandleSpikeStrips);
			ini.Write("BackupHandler", "HandleSWAT", HandleSWAT);
			ini.Write("BackupHandler", "HandleTow", HandleTow);
			ini.Write("BackupHandler", "HandleTransport", HandleTransport);
			ini.Write("BackupHandler", "HandleTrafficStop",HandleTrafficStop);
			
			//Advanced
			ini.Write("Advanced", "DisableMenuMouse", DisableMenuMouse);
			ini.Write("Advanced", "BabbleTimeout", BabbleTimeout);
			ini.Write("Advanced", "InitialSilenceTimeout", InitialSilenceTimeout);
            ini.Write("Advanced", "EndSilenceTimeout", EndSilenceTimeout);
			ini.Write("Advanced", "LoggingLevel", LoggingLevel);

			// Nothing in SaveINI catches exceptions, so a failing write propagates to the caller
			// before this subtitle is shown.
			Game.DisplaySubtitle("Saved NexusDispatch configuration to custom.ini");
		}
		
		//Log the settings to the log file
		private static void LogConfig()
        {
            const string divider = "================================================================================";
            Logging.Info(divider);
            Logging.Info("                             NexusDispatch Settings");
            Logging.Info(divider);
            // Reflection picks up every public static field, including the paths and server
            // addresses, so new settings appear in the log without any change here.
            foreach (FieldInfo field in typeof(ConfigHandler).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                object value = field.GetValue(null);
                // The three API-key fields are replaced by MaskKey output before logging. Every
                // other field is printed as its value's text.
                if (field.Name == "OpenAiApiKey" || field.Name == "WhisperApiKey" || field.Name == "IntentApiKey")
                    value = MaskKey(value as string);
                // Names are left-aligned in a 30-character column. "Callsign", for example, is
                // followed by 22 spaces, then " = " and the value.
                Logging.Info(string.Format("{0,-30} = {1}", field.Name, value));
            }
            Logging.Info(divider);
        }
		
		//Return a Keys object (multi_key is a+b)
		private static Keys GetKeysFromString(string keyString, Keys defaultKeys)
		{
			Keys key;
			try
			{
				// KeysConverter accepts key names joined by '+', so "Control+F3" gives a combined
				// Keys value. Any parse exception or failed cast falls back to defaultKeys.
				key = (Keys)new KeysConverter().ConvertFromString(keyString);
			}
			catch
			{
				key = defaultKeys;
			}
			return key;
		}

		// Wraps each INI key read so a single bad value (typo, wrong type,
		// unsupported enum value) cannot abort the entire LoadINI() and leave the
		// plugin in a half-configured state.
		private static T SafeRead<T>(Func<T> readFunc, T fallback, string label)
		{
			try
			{
				// The read runs inside the try, so the INI access and any parsing or clamping in
				// the lambda are all covered.
				return readFunc();
			}
			catch (Exception e)
			{
				// The warning names the Section:Key label and the fallback being kept. Returning
				// the fallback, which callers pass as the field's current value, leaves that
				// setting unchanged.
				Logging.Warning("Invalid INI value for " + label + ", using fallback " + fallback + ": " + e.Message);
				return fallback;
			}
		}
    }
}
