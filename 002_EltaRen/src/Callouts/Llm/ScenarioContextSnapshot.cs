using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Chat;
using EltaRen.Core;
using EltaRen.Data;
using LSPD_First_Response.Mod.API;
using Rage;

namespace EltaRen.Callouts.Llm
{
    /// <summary>
    /// Captures the current game state the LLM should be aware of before
    /// generating a callout: department + zone + time of day + recent
    /// callout history. Every probe is fail-safe — a missing piece
    /// (e.g. no world position, no recent callouts in the session yet)
    /// leaves the corresponding field empty/unknown and generation
    /// proceeds with whatever's available.
    ///
    /// Note on zone naming: the zone code stored is the game's internal
    /// zone name (e.g. "DOWNT"); the friendly name comes from
    /// ZoneDefinitions.
    /// </summary>
    internal static class ScenarioContextSnapshot
    {
        /// <summary>Build a fresh context for the current moment.</summary>
        public static ScenarioContext Capture(IEnumerable<string> recentCallouts)
        {
            // Every probe below sits in its own try block, so one failing probe leaves only its
            // own field at the ScenarioContext default and later probes still run.
            var ctx = new ScenarioContext();

            // 1. Acting department — read from UserSettings.
            try
            {
                var settings = UserSettingsStore.Snapshot();
                // A null settings snapshot or a null Department becomes an empty string, so the
                // zone lookup below always gets a non-null key.
                ctx.Department = settings?.Department ?? "";
            }
            catch (Exception ex)
            {
                Log.Warn("ScenarioContextSnapshot: dept probe — " + ex.Message);
            }

            // 2. Active callout zones — the per-dept zone config.
            try
            {
                // This depends on step 1 having run first; when the department probe failed, the
                // lookup receives the empty department.
                var cfg = CalloutZoneSettingsStore.EffectiveFor(ctx.Department);
                if (cfg?.Zones != null)
                {
                    // Copy to a fresh list so the LLM-side context isn't
                    // attached to the live store's list.
                    ctx.ActivePatrolZones = cfg.Zones.ToList();
                }
            }
            catch (Exception ex)
            {
                Log.Warn("ScenarioContextSnapshot: zones probe — " + ex.Message);
            }

            // 3. Current GTA zone — where the player is physically.
            //    Uses LSPDFR's Functions.GetZoneAtPosition and
            //    cross-references our ZoneDefinitions table for the
            //    friendly name + region so we can map to LocationKind.
            var playerPos = Vector3.Zero;
            // Steps 3, 7 and 9 all read this flag; without a live player character none of the
            // position-based probes run, and their fields keep their defaults.
            var havePos = false;
            try
            {
                var pc = Rage.Game.LocalPlayer?.Character;
                // Exists() is checked because a character reference can be non-null while its game
                // entity is gone, and reading Position from it would throw.
                if (pc != null && pc.Exists())
                {
                    playerPos = pc.Position;
                    havePos = true;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("ScenarioContextSnapshot: player pos — " + ex.Message);
            }

            if (havePos)
            {
                try
                {
                    var fr = Functions.GetZoneAtPosition(playerPos);
                    var zoneCode = fr?.GameName;  // "DOWNT" / "DAVIS" / "SANDY" etc.
                    if (!string.IsNullOrWhiteSpace(zoneCode))
                    {
                        // The zone code is stored even when ZoneDefinitions has no entry for it;
                        // in that case the friendly name and location kind keep their defaults.
                        ctx.CurrentZoneCode = zoneCode;

                        var zoneInfo = ZoneDefinitions.TryGet(zoneCode);
                        if (zoneInfo != null)
                        {
                            ctx.CurrentZoneFriendly = zoneInfo.FriendlyName ?? "";
                            ctx.CurrentLocationKind = MapRegion(zoneInfo.Region);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("ScenarioContextSnapshot: zone — " + ex.Message);
                }
            }

            // 4. Time of day — in-game clock. Hour+Minute ship to the
            //    prompt as exact time while TimeOfDay stays as the
            //    broad bucket.
            try
            {
                // Hour and minute come from one read of the clock, so the exact time and the
                // TimeOfDay bucket can't straddle a change of hour.
                var nowGta = Rage.World.DateTime;
                ctx.InGameHour   = nowGta.Hour;
                ctx.InGameMinute = nowGta.Minute;
                ctx.CurrentTimeOfDay = TimeOfDayHelper.Classify(nowGta.Hour);
            }
            catch (Exception ex)
            {
                Log.Warn("ScenarioContextSnapshot: time — " + ex.Message);
            }

            // 4b. Weather — current in-game weather state.
            try
            {
                ctx.Weather = Rage.World.Weather.ToString();
            }
            catch (Exception ex)
            {
                Log.Warn("ScenarioContextSnapshot: weather — " + ex.Message);
            }

            // 5. Recent callout names — passed in by the caller.
            //    Keep up to 10 for the LLM.
            if (recentCallouts != null)
            {
                // Blank names are dropped before the cap, so the result holds up to 10 non-blank
                // entries in the caller's order; a null sequence leaves the field at its default.
                ctx.RecentCallouts = recentCallouts
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Take(10)
                    .ToList();
            }

            // 6. Officer title — the form of address used for the player.
            try
            {
                var title = OfficerTitle.Effective();
                if (!string.IsNullOrWhiteSpace(title))
                    ctx.OfficerTitle = title;
            }
            catch (Exception ex)
            {
                Log.Warn("ScenarioContextSnapshot: title — " + ex.Message);
            }

            // 7. Available location categories — which categories of
            //    spawn spots exist within 1500m of the player.
            if (havePos)
            {
                try
                {
                    var availableCats = Spawning.LocationPackStore
                        .CategoriesNear(playerPos, 1500f);
                    // A null or empty result keeps the default rather than storing an empty list.
                    if (availableCats != null && availableCats.Count > 0)
                    {
                        ctx.AvailableLocationCategories = availableCats.ToList();
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("ScenarioContextSnapshot: loc-cats — " + ex.Message);
                }
            }

            // 8. Recent scene_shapes — the LLM uses this to vary its
            //    next scenario.
            try
            {
                ctx.RecentSceneShapes = PreGenCache.RecentSceneShapes();
            }
            catch (Exception ex)
            {
                Log.Warn("ScenarioContextSnapshot: recent-shapes — " + ex.Message);
            }

            // 9. Street name + nearby entity counts — environmental
            //    grounding for the prompt.
            if (havePos)
            {
                try
                {
                    var streetName = World.GetStreetName(playerPos);
                    if (!string.IsNullOrWhiteSpace(streetName))
                        ctx.CurrentStreet = streetName;
                }
                catch (Exception ex)
                {
                    Log.Warn("ScenarioContextSnapshot: street — " + ex.Message);
                }

                try
                {
                    // 50m radius around the player.
                    const float kRadius = 50f;
                    // The flag value is cast from an integer; the Ped type test below still
                    // filters whatever kinds of entity come back.
                    const GetEntitiesFlags kPedFlag = (GetEntitiesFlags)256;
                    var ents = World.GetEntities(playerPos, kRadius, kPedFlag);
                    int count = 0;
                    foreach (var e in ents)
                    {
                        if (e is Ped p)
                        {
                            try
                            {
                                // Each Exists() call gets its own try so an entity that vanishes
                                // mid-loop is skipped instead of aborting the whole count.
                                if (p.Exists()) count++;
                            }
                            catch { /* iteration safety */ }
                        }
                        // Counting stops at 80, so the stored value ranges from 0 to 80 and 80
                        // means "80 or more".
                        if (count >= 80) break;
                    }
                    ctx.NearbyPedCount = count;
                }
                catch (Exception ex)
                {
                    Log.Warn("ScenarioContextSnapshot: ped-count — " + ex.Message);
                }

                try
                {
                    const float kRadius = 50f;
                    // This uses a different flag value from the ped count; only results that pass
                    // the Vehicle type test are counted.
                    const GetEntitiesFlags kVehFlag = (GetEntitiesFlags)255;
                    var ents = World.GetEntities(playerPos, kRadius, kVehFlag);
                    int count = 0;
                    foreach (var e in ents)
                    {
                        if (e is Vehicle v)
                        {
                            try
                            {
                                if (v.Exists()) count++;
                            }
                            catch { }
                        }
                        // The same cap of 80 applies to vehicles.
                        if (count >= 80) break;
                    }
                    ctx.NearbyVehicleCount = count;
                }
                catch (Exception ex)
                {
                    Log.Warn("ScenarioContextSnapshot: veh-count — " + ex.Message);
                }
            }


            return ctx;
        }

        /// <summary>ZoneRegion → prompt-readable LocationKind enum.</summary>
        private static LocationKind MapRegion(ZoneRegion region)
        {
            // Airport is treated as commercial, and the three county and wilderness regions all
            // collapse to Rural; any region not listed falls through to CityStreet.
            switch (region)
            {
                case ZoneRegion.Highway:      return LocationKind.Highway;
                case ZoneRegion.Industrial:   return LocationKind.Industrial;
                case ZoneRegion.Airport:      return LocationKind.CommercialDistrict;
                case ZoneRegion.Wilderness:   return LocationKind.Rural;
                case ZoneRegion.BlaineCounty: return LocationKind.Rural;
                case ZoneRegion.LSCounty:     return LocationKind.Rural;
                case ZoneRegion.LosSantos:    return LocationKind.CityStreet;
                default:                       return LocationKind.CityStreet;
            }
        }
    }
}
