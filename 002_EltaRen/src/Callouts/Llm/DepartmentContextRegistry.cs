/*
 * Supplies per-department scene-generation text for a language-model prompt, drawn from a
 * case-insensitive table of built-in prose that is filled on first use. Both public lookups call
 * EnsureBuilt first and consult the custom departments store before the built-in table, so a
 * user-configured LlmContext overrides built-in prose for the same code. For returns bare prose
 * and ends at the __fallback__ entry when nothing else matches. AsSection wraps a profile in a
 * banner, writes a no-profile notice instead of using the fallback entry, and always appends the
 * shared inference guide. Exceptions from the custom store and the rank-name helper are swallowed,
 * so each lookup drops to its next source instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using EltaRen.Customization;
using EltaRen.Progression;

namespace EltaRen.Callouts.Llm
{
    /// <summary>
    /// Per-agency scene-generation context table. Replaces the blanket
    /// "generate generic crime calls" framing with department-specific guidance
    /// that produces immersive, jurisdictionally-appropriate scenarios.
    /// </summary>
    internal static class DepartmentContextRegistry
    {
        /// <summary>
        /// Set only after Build has finished, inside the lock; the unlocked check in EnsureBuilt
        /// reads it to skip locking once the table exists.
        /// </summary>
        private static bool _initialized;

        /// <summary>Builds the built-in table once, thread-safely.</summary>
        public static void EnsureBuilt()
        {
            // Fast path: once the table has been built, callers return without taking the lock.
            if (_initialized) return;
            lock (_initLock)
            {
                // Checked again under the lock because another caller may have finished Build
                // while this one waited; without this second check a waiting caller would run
                // Build again.
                if (_initialized) return;
                // Build fills _byDept through Add while the lock is held.
                Build();
                // The flag is set after Build, so if Build throws, the flag stays false and the
                // next call tries the build again.
                _initialized = true;
            }
        }

        /// <param name="deptCode">Local department code (e.g. "LSPD", "GAMEWARDEN"),
        /// or null / empty for the fallback.</param>
        /// <returns>
        /// Department prose, in priority order:
        /// 1. User-customized department prose from the custom departments store.
        /// 2. Built-in default for the dept code (the table in Build()).
        /// 3. Generic __fallback__ entry — generic urban-police framing.
        /// </returns>
        public static string For(string deptCode)
        {
            // The table must exist before the built-in lookup and the direct __fallback__ index
            // below.
            EnsureBuilt();

            // Null, empty or whitespace codes skip both the custom store and the table and go
            // straight to the __fallback__ entry.
            if (!string.IsNullOrWhiteSpace(deptCode))
            {
                // 1. User-customized LLM context takes priority
                try
                {
                    // A failure in the store is swallowed by the empty catch below, and the lookup
                    // falls through to the built-in table.
                    var custom = CustomDepartmentsStore.Find(deptCode);
                    // A custom record with a blank LlmContext does not count, so a custom "LSPD"
                    // record holding only a display name still yields the built-in LSPD prose.
                    // When it does count, the result starts with the custom display name and a
                    // user-configured marker line, then a newline and the custom context.
                    if (custom != null && !string.IsNullOrWhiteSpace(custom.LlmContext))
                        return custom.DisplayName + " (user-configured department).\n"
                            + custom.LlmContext;
                }
                catch { }

                // 2. Canonical built-in default
                string prose;
                // Matching ignores case, so "lspd" and "LSPD" hit the same entry; passing the
                // literal "__fallback__" also matches here.
                if (_byDept.TryGetValue(deptCode, out prose))
                    return prose;
            }

            // 3. Generic fallback
            return _byDept["__fallback__"];
        }

        /// <summary>
        /// Build the dept-aware prompt section: name banner + canonical baked-in
        /// profile (if any) + universal agency-type inference guide. The inference
        /// guide gives the LLM the tools to correctly characterize departments
        /// we haven't explicit-tabled — Wildlife agencies, port police,
        /// military installations, federal ecosystems, etc. — by reading the
        /// department name for hints.
        /// </summary>
        public static string AsSection(string deptCode)
        {
            // The table is needed for the canonical lookup after the display name has been
            // resolved.
            EnsureBuilt();

            // Resolve the display name for the header banner. Three-tier fallback:
            //   1. Custom dept (user-overridden, has its own display name)
            //   2. Ranks.DisplayName(deptCode) helper
            //   3. Raw deptCode if all else fails
            string displayName = null;
            // profile stays null unless a custom LlmContext or a built-in entry is found, and null
            // selects the no-profile branch when the section is assembled.
            string profile     = null;
            // True only when the profile came from the custom store; it suppresses the baseline
            // note appended after built-in prose.
            bool   customized  = false;
            try
            {
                // Unlike For, this queries the store even for a null or blank code; any exception
                // is discarded and the remaining tiers take over.
                var c = CustomDepartmentsStore.Find(deptCode);
                if (c != null)
                {
                    // A custom record supplies its display name even without LlmContext; in that
                    // case the built-in profile for the same code can still be used below, and it
                    // gets the baseline note.
                    displayName = c.DisplayName;
                    if (!string.IsNullOrWhiteSpace(c.LlmContext))
                    {
                        profile    = c.LlmContext;
                        customized = true;
                    }
                }
            }
            catch { }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                // Exceptions from the rank helper are discarded, and a blank result is treated the
                // same as a failure.
                try { displayName = Ranks.DisplayName(deptCode); } catch { }
            }
            // Last resort is the raw code. If deptCode is null, displayName stays null, and string
            // concatenation below prints it as empty text.
            if (string.IsNullOrWhiteSpace(displayName)) displayName = deptCode;

            string canonical;
            // Built-in prose is used only when no custom LlmContext was found. The __fallback__
            // entry is never picked here unless the code is literally that key, so an unknown code
            // such as "COASTGUARD" leaves profile null.
            if (profile == null && !string.IsNullOrWhiteSpace(deptCode)
                && _byDept.TryGetValue(deptCode, out canonical))
                profile = canonical;

            // Worked example: AsSection("gamewarden") with no custom record finds GAMEWARDEN
            // case-insensitively. The output is the banner, the profile header, the GAMEWARDEN
            // prose, the baseline note, the inference guide and the end marker. The display name
            // comes from Ranks or is the raw code.
            var sb = new StringBuilder();
            sb.AppendLine("===== YOUR AGENCY (ADAPT TO IT) =====");
            // The raw code is echoed beside the resolved display name; a null code prints as
            // "(code: )".
            sb.AppendLine("This officer is on patrol with: " + displayName + " (code: " + deptCode + ").");
            sb.AppendLine();

            if (profile != null)
            {
                sb.AppendLine("--- Known agency profile ---");
                // Custom context is written exactly as stored; nothing here trims or checks it.
                sb.AppendLine(profile);
                // Only built-in prose gets the baseline note; user-written context is left as the
                // final word on the agency.
                if (!customized)
                {
                    sb.AppendLine();
                    sb.AppendLine("(The above is a baseline — adapt to specifics of this patrol turn.)");
                }
                sb.AppendLine();
            }
            else
            {
                // Reached for codes with neither custom context nor a table entry; the model is
                // pointed at the display name and the guide to infer the agency's scope.
                sb.AppendLine("--- No baked-in profile for this agency ---");
                sb.AppendLine("Use the agency name \"" + displayName + "\" as your primary clue.");
                sb.AppendLine("Apply the AGENCY-TYPE INFERENCE GUIDE below to figure out what");
                sb.AppendLine("calls this agency actually handles.");
                sb.AppendLine();
            }

            // Appended in both branches, so every section carries the guide whether or not a
            // profile was found. Doubled quotes inside the verbatim constant come out as single
            // quote characters in the prompt.
            sb.AppendLine(InferenceGuide);
            sb.AppendLine("===== END AGENCY =====");
            return sb.ToString();
        }

        // ---------------- internals ----------------

        private static void Build()
        {
            // Each entry is a verbatim string, so the source line breaks are kept in the prose and
            // the model sees the description, typical dispatches and exclusions on separate lines.
            Add("LSPD", @"Los Santos Police Department — primary municipal law enforcement for the city of Los Santos. Urban patrol across downtown, entertainment districts, residential neighborhoods, and commercial corridors.
Typical dispatches: theft, burglary, robbery, vandalism, public intoxication, narcotics, domestic disturbances, suspicious persons, vehicle thefts, gang activity, prostitution, loud-music complaints, noise complaints, fights in progress, mental-health checks, fraud, shoplifting, traffic incidents within city limits.
NOT typical: long-distance highway pursuits, wilderness rescues, federal investigations, stranded boaters.");

            // Codes are stored as written here but matched ignoring case through the dictionary
            // comparer, so adding "lssd" later would replace this entry.
            Add("LSSD", @"Los Santos County Sheriff's Department — county-level patrol covering unincorporated Los Santos County areas, court protection, and jail operations.
Typical dispatches: same urban mix as LSPD but emphasizing unincorporated county zones — civil disputes, mid-county property crime, probation-related contacts, court orders, transit incidents, suburban residential calls.
NOT typical: highway-only pursuits, federal investigations.");

            Add("BCSO", @"Blaine County Sheriff's Office — rural and small-town law enforcement covering Sandy Shores, Grapeseed, Paleto Bay, Harmony, and the desert + mountain interior.
Typical dispatches: methamphetamine production / possession, trespassing, livestock issues, ATV / dirt-bike crashes, domestic disputes (often at trailers / rural homes), vehicle break-ins at tourist trailheads, illegal hunting, neighbor disputes, suspicious vehicles parked in remote areas, stolen-property recoveries, intoxicated subjects at bars or roadside, fights at bars / parking lots.
NOT typical: high-rise incidents, mass-transit crimes, downtown urban scenarios.");

            Add("SAHP", @"San Andreas Highway Patrol — state highway and freeway enforcement across the I-1 corridor, Senora Freeway, Great Ocean Highway, Route 68, and other state highways.
Typical dispatches: suspected DUI, reckless driving, speeding, road rage, hit-and-run, stranded motorists, broken-down vehicles, collisions, drug-mule traffic stops, wrong-way drivers, drag-racing complaints, debris in roadway, suspicious vehicles parked on highway shoulders, freeway pedestrians, stolen vehicles on highway, fleeing felons.
NOT typical: residential noise complaints, in-store shoplifting, neighborhood domestics — those route to LSPD / LSSD / BCSO unless the suspect is actively on a state highway.");

            Add("FIB", @"Federal Investigation Bureau — federal investigative agency. Operates at the federal level, not local-patrol level.
Typical dispatches: organized-crime surveillance leads, public-corruption tips, kidnapping reports involving state lines, terrorism-related calls, high-value witness protection, cybercrime, federal-fugitive locates, joint task-force callouts. Calls should feel HIGHER STAKES than municipal patrol.
NOT typical: routine noise complaints, residential disturbances, traffic stops.");

            Add("IAA", @"International Affairs Agency — counterintelligence and foreign-threat operations.
Typical dispatches: foreign-national surveillance, espionage tips, classified-material incidents, embassy-protection details, asset-extraction support, joint-agency operations. Calls should feel intelligence-driven, often vague or unusual.
NOT typical: regular crime.");

            Add("USMS", @"United States Marshals Service — federal fugitive apprehension, witness protection, and judicial security.
Typical dispatches: warrant service for high-priority fugitives, witness-protection transfers, federal-prisoner transport, courthouse security incidents, federal-fugitive locates.
NOT typical: street-level municipal crime.");

            Add("PRK", @"Park Rangers — state park enforcement covering Mount Chiliad, Tongva Hills, Vinewood Hills park areas, beaches, and protected wilderness.
Typical dispatches: illegal camping, hunting violations, hikers in distress, wildlife harassment, ATV trespassing, illegal off-roading, fires in protected areas, suspicious vehicles at trailheads, search-and-rescue support.
NOT typical: urban crime, freeway incidents.");

            // Unlike most entries, STATE carries no NOT typical line, so the model gets no
            // explicit exclusions for it.
            Add("STATE", @"State Police — state-level investigative + patrol agency.
Typical dispatches: highway corridor enforcement, multi-jurisdiction cases, task-force operations, cold-case follow-up, criminal-intelligence leads.
Calls feel slightly more specialized than municipal patrol.");

            // Game Warden — most distinct from generic LLM "police" defaults; needs
            // an explicit wilderness / hunting / fishing scope or the LLM falls back
            // to urban scenarios.
            Add("GAMEWARDEN", @"San Andreas Department of Fish & Wildlife — game warden patrol covering wilderness, rural-county, waterway, and coastal hunting/fishing/wildlife enforcement.
Typical dispatches: illegal hunting (out-of-season deer, poaching), spotlighting, untagged game, illegal fishing (no license, over-limit, illegal gear), unattended campfires, ATV / UTV in restricted areas, off-road in protected wilderness, trespass on hunting club land, illegal bait, dumped carcass, livestock predator calls (mountain lion / coyote), injured or aggressive wildlife in residential, boat without registration on lake, polluting waterway, hunter accidentally shot, lost hunter, search-and-rescue assist, trespasser on game preserve.
Vehicles you'd be dispatched to: ATVs, dirt bikes, pickup trucks with deer in bed, boats, jet-skis. Suspects: hunters, fishermen, off-roaders, hikers, illegal campers.
NOT typical: urban crime, freeway pursuits, downtown disturbances.");

            // PORTPD covers commercial port crime; the HARBORPD entry below covers recreational
            // watercraft and names PORTPD to mark the split.
            Add("PORTPD", @"Port Authority Police — port, marina, harbor, and waterfront enforcement at the Port of Los Santos and adjacent commercial / recreational harbors.
Typical dispatches: vessel trespass at restricted docks, container yard intrusion, cargo theft, smuggling tips at the port, marina disputes, illegal mooring, vessel registration violations, BUI (boating under the influence), suspicious vessel at dock, lost / stolen boat report, abandoned vessel on water, harbor-pollution complaint, fight on pier, suspicious vehicle parked at container yard, longshoreman dispute, picket-line disturbance, fishing-license check at marina, jetty trespass, swimmer in distress near pier.
Vehicles you'd see: boats (small craft, fishing vessels, work boats), commercial trucks (semi-trailers picking up containers), forklifts, harbor patrol craft.
NOT typical: residential calls, freeway, downtown.");

            Add("MILPD", @"Military Police — military-installation security covering Zancudo base, military training ranges, and federal restricted areas. Operates under UCMJ and federal trespass authority.
Typical dispatches: restricted-area intrusion (fence breach), unauthorized person on base, soldier AWOL, off-base misconduct, contractor dispute at gate, vehicle attempting to bypass checkpoint, base personnel DUI, base housing disturbance, barracks fight, larceny of military property, theft from PX, drone over restricted airspace, suspicious surveillance near perimeter, MP backup at gate stop, soldier suicide threat, mental health crisis on base.
Vehicles you'd see: military trucks, Humvees, civilian vehicles attempting gate access, contractor pickups. Suspects: soldiers, contractors, civilians, protestors at gates.
NOT typical: city traffic, off-base civil disturbances unless soldier involved.");

            Add("TRIBALPD", @"Tribal Police — sovereign tribal-nation enforcement on reservation land, casinos, and tribal trust property.
Typical dispatches: domestic disputes on reservation, casino-related theft / altercations, intoxicated patrons leaving casino, suspicious vehicle on reservation back roads, theft from tribal businesses, juvenile curfew on tribal land, drug activity on reservation, ATV / off-road on tribal trust, illegal dumping on tribal land, tribal-member welfare check, treaty-fishing violation, outside-jurisdiction backup request from county sheriff.
Calls feel community-oriented; many calls involve familiar tribal members.");

            Add("UNIVPD", @"University of San Andreas Campus Police — sworn campus law enforcement covering university grounds, dormitories, campus parking, and university-owned property.
Typical dispatches: student fight in dorm, party complaint at frat house, underage drinking at on-campus event, theft from dorm room, suspicious person on campus, hate-graffiti report, mental health welfare check on student, sexual assault report, drug overdose in dorm, vandalism of campus property, bicycle theft, lab-equipment theft, stalking complaint, student suicide threat, parking lot dispute, suspicious vehicle near science buildings, lost student.
Vehicles you'd see: student cars, university shuttles, bikes, scooters.
Suspects: students (often 18-24), some staff, occasional non-affiliated trespassers.");

            Add("AIRPORTPD", @"Los Santos International Airport Police — aviation-property enforcement covering terminals, ramp areas, cargo facilities, and airport perimeter.
Typical dispatches: unattended bag report, suspicious person in terminal, irate passenger dispute, baggage theft, ramp-area trespass, vehicle attempting to follow another through gate, suspicious vehicle near perimeter fence, drone in airspace, missing minor at terminal, intoxicated passenger refused boarding, employee theft, ticket-counter dispute, found firearm in checked luggage, bomb threat, lost child at baggage claim, jet-fuel theft, taxi-driver altercation at curb.
Suspects: travelers, employees, airport-contracted workers, drivers.");

            // The text refers to the PORTPD code, so renaming or removing that entry would leave
            // this contrast pointing at nothing in the table.
            Add("HARBORPD", @"San Andreas Harbor Patrol — small-boat patrol for protected harbors, marinas, and inland waterways. Distinct from PORTPD in scope: harbor patrol handles recreational watercraft and pleasure-boating issues, not commercial port crime.
Typical dispatches: BUI suspicions, no-life-jacket complaints, wake-zone violations, fishing without license, jet-ski reckless operation, abandoned boat in harbor, swimmer in distress, capsized boat, lost-at-sea report, vessel collision, anchor dispute, marina-slip dispute, propeller-strike injury, illegal night fishing, pollution complaint.
Vehicles you'd see: pleasure boats, jet-skis, kayaks, dinghies, fishing skiffs.");

            Add("METROPD", @"Los Santos Metropolitan Transit Police — sworn transit law enforcement on rail, bus, and transit-property assets.
Typical dispatches: fare evasion, panhandler in subway, fight on bus, intoxicated passenger, theft from transit rider, graffiti on transit property, platform jumper / threatened jumper, suspicious package, drug use in subway, passenger-driver dispute, suspicious person on platform, juvenile cutting school riding transit, indecent exposure on train, transit-employee assault, trespass on tracks, person on tracks (suicide threat).
Suspects: riders (full demographic spread), transients, juveniles.");

            Add("BORDERPD", @"Border Enforcement — federal border-area patrol covering deserts, ports of entry, and border highways. Independent of municipal police.
Typical dispatches: foot-traffic in desert (group crossing), abandoned vehicles in border area, drug-mule traffic stops, human-smuggling tips, sensor activation on remote trail, distressed migrants needing water/medical, fugitive locate in border region, suspicious vehicle near border fence, cartel-related leads, remote-camera review of crossing, found backpacks/contraband at trail.
Vehicles: pickups, panel vans, sedans heavy-loaded, ATVs. Suspects: migrants, smugglers, scouts. Calls feel rural, vast distances, often physically isolated.");

            // The __fallback__ entry added after this one must stay, because For indexes it
            // directly and would throw KeyNotFoundException without it.
            Add("CORRECTIONS", @"San Andreas Department of Corrections / Probation — community-supervision and parole/probation officers. Sworn limited-authority enforcement.
Typical dispatches: probationer welfare check, suspected probation violation, address verification at parolee residence, GPS-monitor alert, missed-curfew report, fugitive parole-absconder pickup, joint patrol with municipal PD on warrant service, drug-screen failure follow-up, residential home check, association-with-felons violation, possession-of-firearm violation at parolee home.
Suspects: probationers, parolees, their family members. Calls are typically scheduled or appointment-based — more deliberate than reactive.");

            // Anything that misses the table falls through to __fallback__ and the
            // model treats the call as a generic urban callout.
            Add("__fallback__", @"Local police patrol — generic municipal law enforcement. Handles the full mix of city/suburban dispatches: thefts, disturbances, suspicious persons, domestics, noise complaints, traffic incidents, public intoxication, vandalism, narcotics.");
        }

        /// <summary>Internal Add — called only from Build.</summary>
        private static void Add(string code, string prose)
        {
            // A blank code or blank prose is silently ignored rather than stored.
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(prose)) return;
            // Indexer assignment rather than Dictionary.Add: a repeated code replaces the earlier
            // prose instead of throwing, and codes that differ only in case collide because of the
            // comparer.
            _byDept[code] = prose;
        }

        /// <summary>
        /// Lock object guarding the one-time Build in EnsureBuilt.
        /// </summary>
        private static readonly object _initLock = new object();
        /// <summary>
        /// Maps department code to prose using OrdinalIgnoreCase, so lookups from For and AsSection
        /// ignore letter case; it is written only from Build through Add.
        /// </summary>
        private static readonly Dictionary<string, string> _byDept =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Universal agency-type inference guide. Tells the LLM how to characterize
        /// unfamiliar departments based on the agency name and visible
        /// context, regardless of whether we have explicit dept-specific prose.
        /// </summary>
        private const string InferenceGuide = @"===== AGENCY-TYPE INFERENCE GUIDE =====
Generate scenarios THIS AGENCY would ACTUALLY be dispatched to. Match
scenario_type, dispatch_text, scene_shape, location_category, ped activities
(scenario_anim), and vehicle types to the agency's real-world mission.

If the agency name suggests WILDLIFE / GAME / FISH / CONSERVATION / FORESTRY /
PARKS / RANGER / OUTDOOR / HUNTING:
  Calls → poaching, illegal hunting (out-of-season, untagged), illegal fishing
    (no license, over-limit), ATV/UTV in restricted areas, illegal camping or
    campfires, trespass on game/hunting club land, dumped carcasses, livestock
    predator calls, injured/aggressive wildlife in residential, boat without
    registration, polluting waterway, lost hiker, hunter accidentally shot.
  Vehicles → ATVs, dirt bikes, pickup trucks (often with deer in bed), boats,
    jet-skis. Suspects → hunters, fishermen, off-roaders, hikers, campers.
  Scenarios anims → WORLD_HUMAN_STAND_FISHING, WORLD_HUMAN_HANG_OUT_STREET,
    WORLD_HUMAN_SMOKING, WORLD_HUMAN_TOURIST_MAP, WORLD_HUMAN_BUM_STANDING.
  AVOID → urban crime, freeway pursuits, downtown disturbances.

If the agency name suggests PORT / HARBOR / MARINE / COAST / WATERWAY / VESSEL /
DOCK / PIER / NAUTICAL:
  Calls → vessel inspection, dock intrusion, container yard theft, smuggling
    tips, BUI, fishing-license check, illegal mooring, marina dispute, harbor
    pollution, longshoreman dispute, fight on pier, swimmer in distress,
    abandoned boat, vessel collision.
  Vehicles → boats, jet-skis, kayaks, harbor patrol craft, semi-trucks at
    container yards. Suspects → boaters, fishermen, dock workers, smugglers.
  AVOID → residential calls, freeway, suburban.

If the agency name suggests MILITARY / BASE / MP / ARMY / NAVY / AIR FORCE /
MARINE CORPS / NAVAL / DEFENSE / INSTALLATION / GARRISON:
  Calls → restricted-area intrusion, fence breach, gate-check dispute, AWOL
    soldier, barracks fight, off-base soldier misconduct, contractor dispute,
    base-housing disturbance, suspicious vehicle at perimeter, drone in
    restricted airspace, soldier DUI, MP backup at gate stop.
  Vehicles → military trucks, Humvees, civilian vehicles at gates,
    contractor pickups. Suspects → soldiers, contractors, civilians,
    protestors. AVOID → off-base civil unless soldier involved.

If the agency name suggests HIGHWAY / FREEWAY / TROOPER / TRAFFIC / STATE
PATROL / STATE POLICE / INTERSTATE:
  Calls → suspected DUI, reckless driving, speeding, road rage, hit-and-run,
    stranded motorists, freeway collisions, wrong-way drivers, drag-racing
    complaints, debris in roadway, freeway pedestrian, stolen vehicle on
    highway. AVOID → noise complaints, in-store shoplifting, neighborhood
    domestics.

If the agency name suggests TRANSIT / METRO / BUS / RAIL / SUBWAY / TRAIN:
  Calls → fare evasion, panhandler on subway, fight on bus, intoxicated
    passenger, theft from transit rider, graffiti on transit property,
    platform jumper / threatened jumper, suspicious package, drug use on
    subway, passenger-driver dispute, transit-employee assault, trespass
    on tracks, person on tracks.

If the agency name suggests AIRPORT / AVIATION:
  Calls → unattended bag, suspicious person in terminal, irate passenger,
    baggage theft, ramp trespass, suspicious vehicle near perimeter, drone
    in airspace, missing minor, intoxicated passenger refused boarding,
    employee theft, ticket-counter dispute, found firearm in luggage, lost
    child at baggage claim.

If the agency name suggests CAMPUS / UNIVERSITY / COLLEGE / SCHOOL:
  Calls → student fight in dorm, party complaint at frat house, underage
    drinking, theft from dorm, suspicious person on campus, hate graffiti,
    mental-health welfare check on student, sexual assault, drug overdose
    in dorm, bicycle theft, stalking complaint, parking lot dispute,
    suspicious vehicle, lost student.

If the agency name suggests K9 / TRACKER / SEARCH AND RESCUE / SAR:
  Calls → tracking fleeing suspects, lost-person searches, narcotics search
    assist, cadaver detection, building search assist. Usually called AS
    ASSIST to a primary unit. Calls feel BACKUP-flavored.

If the agency name suggests DEA / NARCOTICS / DRUG ENFORCEMENT / VICE:
  Calls → drug distribution leads, surveillance target meets, undercover
    buys gone wrong, drug-house intrusion, dealer intercepts, prostitution
    stings, money-laundering tips, dealer's-house parolee-violation backup.
  Suspects → mid-level dealers, junkies, runners, smugglers.

If the agency name suggests ICE / IMMIGRATION / CUSTOMS / BORDER / CBP /
BORTAC / HSI:
  Calls → desert foot traffic, abandoned vehicles in border areas, sensor
    activation, distressed migrants needing water/medical, drug-mule traffic
    stops, smuggler intercepts, fugitive locate in border region.
  Vehicles → pickups, heavily-loaded panel vans, sedans. Suspects → migrants,
    smugglers, scouts.

If the agency name suggests FEDERAL / FBI / FIB / IAA / FED / BUREAU:
  Calls → organized-crime surveillance, public-corruption tips, kidnapping
    (interstate), terrorism leads, high-value witness protection, cybercrime,
    federal-fugitive locates, joint task force callouts. Higher stakes than
    municipal.

If the agency name suggests MARSHALS / USMS / FUGITIVE RECOVERY:
  Calls → high-priority warrant service, witness-protection transfers,
    federal-prisoner transport, courthouse security incidents, federal
    fugitive locates.

If the agency name suggests TRIBAL / NATION / RESERVATION / INDIGENOUS:
  Calls → reservation domestics, casino-related theft / altercations,
    intoxicated casino patrons, suspicious vehicle on reservation back
    roads, juvenile curfew, treaty-fishing violation, drug activity on
    reservation, ATV on tribal trust.

If the agency name suggests CORRECTIONS / PROBATION / PAROLE / SUPERVISION /
DOC:
  Calls → probationer welfare check, suspected violation, address
    verification at parolee residence, GPS-monitor alert, missed-curfew,
    fugitive parole-absconder pickup, joint warrant service, drug-screen
    failure follow-up, possession-of-firearm at parolee home.

If the agency name suggests SHERIFF / COUNTY:
  Calls → rural/suburban mix — domestic disputes, mid-county property
    crime, civil disputes, court orders, transit incidents, ATV/dirt-bike
    crashes, trailer-park calls.

If the agency name suggests CITY / MUNICIPAL / METRO / METROPOLITAN /
POLICE / PD (with no other qualifier):
  Standard urban patrol — theft, burglary, robbery, vandalism, public
  intoxication, narcotics, domestics, suspicious persons, vehicle theft,
  shoplifting, noise complaints, fights, mental-health checks.

If the agency name DOESN'T cleanly match any of the above:
  Use the WORDS in the agency name as your clue. ""Naval Investigative
  Service"" → naval base investigations. ""Wildlife Northwest"" → wildlife
  enforcement in the northwest region. ""Coastal Border Patrol"" → coastal
  border + smuggling. ""Riverside K9"" → K9 unit operating along
  rivers. Combine the name's words with reasonable inference about scope.

RULE: A Game Warden call MUST NOT involve a downtown bar fight. A Port
Police call MUST NOT involve a forest poacher. A Military Police call
MUST NOT involve highway DUI on a public freeway. The agency's identity
constrains the scene.
===== END INFERENCE GUIDE =====";
    }
}
