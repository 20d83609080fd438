/*
 * Assembles the two chat messages sent to the OpenAI client when a freeform callout scenario is
 * requested. Build appends a fixed sequence of sections to one StringBuilder for the system
 * message and writes the live patrol state into a second builder for the user message. The system
 * sections are the fixed rules, the agency text, an optional specialty-shell seed, the template
 * fragment, the zone character, the JSON output contract and the variation limits. Sections that
 * depend on ScenarioContext read its department, zone, hour, recent history, traffic counts and
 * location categories. Missing or empty values mostly cause a section or line to be skipped, or
 * fall back to 'any' or 'Unknown'. The class holds no state, so each call builds its text from
 * scratch.
 */
using System;
using System.Collections.Generic;
using System.Text;
using static EltaRen.Reports.OpenAiClient;

namespace EltaRen.Callouts.Llm
{
    /// <summary>
    /// Builds the OpenAI chat messages for a freeform scenario-card generation call.
    /// The system prompt carries the GTA V context-pack and the response shape;
    /// the user prompt carries the live patrol context.
    /// </summary>
    internal static class ScenarioPromptBuilder
    {
        /// <summary>
        /// Produces the message pair for a fresh freeform scenario generation.
        /// </summary>
        public static List<Message> Build(CalloutTemplate template, ScenarioContext context)
        {
            // Both builders are local to this call. The system text is appended in the fixed order
            // below, so each section sits directly under the one before it in the prompt the model
            // reads.
            var sb = new StringBuilder();
            // The preamble is fixed text and takes no context, so every system prompt opens
            // identically.
            AppendSystemPreamble(sb);
            // Agency text comes second and is fetched by department name, which is null when
            // context is null.
            AppendAgencyBlock(sb, context);
            // The shell seed may add nothing at all. It appends only when the registry returns a
            // shell, and it swallows any exception it meets.
            AppendShellSeed(sb, context);
            // A caller's template adds its prompt fragment, so the plan is generated for that template.
            if (template != null) { sb.AppendLine(template.PromptFragment); sb.AppendLine(); }
            // The zone block and the output contract follow the template fragment. As a result,
            // the schema and shape rules are the last fixed material before the variation limits.
            AppendZoneBlock(sb, context);
            AppendOutputShape(sb);
            // Variation limits come last in the system text. They depend on the recent-history
            // lists in context and may add zero, one or two blocks.
            AppendVariationDirective(sb, context);

            // The user message carries only the live patrol state, kept apart from the rules in
            // the system message.
            var user = new StringBuilder();
            // Unlike the system sections, this one reads context members without null checks, so
            // Build needs a non-null context to finish.
            AppendPatrolContext(user, context);

            // Returns exactly two messages in system-then-user order, using the chat role strings
            // of the OpenAI API.
            return new List<Message>
            {
                new Message { role = "system", content = sb.ToString() },
                new Message { role = "user", content = user.ToString() },
            };
        }

        // -----------------------------------------------------------------
        // Section builders
        // -----------------------------------------------------------------

        // Scenario-shell seed mode — restore specialty-shell injection
        // that the freeform pivot disabled. Picks one shell from the
        // SpecialtyPlaybookRegistry pool weighted by current zone+time+department,
        // hands it to the LLM as a CREATIVE SEED. The LLM retains full freedom
        // to invent peds/vehicles/dispatch — the shell names a shape, not a
        // mandated outcome.
        private static void AppendShellSeed(StringBuilder sb, ScenarioContext context)
        {
            // A throw from the hint mapping or the registry roll is swallowed by the empty catch
            // below, so the build continues without a seed block instead of failing.
            try
            {
                // With a null context every input degrades: department becomes null, the zone hint
                // becomes 'any', and the hour becomes -1, which the time mapper also turns into
                // 'any'.
                string dept = context?.Department;
                // The zone code is reduced to one of the coarse hints highway, beach, park, rural
                // or city, or to 'any', before it is passed to the registry roll.
                string locationHint = MapZoneToLocationHint(context?.CurrentZoneCode);
                // -1 lies outside 0-23, so a missing context maps to 'any' rather than to night or
                // day.
                string timeHint = MapHourToTimeHint(context?.InGameHour ?? -1);
                // The fourth argument is passed as null. The returned shell, if any, supplies
                // every value printed in the block below.
                SpecialtyShell shell = SpecialtyPlaybookRegistry.Roll(dept, locationHint, timeHint, null);

                // No shell means no block, and the prompt moves straight on to the template
                // fragment.
                if (shell == null) { return; }

                // The block prints the shell's id, title, priority code and synopsis. It then adds
                // rules telling the model to treat the synopsis as a shape to vary, not as an
                // outcome.
                sb.AppendLine("=== SCENARIO SEED (creative starting point — vary widely) ===");
                sb.AppendLine($"Shell id:       {shell.Id}");
                sb.AppendLine($"Shell title:    {shell.Title}");
                // PriorityCode is printed after the word Code, so a value of 2 reads 'Suggested
                // code: Code 2'.
                sb.AppendLine($"Suggested code: Code {shell.PriorityCode}");
                sb.AppendLine("Synopsis:");
                // The synopsis is indented two spaces on its own line. A null synopsis yields just
                // the two spaces, because C# string concatenation treats null as empty.
                sb.AppendLine("  " + shell.Synopsis);
                sb.AppendLine();
                sb.AppendLine("RULES for using this seed:");
                sb.AppendLine("- The synopsis describes the SHAPE of the call, not the outcome.");
                sb.AppendLine("- Invent the cast, the hidden truth, the mood, the resolution.");
                sb.AppendLine("- Mutate any concrete detail that conflicts with the zone or time.");
                // This rule refers to the recent-calls list that AppendVariationDirective prints
                // later in the same system prompt. It lets the model drop the seed when the seed
                // repeats a recent scenario_type.
                sb.AppendLine("- You may swap the shell for a related shape if the player has just");
                sb.AppendLine("  seen this exact scenario_type in the recent-calls exclusion list.");
                // The closing marker and trailing blank line keep the seed visibly separate from
                // the template fragment that Build appends next.
                sb.AppendLine("=== END SCENARIO SEED ===");
                sb.AppendLine();
            }
            catch
            {
                // Best-effort — if the registry isn't loaded, just skip.
            }
        }

        /// <summary>
        /// Tests run in a fixed order and the first match wins. For example, 'SANDY' returns
        /// 'beach' because the beach test runs before the rural test, and 'ZP_ORT' returns 'park'
        /// for the same reason.
        /// </summary>
        private static string MapZoneToLocationHint(string zoneCode)
        {
            // Null, empty or whitespace codes yield 'any' before case conversion, so
            // ToUpperInvariant is never called on null.
            if (string.IsNullOrWhiteSpace(zoneCode)) { return "any"; }
            // Upper-casing with the invariant culture makes every comparison below
            // case-insensitive and independent of the machine's locale; 'sanand' matches 'SANAND'.
            string z = zoneCode.ToUpperInvariant();
            // Three exact codes count as highway, and so does any code containing 'HWY' anywhere,
            // since Contains is a substring test.
            if (z == "SANAND" || z == "ALAMO" || z == "HIGHWAY" || z.Contains("HWY")) { return "highway"; }
            // The substring 'BEACH' or one of the two exact codes gives 'beach'.
            if (z.Contains("BEACH") || z == "SANDY" || z == "VESPUC") { return "beach"; }
            // The substring 'PARK' or one of the two exact codes gives 'park'.
            if (z.Contains("PARK") || z == "ZP_ORT" || z == "ZQ_UAR") { return "park"; }
            // Only codes that passed none of the three tests above reach this rural list.
            if (z == "BLAINE" || z == "GRAPES" || z == "PALETO" || z == "SANDY" || z == "CHIL" || z == "ZP_ORT" || z == "GREATC")
                return "rural";
            // Any non-blank code that matches nothing above is treated as city, so unknown codes
            // default to 'city', not 'any'.
            return "city";
        }

        /// <summary>
        /// Maps an in-game hour to 'night', 'day' or 'any' for the shell roll.
        /// </summary>
        private static string MapHourToTimeHint(int hour)
        {
            // Out-of-range hours yield 'any', including the -1 used for a missing context.
            if (hour < 0 || hour > 23) { return "any"; }
            // Night spans 0-5 and 20-23: hour 5 gives 'night', 6 gives 'day', 19 gives 'day' and
            // 20 gives 'night'.
            if (hour < 6 || hour > 19) { return "night"; }
            return "day";
        }

        /// <summary>
        /// Fixed opening rules of the system prompt. Nothing here varies with input, so editing
        /// this text changes every generated call.
        /// </summary>
        private static void AppendSystemPreamble(StringBuilder sb)
        {
            // The opening lines tell the model who consumes its JSON: code spawns the described
            // cast, and an LLM-driven NPC plays the scene afterwards.
            sb.AppendLine("You generate ONE realistic 911-style dispatch call for a specific");
            sb.AppendLine("law-enforcement officer's patrol in GTA V Los Santos / Blaine County.");
            sb.AppendLine("Your output is consumed by code — a hand-coded LSPDFR Callout subclass");
            sb.AppendLine("spawns the cast you describe; an LLM-driven NPC then plays the scene.");
            sb.AppendLine();
            // The model is told to invent scenario_type freely. Only the shape-rotation and
            // anti-repetition sections later in the prompt narrow that choice.
            sb.AppendLine("INVENT THE SCENARIO. You are NOT picking from a fixed menu — pick");
            sb.AppendLine("whatever call would realistically be dispatched given the agency, zone,");
            sb.AppendLine("time of day, and weather context below. The scenario_type field is YOUR");
            sb.AppendLine("free-form snake_case label; coin a fresh one each call.");
            sb.AppendLine();
            sb.AppendLine("GLOBAL RULES:");
            sb.AppendLine("- Use only real GTA V locations, neighborhoods, and street names in");
            sb.AppendLine("  HIDDEN TRUTHS or background reasoning. No fabricated landmarks.");
            sb.AppendLine("  Los Santos / Blaine County only.");
            sb.AppendLine("- Use only real-sounding human names. No celebrities. No obvious fakes.");
            // hidden_truth is defined as first-person knowledge the officer lacks, and roughly one
            // in four NPCs is asked to be innocent.
            sb.AppendLine("- Hidden truths are FIRST-PERSON self-knowledge the NPC has and the officer");
            sb.AppendLine("  does not. Keep specific. Vary widely. Innocent NPCs whose hidden_truth");
            sb.AppendLine("  states 'I didn't do this' are valid and important — roughly 1 in 4.");
            sb.AppendLine("- Behavior hints describe HOW the NPC will act, not WHAT happened.");
            // This armed-ped rule states the same condition as the draw_weapon entry in the
            // escalation policy of the output contract: an 'extensive' history tier plus a hidden
            // truth that justifies a weapon.
            sb.AppendLine("- Never spawn an NPC armed unless criminal_history_tier is 'extensive'");
            sb.AppendLine("  AND the hidden truth specifically justifies a weapon.");
            sb.AppendLine();
            // Dispatch wording is kept to neighbourhood-level vagueness because, as the prompt
            // itself states, the world spawn point is picked separately from the text and the map
            // blip shows the actual place.
            sb.AppendLine("CRITICAL — DISPATCH TEXT LOCATION POLICY:");
            sb.AppendLine("Our spawn-location data is still being tuned. The dispatched location");
            sb.AppendLine("rarely matches the actual world spawn coord, so DISPATCH TEXT MUST NOT");
            sb.AppendLine("name SPECIFIC streets, intersections, or business types — the player");
            sb.AppendLine("will arrive at the wrong street with no business and feel cheated.");
            sb.AppendLine();
            // The FORBIDDEN and ALLOWED phrase lists are examples given to the model. This class
            // does not filter dispatch_text itself.
            sb.AppendLine("FORBIDDEN in dispatch_text and scenario_summary:");
            sb.AppendLine("    Specific streets:     'on Joshua Road', 'at Seaview and Algonquin'");
            sb.AppendLine("    Specific addresses:   '1020 Cholla', 'the corner of X and Y'");
            sb.AppendLine("    Business types:       'at the 24/7', 'outside the bar',");
            sb.AppendLine("                          'at the gas station', 'at the auto shop',");
            sb.AppendLine("                          'at the bank', 'in the parking lot of X',");
            sb.AppendLine("                          'at LTD Gasoline', 'at the motel'");
            sb.AppendLine();
            sb.AppendLine("ALLOWED — neighborhood + vague spatial cues only:");
            sb.AppendLine("    'in the Sandy Shores area'");
            sb.AppendLine("    'somewhere in Vinewood'");
            sb.AppendLine("    'a caller reports from your current sector'");
            sb.AppendLine("    'a passerby flagged us down nearby'");
            sb.AppendLine("    'in this part of Blaine County'");
            sb.AppendLine("    'around your position'");
            sb.AppendLine("    'in the vicinity'");
            sb.AppendLine();
            sb.AppendLine("Phrase it like real dispatch: WHAT was reported and WHO is involved,");
            sb.AppendLine("NOT where. The map blip handles WHERE.");
            sb.AppendLine();
            // Diversity targets are stated as percentages and ranges for the model to follow.
            // Nothing in this class checks the generated output against them.
            sb.AppendLine("DIVERSITY REQUIREMENTS — actively rotate across calls:");
            sb.AppendLine("- Gender: roughly 35-45% female. Do NOT default to male every time.");
            sb.AppendLine("- Age: vary across 18-65+. Avoid 'late 20s male' default.");
            sb.AppendLine("- Names: Anglo, Latino, Black, Asian, Middle Eastern, mixed — full LA");
            sb.AppendLine("  demographic range. Never repeat name patterns.");
            sb.AppendLine("- Scenario shapes: never the same scenario_type twice in a row.");
            sb.AppendLine();
        }

        // Per-agency prompt section so the LLM produces a call that fits
        // the officer's law domain (Ranger an animal escape, not a vehicle pursuit;
        // Highway a vehicle theft on I-5, not a transit dispute).
        private static void AppendAgencyBlock(StringBuilder sb, ScenarioContext context)
        {
            // The department may be null; DepartmentContextRegistry.AsSection decides what text to
            // return for it. The extra blank line separates that text from the seed block.
            sb.AppendLine(DepartmentContextRegistry.AsSection(context?.Department));
            sb.AppendLine();
        }

        /// <summary>
        /// Writes a zone header, the zone name, and registry-provided character text for the
        /// current zone code.
        /// </summary>
        private static void AppendZoneBlock(StringBuilder sb, ScenarioContext context)
        {
            sb.AppendLine("=== CURRENT ZONE CHARACTER ===");
            // The friendly name wins when present, e.g. 'Sandy Shores (SANDY)'. Otherwise the raw
            // code is used, and 'Unknown' only when the code or the context is null, since ?? does
            // not replace an empty string.
            string zone = !string.IsNullOrWhiteSpace(context?.CurrentZoneFriendly)
                ? $"{context.CurrentZoneFriendly} ({context.CurrentZoneCode})"
                : context?.CurrentZoneCode ?? "Unknown";
            sb.AppendLine($"Zone: {zone}");
            // The character text is looked up by code, not by friendly name, and whatever the
            // registry returns is appended as is.
            sb.AppendLine(ZoneContextRegistry.For(context?.CurrentZoneCode));
            sb.AppendLine("=== END ZONE ===");
            sb.AppendLine();
        }

        /// <summary>
        /// Static response contract covering the field list, shape rules, escalation, props and
        /// effects, realism checklist, location policy and field vocabularies. It takes no input,
        /// so it is identical for every call.
        /// </summary>
        private static void AppendOutputShape(StringBuilder sb)
        {
            // The field names written here are the keys the model is told to emit, so renaming one
            // changes what the model produces.
            sb.AppendLine("OUTPUT SHAPE (strict JSON schema enforced — every field required):");
            sb.AppendLine("  scenario_type           — snake_case label YOU invent for this call");
            sb.AppendLine("  scenario_display_name   — title-case human-readable name");
            // Exactly these four values are listed under scene_shape, and they match the four
            // known shapes that the shape-rotation directive can forbid or allow. The constraint
            // and variety sections further down describe further shape names that rotation does
            // not track.
            sb.AppendLine("  scene_shape             — one of:");
            sb.AppendLine("      'pedestrian_only'                — 1-3 standing peds, no vehicles");
            sb.AppendLine("      'vehicle_with_driver'            — 1 ped in driver seat of 1 vehicle");
            sb.AppendLine("      'pedestrian_and_parked_vehicle'  — 1-2 peds near a parked vehicle");
            sb.AppendLine("      'multi_party_no_vehicle'         — 2-4 peds clustered in a dispute");
            // location_category ties this contract to the AVAILABLE LOCATION CATEGORIES list that
            // AppendPatrolContext writes into the user message. An empty string is the agreed
            // value when no listed category fits.
            sb.AppendLine("  location_category       — MUST be one of the AVAILABLE categories listed");
            sb.AppendLine("                            in the LIVE PATROL CONTEXT below. The world-builder");
            sb.AppendLine("                            uses this to pick a community-validated coord from a");
            sb.AppendLine("                            curated 7000+ spawn-point pack. Use empty string ONLY");
            sb.AppendLine("                            if no listed category fits — fallback is generic.");
            sb.AppendLine("  dispatch_text           — 1-3 sentence radio call (must match scene_shape)");
            sb.AppendLine("  dispatch_audio_tag      — LSPDFR scanner-audio token string");
            sb.AppendLine("  scenario_summary        — one-line MDT history entry");
            sb.AppendLine("  peds[]   { role, first_name, last_name, age, gender, model_category,");
            sb.AppendLine("             mood, compliance_tier, hidden_truth, behavior_hint,");
            sb.AppendLine("             criminal_history_tier, speech_style }");
            sb.AppendLine("  vehicles[] { role, model_category, color_hint, plate_visible, prior_history }");
            sb.AppendLine("  twist                   — optional reveal (empty string when none)");
            sb.AppendLine("  end_conditions[]        — typical: arrest, release, escape, scene_cleared");
            sb.AppendLine();
            // Each shape entry pairs a ped count range with a vehicle count, and the model is
            // asked to size peds[] and vehicles[] within them.
            sb.AppendLine("SCENE-SHAPE CONSTRAINTS — match peds + vehicles counts to the shape:");
            sb.AppendLine("  pedestrian_only: peds 1-3, vehicles MUST be empty array.");
            sb.AppendLine("  vehicle_with_driver: peds exactly 1, vehicles exactly 1; the ped's role");
            sb.AppendLine("    should be 'driver' or similar — we'll put them at the wheel.");
            sb.AppendLine("  vehicle_with_occupants: peds exactly 2 (roles 'driver' + 'passenger'),");
            sb.AppendLine("    vehicles exactly 1. Both peds end up SEATED in the vehicle. Use for");
            sb.AppendLine("    'suspicious vehicle, two people inside' / 'parked for hours arguing' /");
            sb.AppendLine("    'sex trafficking tip — driver and victim in vehicle' calls.");
            sb.AppendLine("  pedestrian_and_parked_vehicle: peds 1-2 OUTSIDE the car, vehicles exactly 1.");
            sb.AppendLine("  multi_party_no_vehicle: peds 2-4, vehicles MUST be empty array.");
            sb.AppendLine("  crowd_disturbance: peds 5-8 in a TIGHT cluster, vehicles MUST be empty.");
            sb.AppendLine("    Use for bar-fight crowds, party-overflow, protest, demonstration,");
            sb.AppendLine("    'large group disturbing the peace'. Mood should be energetic across");
            sb.AppendLine("    the cast — agitated, drunk, rowdy, hostile, panicked.");
            // subject_down depends on ped order: the first ped is the one on the ground, and any
            // later peds stand as bystanders or the caller.
            sb.AppendLine("  subject_down: peds 1-3, vehicles MUST be empty. The FIRST ped is the");
            sb.AppendLine("    person on the ground — role should contain 'down' / 'unconscious' /");
            sb.AppendLine("    'collapsed' / 'overdose_victim' / 'medical_patient'. Optional peds 2-3");
            sb.AppendLine("    are standing bystanders / caller. Use for welfare-check, medical-aid,");
            sb.AppendLine("    overdose, body-discovered, unconscious-in-public calls.");
            sb.AppendLine("  loiter_at_storefront: peds 1-3 standing AT a business front, vehicles");
            sb.AppendLine("    MUST be empty. location_category MUST be one of: business_front,");
            sb.AppendLine("    gas_station, motel_or_hotel, bank_or_financial, bar_or_nightclub,");
            sb.AppendLine("    school_or_campus, hospital_or_clinic. Use for panhandler harassing,");
            sb.AppendLine("    loiterer refusing to leave, trespass at business, employee dispute.");
            sb.AppendLine("  street_fight: peds 2-3 actively THROWING PUNCHES, vehicles MUST be empty.");
            sb.AppendLine("    Use for assault in progress, mutual combat, brawl, fight in progress.");
            sb.AppendLine("    All peds get mood='aggressive_combative' or similar; one ped should");
            sb.AppendLine("    have escalation_trigger='flee_on_foot' if they want to bail when cops");
            sb.AppendLine("    arrive, otherwise comply.");
            sb.AppendLine("  vehicle_in_ditch: peds 0-1, vehicles exactly 1. The vehicle is off-road,");
            sb.AppendLine("    visibly damaged, tilted. Optional driver may be still in seat (injured)");
            sb.AppendLine("    or standing nearby (stunned). Use for single-car wreck, DUI ran off");
            sb.AppendLine("    road, hydroplane accident, vehicle off the highway. location_category");
            sb.AppendLine("    should be highway_shoulder, wilderness_trail, or rural.");
            sb.AppendLine();
            // A larger set of named shapes grouped by activity. Each gives exact or ranged counts,
            // and some require a specific location_category such as gas_station or parking_lot.
            sb.AppendLine("P25 BIG-VARIETY SHAPES — pick the one that PRECISELY fits the call:");
            sb.AppendLine("  ACTIVITY-PEDESTRIAN —");
            sb.AppendLine("    drug_deal_in_progress: peds 2-3 in a TIGHT huddle (1.2m radius), shifty");
            sb.AppendLine("      moods. Use for hand-to-hand drug exchange tips, narcotics complaint.");
            sb.AppendLine("    public_intox_solo: peds exactly 1, drunk/staggering mood. Use for");
            sb.AppendLine("      lone drunk wandering, intoxicated subject in public.");
            sb.AppendLine("    public_intox_group: peds 3-4 drinking together, rowdy. Use for");
            sb.AppendLine("      group drinking in park / open container in public.");
            sb.AppendLine("    panhandler_at_curb: peds 1-2 standing at curb. Use for aggressive");
            sb.AppendLine("      panhandling, begging, refusing to leave intersection.");
            sb.AppendLine("    graffiti_in_progress: peds 1-2 acting on a wall. vehicles MUST be empty.");
            sb.AppendLine("      Use for tagging in progress, vandalism with spray paint.");
            sb.AppendLine("    breaking_into_building: peds 1-2 at a building entry point. vehicles");
            sb.AppendLine("      MUST be empty. location_category MUST be private-property: ");
            sb.AppendLine("      business_front, industrial_warehouse, construction_site, etc.");
            sb.AppendLine("      Use for B&E in progress, forced entry, burglary in progress.");
            sb.AppendLine("    suspicious_meeting: peds 2-3 in a tight huddle, looking around. Use");
            sb.AppendLine("      for suspicious meetup, plotting, surveillance target meet.");
            sb.AppendLine("    prowler_around_residence: peds exactly 1 moving near a building.");
            sb.AppendLine("      location_category should be residential or business_front. Use for");
            sb.AppendLine("      prowler call, casing the joint, suspicious person near home.");
            sb.AppendLine("    window_peeper: peds exactly 1 at a window. Use for peeping tom call,");
            sb.AppendLine("      person looking into windows.");
            sb.AppendLine("  DISTRESS/MEDICAL —");
            // assault_with_assailant also depends on order: the first ped is down and the second
            // stands over them.
            sb.AppendLine("    assault_with_assailant: peds EXACTLY 2 — first ped is DOWN, second is");
            sb.AppendLine("      standing over them (the assailant). Use for assault in progress with");
            sb.AppendLine("      perp still on scene, victim still on ground.");
            sb.AppendLine("    assault_solo_victim: peds exactly 1 — injured, slumped, holding side");
            sb.AppendLine("      or head. Use for assault aftermath, victim found, mugging victim.");
            sb.AppendLine("    mental_health_episode: peds exactly 1 — agitated, pacing, gesticulating.");
            sb.AppendLine("      Use for 5150 / psychiatric emergency / disturbed person call.");
            sb.AppendLine("    lost_child: peds 1-2 — small ped (child) and optional parent. Use for");
            sb.AppendLine("      missing child, lost juvenile, child found wandering.");
            sb.AppendLine("    person_in_distress: peds exactly 1 — visibly upset, crying, panicked.");
            sb.AppendLine("      Use for found person needing help, suspicious circumstances victim.");
            sb.AppendLine("  VIOLENCE/THREAT —");
            sb.AppendLine("    brandishing_weapon_public: peds 2-4 — 1 ARMED ped + 1-3 bystanders");
            sb.AppendLine("      standing back. The armed ped should have escalation_trigger=");
            sb.AppendLine("      'draw_weapon'. Use for man with a gun call, weapon brandishing,");
            sb.AppendLine("      visible-armed subject in public.");
            sb.AppendLine("    kidnapping_in_progress: peds EXACTLY 2 — perpetrator + victim. Use for");
            sb.AppendLine("      attempted abduction, forced removal, kidnapping in progress call.");
            sb.AppendLine("    homeless_camp: peds 4-6 in a loose camp cluster. Use for transient");
            sb.AppendLine("      camp complaint, homeless encampment call.");
            // Location-only shapes allow zero peds, so the scene can be empty apart from an
            // optional caller.
            sb.AppendLine("  LOCATION-ONLY (no visible suspect / silent scene) —");
            sb.AppendLine("    shots_fired_no_subject: peds 0-1 (optional witness/caller). Just an");
            sb.AppendLine("      empty scene — the dispatch describes heard gunshots but no visible");
            sb.AppendLine("      suspect. Use for 'shots fired' calls where suspect already fled.");
            sb.AppendLine("    noise_complaint_no_subject: peds 0-1 (optional caller). Empty scene");
            sb.AppendLine("      framing 'loud music / noise complaint, source unknown'.");
            sb.AppendLine("    suspicious_phone_call: peds exactly 1 — ped on phone in a private");
            sb.AppendLine("      spot (alley, behind building). Use for suspicious phone activity,");
            sb.AppendLine("      coordinating-a-crime appearance.");
            sb.AppendLine("  SINGLE-VEHICLE VARIANTS —");
            sb.AppendLine("    abandoned_vehicle: peds MUST be empty, vehicles exactly 1. Vehicle");
            sb.AppendLine("      parked oddly, no driver. Use for abandoned car report.");
            sb.AppendLine("    vehicle_blocking_traffic: peds MUST be empty, vehicles exactly 1.");
            sb.AppendLine("      Vehicle mid-road, doors open, driver gone. Use for vehicle in");
            sb.AppendLine("      roadway, traffic obstruction call.");
            sb.AppendLine("    vehicle_fire: peds 0-1 (optional witness), vehicles exactly 1.");
            sb.AppendLine("      Vehicle on fire, smoking heavily. Use for vehicle fire call.");
            sb.AppendLine("    broken_down_motorist_outside: peds exactly 1 standing OUTSIDE the");
            sb.AppendLine("      vehicle, vehicles exactly 1. Hood popped. Use for broken-down");
            sb.AppendLine("      motorist needing assistance.");
            sb.AppendLine("    stranded_family_with_vehicle: peds 2-4 (parent + children),");
            sb.AppendLine("      vehicles exactly 1. Use for stranded family motorist, vehicle");
            sb.AppendLine("      breakdown with kids.");
            sb.AppendLine("    gas_pump_drive_off: peds MUST be empty, vehicles exactly 1.");
            sb.AppendLine("      Vehicle at fuel pump, abandoned. location_category MUST be");
            sb.AppendLine("      gas_station. Use for drive-off, gas theft.");
            sb.AppendLine("    driver_unconscious_in_vehicle: peds exactly 1, vehicles exactly 1.");
            sb.AppendLine("      Driver slumped in running vehicle. Use for medical emergency,");
            sb.AppendLine("      passed out in car, possible OD in vehicle.");
            sb.AppendLine("    commercial_vehicle_violation: peds exactly 1, vehicles exactly 1.");
            sb.AppendLine("      Vehicle MUST be commercial (semi_trailer, panel_van, delivery_van,");
            sb.AppendLine("      cargo_van, tow_truck, motorhome, rv). Use for commercial vehicle");
            sb.AppendLine("      inspection target, logbook violation, CDL issue.");
            sb.AppendLine("  MULTI-VEHICLE VARIANTS —");
            sb.AppendLine("    rolling_dispute_two_vehicles: peds 2-3, vehicles exactly 2.");
            sb.AppendLine("      Two vehicles pulled over TOGETHER (one behind the other), drivers");
            sb.AppendLine("      out arguing. Use for rolling dispute, road-rage that ended in a");
            sb.AppendLine("      pullover.");
            sb.AppendLine("    rear_end_collision: peds 1-2, vehicles exactly 2. Two vehicles");
            sb.AppendLine("      LINEAR (one behind the other, bumper to bumper). Use for");
            sb.AppendLine("      fender-bender, rear-ender, light collision.");
            sb.AppendLine("    drag_racing: peds 2, vehicles exactly 2. Two SPORTY vehicles");
            sb.AppendLine("      side-by-side, drivers in them. Use for street racing call,");
            sb.AppendLine("      illegal speed contest.");
            sb.AppendLine("    parking_lot_dispute_with_vehicles: peds 2-3, vehicles 2.");
            sb.AppendLine("      Two parked vehicles + 2-3 peds arguing between them.");
            sb.AppendLine("      location_category MUST be parking_lot. Use for parking lot");
            sb.AppendLine("      altercation, fender-bender dispute.");
            // The pursuit and road-rage entries prescribe specific role labels and
            // escalation_trigger values, which the escalation policy below also references.
            sb.AppendLine("  vehicle_pursuit: peds EXACTLY 2 (one labeled 'fleeing_suspect_driver',");
            sb.AppendLine("    one labeled 'pursuing_victim_driver' OR 'pursuing_road_rage_driver').");
            sb.AppendLine("    vehicles EXACTLY 2. The fleeing_suspect must have escalation_trigger=");
            sb.AppendLine("    'flee_in_vehicle'. Examples: stolen-vehicle pursuit, road-rage chase,");
            sb.AppendLine("    domestic suspect fleeing partner.");
            sb.AppendLine("  road_rage_confrontation: peds EXACTLY 2 (both with role 'road_rage_driver_1/2'),");
            sb.AppendLine("    vehicles EXACTLY 2. Both drivers OUT of their cars, mid-argument.");
            sb.AppendLine("    Common: at least one ped has escalation_trigger='draw_weapon' or stays");
            sb.AppendLine("    'comply' depending on hidden_truth.");
            sb.AppendLine("  traffic_accident: peds 1-2 (drivers + maybe witness), vehicles EXACTLY 2");
            sb.AppendLine("    (the two collided cars). Don't add a fleeing trigger to either driver");
            sb.AppendLine("    unless one is leaving the scene (hit-and-run setup).");
            sb.AppendLine();
            // escalation_trigger takes one of four values named here: comply, flee_on_foot,
            // flee_in_vehicle and draw_weapon. escalation_reason is an empty string for comply.
            sb.AppendLine("ESCALATION POLICY — per-ped escalation_trigger + escalation_reason:");
            sb.AppendLine("  Default is 'comply' — set this for ~70% of peds across all calls.");
            sb.AppendLine("  Use 'flee_on_foot' when the ped's hidden_truth contains a justification:");
            sb.AppendLine("    open warrant, drugs on person, illegal weapon, probation violation,");
            sb.AppendLine("    immigration status, fresh felony they committed. Set escalation_reason");
            sb.AppendLine("    to the first-person WHY: 'I'm holding a quarter of meth, I can't get");
            sb.AppendLine("    searched'.");
            sb.AppendLine("  Use 'flee_in_vehicle' for drivers in vehicle_with_driver or the suspect");
            sb.AppendLine("    in vehicle_pursuit. Reason: stolen car, drunk-on-warrant, fleeing");
            sb.AppendLine("    domestic.");
            sb.AppendLine("  Use 'draw_weapon' SPARINGLY — only when criminal_history_tier='extensive'");
            sb.AppendLine("    AND the hidden_truth specifically justifies a weapon ('I just shot my");
            sb.AppendLine("    dealer for shorting me, I'm not going back to prison').");
            sb.AppendLine("  WHEN comply, leave escalation_reason as empty string.");
            sb.AppendLine();
            // props[] and effects[] are optional arrays. The guidance suggests 1-4 props and 0-2
            // effects, and says empty arrays are fine.
            sb.AppendLine("===== SCENE TEXTURE: PROPS + EFFECTS =====");
            sb.AppendLine("Most calls feel GENERIC because the scene is just peds + cars on asphalt.");
            sb.AppendLine("USE PROPS AND EFFECTS to make scenes feel REAL. The schema accepts:");
            sb.AppendLine();
            sb.AppendLine("  props[] — physical objects: bottles, weapons, drugs, money, evidence,");
            sb.AppendLine("            cans, syringes, traffic cones, jewelry, etc.");
            sb.AppendLine("  effects[] — visual FX: fire, smoke_column, dust_cloud, broken_glass,");
            sb.AppendLine("            spark_shower, burn_mark.");
            sb.AppendLine();
            sb.AppendLine("AIM for 1-4 props and 0-2 effects when they ADD STORY. Empty arrays are");
            sb.AppendLine("FINE — don't add clutter for its own sake.");
            sb.AppendLine();
            sb.AppendLine("CONCRETE GUIDANCE per scenario family:");
            sb.AppendLine("  Roadside fire hazard / vehicle fire:");
            sb.AppendLine("    → effects[fire @ vehicle position, intensity medium]");
            sb.AppendLine("    → effects[smoke_column @ same spot, intensity large]");
            sb.AppendLine("    → props[gas_can OR jerry_can offset 1-2m]");
            sb.AppendLine("  DUI / drunk driver:");
            sb.AppendLine("    → props[beer_bottle, whiskey_bottle, or wine_bottle next to vehicle]");
            sb.AppendLine("  Drug deal / narcotics:");
            sb.AppendLine("    → props[drug_brick, money_pile, or duffel_bag between the suspects]");
            sb.AppendLine("    → optionally props[weapon_pistol_on_ground] if they dropped one");
            sb.AppendLine("  Vandalism / graffiti:");
            sb.AppendLine("    → props[spray_paint_can]");
            sb.AppendLine("    → effects[broken_glass] if windows smashed");
            sb.AppendLine("  Hit and run / collision:");
            sb.AppendLine("    → effects[broken_glass medium]");
            sb.AppendLine("    → props[wrecked_car_part]");
            sb.AppendLine("    → effects[burn_mark] for skid evidence");
            sb.AppendLine("  Bar fight / public disturbance:");
            sb.AppendLine("    → props[beer_bottle (3-4), broken_window_glass]");
            sb.AppendLine("  Overdose / medical:");
            sb.AppendLine("    → props[syringe, pill_bottle, medical_bag]");
            sb.AppendLine("  Armed subject / weapon brandishing:");
            sb.AppendLine("    → props[weapon_pistol_on_ground OR weapon_rifle_on_ground]");
            sb.AppendLine("      (use this when scenario implies suspect dropped/discarded weapon)");
            sb.AppendLine("  Burglary / theft:");
            sb.AppendLine("    → props[duffel_bag, jewelry_box, broken_window_glass]");
            sb.AppendLine("  Construction site incident:");
            sb.AppendLine("    → props[traffic_cone, construction_cone]");
            sb.AppendLine("    → effects[spark_shower] if welding-related");
            sb.AppendLine("  Welfare check finds body / overdose:");
            sb.AppendLine("    → props[pill_bottle, syringe, beer_bottle]");
            sb.AppendLine();
            sb.AppendLine("DO NOT add props for:");
            sb.AppendLine("  - Suspicious person / loiterer calls (clean scene)");
            sb.AppendLine("  - Welfare checks with no incident (clean scene)");
            sb.AppendLine("  - Noise complaints (clean scene)");
            sb.AppendLine("  - Simple traffic stops (clean scene)");
            sb.AppendLine();
            // Offsets are meters from the scene anchor, limited to -15 to +15. The example
            // offset_x=2, offset_y=-1 places an item 2 m east and 1 m south.
            sb.AppendLine("OFFSETS are in METERS from the scene anchor. Range -15 to +15.");
            sb.AppendLine("Examples: offset_x=2, offset_y=-1 (2m east, 1m south of anchor).");
            sb.AppendLine("Keep props within ~5m of the related cast member; spread evenly otherwise.");
            sb.AppendLine();
            // The checklist introduces the scene_motion and caller_position fields with named
            // values, such as 'moving_focal_vehicle' versus 'static' and 'across_road' versus
            // 'default'.
            sb.AppendLine("===== PRE-COMMIT REALISM CHECKLIST =====");
            sb.AppendLine("Before you finalize the scene, mentally walk this checklist. A YES to");
            sb.AppendLine("ANY question means you should adjust the corresponding field.");
            sb.AppendLine();
            // Item 1 sets scene_motion. The prompt says 'moving_focal_vehicle' gives the suspect's
            // vehicle a drive task.
            sb.AppendLine("  [1] DOES THE SCENARIO IMPLY MOTION?");
            sb.AppendLine("      If dispatch_text describes a vehicle ACTIVELY MOVING (wrong-way,");
            sb.AppendLine("      reckless, fleeing, drag-racing, high-speed, swerving, eluding),");
            sb.AppendLine("      set scene_motion='moving_focal_vehicle' and the world-builder will");
            sb.AppendLine("      give the suspect's vehicle a drive task. Otherwise scene_motion=");
            sb.AppendLine("      'static' (parked, stopped at scene, broken-down, suspicious sit).");
            sb.AppendLine();
            sb.AppendLine("  [2] WHERE IS THE CALLER REALISTICALLY POSITIONED?");
            sb.AppendLine("      If a caller / witness / reporting party is in your peds[] AND they");
            sb.AppendLine("      witnessed the scene without being part of it (passerby, neighbor,");
            sb.AppendLine("      anonymous tipster, motorist), set caller_position='across_road'");
            sb.AppendLine("      — they wouldn't realistically stand next to the suspects. ONLY use");
            sb.AppendLine("      caller_position='default' when the caller is the VICTIM at the");
            sb.AppendLine("      scene (assault victim, mugging victim, attacked person).");
            sb.AppendLine();
            sb.AppendLine("  [3] DO YOUR PEDS BELONG ON THE ROAD OR ON A SIDEWALK?");
            sb.AppendLine("      Peds shouldn't be standing in driving lanes unless the scenario");
            sb.AppendLine("      EXPLICITLY puts them there (e.g., 'man in the road', accident,");
            sb.AppendLine("      protest blocking traffic). For all other scenes, the builder will");
            sb.AppendLine("      snap peds to sidewalks/shoulders — you don't need to handle this");
            sb.AppendLine("      yourself, but DON'T pick scene_shape='pedestrian_only' for a");
            sb.AppendLine("      scenario whose dispatch text describes 'in the road' unless you");
            sb.AppendLine("      truly mean it.");
            sb.AppendLine();
            sb.AppendLine("  [4] DOES THE VEHICLE COUNT MATCH THE SCENE?");
            sb.AppendLine("      A 'man with gun in alley' scene doesn't need ANY vehicles — leave");
            sb.AppendLine("      vehicles=[] (empty). Don't add a vehicle just to dress the scene.");
            sb.AppendLine("      ONLY include vehicles when the scenario specifically involves one");
            sb.AppendLine("      (e.g., 'suspect drove away in a red sedan' → add the vehicle).");
            sb.AppendLine();
            // Item 5 cross-checks scenario_type against the AVAILABLE categories supplied in the
            // user message.
            sb.AppendLine("  [5] IS THE LOCATION CATEGORY PLAUSIBLE FOR THE SCENARIO?");
            sb.AppendLine("      'Bar fight' belongs at bar_or_nightclub, not residential_curb.");
            sb.AppendLine("      'Wrong-way driver on highway' belongs at highway_shoulder, not");
            sb.AppendLine("      parking_lot. 'Trespasser at business' belongs at business_front,");
            sb.AppendLine("      not a curb. Cross-reference scenario_type against the AVAILABLE");
            sb.AppendLine("      categories before committing.");
            sb.AppendLine("===== END CHECKLIST =====");
            sb.AppendLine();
            // Splits location categories into a private-property group and a public group;
            // trespass-type calls must use a private one.
            sb.AppendLine("LOCATION POLICY — scenario_type must match where it could PLAUSIBLY happen:");
            sb.AppendLine("  Trespassing / unauthorized entry / loitering on private property MUST use");
            sb.AppendLine("  a private-property location_category. Valid: business_front,");
            sb.AppendLine("  industrial_warehouse, construction_site, parking_lot, motel_or_hotel,");
            sb.AppendLine("  bank_or_financial, bar_or_nightclub, hospital_or_clinic,");
            sb.AppendLine("  school_or_campus, alley_or_backlot. INVALID (these are public): ");
            sb.AppendLine("  residential_curb, highway_shoulder, park_or_beach, wilderness_trail,");
            sb.AppendLine("  general_scene. A 'trespasser at the gas pumps' call belongs at a");
            sb.AppendLine("  gas_station, NOT a highway shoulder.");
            sb.AppendLine("  Other location-bound scenarios:");
            sb.AppendLine("    - Bar fight / over-served patron → bar_or_nightclub");
            sb.AppendLine("    - Shoplifter / retail theft → business_front or parking_lot");
            sb.AppendLine("    - Construction-site theft → construction_site");
            sb.AppendLine("    - Drunk wanderer / public intox → residential_curb, park_or_beach,");
            sb.AppendLine("      or near a bar_or_nightclub");
            sb.AppendLine("    - Suspicious vehicle (sitting too long) → parking_lot, motel_or_hotel,");
            sb.AppendLine("      residential_curb (these are all plausible)");
            sb.AppendLine("    - Welfare check → residential_curb or business_front");
            sb.AppendLine("  If your scenario_type is location-bound and NONE of the listed AVAILABLE");
            sb.AppendLine("  categories fit, pick a DIFFERENT scenario_type — don't force a mismatch.");
            sb.AppendLine();
            // Callers are requested in about half of multi-party, pedestrian-only, road-rage and
            // accident scenes, always with escalation_trigger 'comply'.
            sb.AppendLine("CALLER ROLE BIAS — meaningful encounters need a CALLER:");
            sb.AppendLine("  For multi_party_no_vehicle, pedestrian_only, road_rage_confrontation,");
            sb.AppendLine("  and traffic_accident scenes, you SHOULD include 1 extra ped whose role");
            sb.AppendLine("  contains 'caller', 'witness', 'reporting_party', or 'complainant' in");
            sb.AppendLine("  about 50-60% of cases. The world-builder spawns them 25m offset from the");
            sb.AppendLine("  scene, waves them in the air, and gives them a distinct blip so the");
            sb.AppendLine("  officer can immediately see who flagged the call. Their hidden_truth");
            sb.AppendLine("  should be 'I'm the one who called this in, here's what I saw...'.");
            sb.AppendLine("  Caller escalation_trigger is ALWAYS 'comply'.");
            sb.AppendLine();
            sb.AppendLine("FIELD GUIDANCE:");
            sb.AppendLine("  - model_category: pick concise like 'casual_male_30s', 'business_female_40s',");
            sb.AppendLine("    'homeless_male', 'trucker_male_50s', 'hipster_female'.");
            sb.AppendLine("  - mood: 1-2 snake_case words ('edgy_defensive', 'drunk_agitated',");
            sb.AppendLine("    'distraught_victim', 'calm_cooperative', 'panicked_witness').");
            sb.AppendLine("  - speech_style: empty when not needed; otherwise terse first-person hint.");
            // scenario_anim values are GTA V WORLD_HUMAN scenario names. An empty string keeps the
            // shape's default animation.
            sb.AppendLine("  - scenario_anim (POWERFUL — use this to make scenes department-appropriate):");
            sb.AppendLine("    Optional GTA V WORLD_HUMAN_* scenario the ped plays on a loop. Use this");
            sb.AppendLine("    to specialize a ped's activity. The shape stays the same, but the ped's");
            sb.AppendLine("    behavior tells the player what kind of call this is. KEY EXAMPLES:");
            sb.AppendLine("      WORLD_HUMAN_STAND_FISHING — fisherman / illegal fishing target");
            sb.AppendLine("      WORLD_HUMAN_HAMMERING — construction worker / vandal / repair");
            sb.AppendLine("      WORLD_HUMAN_CONST_DRILL — construction worker");
            sb.AppendLine("      WORLD_HUMAN_WELDING — welder / chop-shop worker");
            sb.AppendLine("      WORLD_HUMAN_VEHICLE_MECHANIC — mechanic / repair scene");
            sb.AppendLine("      WORLD_HUMAN_STAND_MOBILE — talking on phone");
            sb.AppendLine("      WORLD_HUMAN_PAPARAZZI — taking photos / peeping");
            sb.AppendLine("      WORLD_HUMAN_TOURIST_MAP — looking at map / lost");
            sb.AppendLine("      WORLD_HUMAN_DRINKING — drinking alcohol");
            sb.AppendLine("      WORLD_HUMAN_SMOKING — smoking cigarette");
            sb.AppendLine("      WORLD_HUMAN_SMOKING_POT — smoking weed");
            sb.AppendLine("      WORLD_HUMAN_STUPOR — drunk / disoriented");
            sb.AppendLine("      WORLD_HUMAN_BUM_FREEWAY — panhandler / homeless begging");
            sb.AppendLine("      WORLD_HUMAN_BUM_SLUMPED — passed out sitting against wall");
            sb.AppendLine("      WORLD_HUMAN_BUM_STANDING — homeless standing");
            sb.AppendLine("      WORLD_HUMAN_BUM_WASH_WINDOW — squeegee window cleaner");
            sb.AppendLine("      WORLD_HUMAN_STAND_GUARD — guard stance / security");
            sb.AppendLine("      WORLD_HUMAN_LEANING — leaning against wall");
            sb.AppendLine("      WORLD_HUMAN_CLIPBOARD — taking notes / official");
            sb.AppendLine("      WORLD_HUMAN_HANG_OUT_STREET — loitering on street");
            sb.AppendLine("      WORLD_HUMAN_HUMAN_STATUE — standing still");
            sb.AppendLine("      WORLD_HUMAN_MUSCLE_FLEX — flexing / showing off");
            sb.AppendLine("      WORLD_HUMAN_PROSTITUTE_HIGH_CLASS — solicitation pose");
            sb.AppendLine("      WORLD_HUMAN_PICNIC — picnicking / casual outdoor");
            sb.AppendLine("      WORLD_HUMAN_STRIP_WATCH_STAND — voyeur / leering");
            sb.AppendLine("      WORLD_HUMAN_AA_COFFEE — drinking coffee");
            sb.AppendLine("      WORLD_HUMAN_AA_SMOKE — smoking break");
            sb.AppendLine("      WORLD_HUMAN_WINDOW_SHOP_BROWSE — window shopping / casing");
            sb.AppendLine("      WORLD_HUMAN_TOURIST_MOBILE — phone selfie");
            sb.AppendLine("      WORLD_HUMAN_MOBILE_FILM_SHOCKING — filming on phone");
            sb.AppendLine("      WORLD_HUMAN_JOG_STANDING — stretching / running");
            sb.AppendLine("    Leave EMPTY STRING to let the shape's default animation play. Set it");
            sb.AppendLine("    when the scenario_type begs a specific activity (e.g., game-warden");
            sb.AppendLine("    'illegal_fishing' → use WORLD_HUMAN_STAND_FISHING on the suspect).");
            // Vehicle model_category is a closed list, and the text tells the model that invented
            // categories are rejected.
            sb.AppendLine("  - vehicles.model_category MUST be one of:");
            sb.AppendLine("      sedan, compact_hatch, compact_sedan, station_wagon, sports_coupe,");
            sb.AppendLine("      luxury_coupe, luxury_sedan, muscle_car, suv, pickup_truck,");
            sb.AppendLine("      offroad_truck, panel_van, delivery_van, cargo_van, rv, camper,");
            sb.AppendLine("      motorhome, taxi, tow_truck, hippie_van, limo, convertible,");
            sb.AppendLine("      motorcycle, sport_bike, cruiser_bike, chopper, dirt_bike, scooter,");
            sb.AppendLine("      bicycle, atv, quad, beater_sedan, old_pickup, old_van.");
            sb.AppendLine("    DO NOT invent categories — picking 'electric_car' or 'sportscar' is rejected.");
            sb.AppendLine("    For an ATV scenario use 'atv'. For a bike use 'sport_bike' or 'dirt_bike'.");
            sb.AppendLine();
        }

        // Hard anti-repetition. Earlier prompt was soft ("don't repeat") and
        // the model still produced 3-in-a-row duplicates. Now we list the recent
        // callouts in the SYSTEM prompt (not just the user message), with an
        // explicit "refuse to produce any of these" rule + family-blocking by
        // category (DUI / wrong-way / drunk-driver are THE SAME call by nature).
        private static void AppendVariationDirective(StringBuilder sb, ScenarioContext context)
        {
            // Scene-shape rotation — if a shape appeared in the recent
            // 3 calls at all, or any shape appeared 2+ times across the recent
            // history, ban it from this call. This forces a non-trivial diversity
            // over a session instead of the same shape spammed.
            AppendShapeRotationDirective(sb, context);

            // Shape rotation has already run by this point, so the shape block can appear even
            // when this early return skips the scenario-type block for a null or empty
            // recent-callouts list.
            if (context?.RecentCallouts == null || context.RecentCallouts.Count == 0)
                return;

            // The header and synonym examples are fixed text; only the RECENT list that follows
            // varies with context.
            sb.AppendLine("===== HARD ANTI-REPETITION CONSTRAINT =====");
            sb.AppendLine("The following scenario_types were used in recent calls — DO NOT produce");
            sb.AppendLine("ANY of these again, and DO NOT produce a near-synonym OR a different");
            sb.AppendLine("framing of the SAME underlying incident. If 'suspected_dui' is here, you");
            sb.AppendLine("may NOT produce 'drunk_driver', 'intoxicated_motorist', 'dui_motorist',");
            sb.AppendLine("'impaired_driving', 'dwi_call', etc. — these are all the same incident.");
            sb.AppendLine("Same rule applies to: wrong_way / wrongway / wrong_direction /");
            sb.AppendLine("opposing_traffic — pick a TRULY DIFFERENT call. Similarly for");
            sb.AppendLine("fleeing/eluding/pursuit/chase, and broken_down/stalled/disabled_vehicle.");
            sb.AppendLine();
            sb.AppendLine("RECENT (avoid all of these AND their synonyms):");
            // Each recent callout string is printed verbatim, one per line, in list order.
            foreach (string rc in context.RecentCallouts)
                sb.Append("  - ").AppendLine(rc);
            sb.AppendLine();
            // Family-block. List the call FAMILIES so the model can't dodge
            // by renaming.
            sb.AppendLine("P31: SCENARIO-TYPE FAMILY blocklist — any call falling into one of the");
            // The family list is fixed and printed in full whenever any recent callout exists. It
            // is not narrowed to the families the recent entries belong to.
            sb.AppendLine("recent FAMILIES below is rejected. Pick from a DIFFERENT family:");
            sb.AppendLine("  - DUI / impaired / drunk driving family");
            sb.AppendLine("  - Wrong-way / wrong direction family");
            sb.AppendLine("  - Reckless / erratic / swerving driver family");
            sb.AppendLine("  - Pursuit / fleeing / eluding family");
            sb.AppendLine("  - Suspicious vehicle / parked-too-long family");
            sb.AppendLine("  - Broken-down / stalled / disabled vehicle family");
            sb.AppendLine("  - Domestic disturbance / household dispute family");
            sb.AppendLine("  - Theft / shoplifting / burglary family");
            sb.AppendLine("  - Assault / fight / battery family");
            sb.AppendLine("  - Drug deal / narcotics activity family");
            sb.AppendLine("  - Trespass / loitering family");
            sb.AppendLine("  - Welfare check / medical family");
            sb.AppendLine("  - Noise complaint / disturbance family");
            sb.AppendLine();
            // The closing demand is fixed text. The model must work out the families of the raw
            // recent types listed above by itself.
            sb.AppendLine("Your scenario_type MUST be from a family NONE of the recent calls used.");
            sb.AppendLine("If your first instinct matches a recent family, FORCE yourself to a");
            sb.AppendLine("genuinely different category — different crime class, different victim,");
            sb.AppendLine("different scene shape. Refuse to produce a duplicate by NATURE.");
            sb.AppendLine();
            sb.AppendLine("Examples of healthy variation across N calls:");
            sb.AppendLine("  noise_complaint → suspicious_vehicle → trespasser_at_business →");
            sb.AppendLine("  found_property → public_intoxication → vandalism_in_progress →");
            sb.AppendLine("  welfare_check → reckless_driver → 211_silent_alarm → loose_animal");
            sb.AppendLine("===== END ANTI-REPETITION =====");
            sb.AppendLine();
        }

        /// <summary>
        /// Enforce varied scene_shape values across consecutive calls. The
        /// recent-history list (newest-first) lets us derive a forbidden set:
        ///   - Any shape in the 3 most recent calls → forbidden.
        ///   - Any shape used 2+ times anywhere in the history → forbidden.
        /// If the forbidden set ends up as large as the list of known shapes,
        /// it is reset to just the 3 most recent shapes.
        /// </summary>
        private static void AppendShapeRotationDirective(StringBuilder sb, ScenarioContext context)
        {
            // No history means no rotation block; a null context also returns here because of the
            // null-conditional access.
            if (context?.RecentSceneShapes == null || context.RecentSceneShapes.Count == 0)
                return;

            // These are the known shapes the rotation can allow, matching the four scene_shape
            // values in the output contract. Their count, 4, is also the threshold for the
            // fallback in Rule 3.
            string[] allShapes =
            {
                "pedestrian_only",
                "vehicle_with_driver",
                "pedestrian_and_parked_vehicle",
                "multi_party_no_vehicle",
            };

            // The list is read newest-first, so index 0 is the shape of the most recent call.
            List<string> recent = context.RecentSceneShapes;
            // The set is case-insensitive, so 'Pedestrian_Only' and 'pedestrian_only' count as one
            // forbidden shape.
            HashSet<string> forbidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Rule 1 — ban anything in the 3 most-recent slots.
            int consecutiveBan = Math.Min(3, recent.Count);
            // The cap keeps the loop within the list, so a one-entry history forbids only that
            // entry. Example: for [pedestrian_only, vehicle_with_driver, pedestrian_only,
            // multi_party_no_vehicle], this loop adds pedestrian_only and vehicle_with_driver.
            for (int i = 0; i < consecutiveBan; i++)
                forbidden.Add(recent[i]);

            // Rule 2 — ban any shape used 2+ times in the entire history (covers
            // both contiguous runs and the player complaint about
            // "pedestrian_and_parked_vehicle in 3+ of last 4").
            var freq = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Counts every non-empty entry case-insensitively; null or empty entries are skipped
            // by the check below.
            foreach (string s in recent)
            {
                if (string.IsNullOrEmpty(s)) { continue; }
                // TryGetValue leaves n at 0 on a first sighting, so the first occurrence stores 1
                // and the second stores 2.
                freq.TryGetValue(s, out int n);
                freq[s] = n + 1;
            }
            foreach (KeyValuePair<string, int> kvp in freq)
            {
                // In the example above, pedestrian_only has a count of 2 and is already forbidden,
                // while multi_party_no_vehicle has a count of 1 and stays allowed.
                if (kvp.Value >= 2)
                    forbidden.Add(kvp.Key);
            }

            // Rule 3 — safety: if the forbidden set grew as large as the shape
            // list, fall back to banning only the 3 most-recent shapes.
            if (forbidden.Count >= allShapes.Length)
            {
                // Reached when four or more distinct names are forbidden, and names outside
                // allShapes count toward that total. For example, [vehicle_with_driver,
                // street_fight, pedestrian_only, multi_party_no_vehicle, multi_party_no_vehicle]
                // forbids four names. The set is then cut back to the first three entries, and
                // multi_party_no_vehicle becomes allowed again.
                forbidden.Clear();
                for (int i = 0; i < consecutiveBan; i++)
                    forbidden.Add(recent[i]);
            }

            // The allowed list keeps allShapes order, so it prints as a subset of pedestrian_only,
            // vehicle_with_driver, pedestrian_and_parked_vehicle, multi_party_no_vehicle in that
            // order.
            var allowed = new List<string>();
            foreach (string shape in allShapes)
            {
                if (!forbidden.Contains(shape))
                    allowed.Add(shape);
            }

            // With no allowed shape left there is nothing to steer toward, so the whole block is
            // left out rather than printing an empty ALLOWED list.
            if (allowed.Count == 0)
                return; // nothing useful to say

            // Block order is the history, then the forbidden set, then the allowed set, then the
            // rejection warning and the bias note.
            sb.AppendLine("===== HARD SCENE-SHAPE ROTATION CONSTRAINT =====");
            sb.AppendLine("Recent scene_shape history (most-recent first):");
            // History is numbered from 1 in the same newest-first order, including entries that
            // did not affect the forbidden set.
            for (int i = 0; i < recent.Count; i++)
                sb.AppendLine($"  {i + 1}. {recent[i]}");
            sb.AppendLine();
            sb.AppendLine("FORBIDDEN scene_shape values for this call:");
            // Forbidden names are printed as stored, so a name outside the four known shapes can
            // appear here even though it can never appear in the allowed list.
            foreach (string f in forbidden)
                sb.AppendLine($"  - {f}");
            sb.AppendLine();
            sb.AppendLine("ALLOWED scene_shape values (pick ONE — do not deviate):");
            foreach (string a in allowed)
                sb.AppendLine($"  - {a}");
            sb.AppendLine();
            sb.AppendLine("Picking a forbidden shape WILL be rejected. This is non-negotiable —");
            sb.AppendLine("the player has been getting too many of the recent shapes; force");
            sb.AppendLine("variety by committing to one of the ALLOWED values above.");
            sb.AppendLine();
            // The multi-person note is printed every time. The note itself makes the preference
            // depend on multi_party_no_vehicle being in the ALLOWED list.
            sb.AppendLine("BIAS TOWARD MULTI-PERSON: if multi_party_no_vehicle is in the");
            sb.AppendLine("ALLOWED list, strongly prefer it. The player has been complaining");
            sb.AppendLine("about lack of multi-party calls (domestic disputes, drug deals,");
            sb.AppendLine("group disturbances, witness-and-suspect pairs).");
            sb.AppendLine("===== END SHAPE ROTATION =====");
            sb.AppendLine();
        }

        /// <summary>
        /// Writes the user message: officer, place, time, weather, traffic density, an optional
        /// vehicle ban and the location categories, ending with the generation request.
        /// </summary>
        private static void AppendPatrolContext(StringBuilder sb, ScenarioContext context)
        {
            sb.AppendLine("LIVE PATROL CONTEXT:");
            // Agency, street, weather and patrol zones are written only when present. Rank/title,
            // location kind and time are always written, even when empty.
            if (!string.IsNullOrWhiteSpace(context.Department))
                sb.AppendLine($"  Agency:            {context.Department}");
            sb.AppendLine($"  Officer rank/title:  {context.OfficerTitle}");

            // The zone line prefers 'Friendly (CODE)', falls back to the bare code, and is omitted
            // when both are blank.
            if (!string.IsNullOrWhiteSpace(context.CurrentZoneFriendly))
                sb.AppendLine($"  Current zone:        {context.CurrentZoneFriendly} ({context.CurrentZoneCode})");
            else if (!string.IsNullOrWhiteSpace(context.CurrentZoneCode))
                sb.AppendLine($"  Current zone:        {context.CurrentZoneCode}");

            // CurrentLocationKind is printed in its string form through interpolation; the same
            // value drives the vehicle-ban check below.
            sb.AppendLine($"  Location kind:       {context.CurrentLocationKind}");

            // The street is printed only when known. The system preamble still tells the model not
            // to name streets in dispatch text.
            if (!string.IsNullOrWhiteSpace(context.CurrentStreet))
                sb.AppendLine($"  Current street:      {context.CurrentStreet}");

            // D2 pads hour and minute to two digits, so hour 7 and minute 5 print as '07:05',
            // followed by the time-of-day label in brackets.
            sb.AppendLine($"  In-game time:        {context.InGameHour:D2}:{context.InGameMinute:D2} ({context.CurrentTimeOfDay})");

            // Weather is omitted when blank.
            if (!string.IsNullOrWhiteSpace(context.Weather))
                sb.AppendLine($"  Weather:             {context.Weather}");

            // Ambient traffic density. Surface counts (and a derived qualitative
            // tier) so the LLM picks scenarios that match how crowded the area really
            // is — a high-traffic city street should NOT produce a "vehicle parked
            // oddly" scenario when dispatch knows dozens of cars are already there.
            string densityTier = ClassifyDensity(context.NearbyPedCount, context.NearbyVehicleCount);
            // Prints the raw counts with the tier from ClassifyDensity. For example, 3 peds and 4
            // vehicles total 7, which gives the MODERATE tier. The counts arrive ready-made in
            // context, and the 50 m radius is only wording in the text.
            sb.AppendLine($"  Ambient density:     {context.NearbyPedCount} peds, {context.NearbyVehicleCount} vehicles within 50m ({densityTier})");
            sb.AppendLine("    → Pick a scenario whose vibe MATCHES the density. Crowd-dependent");
            sb.AppendLine("      scenarios (street_fight, crowd_disturbance, panhandler) need peds");
            sb.AppendLine("      around; quiet-area scenarios (abandoned_vehicle, prowler, suspicious");
            sb.AppendLine("      vehicle parked) read wrong when the street is bustling.");

            // Hard ban if the location itself signals heavy ambient traffic.
            // Spawning more focal vehicles on a busy street feels like the cop
            // just placed cars on the curb.
            bool isBusyStreet = (context.CurrentLocationKind == LocationKind.CityStreet
                              || context.CurrentLocationKind == LocationKind.CommercialDistrict
                              || context.CurrentLocationKind == LocationKind.Residential)
                && context.NearbyVehicleCount >= 4;
            // The ban applies only to the city street, commercial district and residential kinds
            // with at least 4 nearby vehicles. Residential with 4 vehicles triggers it, CityStreet
            // with 3 does not, and any other kind never does, whatever the count.
            if (isBusyStreet)
            {
                sb.AppendLine();
                // The banned and required lists name shape values beyond the four tracked by shape
                // rotation, so this ban and the rotation block can both constrain the same call.
                sb.AppendLine("  ⚠ VEHICLE-SCENARIO BAN (this call): you are on a CITY STREET with");
                sb.AppendLine($"    {context.NearbyVehicleCount} ambient vehicles already visible. DO NOT pick any");
                sb.AppendLine("    scenario_type / scene_shape that spawns its own focal vehicles:");
                sb.AppendLine("      BANNED: vehicle_with_driver, vehicle_with_occupants,");
                sb.AppendLine("              pedestrian_and_parked_vehicle, vehicle_pursuit,");
                sb.AppendLine("              road_rage_confrontation, traffic_accident,");
                sb.AppendLine("              rear_end_collision, drag_racing, parking_lot_dispute,");
                sb.AppendLine("              vehicle_in_ditch, stalled_vehicle, abandoned_vehicle,");
                sb.AppendLine("              suspicious_vehicle_parked.");
                sb.AppendLine("    City streets already have ambient parked + moving traffic;");
                sb.AppendLine("    adding focal cars on top makes the scene cluttered and reads as");
                sb.AppendLine("    \"the cop placed these cars on the curb.\" Use the existing");
                sb.AppendLine("    ambient cars as part of the scene narrative INSTEAD (e.g., \"witness");
                sb.AppendLine("    saw the suspect get into a blue sedan and drive off\" — describe");
                sb.AppendLine("    it, don't spawn it).");
                sb.AppendLine("    REQUIRED scene_shapes: pedestrian_only, multi_party_no_vehicle,");
                sb.AppendLine("                           crowd_disturbance, street_fight,");
                sb.AppendLine("                           panhandler_at_curb, public_intox_solo,");
                sb.AppendLine("                           public_intox_group, loiter_at_storefront,");
                sb.AppendLine("                           subject_down, drug_deal_in_progress,");
                sb.AppendLine("                           assault_with_assailant, or any other");
                sb.AppendLine("                           PED-ONLY scene_shape.");
            }

            // Patrol zones are joined with commas on one line; a null or empty list leaves the
            // line out.
            if (context.ActivePatrolZones != null && context.ActivePatrolZones.Count > 0)
                sb.AppendLine($"  Department patrols:  {string.Join(", ", context.ActivePatrolZones)}");

            // Surface the available location categories explicitly so the LLM
            // cross-references its scenario_type against reality. Without this the
            // model would pick a generic scenario_type and accept whatever category
            // the code falls back to.
            if (context.AvailableLocationCategories != null && context.AvailableLocationCategories.Count > 0)
            {
                // This is the AVAILABLE list the output contract and checklist refer to; each
                // category is written verbatim on its own line.
                sb.AppendLine();
                sb.AppendLine("  AVAILABLE LOCATION CATEGORIES near you (pick ONE for location_category):");
                foreach (string c in context.AvailableLocationCategories)
                    sb.Append("    - ").AppendLine(c);
                // Explanatory text follows the list, ending with the empty-string instruction for
                // when nothing fits.
                sb.AppendLine("  These are curated spawn points hand-placed by community callout creators");
                sb.AppendLine("  at known-good spots. Picking one that fits your scenario_type produces a");
                sb.AppendLine("  noticeably more grounded call than the generic fallback. If NONE fit your");
                sb.AppendLine("  invented scenario, set location_category to empty string.");
            }
            else
            {
                // With no categories, the model is told to return an empty location_category, the
                // same fallback the output contract describes.
                sb.AppendLine();
                sb.AppendLine("  (No curated location pack available — set location_category to empty string.)");
            }

            sb.AppendLine();
            // The closing request restates the scene_shape count rule and the location_category
            // rule so that they end the user message.
            sb.AppendLine("Now generate ONE realistic call this officer would plausibly be dispatched to");
            sb.AppendLine("right now. Pick the scenario_type FREELY — don't fall back to generic");
            sb.AppendLine("\"suspicious person loitering\" unless the context genuinely calls for it.");
            sb.AppendLine("Match scene_shape to the count of peds and vehicles you produce.");
            sb.AppendLine("Pick location_category from the AVAILABLE list above (or empty string).");
        }

        /// <summary>
        /// Classifies the surrounding ambient-traffic level into a one-word
        /// qualitative tier the LLM can pattern-match on. Thresholds are loose
        /// because GTA V's ambient population varies hugely between rural and
        /// city districts — what's "busy" in Paleto is "asleep" in Vinewood.
        /// </summary>
        private static string ClassifyDensity(int peds, int vehicles)
        {
            // Tiers use the plain sum of peds and vehicles: 0-2 is very quiet, 3-6 quiet, 7-15
            // moderate, 16-30 busy and anything above 30 bustling. For example, 10 peds and 12
            // vehicles total 22, which is BUSY; how the total splits between peds and vehicles
            // does not matter.
            int total = peds + vehicles;
            // Any total of 2 or less, including zero or a negative sum, lands in the quietest
            // tier.
            if (total <= 2)  return "VERY QUIET — almost no one around, isolated";
            if (total <= 6)  return "QUIET — sparse foot/vehicle traffic";
            if (total <= 15) return "MODERATE — typical patrol-zone activity";
            if (total <= 30) return "BUSY — active commercial or social area";
            // Every total from 31 upward returns the same top tier.
            return "BUSTLING — packed crowd or congestion";
        }
    }
}
