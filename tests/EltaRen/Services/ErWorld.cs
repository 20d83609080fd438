using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using EltaRen.Activity;
using EltaRen.Chat;
using EltaRen.Core;
using EltaRen.Court;
using EltaRen.Data;
using EltaRen.Inbox;
using EltaRen.Integration;
using EltaRen.Motorpool;
using EltaRen.Reports;
using Rage;

namespace Tests.EltaRen.Services
{
    /// <summary>
    /// EltaRen's stores initialised once on a temp folder in Main.Initialize's order, and the services started
    /// as Main's on-duty handler starts them. The AI key is set per test with <see cref="Key"/>.
    /// </summary>
    internal static class Er
    {
        private static readonly object Gate = new object();
        private static string dir;

        public static void Init()
        {
            lock (Gate)
            {
                if (dir != null) return;
                Lines.Clear();   // starts capturing what the host prints
                var d = Path.Combine(Path.GetTempPath(), "er-services-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(d, "ai"));
                Directory.CreateDirectory(Path.Combine(d, "nokey"));
                File.WriteAllText(Path.Combine(d, "EltaRen.ini"), "OpenAiBaseUrl=http://127.0.0.1:18080/v1\n");
                File.WriteAllText(Path.Combine(d, "ai", "secrets.ini"), "ApiKey=test-key\nModel=local\n");
                File.WriteAllText(Path.Combine(d, "nokey", "secrets.ini"), "ApiKey=\n");
                string P(string f) => Path.Combine(d, f);
                Config.Load(d);
                RecordPool.LoadFrom(PluginPaths.PluginRoot);
                ReportNumberStore.Initialize(P("report-numbers.json"));
                CourtCaseStore.Initialize(P("courtcases.json"));
                ActivityLog.Initialize(P("activity.json"));
                ReportStore.Initialize(P("reports.json"));
                InboxStore.Initialize(P("inbox.json"));
                SupervisorRoster.Initialize(P("supervisors.json"));
                ChatRoster.Initialize(P("chat-roster.json"));
                ChatOfficerRoster.Initialize(P("chat-officer-roster.json"));
                ChatThreadStore.Initialize(P("chat-threads.json"));
                JudgeRoster.Initialize(P("judge-roster.json"));
                UserSettingsStore.Initialize(P("settings.json"));
                CustomPedFlagsStore.Initialize(P("pedflags-custom.json"));
                PedFlagSettingsStore.Initialize(P("pedflags.json"));
                LicenseSettingsStore.Initialize(P("licenses.json"));
                ChargeSettingsStore.Initialize(P("charges-custom.json"));
                CitationSettingsStore.Initialize(P("citations-custom.json"));
                CommercialInspectionStore.Initialize(P("cve-inspections.json"));
                PoThreadStore.Initialize(P("po-threads.json"));
                OwnerThreadStore.Initialize(P("owner-threads.json"));
                PhoneSettingsStore.Initialize(P("phone-settings.json"));
                PhoneRegistry.Initialize(P("phone-registry.json"));
                PhoneThreadStore.Initialize(P("phone-threads.json"));
                MeetupStore.Initialize(P("meetups.json"));
                CapturedPedAppearanceStore.Initialize(P("captured-peds.json"));
                MotorpoolUnitTypeStore.Initialize(P("motorpool-unit-types.json"));
                MotorpoolFleetStore.Initialize(P("motorpool-fleet.json"));
                MotorpoolService.Start();
                ProfilesStore.Initialize(P("profiles.json"));
                // On duty.
                CourtResolver.Start();
                SupervisorReviewService.Start();
                ChatService.Start();
                ExtraditionUnitService.Start();
                MeetupSpawnTracker.Install();
                dir = d;
            }
        }

        /// <summary>Loads secrets.ini from a folder with (true) or without (false) an API key, as Main loads it.</summary>
        public static void Key(bool on)
        {
            Init();
            Secrets.Load(Path.Combine(dir, on ? "ai" : "nokey"));
        }

        /// <summary>The temp-folder path a store was initialised with.</summary>
        public static string Store(string fileName)
        {
            Init();
            return Path.Combine(dir, fileName);
        }

        public static bool Until(Func<bool> cond, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (!cond()) { if (sw.ElapsedMilliseconds > ms) return false; Thread.Sleep(100); }
            return true;
        }

        /// <summary>The first generated person "Tag PersonN" the predicate accepts, added to the recent records (which gives them a phone).</summary>
        public static PedRecord Person(string tag, Func<PedRecord, bool> want)
        {
            for (int i = 0; i < 20000; i++)
            {
                var name = tag + " Person" + i;
                var r = PedRecord.FromIdentity(name, PedRecord.SynthesizeDob(name), PedRecord.SynthesizeGender(name), "Test");
                if (!want(r)) continue;
                RecordsStore.Add(r);
                return r;
            }
            throw new InvalidOperationException("no person for " + tag);
        }

        public static Ped Player => Game.LocalPlayer.Character;

        public static void MovePlayer(Vector3 p)
        {
            if (Player.CurrentVehicle != null && Player.CurrentVehicle.Exists()) Player.CurrentVehicle.Position = p;
            else Player.Position = p;
        }
    }
}
