using LSPD_First_Response.Mod.API;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NexusDispatch.Signal;
using NexusDispatch.UI.Radio;
using NexusDispatch.Util;
using Rage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace NexusDispatch.Handlers
{
    internal static class SoundHandler
    {
        private const int PushToMdtClipCount = 4;

        // --- audio-pipeline categories & per-category volume ---------------
        /// <summary>
        /// Independent audio channels the mixer exposes. Master volume scales all
        /// of them; each category multiplies with its own slider so keys/beeps can
        /// stay at full while scanner voice is loud, etc.
        /// </summary>
        public enum VolCat
        {
            DispatcherVoice,   // scanner chatter, dispatcher voice, callsign "report"
            RadioSfx,          // keys, beeps, PTT thumps, channel switch, struggle clips
            SignalStatic,      // looped between-transmission radio hiss
            Voip               // nexus-net callsign voice playback
        }

        /// <summary>
        /// Final gain to apply when starting a new render. Reads ConfigHandler
        /// live each call so the slider + checker refresh do take effect on the
        /// next sound.
        /// </summary>
        public static float EffectiveVolume(VolCat cat)
        {
            float cat1;
            switch (cat)
            {
                case VolCat.DispatcherVoice: cat1 = ConfigHandler.DispatcherVoiceVolume; break;
                case VolCat.RadioSfx: cat1 = ConfigHandler.RadioSfxVolume; break;
                case VolCat.SignalStatic: cat1 = ConfigHandler.SignalStaticVolume; break;
                case VolCat.Voip: cat1 = ConfigHandler.VoipVolume; break;
                default: cat1 = 1.0f; break;
            }
            // Both factors are clamped to 0..1 before multiplying, e.g. master 0.8 and category
            // 1.5 give 0.8 x 1.0 = 0.8.
            return Clamp01(ConfigHandler.MasterVolume) * Clamp01(cat1);
        }

        private static float Clamp01(float v)
        {
            if (v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }

        /// <summary>Fire-and-forget local SFX (keys, backup info) — not over scanner/VoIP.</summary>
        public static void PlayRadioSfx(string path) => PlayFileAsync(path, VolCat.RadioSfx);

        /// <summary>
        /// Quick settings preview: one DispatcherVoice "PUSH TO MDT" clip, SignalStatic hiss,
        /// nothing for Voip, or default RadioSfx key click.
        /// </summary>
        public static void PlayVolumePreview(VolCat cat)
        {
            try
            {
                switch (cat)
                {
                    case VolCat.DispatcherVoice:
                        // Uses clip 1 directly, without push or release clicks and without the
                        // radio power check.
                        PlayFileAsync(ConfigHandler.AudioPath + "/pushtomdt_1.wav", VolCat.DispatcherVoice);
                        break;
                    case VolCat.SignalStatic:
                        // Arguments are passed as shown; their meaning lives in
                        // SignalStaticPlayer.
                        SignalStaticPlayer.BeginStatic(800, 0.15f);
                        break;
                    case VolCat.Voip:
                        break;
                    default:
                        PlayFileAsync(ConfigHandler.AudioPath + "/push_01.wav", VolCat.RadioSfx);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logging.Debug("volume preview failed: " + ex.Message, "SoundHandler");
            }
        }

        /// <summary>Fire-and-forget MP3/WAV file playback through the VolCat mixer (NAudio).</summary>
        private static void PlayFileAsync(string path, VolCat cat)
        {
            float vol = EffectiveVolume(cat);
            // Near-zero gain skips creating a task and an output device at all.
            if (vol <= 0.001f) return;          // user has the category effectively muted
            Task.Run(() => PlayFileBlocking(path, vol));
        }

        /// <summary>
        /// Blocking single-file playback the volume-aware way: NAudio AudioFileReader
        /// with Volume set, output through WASAPI shared mode (100 ms latency).
        /// If NAudio can't open the file (codec/format issue) we fall back to
        /// SoundPlayer.PlaySync so something always comes out the speaker, even at
        /// the cost of that one sound being un-attenuated.
        /// </summary>
        private static void PlayFileBlocking(string path, VolCat cat) => PlayFileBlocking(path, EffectiveVolume(cat));

        private static void PlayFileBlocking(string path, float volume)
        {
            // Also guards direct callers that pass a volume instead of a category.
            if (volume <= 0.001f) return;

            AudioFileReader reader = null;
            WasapiOut output = null;
            try
            {
                // AudioFileReader decodes both WAV and MP3, which is why the same path serves both
                // clip types.
                reader = new AudioFileReader(path) { Volume = volume };
                // Shared mode with 100 ms latency; opening the output can throw when no device is
                // available, which also lands in the SoundPlayer fallback.
                output = new WasapiOut(AudioClientShareMode.Shared, 100);
                output.Init(reader);
                output.Play();
                while (output.PlaybackState == PlaybackState.Playing) Thread.Sleep(40);
            }
            catch (Exception ex)
            {
                Logging.Debug("NAudio play failed for " + Path.GetFileName(path) + " (" + ex.Message + ") — SoundPlayer fallback (no volume)", "SoundHandler");
                // SoundPlayer only handles WAV, so an MP3 that NAudio could not open stays silent
                // here.
                try { using (var sp = new SoundPlayer(path)) sp.PlaySync(); }
                catch { /* nothing more to do */ }
            }
            finally
            {
                // Output is disposed before the reader it pulls from.
                try { output?.Dispose(); } catch { }
                try { reader?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Unknown sound names fall through the switch with an empty list and are logged as errors
        /// rather than thrown.
        /// </summary>
        public static void Play(string sound, bool waitIfBusy = false, bool keyUp = true)
        {
            // Radio-power gate: no scanner audio leaks while the radio is off.
            if (!RadioPower.IsOn)
            {
                Logging.Debug("radio off — suppressed scanner audio: " + sound, "SoundHandler");
                return;
            }

            List<string> soundStrings = new List<string>();

            switch (sound)
            {
                case "accept":
                    soundStrings.Add("GP_TEN_FOUR");
                    AddCallsignStrings(soundStrings);
                    break;

                case "air":
                    soundStrings.Add("GP_DISPATCH_AIR_UNIT");
                    soundStrings.Add("OVER");
                    soundStrings.Add("AREA_" + Peds.GetZoneAudioName());
                    break;

                case "attention_offer_backup":
                    soundStrings.Add("GP_ATTENTION_UNIT");
                    AddCallsignStrings(soundStrings);
                    soundStrings.Add("GP_IS_BACKUP_REQUIRED");
                    break;

                case "attention_offer_transport":
                    AddCallsignStrings(soundStrings);
                    soundStrings.Add("GP_IS_TRANSPORT_REQUIRED");
                    break;

                case "available":
                    soundStrings.Add("GP_ACCEPT");
                    AddCallsignStrings(soundStrings);
                    soundStrings.Add("GP_AVAILABLE");
                    break;

                case "busy":
                    soundStrings.Add("GP_ACCEPT");
                    AddCallsignStrings(soundStrings);
                    break;

                case "code_2":
                    soundStrings.Add("GP_ATTENTION_ALL_UNITS");
                    soundStrings.Add("GP_OFFICER_REQUESTING_BACKUP");
                    soundStrings.Add("NEAR");
                    soundStrings.Add("AREA_" + Peds.GetZoneAudioName());
                    soundStrings.Add("GP_RESPOND_CODE_2");
                    break;

                case "code_3":
                    soundStrings.Add("GP_ATTENTION_ALL_UNITS");
                    soundStrings.Add("GP_OFFICER_REQUESTING_BACKUP");
                    soundStrings.Add("NEAR");
                    soundStrings.Add("AREA_" + Peds.GetZoneAudioName());
                    soundStrings.Add("GP_RESPOND_CODE_3");
                    break;

                case "code_4":
                    soundStrings.Add("GP_ATTENTION_ALL_UNITS");
                    soundStrings.Add("GP_CODE4");
                    break;

                case "copy":
                    soundStrings.Add("GP_TEN_FOUR");
                    break;

                case "copy_offer_backup":
                    soundStrings.Add("GP_TEN_FOUR");
                    soundStrings.Add("GP_DELAY_1S");
                    soundStrings.Add("GP_IS_BACKUP_REQUIRED");
                    break;

                // "ems" and "vehicle" share one phrase.
                case "ems":
                case "vehicle":
                    soundStrings.Add("GP_ATTENTION_ALL_UNITS");
                    soundStrings.Add("GP_ASSISTANCE");
                    soundStrings.Add("GP_NEAR");
                    soundStrings.Add("AREA_" + Peds.GetZoneAudioName());
                    break;

                case "medical_aid":
                    soundStrings.Add("GP_TEN_FOUR");
                    soundStrings.Add("GP_DELAY_1S");
                    soundStrings.Add("GP_IS_MEDICAL_AID_REQUIRED");
                    break;

                case "officerdown":
                    soundStrings.Add("GP_ATTENTION_ALL_UNITS");
                    soundStrings.Add("GP_OFFICER_DOWN");
                    soundStrings.Add("GP_NEAR");
                    soundStrings.Add("AREA_" + Peds.GetZoneAudioName());
                    soundStrings.Add("GP_RESPOND_CODE_3");
                    break;

                case "panic":
                    soundStrings.Add("GP_CODE99");
                    soundStrings.Add("GP_NEAR");
                    soundStrings.Add("AREA_" + Peds.GetZoneAudioName());
                    break;

                case "pit_no":
                    soundStrings.Add("GP_ATTENTION_UNIT");
                    AddCallsignStrings(soundStrings);
                    soundStrings.Add("GP_PIT_NO");
                    break;

                case "pit_yes":
                    soundStrings.Add("GP_ATTENTION_UNIT");
                    AddCallsignStrings(soundStrings);
                    soundStrings.Add("GP_PIT_YES");
                    break;

                case "preface_1":
                    soundStrings.Add("GP_THIS_IS_DISPATCH");
                    break;

                case "preface_2":
                    soundStrings.Add("GP_GO_AHEAD");
                    break;

                case "preface_3":
                    AddCallsignStrings(soundStrings);
                    break;

                case "PursuitAuthorized":
                    soundStrings.Add("GP_DISPATCH_TO");
                    AddCallsignStrings(soundStrings);
                    soundStrings.Add("GP_AUTHORIZED");
                    break;

                case "PursuitNotAuthorized":
                    soundStrings.Add("GP_DISPATCH_TO");
                    AddCallsignStrings(soundStrings);
                    soundStrings.Add("GP_NOTAUTHORIZED");
                    break;

                case "report":
                    soundStrings.Add("GP_DISPATCH_TO");
                    AddCallsignStrings(soundStrings);
                    soundStrings.Add("GP_REPORT");
                    break;

                case "scene":
                    soundStrings.Add("GP_ACCEPT");
                    AddCallsignStrings(soundStrings);
                    soundStrings.Add("GP_CAUTION");
                    break;

                case "startpatrol":
                    soundStrings.Add("GP_ACCEPT");
                    AddCallsignStrings(soundStrings);
                    soundStrings.Add("GP_START_PATROL");
                    break;

                case "suspect_armed":
                    soundStrings.Add("GP_TEN_FOUR");
                    soundStrings.Add("GP_DELAY_1S");
                    soundStrings.Add("GP_IS_SUSPECT_ARMED");
                    break;

                case "suspect_custody":
                    soundStrings.Add("GP_ATTENTION_ALL_UNITS");
                    soundStrings.Add("GP_SUSPECT_IN_CUSTODY");
                    break;

                case "suspect_lost":
                    soundStrings.Add("GP_ATTENTION_ALL_UNITS");
                    soundStrings.Add("GP_SUSPECT_LOST");
                    break;

                case "swat":
                    soundStrings.Add("GP_ATTENTION_ALL_UNITS");
                    soundStrings.Add("GP_OFFICER_REQUESTS_TACTICAL_BACKUP");
                    break;

                case "traffic_control":
                    soundStrings.Add("GP_ATTENTION_ALL_UNITS");
                    soundStrings.Add("GP_TRAFFIC_CONTROL");
                    soundStrings.Add("GP_NEAR");
                    soundStrings.Add("AREA_" + Peds.GetZoneAudioName());
                    break;
                // Single-word entries such as GP_DELAY_1S and OVER are passed into the scanner
                // line like any other sound name.
                case "traffic_control_clear":
                    soundStrings.Add("GP_ATTENTION_ALL_UNITS");
                    soundStrings.Add("GP_TRAFFIC_CONTROL_CLEAR");
                    break;

                case "trafficstop":
                    soundStrings.Add("GP_TEN_FOUR");
                    AddCallsignStrings(soundStrings);
                    soundStrings.Add("GP_CAUTION");
                    break;

                case "transport":
                    soundStrings.Add("GP_ATTENTION_ALL_UNITS");
                    soundStrings.Add("GP_TRANSPORT");
                    break;
            }

            // An empty list only happens for unknown names, since every case adds at least one
            // entry.
            if (soundStrings.Count > 0)
            {
                PlayScannerSequence(soundStrings, waitIfBusy, keyUp);
            }
            else
            {
                Logging.Error("no audio strings found for sound: " + sound, "SoundHandler");
            }
        }

        /// <summary>
        /// Throws on a null text when building the parts; unlike the plate readback this goes
        /// through the scanner sequence, so the callsign may be a custom clip.
        /// </summary>
        public static void PlayAlphanumeric(string text, bool attention = false)
        {
            if (!RadioPower.IsOn) return;

            List<string> parts = new List<string>();
            if (attention)
            {
                parts.Add("GP_ATTENTION_UNIT");
                AddCallsignStrings(parts);
            }

            parts.AddRange(GetAlphanumericAudioStrings(text));

            PlayScannerSequence(parts, false);
        }

        /// <summary>
        /// A plate response as ONE queued scanner line:
        /// "TARGET PLATE &lt;SPACED CHARS&gt; &lt;warnings...&gt;", or "10 4" when no
        /// warnings are passed.
        /// </summary>
        public static void PlayLicensePlate(string plate, string[] warnings = null)
        {
            if (!RadioPower.IsOn) return;

            var parts = new List<string> { "GP_TARGET_PLATE" };
            parts.AddRange(GetAlphanumericAudioStrings(plate));
            if (warnings != null)
            {
                // Each warning is appended as-is, so callers pass scanner sound names, not plain
                // words; an empty array adds nothing, not even the 10-4.
                foreach (string w in warnings) parts.Add(w);
            }
            else
            {
                parts.Add("GP_10_4");
            }
            // Joined into one line so the scanner queues the plate readback as a single
            // transmission.
            string plateLine = string.Join(" ", parts);
            RunSoundActionInline(() => Functions.PlayScannerAudio(plateLine));
        }

        public static void PlayAudio(Audio audio)
        {
            // Scroll is the only sound allowed while the radio is off, so menu navigation stays
            // audible.
            if (audio != Audio.Scroll && !RadioPower.IsOn)
            {
                Logging.Debug("radio off — suppressed audio: " + audio, "SoundHandler");
                return;
            }

            StringBuilder path = new StringBuilder(ConfigHandler.AudioPath + "/");

            switch (audio)
            {
                case Audio.Scroll:
                    path.Append("radio_scroll.wav");
                    break;

                case Audio.Panic:
                    path.Append("panic_button.wav");
                    break;

                case Audio.PriorityStart:
                    path.Append("priority_start.wav");
                    break;

                case Audio.PriorityMiddle:
                    path.Append("priority_middle.wav");
                    break;

                case Audio.PriorityEnd:
                    path.Append("priority_end.wav");
                    break;

                default:
                    Logging.Warning("unknown audio type " + Enum.GetName(typeof(Audio), audio), "SoundHandler");
                    return;
            }

            PlayFileAsync(path.ToString(), VolCat.RadioSfx);
        }

        private static readonly Random _pushToMdtRandom = new Random();

        /// <summary>
        /// Plays one of the four "PUSH TO MDT" dispatcher clips, framed by the
        /// push/release clicks. Pass 0 for a random pick, or 1..4 to play a
        /// specific clip.
        /// </summary>
        public static void PlayPushToMdt(int specificClip = 0)
        {
            if (!RadioPower.IsOn) return;

            int idx;
            // Values outside 1..4, including the default 0, select a random clip instead.
            if (specificClip >= 1 && specificClip <= PushToMdtClipCount)
            {
                idx = specificClip;
            }
            else
            {
                // Plain Random, not Rng.Next(max).
                idx = _pushToMdtRandom.Next(1, PushToMdtClipCount + 1);
            }

            // Config is read on the calling thread before the task starts, so a setting change
            // during playback does not alter this transmission.
            int pushIdx = ConfigHandler.PTTPushSound;
            int releaseIdx = ConfigHandler.PTTReleaseSound;
            int delayMs = Math.Max(0, ConfigHandler.PushSoundDelay);
            string voicePath = $"{ConfigHandler.AudioPath}/pushtomdt_{idx}.wav";

            Task.Run(() => {
                try
                {
                    PlayClickSync("push", pushIdx);
                    if (delayMs > 0) Thread.Sleep(delayMs);
                    Logging.Debug("playing MDT-push voice clip: " + voicePath, "SoundHandler");
                    PlayFileBlocking(voicePath, VolCat.DispatcherVoice);
                    PlayClickSync("release", releaseIdx);
                }
                catch (Exception ex)
                {
                    Logging.Error("could not play MDT-push voice clip: " + voicePath, "SoundHandler", ex);
                }
            });
        }

        private static void PlayClickSync(string clickType, int index)
        {
            // Negative indices are also skipped, not only 0.
            if (index <= 0) return;                 // 0 means "<None>" — skip
            // The index is zero-padded to two digits, e.g. push index 3 gives "push_03.wav".
            string path = $"{ConfigHandler.AudioPath}/{clickType}_{index:00}.wav";
            PlayFileBlocking(path, VolCat.RadioSfx);
        }

        /// <summary>Blocked-signal tone.</summary>
        public static void PlaySignalBlocked()
        {
            PlayFileAsync(ConfigHandler.AudioPath + "/blocked.wav", VolCat.RadioSfx);
        }

        // Both use System.Random directly (not Rng.Next).
        private static readonly System.Random _whatCodeRng   = new System.Random();
        private static readonly System.Random _supervisorRng = new System.Random();
        private static readonly System.Random _dispatcherClipRng = new System.Random();
        private static readonly System.Random _callsignClipRng = new System.Random();

        /// <summary>Push click, then play a random audio/code/whatcode*.wav clip.</summary>
        public static void PlayBackupCodeQuery()
        {
            Task.Run(() => {
                try
                {
                    int pushIdx = ConfigHandler.PTTPushSound;
                    if (pushIdx > 0)
                        PlayFileBlocking($"{ConfigHandler.AudioPath}/push_{pushIdx:00}.wav", VolCat.RadioSfx);

                    string whatCodeClip = PickWhatCodeClip();
                    if (whatCodeClip != null)
                    {
                        PlayFileBlocking(whatCodeClip, VolCat.DispatcherVoice);
                    }
                    else
                    {
                        Logging.Debug("no whatcode*.wav clips found — rename audio/code/*.wav to whatcode1.wav, whatcode2.wav, …", "SoundHandler");
                    }
                }
                catch (Exception ex)
                {
                    Logging.Debug("PlayBackupCodeQuery failed: " + ex.Message, "SoundHandler");
                }
            });
        }

        private static string PickWhatCodeClip()
        {
            try
            {
                var files = new List<string>();
                string[] searchDirs =
                {
                    Path.Combine(ConfigHandler.AudioPath, "code"),
                    ConfigHandler.AudioPath
                };
                foreach (string dir in searchDirs)
                {
                    // The subfolder is searched before AudioPath, and files from both are pooled,
                    // so a clip in both places is twice as likely to be picked.
                    if (Directory.Exists(dir))
                        files.AddRange(Directory.GetFiles(dir, "whatcode*.wav"));
                }
                if (files.Count == 0) return null;
                return files[_whatCodeRng.Next(files.Count)];
            }
            catch (Exception ex)
            {
                Logging.Debug("PickWhatCodeClip failed: " + ex.Message, "SoundHandler");
                return null;
            }
        }

        /// <summary>
        /// Supervisor intervention on the channel: push click, then a random
        /// audio/supervisor/supervisorN.wav clip.
        /// </summary>
        public static void PlaySupervisorVoice()
        {
            Task.Run(() => {
                try
                {
                    int pushIdx = ConfigHandler.PTTPushSound;
                    if (pushIdx > 0)
                        PlayFileBlocking($"{ConfigHandler.AudioPath}/push_{pushIdx:00}.wav", VolCat.RadioSfx);

                    string supervisorClip = PickSupervisorClip();
                    if (supervisorClip != null)
                    {
                        PlayFileBlocking(supervisorClip, VolCat.DispatcherVoice);
                    }
                    else
                    {
                        Logging.Debug("no supervisor*.wav clips found — put them in audio/supervisor/ named supervisor1.wav, supervisor2.wav, …", "SoundHandler");
                    }
                }
                catch (Exception ex)
                {
                    Logging.Debug("PlaySupervisorVoice failed: " + ex.Message, "SoundHandler");
                }
            });
        }

        private static string PickSupervisorClip()
        {
            try
            {
                var files = new List<string>();
                string[] searchDirs =
                {
                    Path.Combine(ConfigHandler.AudioPath, "supervisor"),
                    ConfigHandler.AudioPath
                };
                foreach (string dir in searchDirs)
                {
                    // Same pooling as the whatcode search: both folders contribute and the pick is
                    // uniform over all matches.
                    if (Directory.Exists(dir))
                        files.AddRange(Directory.GetFiles(dir, "supervisor*.wav"));
                }
                if (files.Count == 0) return null;
                return files[_supervisorRng.Next(files.Count)];
            }
            catch (Exception ex)
            {
                Logging.Debug("PickSupervisorClip failed: " + ex.Message, "SoundHandler");
                return null;
            }
        }

        /// <summary>
        /// Plays a pre-baked dispatcher transmission: the callsign prefix, then a
        /// random clip from dispatcher/&lt;folder&gt;/*.mp3, then the release click.
        /// </summary>
        public static void PlayDispatcherTransmission(string folder)
        {
            // With the radio feature disabled (EnableRadio false) this plays regardless of radio
            // power; only an enabled, powered-off radio suppresses it.
            if (ConfigHandler.EnableRadio && !RadioPower.IsOn)
            {
                Logging.Debug("radio off — suppressed dispatcher transmission: " + folder, "SoundHandler");
                return;
            }
            // Blocks the caller with GameFiber.Sleep calls, so this method must be called from a
            // game fiber; a failed prefix is logged and the clip still plays.
            try { SpeakCallsignBlocking(); }
            catch (Exception ex) { Logging.Debug("callsign prefix failed: " + ex.Message, "SoundHandler"); }

            string dir = Path.Combine(ConfigHandler.AudioPath, "dispatcher", folder);
            string[] clips;
            // GetFiles throws when the folder is missing; that case is logged and nothing plays,
            // although the callsign prefix has already been spoken.
            try { clips = Directory.GetFiles(dir, "*.mp3"); }
            catch (Exception ex)
            {
                Logging.Warning($"dispatcher clip folder unreadable ({dir}): {ex.Message}", "SoundHandler");
                return;
            }
            if (clips.Length == 0)
            {
                Logging.Warning($"no .mp3 files in dispatcher/{folder}", "SoundHandler");
                return;
            }
            string clipPath = clips[_dispatcherClipRng.Next(clips.Length)];
            // Same rule for the release: 0 or negative falls back to release_01.
            int releaseIdx = ConfigHandler.PTTReleaseSound > 0 ? ConfigHandler.PTTReleaseSound : 1;

            // The release click fires on a background thread after the voice ends.
            Task.Run(() => {
                try
                {
                    PlayMp3Sync(clipPath);
                    PlayClickSync("release", releaseIdx);
                }
                catch (Exception ex)
                {
                    Logging.Warning($"dispatcher transmission play failed ({Path.GetFileName(clipPath)}): {ex.Message}", "SoundHandler");
                }
            });
        }

        /// <summary>Synchronous, blocking playback for the dispatcher voice clip.</summary>
        private static void PlayMp3Sync(string path)
        {
            // Dispatcher voice is the wide-band "DispatcherVoice" category.
            PlayFileBlocking(path, VolCat.DispatcherVoice);
        }

        /// <summary>Channel "boop" played when the player switches channels.</summary>
        public static void PlayChannelSwitched()
        {
            if (!RadioPower.IsOn) return;
            PlayFileAsync(ConfigHandler.AudioPath + "/Channel_Switched.mp3", VolCat.RadioSfx);
        }

        /// <summary>
        /// Plays a PTT thumb click, routed through the same NAudio mixer as the
        /// rest of the scanner audio so it follows the per-category volume.
        /// Fire-and-forget so the caller isn't blocked.
        /// </summary>
        public static void PTT(string value)
        {
            // Any value other than "push" selects the release sound, but the file name still uses
            // value itself.
            int pttIdx = (value == "push") ? ConfigHandler.PTTPushSound : ConfigHandler.PTTReleaseSound;
            // Only 0 is skipped here; a negative index would build a path such as "push_-1.wav",
            // which then fails to open and falls back to SoundPlayer.
            if (pttIdx == 0) return;
            PlayFileAsync($"{ConfigHandler.AudioPath}/{value}_{pttIdx:00}.wav", VolCat.RadioSfx);
        }

        public static void PrefaceResponse(int index)
        {
            if (index > 0)
            {
                // Index 1 to 3 map to known cases; larger values reach Play and are logged as
                // unknown.
                Play($"preface_{index}");
            }
        }

        private static void AddCallsignStrings(List<string> strings)
        {
            // Placeholder resolved at play time by PlayScannerSequence: a custom
            // callsign clip when one exists, otherwise the generated reading.
            strings.Add(CallsignToken);
        }

        // --- custom callsign clips -------------------------------------------

        /// <summary>
        /// Marks "clip here" inside the PLAYER's queued scanner line (see
        /// AddCallsignStrings); PlayScannerSequence splits the line around it
        /// and plays the clip between the two queue entries.
        /// </summary>
        private const string CallsignToken = "\u0001NXD_CALLSIGN\u0001";

        /// <summary>
        /// The player's selected callsign resolved to an audio file under
        /// <c>audio/callsign/</c>: the label itself, then the filesystem-safe
        /// form. null = no clip recorded for this callsign.
        /// </summary>
        private static string ResolveCustomCallsign()
        {
            try
            {
                string callsign = ConfigHandler.Callsign;
                if (string.IsNullOrWhiteSpace(callsign)) return null;

                string dir = Path.Combine(ConfigHandler.AudioPath, "callsign");
                if (!Directory.Exists(dir)) return null;

                foreach (string candidate in CandidateNames(callsign))
                {
                    // Per-callsign FOLDER of variant clips (e.g. callsign/A60/
                    // A60_01.mp3, A60_02.mp3) — one is picked at random each
                    // transmission so repeated call-backs don't all sound
                    // identical. Folder match wins over a loose same-named file.
                    string sub = Path.Combine(dir, candidate);
                    if (Directory.Exists(sub))
                    {
                        // Files from both extensions are pooled; with 2 .mp3 and 1 .wav each
                        // variant has a 1-in-3 chance.
                        string[] variants = Directory.GetFiles(sub, "*.mp3")
                            .Concat(Directory.GetFiles(sub, "*.wav")).ToArray();
                        if (variants.Length > 0)
                            return variants[_callsignClipRng.Next(variants.Length)];
                    }

                    // .mp3 is checked before .wav, so when both exist for one name the .mp3 always
                    // wins.
                    foreach (string ext in new[] { ".mp3", ".wav" })
                    {
                        string path = Path.Combine(dir, candidate + ext);
                        if (File.Exists(path)) return path;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Warning("custom callsign lookup failed: " + ex.Message, "SoundHandler");
            }
            return null;
        }

        /// <summary>Callsign label → candidate filenames (label first, then sanitized).</summary>
        private static IEnumerable<string> CandidateNames(string callsign)
        {
            // The raw label is tried first; the sanitized form is only yielded when it differs, so
            // a label with no invalid characters is looked up once.
            yield return callsign;
            string sanitized = callsign;
            // Each invalid file-name character becomes '_', e.g. "1/A/12" becomes "1_A_12".
            foreach (char c in Path.GetInvalidFileNameChars())
                sanitized = sanitized.Replace(c, '_');
            if (!string.Equals(sanitized, callsign, StringComparison.Ordinal))
                yield return sanitized;
        }

        /// <summary>
        /// Speaks the CURRENT callsign reading — a custom WAV/MP3 or the
        /// generated reading — and returns once the scanner audio engine says
        /// it is free, so whatever is played after this plays in order.
        /// </summary>
        private static void SpeakCallsignBlocking()
        {
            string custom = ResolveCustomCallsign();
            // The generated reading is only read when no custom clip exists.
            string[] generated = custom == null ? SpeechHandler.CallsignAudio : null;
            // Nothing to say: returns before the key-up click, so no lone click is played.
            if (custom == null && (generated == null || generated.Length == 0)) return;

            KeyUpBlockingFromFiber();

            if (custom != null)
            {
                PlayClipBlockingFromFiber(custom);
                Rage.GameFiber.Sleep(80);
                return;
            }

            // The reading is its own scanner line; wait for the engine to finish
            // it BEFORE the next sound, or the dispatcher line overlaps it.
            string csLine = string.Join(" ", generated);
            RunSoundActionInline(() => Functions.PlayScannerAudio(csLine));
            Rage.GameFiber.Sleep(120);
            // Bounded to 120 polls of 50 ms (about six seconds) so a stuck busy flag cannot hold
            // this fiber forever; the 120 ms sleeps on either side give the engine time to report
            // busy and to settle.
            for (int guard = 0; GetAudioEngineBusyMarshaled() && guard < 120; guard++)
                Rage.GameFiber.Sleep(50);
            Rage.GameFiber.Sleep(120);
        }

        private static void PlayScannerSequence(List<string> parts, bool waitIfBusy, bool keyUp = true)
        {
            // Copy taken before the fiber starts so later changes by the caller to parts cannot
            // affect what is played.
            var snapshot = new List<string>(parts);

            // GameFiber, not Task.Run: its blocking waits use GameFiber.Sleep
            // instead of Thread.Sleep.
            Rage.GameFiber.StartNew(() => {
                try
                {
                    if (waitIfBusy && GetAudioEngineBusyMarshaled())
                    {
                        Logging.Warning("waiting for busy audio engine", "SoundHandler");
                        while (GetAudioEngineBusyMarshaled()) Rage.GameFiber.Yield();
                    }

                    // Only the first token is split on; a second token would be left in afterClip
                    // and joined into the scanner text verbatim.
                    int tokenMark = snapshot.IndexOf(CallsignToken);

                    // ONE key-up click before a line that carries the callsign,
                    // unless the caller asked to skip it.
                    if (tokenMark >= 0 && keyUp)
                        KeyUpBlockingFromFiber();

                    // Resolved here rather than when the line was built, so a callsign or clip
                    // change takes effect on the next transmission.
                    string callsignClip = tokenMark >= 0 ? ResolveCustomCallsign() : null;

                    if (tokenMark < 0 || callsignClip == null)
                    {
                        // Generated readings: play the line in one shot. A
                        // callsign token without a clip falls back to the
                        // normal reading.
                        var joined = new List<string>(snapshot.Count + 4);
                        foreach (string part in snapshot)
                        {
                            // Assumes SpeechHandler.CallsignAudio is non-null; AddRange throws on
                            // null, and the catch below would then drop the whole line.
                            if (part == CallsignToken) joined.AddRange(SpeechHandler.CallsignAudio);
                            else joined.Add(part);
                        }
                        if (joined.Count > 0)
                        {
                            string line = string.Join(" ", joined);
                            RunSoundActionInline(() => Functions.PlayScannerAudio(line));
                        }
                    }
                    else
                    {
                        // Split around the clip: what precedes it is ONE scanner
                        // line, the clip plays at that exact point, and whatever
                        // follows waits for the clip to finish.
                        var beforeClip = snapshot.GetRange(0, tokenMark);
                        var afterClip = snapshot.GetRange(tokenMark + 1, snapshot.Count - tokenMark - 1);

                        if (beforeClip.Count > 0)
                        {
                            string before = string.Join(" ", beforeClip);
                            RunSoundActionInline(() => Functions.PlayScannerAudio(before));
                            // The engine may not report busy immediately after the line is queued;
                            // this pause keeps the poll below from seeing "idle" too early.
                            Rage.GameFiber.Sleep(120);
                            // Same bounded wait as the generated reading: up to 120 x 50 ms, so
                            // the clip never starts over the "before" line, but a stuck engine
                            // still lets it through after about six seconds.
                            for (int guard = 0; GetAudioEngineBusyMarshaled() && guard < 120; guard++)
                                Rage.GameFiber.Sleep(50);
                        }

                        PlayClipBlockingFromFiber(callsignClip);

                        if (afterClip.Count > 0)
                        {
                            Rage.GameFiber.Sleep(80);
                            string after = string.Join(" ", afterClip);
                            RunSoundActionInline(() => Functions.PlayScannerAudio(after));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Error("PlayScannerSequence failed: " + ex.Message, "SoundHandler", ex);
                }
            }, $"nexusdispatch-soundhandler-{Guid.NewGuid()}");
        }

        /// <summary>
        /// Read of Functions.GetIsAudioEngineBusy() with a BOUNDED wait
        /// (200×5ms): if the read doesn't complete in time we fall through to
        /// "not busy" rather than spinning forever.
        /// </summary>
        private static bool GetAudioEngineBusyMarshaled()
        {
            bool busy = false;
            // Set in the finally block so that a throwing busy-read still ends the wait loop
            // below.
            bool done = false;
            RunSoundActionInline(() => {
                try { busy = Functions.GetIsAudioEngineBusy(); }
                catch (Exception ex) { Logging.Debug("GetIsAudioEngineBusy marshaled read failed: " + ex.Message, "SoundHandler"); }
                finally { done = true; }
            });
            for (int i = 0; !done && i < 200; i++) Rage.GameFiber.Sleep(5);
            // A read that never completes within the 200 x 5 ms window (about one second) reports
            // "not busy", so callers waiting on this loop proceed instead of hanging.
            return done && busy;
        }

        private static void PlayClipBlockingFromFiber(string path)
        {
            bool done = false;
            Task.Run(() => {
                try { PlayClipSync(path); }
                catch (Exception ex) { Logging.Warning($"custom callsign clip failed ({Path.GetFileName(path)}): {ex.Message}", "SoundHandler"); }
                finally { done = true; }
            });
            // At most 600 x 25 ms (about 15 seconds) is waited; a longer clip keeps playing on its
            // task while the fiber moves on.
            for (int guard = 0; !done && guard < 600; guard++)
                Rage.GameFiber.Sleep(25);
        }

        /// <summary>
        /// PTT KEY UP: one push click, waited on (bounded) from the fiber, then
        /// the PushSoundDelay click→voice gap.
        /// </summary>
        private static void KeyUpBlockingFromFiber()
        {
            // A "<None>" (0) push setting still gives click 1 here, because a key-up before the
            // callsign is always audible.
            int pushIdx = ConfigHandler.PTTPushSound > 0 ? ConfigHandler.PTTPushSound : 1;
            bool fired = false;
            Task.Run(() => {
                try { PlayClickSync("push", pushIdx); }
                catch (Exception ex) { Logging.Warning("key-up click failed: " + ex.Message, "SoundHandler"); }
                finally { fired = true; }
            });
            // At most 200 x 15 ms (about 3 seconds) is waited for the click before the
            // PushSoundDelay gap is added.
            for (int guard = 0; !fired && guard < 200; guard++) Rage.GameFiber.Sleep(15);
            int delayMs = Math.Max(0, ConfigHandler.PushSoundDelay);
            if (delayMs > 0) Rage.GameFiber.Sleep(delayMs);
        }

        private static void PlayClipSync(string path)
        {
            // Custom callsign clips share the dispatcher_voice category so a
            // single "Radio voice" volume slider drives them too.
            PlayFileBlocking(path, VolCat.DispatcherVoice);
        }

        /// <summary>
        /// Throws on a null text; an empty text yields an empty list.
        /// </summary>
        private static List<string> GetAlphanumericAudioStrings(string text)
        {
            List<string> audioStrings = new List<string>();
            // ToUpper with no culture argument uses the current culture, so letter case mapping
            // follows the machine's locale.
            string upperCaseText = text.ToUpper();
            int lastIndex = upperCaseText.Length - 1;

            for (int i = 0; i < upperCaseText.Length; i++)
            {
                char character = upperCaseText[i];

                // Digits get a rising "_H" form first, a falling "_L" form last and a middle "_M"
                // form in between; letters only have "_H" and "_L". For "AB12" this gives GP_A_H,
                // GP_B_H, GP_1_M, GP_2_L.
                if (Char.IsDigit(character))
                {
                    // A one-character text is both first and last; the first-position check wins
                    // for a digit, so "7" gives GP_7_H, while a single letter "A" gives GP_A_L.
                    if (i == 0)
                    {
                        audioStrings.Add(String.Format("GP_{0}_H", character));
                    }
                    else if (i == lastIndex)
                    {
                        audioStrings.Add(String.Format("GP_{0}_L", character));
                    }
                    else
                    {
                        audioStrings.Add(String.Format("GP_{0}_M", character));
                    }
                }
                else if (i == lastIndex)
                {
                    audioStrings.Add(String.Format("GP_{0}_L", character));
                }
                else
                {
                    audioStrings.Add(String.Format("GP_{0}_H", character));
                }
            }

            return audioStrings;
        }
        
        public enum Audio
        {
            Panic,
            PriorityStart,
            PriorityMiddle,
            PriorityEnd,
            Scroll
        }

        /// <summary>
        /// Runs a scanner/sound-engine action inline on the current thread or
        /// fiber. Returns false if there was nothing to run.
        /// </summary>
        private static bool RunSoundActionInline(Action work)
        {
            if (work == null) return false;
            // Runs synchronously on the caller's thread or fiber, so any exception from work
            // propagates to the caller; scanner calls from fibers rely on their own try/catch.
            work();
            return true;
        }
    }
}
