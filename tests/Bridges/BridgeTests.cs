using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using EltaRen.Activity;
using EltaRen.Callouts;
using EltaRen.Chat;
using EltaRen.Core;
using EltaRen.Data;
using EltaRen.Evidence;
using EltaRen.Integration;
using EltaRen.UI.Html;
using EltaRen.Weapons;
using NexusDispatch.ExternalFunctions;
using NexusDispatch.Handlers;
using PolicingRedefined.API;
using PolicingRedefined.Interaction.Assets;
using Rage;
using Xunit;
using Events = NexusDispatch.API.Events;

namespace Tests.Bridges
{
    /// <summary>Bridge jobs, with both parts loaded and on duty as the host runs them (see <see cref="HostDomain"/>).</summary>
    [Collection("servers")]
    public class BridgeTests : IClassFixture<HostDomain>
    {
        private readonly HostDomain host;
        public BridgeTests(HostDomain host) { this.host = host; }

        private void InHost(string step, params object[] args) => host.Run<object>(typeof(BridgeSteps), step, args);

        [Theory]
        [InlineData(100, true)]
        [InlineData(0, false)]
        public void PedCheckPushesALookupIntoEltaRensQueueWhenTheMdtRollWins(int chance, bool pushed) => InHost(nameof(BridgeSteps.PedCheck), chance, pushed);

        [Fact]
        public void SupervisorRequestReachesEltaRensChatSupervisor() => InHost(nameof(BridgeSteps.Supervisor));

        [Fact]
        public void PrPatDownAndArrestLandInRecordsEvidenceAndWeapons() => InHost(nameof(BridgeSteps.PrPatDownAndArrest));

        [Fact]
        public void PrVehicleSearchItemsAddedAfterTheBagShrankAreCaptured() => InHost(nameof(BridgeSteps.PrVehicleSearchAfterShrink));

        [Fact]
        public void StpPatDownLandsItsItemsAsEvidenceAndFirearmsAsWeapons() => InHost(nameof(BridgeSteps.StpPatDown));

        [Fact]
        public void ActionWaitingOnTheStandbyAnswerHoldsUpNoOtherAction() => InHost(nameof(BridgeSteps.StandbyThenFightThenYes));

        [Fact]
        public void AcceptActionAcceptsTheCalloutOnOffer() => InHost(nameof(BridgeSteps.AcceptCallout));

        [Fact]
        public void BackendSetToStopThePedStopsListeningToPolicingRedefined() => InHost(nameof(BridgeSteps.BackendSwitch));

        // The bridges' rules for a search item. They run in the host domain too: PolicingRedefined loaded into the test domain
        // from the test folder would not be listed by GetAllUserPlugins for the other tests (see NexusFixture).
        [Theory]
        [InlineData("gun", "~r~Pistol~s~", true, "MISSING_SERIAL", "SN1", "NONE", "Pistol|Weapon|stolen; scratched SN")]
        [InlineData("gun", "Revolver", false, "REGISTERED", "SN7", "NONE", "Revolver|Weapon|SN SN7")]
        [InlineData("weapon", "~o~Knife~s~", false, "REGISTERED", null, "NONE", "Knife|Weapon|")]
        [InlineData("drug", "~r~meth~s~", false, "REGISTERED", null, "METH", "meth|Drug|METH")]
        [InlineData("drug", "powder", false, "REGISTERED", null, "NONE", "powder|Drug|")]
        [InlineData("item", "~g~$40~s~ Cash", false, "REGISTERED", null, "NONE", "$40 Cash|Currency|")]
        [InlineData("item", "Syringe", false, "REGISTERED", null, "NONE", "Syringe|Paraphernalia|")]
        [InlineData("item", "Wallet", false, "REGISTERED", null, "NONE", "Wallet|Property|")]
        [InlineData("item", "~g~~s~", false, "REGISTERED", null, "NONE", null)]
        public void PrItemBecomesEvidenceByItsClassThenItsName(string kind, string value, bool stolen, string state, string sn, string drug, string expected)
        {
            Assert.Equal(expected, host.Run<string>(typeof(BridgeSteps), nameof(BridgeSteps.PrEvidence), kind, value, stolen, state, sn, drug));
        }

        [Theory]
        [InlineData("gun", "Pistol", true, "MISSING_SERIAL", "SN1", "ScratchedSN|")]
        [InlineData("gun", "Pistol", true, "REGISTERED", "SN2", "Stolen|SN2")]
        [InlineData("gun", "Pistol", false, "UNREGISTERED", "SN3", "Clean|SN3")]
        [InlineData("item", "~r~9mm Pistol~s~", false, "REGISTERED", null, "synthesised from 9mm Pistol")]
        [InlineData("weapon", "Switchblade Knife", false, "REGISTERED", null, null)]
        [InlineData("item", "Wallet", false, "REGISTERED", null, null)]
        public void PrFirearmsAreCataloguedWithPrStatusAndGenericGunNamesAreSynthesised(string kind, string value, bool stolen, string state, string sn, string expected)
        {
            Assert.Equal(expected, host.Run<string>(typeof(BridgeSteps), nameof(BridgeSteps.PrWeapon), kind, value, stolen, state, sn));
        }

        [Fact]
        public void StpMintsOnlyFirearmsAndTheSameGunOnTheSamePersonAlwaysRollsTheSame() => InHost(nameof(BridgeSteps.StpWeapon));

        [Theory]
        [InlineData(1593441988u, "Combat Pistol")]
        [InlineData(984333226u, "Heavy Shotgun")]
        [InlineData(2828843422u, "Musket")]
        public void GunThePlayerPicksUpIsCataloguedUnderItsOwnModel(uint hash, string model)
        {
            Assert.Equal(model, host.Run<string>(typeof(BridgeSteps), nameof(BridgeSteps.GroundPickup), hash));
        }

        [Fact]
        public void StpMetadataSplitsIntoItemsKeepingTheirColourAndCategory()
        {
            var items = StpMetadataParser.Parse("~r~pistol~s~,~g~wallet~s~,~o~glass pipe~s~,~r~cocaine~s~");
            Assert.Equal(new[] { "pistol|r|Weapon", "wallet|g|Currency", "glass pipe|o|Paraphernalia", "cocaine|r|Drug" },
                items.Select(i => i.Name + "|" + i.Color + "|" + i.SuggestedCategory));
        }

        /// <summary>NPCAI's action line, written to the host's log in two pieces with a scan of the log between them, is still captured.</summary>
        [Fact]
        public void NpcaiActionLineWrittenAcrossTwoScansIsCaptured()
        {
            const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;
            string log = Path.Combine(Path.GetTempPath(), "npcai-" + Guid.NewGuid().ToString("N") + ".log");
            File.WriteAllText(log, "");
            typeof(NpcaiBridge).GetField("_logPath", Static).SetValue(null, log);
            typeof(NpcaiBridge).GetField("_lastReadPosition", Static).SetValue(null, 0L);
            var scan = typeof(NpcaiBridge).GetMethod("ScanForNewEvents", Static);
            _ = Lines.All;   // capture what the host prints from here on
            File.AppendAllText(log, "[NPC] Executing action: id_check on PED ");
            scan.Invoke(null, null);
            File.AppendAllText(log, "7a3f1\n");
            scan.Invoke(null, null);
            Assert.NotNull(Lines.WaitFor(1000, "NPCAI bridge: id_check on PED handle 0x7A3F1"));
        }
    }

    /// <summary>Test steps that run inside the host domain.</summary>
    internal static class BridgeSteps
    {
        private static Ped NearPed() => new Ped("a_m_y_hipster_01", Game.LocalPlayer.Character.GetOffsetPositionFront(2f), 0f);

        internal static string Strip(string s) => Regex.Replace(s ?? "", "~[a-zA-Z]+~", "").Trim();

        private static readonly PedRecord Carrier = PedRecord.FromIdentity("Rule Carrier", new DateTime(1990, 1, 2), LSPD_First_Response.Gender.Male, "Search");

        /// <summary>A search item (typed object: no signature here names a stand-in type, which test discovery would load into the test domain).</summary>
        private static object Item(string kind, string value, bool stolen, string state, string sn, string drug = "NONE")
        {
            switch (kind)
            {
                case "gun": return new FirearmItem { Value = value, IsStolen = stolen, FirearmState = (EFirearmState)Enum.Parse(typeof(EFirearmState), state), FirearmSn = sn };
                case "weapon": return new WeaponItem { Value = value };
                case "drug": return new DrugItem { Value = value, DrugType = (EDrugType)Enum.Parse(typeof(EDrugType), drug) };
                default: return new SearchItem { Value = value };
            }
        }

        public static string PrEvidence(string kind, string value, bool stolen, string state, string sn, string drug)
        {
            var e = PolicingRedefinedBridge.ToEvidenceItem((SearchItem)Item(kind, value, stolen, state, sn, drug), "ped|1", "PR Pat-down");
            return e == null ? null : e.ItemName + "|" + e.Category + "|" + e.Notes;
        }

        public static string PrWeapon(string kind, string value, bool stolen, string state, string sn)
        {
            var w = PolicingRedefinedBridge.TryMintWeaponRecord((SearchItem)Item(kind, value, stolen, state, sn), Carrier, "PR Pat-down");
            if (w == null) return null;
            Assert.Equal((Carrier.IdentityKey, "PR Pat-down"), (w.DiscoveredFromPedId, w.DiscoveredVia));
            return w.Notes == "PR generic-item synthesis from \"9mm Pistol\"" ? "synthesised from 9mm Pistol" : w.Status + "|" + w.SerialNumber;
        }

        public static object StpWeapon()
        {
            StpMetadataParser.ParsedItem P(string name, string cat) => new StpMetadataParser.ParsedItem { Name = name, Color = "r", SuggestedCategory = cat };
            Assert.Null(StopThePedBridge.TryMintStpWeapon(P("switchblade", "Weapon"), Carrier, "STP Pat-down"));
            Assert.Null(StopThePedBridge.TryMintStpWeapon(P("pistol", "Property"), Carrier, "STP Pat-down"));
            var a = StopThePedBridge.TryMintStpWeapon(P("pistol", "Weapon"), Carrier, "STP Pat-down");
            var b = StopThePedBridge.TryMintStpWeapon(P("pistol", "Weapon"), Carrier, "STP Pat-down");
            Assert.Equal((a.Status, a.SerialNumber, a.OwnerName), (b.Status, b.SerialNumber, b.OwnerName));
            Assert.Equal((Carrier.IdentityKey, "STP severity r"), (a.DiscoveredFromPedId, a.Notes));
            return null;
        }

        public static string GroundPickup(uint hash)
        {
            int before = WeaponsStore.All().Count(w => w.DiscoveredVia == "Ground Pickup");
            Game.LocalPlayer.Character.Inventory.GiveNewWeapon(hash, 30, false);
            HostAgent.Until(() => WeaponsStore.All().Count(w => w.DiscoveredVia == "Ground Pickup") > before, 5000);
            return WeaponsStore.All().Where(w => w.DiscoveredVia == "Ground Pickup").OrderByDescending(w => w.DiscoveredAt).FirstOrDefault()?.Model;
        }

        public static object PedCheck(int chance, bool pushed)
        {
            Assert.True(MdtBridge.IsAvailable);
            var ped = NearPed();
            int old = ConfigHandler.MdtPushChance, before = DispatchQueue.Count;
            ConfigHandler.MdtPushChance = chance;
            HostAgent.ClearLines();
            try
            {
                Events.FireActionEvent("pedcheck");
                if (pushed)
                {
                    Assert.NotNull(HostAgent.WaitFor(5000, "pedcheck pushed to EltaRen"));
                    Assert.True(HostAgent.Until(() => DispatchQueue.Count == before + 1, 5000));
                    var entry = DispatchQueue.PeekNext();
                    var rec = RecordsStore.FindByPed(ped);
                    Assert.Equal((DispatchQueue.LookupKind.Ped, rec.IdentityKey, "Dispatch Push"), (entry.Kind, entry.IdentityKey, rec.ContactType));
                }
                else
                {
                    Assert.NotNull(HostAgent.WaitFor(5000, "pedcheck: MdtPushChance=0 -> normal dispatch"));
                    Thread.Sleep(1000);
                    Assert.Equal(before, DispatchQueue.Count);
                }
            }
            finally { ConfigHandler.MdtPushChance = old; ped.Delete(); }
            return null;
        }

        public static object Supervisor()
        {
            Assert.True(MdtBridge.IsSupervisorBridgeAvailable);
            HostAgent.ClearLines();
            Events.FireActionEvent("supervisor");
            Assert.NotNull(HostAgent.WaitFor(5000, "supervisor requested", "via MDT: True"));
            string officer = BridgeApi.CachedOfficerNameForExternal();
            ChatMessage[] Thread(ChatSupervisor s) => ChatThreadStore.GetThread(officer, s.PersonaId).ToArray();
            var sup = ChatRoster.ForOfficer(officer).Single(s => Thread(s).Any(m => m.From == "officer" && m.Body == "Requesting you on scene: requested over the radio"));
            Assert.True(HostAgent.Until(() => Thread(sup).Last().From == sup.PersonaId, 8000));   // the supervisor answers on the chat
            return null;
        }

        public static object StandbyThenFightThenYes()
        {
            HostAgent.ClearLines();
            Events.FireActionEvent("answer_standby_no");   // the standby answer waits 5-10 s
            Events.FireActionEvent("fight");
            Assert.NotNull(HostAgent.WaitFor(4000, "Is backup required?"));
            Events.FireActionEvent("yes");
            Assert.NotNull(HostAgent.WaitFor(4000, "responding Code2"));
            return null;
        }

        public static object AcceptCallout()
        {
            HostAgent.ClearLines();
            LSPD_First_Response.StandIn.HostCommands.Callout("offer", "Suspicious Persons Report (Phase 0)");
            Events.FireActionEvent("accept");
            Assert.NotNull(HostAgent.WaitFor(5000, "PhaseZeroSuspiciousPersonCallout: accepted"));
            Assert.True(HostAgent.Until(() => CalloutTracker.Current?.Status == "Accepted", 3000), HostAgent.Tail());
            LSPD_First_Response.StandIn.HostCommands.Callout("end");
            return null;
        }

        public static object PrPatDownAndArrest()
        {
            Ped ped = null;
            FirearmItem gun = null;
            for (int i = 0; i < 200 && gun == null; i++)
            {
                ped?.Delete();
                ped = NearPed();
                gun = SearchItemsAPI.GetPedSearchItems(ped).OfType<FirearmItem>().FirstOrDefault(f => f.FirearmState != EFirearmState.MISSING_SERIAL);
            }
            var items = SearchItemsAPI.GetPedSearchItems(ped);
            PedAPI.SetPedResistanceChance(ped, 0);

            PolicingRedefined.Commands.PRPatDown();
            var rec = RecordsStore.FindByPed(ped);
            Assert.Equal("Search", rec.ContactType);
            var evidence = EvidenceStore.ForPed(rec.IdentityKey);
            Assert.Equal(items.Select(i => Strip(i.Value)).Distinct().OrderBy(n => n), evidence.Select(e => e.ItemName).OrderBy(n => n));
            Assert.All(evidence, e => Assert.Equal("PR Pat-down", e.Source));
            Assert.Equal("Weapon", evidence.Single(e => e.ItemName == Strip(gun.Value)).Category);
            var weapon = WeaponsStore.ForPed(rec.IdentityKey).Single(w => w.SerialNumber == gun.FirearmSn);
            Assert.Equal((gun.IsStolen ? WeaponStatus.Stolen : WeaponStatus.Clean, "PR Pat-down"), (weapon.Status, weapon.DiscoveredVia));

            PolicingRedefined.Commands.PRArrest();
            Assert.Equal("Arrest", RecordsStore.FindByPed(ped).ContactType);
            Assert.Contains(ActivityLog.All(), a => a.Type == "arrest_logged" && a.PedId == rec.IdentityKey);
            ped.Delete();
            return null;
        }

        /// <summary>PR's bag for a stopped car holds two items, is emptied, then gets one new item: the poller captures it.</summary>
        public static object PrVehicleSearchAfterShrink()
        {
            var veh = new Vehicle("police", Game.LocalPlayer.Character.GetOffsetPositionFront(5f), 0f);
            var bags = (System.Collections.Generic.Dictionary<uint, System.Collections.Generic.List<SearchItem>>)typeof(SearchItemsAPI)
                .GetField("Vehicles", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            void Bag(params string[] values) { lock (bags) bags[veh.Handle.Value] = values.Select(v => new SearchItem { Value = v + " " + veh.LicensePlate }).ToList(); }
            try
            {
                Bag("Keys", "Wallet");
                Thread.Sleep(1500);
                Bag();
                Thread.Sleep(1500);
                HostAgent.ClearLines();
                Bag("Crowbar");
                Assert.NotNull(HostAgent.WaitFor(5000, "PR vehicle search captured 1 item(s)"));
            }
            finally { lock (bags) bags.Remove(veh.Handle.Value); veh.Delete(); }
            return null;
        }

        public static object StpPatDown()
        {
            var ped = NearPed();
            StopThePed.API.Events.STPPatDown();
            string[] names = ((string)ped.Metadata.searchPed).Split(',').Select(Strip).Where(n => n.Length > 0).Distinct().ToArray();
            var rec = RecordsStore.FindByPed(ped);
            Assert.Equal("Search", rec.ContactType);
            Assert.Equal(names.OrderBy(n => n), EvidenceStore.ForPed(rec.IdentityKey).Where(e => e.Source == "STP Pat-down").Select(e => e.ItemName).OrderBy(n => n));
            // Of the stand-in's items only "pistol" is a firearm ("switchblade" is a weapon, not a gun).
            Assert.Equal(names.Contains("pistol") ? 1 : 0, WeaponsStore.ForPed(rec.IdentityKey).Count(w => w.DiscoveredVia == "STP Pat-down"));
            ped.Delete();
            return null;
        }

        public static object BackendSwitch()
        {
            UserSettingsStore.Update(s => s.InteractionBackend = "StopThePed");
            try
            {
                Assert.NotNull(HostAgent.WaitFor(2000, "Interaction backend: StopThePed (STP=on, PR=off/missing)"));
                var ped = NearPed();
                PolicingRedefined.Commands.PRPatDown();
                PolicingRedefined.Commands.PRArrest();
                Assert.Null(RecordsStore.FindByPed(ped));
                StopThePed.API.Events.STPPatDown();
                Assert.Equal("Search", RecordsStore.FindByPed(ped).ContactType);
                ped.Delete();
            }
            finally { UserSettingsStore.Update(s => s.InteractionBackend = "Both"); }
            return null;
        }
    }
}
