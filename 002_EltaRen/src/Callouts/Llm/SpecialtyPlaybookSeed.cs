/*
 * Builds fixed in-memory seed data for callouts. There is one general list of shells, plus five
 * department playbooks that each pair a department code and a prose mission statement with their
 * own list of shells. Every entry is created by the private helper S, which turns positional
 * arguments into a SpecialtyShell and copies the trailing tags into a new list. Nothing is cached
 * or kept in static fields, so each factory call allocates fresh lists and shell objects and does
 * not affect what later calls return. The six factory methods do not depend on one another and can
 * be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EltaRen.Callouts.Llm
{
    /// <summary>
    /// Hand-authored 100+ specialty callout playbook. Synopses are written
    /// to read like a real LE / dispatch situation report: clear situation,
    /// known facts on bullet-equivalent prose, suspect description, and
    /// caller state. The LLM operator re-weaves these into narrative
    /// scenes at runtime, but the underlying anchors here provide the
    /// "ground truth" so the gameplay layer (suspect spawn, blip, dialogs)
    /// can refer back to consistent facts.
    ///
    /// Six sets:
    ///   1. Universal  - applies to any department, dispatched as a
    ///                   fallback. 30 entries.
    ///   2. LSPD       - LS urban municipal. 50 entries; heavy gang,
    ///                   project crime, narcotics, downtown bar disputes.
    ///   3. BCSO       - rural county. 50 entries; ATV trespass, propane
    ///                   theft, hunting, agricultural disputes.
    ///   4. SAHP       - highway patrol. 50 entries; pursuits, MVC,
    ///                   commercial vehicle violations, motorist assists.
    ///   5. LSSD       - LS county court / jail. 50 entries; civil
    ///                   service, transport, courthouse, jail perimeter.
    ///   6. FIB        - federal. 50 entries; organized crime, public
    ///                   corruption, terrorism lead, surveillance ops.
    /// </summary>
    internal static class SpecialtyPlaybookSeed
    {
        /// <summary>
        /// Catch-all bucket dispatched when the chosen department has
        /// zero entries (e.g. new dept code, modded agency).
        /// </summary>
        public static IReadOnlyList<SpecialtyShell> Universal()
        {
            // A new list is built on every call, so two calls return separate lists holding
            // separate shell objects. Entries are appended in source order, so a shell's position
            // in the result follows the grouping comments below. Those comments only aid reading
            // and feed into no field.
            var s = new List<SpecialtyShell>();

            // ---- Theft / property ----
            s.Add(S("uni_shoplift_corner_store", "Shoplifter — corner market", 2, "any", "any",
                "Corner-store clerk reports a customer pocketed merchandise and walked out. Suspect may still be in the immediate area.",
                "theft", "misdemeanor"));
            // Here both hints are narrowed, to 'city' and 'day', while the shoplifting entry above
            // leaves both as 'any'. Across this class the location hints used are 'any', 'city',
            // 'highway', 'rural', 'park', 'interior' and 'industrial', and the time hints used are
            // 'any', 'day' and 'night'.
            s.Add(S("uni_porch_pirate", "Porch pirate", 3, "city", "day",
                "Homeowner reports a package taken off their porch within the last ten minutes. Caller has a Ring clip of the suspect on foot.",
                "theft"));
            // A single trailing tag reaches S as a one-element params array, so Tags becomes a
            // list holding only "theft". The shoplifting entry passes two tags and gets a two-item
            // list in the same order.
            s.Add(S("uni_bike_theft", "Bicycle theft", 3, "any", "day",
                "Bicycle stolen from a public rack. Owner saw it happen from inside the building and gives a vague description.",
                "theft"));

            // ---- Disturbance ----
            s.Add(S("uni_loud_music_apt", "Loud music — neighbor complaint", 3, "city", "night",
                "Apartment tenant reports neighbor playing music at unreasonable volume. Caller has tried knocking; no answer.",
                "noise"));
            // Priority 2 here against 3 for the noise complaint above shows the scale this class
            // uses. The only values passed anywhere are 1, 2 and 3. Calls such as an assault that
            // just occurred get 1, and mediation or report-taking calls get 3.
            s.Add(S("uni_disorderly_pub", "Disorderly subject — public area", 2, "any", "any",
                "Caller describes someone yelling at passers-by, possibly intoxicated. No weapon seen; not yet violent.",
                "disturbance"));
            // The tag strings are not unique to one set. For example, "welfare" appears here, on
            // the roadway entry below together with "mental_health", and on the lost-hiker shell
            // in the BCSO set.
            s.Add(S("uni_welfare_no_answer", "Welfare check — no answer", 3, "any", "any",
                "Relative requests a welfare check on family member who hasn't answered phone in two days. Lights are reportedly off.",
                "welfare"));

            // ---- Suspicious ----
            s.Add(S("uni_susp_vehicle_parked", "Suspicious vehicle — parked", 2, "any", "any",
                "Caller reports a vehicle parked in their area for hours with occupants inside. Plate is visible from the porch.",
                "suspicious"));
            // Both suspicious entries carry only the tag "suspicious" and differ by id, title and
            // synopsis. Every id in this method starts with "uni_", just as each department method
            // starts its ids with its own lower-case code, so ids from different sets cannot
            // coincide.
            s.Add(S("uni_susp_person_loiter", "Suspicious person — loitering", 2, "any", "any",
                "Caller describes a person walking up and down the street looking into windows. Has been there twenty minutes.",
                "suspicious"));

            // ---- Traffic ----
            s.Add(S("uni_road_rage_aftermath", "Road rage — aftermath", 2, "any", "day",
                "Two drivers in a verbal altercation after a fender bender. No injuries reported but caller says one is becoming aggressive.",
                "traffic", "disturbance"));
            // The road-rage entry above is tagged "traffic" and "disturbance", while this
            // collision is tagged only "traffic". One entry can therefore fall under several tags
            // at once, and its list keeps the tags in the order they were passed.
            s.Add(S("uni_minor_collision_no_injury", "Minor collision — no injury", 3, "any", "any",
                "Two-vehicle collision at low speed. Both parties pulled over and waiting. No reported injuries.",
                "traffic"));

            // ---- Civic disputes ----
            s.Add(S("uni_dispute_parking", "Parking-spot dispute", 3, "city", "day",
                "Two parties arguing over a parking space. Caller wants someone to mediate before it escalates.",
                "disturbance"));
            // The two hints are stored independently. Here the location is narrowed to "city"
            // while the time stays "any"; the curfew entry below narrows both.
            s.Add(S("uni_panhandler_aggressive", "Aggressive panhandler", 3, "city", "any",
                "Caller reports a panhandler stepping in front of patrons and demanding money. Has not touched anyone but is alarming customers.",
                "disturbance"));
            // Time "night" is paired with priority 3 here, and the bar disturbance further down
            // pairs "night" with 2. Time hint and priority are chosen per entry, and neither is
            // derived from the other.
            s.Add(S("uni_drunk_in_public", "Drunk in public", 3, "any", "night",
                "Subject staggering on the sidewalk, possibly a danger to themselves. Caller doesn't recognize them as a regular in the area.",
                "disturbance"));

            // ---- Juvenile ----
            s.Add(S("uni_juvenile_curfew", "Juvenile curfew violation", 3, "city", "night",
                "Teen group congregating after curfew. Caller is a homeowner who wants them moved along; no specific crime in progress.",
                "juvenile"));

            // ---- Animal ----
            s.Add(S("uni_animal_loose", "Loose animal — possibly dangerous", 3, "any", "any",
                "Loose dog reportedly off-leash and approaching pedestrians. Owner not visible.",
                "animal"));

            // ---- Property damage ----
            s.Add(S("uni_vandalism_in_progress", "Vandalism in progress", 2, "any", "any",
                "Caller hears spray-paint sounds in alley behind their building. Tagger may still be active.",
                "crime"));
            // Tagged "burglary", unlike the "crime" tag on the vandalism entry above it. Tags are
            // free strings, so S accepts a new or misspelled tag without any compile error.
            s.Add(S("uni_open_door_business", "Business — open door after hours", 2, "city", "night",
                "Business owner's alarm wasn't set; door is now reported open with no one expected inside. Possible burglary.",
                "burglary"));

            // ---- Bar ----
            s.Add(S("uni_disturbance_bar", "Bar disturbance", 2, "city", "night",
                "Bar patron refusing to leave at close. Verbal altercation with staff; no weapons seen.",
                "disturbance"));

            // ---- Assault / violence ----
            s.Add(S("uni_assault_just_occurred", "Assault — just occurred", 1, "any", "any",
                "Caller reports being punched in the face by another patron and the suspect just walked out. Visible injury.",
                "assault", "felony_possible"));
            // Multi-word tags in this class join their words with an underscore, as in
            // "sex_offense", "mental_health", "felony_possible" and "organized_crime". No tag uses
            // a hyphen or a space.
            s.Add(S("uni_indecent_exposure", "Indecent exposure", 2, "any", "any",
                "Caller reports a man exposing himself in a public location. Caller is shaken.",
                "sex_offense"));
            // This is one of only two priority-1 shells in this method, the other being the
            // assault two entries above. Every other universal shell is priority 2 or 3.
            s.Add(S("uni_mental_health_walk", "Mental-health subject walking in traffic", 1, "any", "any",
                "Caller reports an individual stepping into roadway lanes and not responding to drivers. May be in crisis.",
                "mental_health", "welfare"));

            // ---- Civil ----
            s.Add(S("uni_civil_repo", "Civil — repossession dispute", 3, "any", "day",
                "Repo agent and vehicle owner arguing curbside. No assault yet; caller wants police to verify paperwork.",
                "civil"));
            // Not every entry under the Civil heading carries the "civil" tag. The phone-threat
            // entry uses "threats", and the fraud and identity-theft entries use "fraud", so the
            // heading does not determine tags.
            s.Add(S("uni_civil_eviction", "Civil — eviction standoff", 3, "any", "day",
                "Landlord trying to change locks while tenant is still inside. Verbal argument; no physical contact.",
                "civil"));
            // Time is "any" here, while most neighbouring civil entries use "day". The data does
            // not tie a phone threat to any time of day.
            s.Add(S("uni_threat_phone", "Threats — by phone", 2, "any", "any",
                "Caller reports receiving threatening phone calls from an estranged contact. No immediate harm but afraid.",
                "threats"));
            // The single quotes inside this synopsis are literal characters in a C# string and
            // need no escaping. A double quote would have to be written as \".
            s.Add(S("uni_fraud_in_progress", "Fraud — in progress", 2, "any", "day",
                "Elderly resident says someone is at their door insisting they pay for a 'repair' that wasn't requested.",
                "fraud"));
            // This entry shares the "fraud" tag with the in-progress fraud above but has priority
            // 3 instead of 2. That matches its synopsis, which describes a report made after the
            // fact rather than a person still at the door.
            s.Add(S("uni_id_theft_walkin", "Identity theft — caller wants to report", 3, "any", "day",
                "Resident learned their identity was used to open a credit account. Wants a report number for the bank.",
                "fraud"));
            s.Add(S("uni_found_property", "Found property — turn in", 3, "any", "day",
                "Resident found a wallet on the sidewalk and wants to turn it in to the patrol officer rather than the station.",
                "civil"));

            // ---- Other ----
            s.Add(S("uni_assist_motorist_disabled", "Assist motorist — disabled vehicle", 3, "any", "any",
                "Driver pulled over with vehicle trouble in a non-blocking location. No injuries; wants a courtesy check.",
                "traffic"));
            // This is the only shell in this list with location "highway". The SAHP set has its
            // own debris shells, but the sets are built separately and nothing here removes
            // overlap between them.
            s.Add(S("uni_traffic_hazard_debris", "Traffic hazard — debris", 3, "highway", "any",
                "Driver reports a couch or large object in the roadway. Cars are swerving to avoid.",
                "traffic"));
            s.Add(S("uni_susp_circumstances", "Suspicious circumstances — vague", 3, "any", "any",
                "Caller can't articulate exactly what's wrong but feels something is off at a nearby address. Wants a wellness drive-by.",
                "suspicious"));

            // The list is returned typed as IReadOnlyList. Unlike the five department methods,
            // this method creates no playbook, so no department code or mission statement
            // accompanies these shells.
            return s;
        }

        /// <summary>
        /// Los Santos urban — heavy on street-level crime, narcotics,
        /// gang activity, downtown bar disputes, and quality-of-life
        /// disturbance calls.
        /// </summary>
        public static SpecialtyPlaybook Lspd()
        {
            // Each department method follows the same steps: create a playbook, set DepartmentCode
            // and MissionStatement, fill a local list, assign it to Shells, and return. A new
            // playbook is made on every call, so callers never share one instance.
            var p = new SpecialtyPlaybook();
            // The code is a plain string. Every shell id in this method starts with its lower-case
            // form, "lspd_", which keeps these ids apart from the other sets.
            p.DepartmentCode = "LSPD";
            // MissionStatement is a prose description of the department's overall workload. It is
            // kept apart from the per-shell synopses, and nothing in this class reads it back.
            p.MissionStatement = "Los Santos Police Department — urban municipal patrol. Heavy on street crime, gang activity, narcotics, downtown disturbances, entertainment-district disorder, and quality-of-life calls in residential neighborhoods.";

            // The list is filled completely before it is assigned to Shells. The order of the Add
            // calls below is the order in which the shells sit in the list.
            var list = new List<SpecialtyShell>();

            // ================== STREET CRIME, ROBBERIES & ASSAULTS ==================
            list.Add(S("lspd_drug_corner_handoff", "Open-air drug deal observed", 2, "city", "any",
                "Anonymous caller reports a hand-to-hand drug transaction on a known corner. Two subjects walked off in opposite directions.",
                "drugs"));
            // Tagged "gang" and "vandalism". The universal vandalism entry uses "crime" instead,
            // so the two sets label a similar call with different strings.
            list.Add(S("lspd_gang_tagging", "Gang tag in progress", 2, "city", "night",
                "Two suspects spray-painting a wall in known gang territory. Caller recognizes the symbol as a rival set.",
                "gang", "vandalism"));
            // Priority 1 with "robbery" and "felony" is the pattern for the gravest robbery calls
            // in this set. The same combination recurs on the market, carjacking, knife and
            // jewelry-store robberies below.
            list.Add(S("lspd_armed_robbery_just", "Armed robbery — just occurred", 1, "city", "any",
                "Liquor store clerk reports being robbed at gunpoint. Suspect fled on foot wearing a hooded sweatshirt and dark pants.",
                "robbery", "felony"));
            // This shell has the same priority and tags as the one above. Only the id, title and
            // synopsis text set the two apart.
            list.Add(S("lspd_armed_robbery_market", "Convenience store robbery", 1, "city", "any",
                "24-hour mart owner reports a robbery with a possible knife. Cashier visibly shaken but unharmed.",
                "robbery", "felony"));
            // Tagged both "theft" and "robbery" at priority 2. The synopsis has a brief tussle but
            // no weapon, which places this call between the thefts and the armed robberies at
            // priority 1.
            list.Add(S("lspd_purse_snatch", "Purse snatch — sidewalk", 2, "city", "any",
                "Pedestrian reports a suspect ripped her purse off her shoulder and ran into a nearby alley. Brief tussle but no injuries.",
                "theft", "robbery"));
            // A "theft" with "felony" at priority 2. The felony tag does not force priority 1;
            // priority is set on its own for each entry.
            list.Add(S("lspd_stolen_vehicle_just", "Stolen vehicle — owner standing by", 2, "city", "any",
                "Owner came back to find their car missing from where it was parked. Suspects unknown; key was in the ignition.",
                "theft", "felony"));
            list.Add(S("lspd_carjacking_attempt", "Attempted carjacking", 1, "city", "any",
                "Driver reports an armed subject approached their vehicle at a red light and demanded the keys. Driver drove off.",
                "robbery", "felony"));
            // Tagged "domestic" with "assault", at priority 1 and time "any". The custody dispute
            // below is tagged "domestic" with "civil", at priority 2 and time "day", so the second
            // tag is what separates a violent domestic call from a civil one here.
            list.Add(S("lspd_domestic_violence_in_progress", "Domestic — physical in progress", 1, "city", "any",
                "Neighbor reports hearing a violent argument escalating in adjacent apartment. Crashing sounds heard.",
                "domestic", "assault"));
            list.Add(S("lspd_domestic_custody_pickup", "Domestic — custody pickup dispute", 2, "city", "day",
                "Court-ordered visitation pickup turned into a verbal argument on the front step. Both parents present.",
                "domestic", "civil"));

            // ================== DRUGS, VICE & QUALITY OF LIFE ==================
            list.Add(S("lspd_homeless_camp_complaint", "Encampment dispute", 3, "city", "any",
                "Business owner reports a growing encampment behind their property. Wants the area cleared but no urgent crime.",
                "homelessness"));
            // Medical calls pair a cause tag with "medical". Both overdose shells use "drugs" plus
            // "medical" at priority 1 and differ only in time hint: "night" for the alley and
            // "any" for the bedroom.
            list.Add(S("lspd_overdose_alley", "Overdose — alley", 1, "city", "night",
                "Caller found a subject slumped behind a dumpster with a syringe nearby. Unconscious but breathing.",
                "drugs", "medical"));
            list.Add(S("lspd_overdose_residential", "Overdose — bedroom", 1, "city", "any",
                "Family member reports finding a relative unresponsive after a suspected overdose. Naloxone administered.",
                "drugs", "medical"));
            // The tag "vice" appears on this entry and nowhere else in the class. A lone tag still
            // produces a one-item Tags list.
            list.Add(S("lspd_prostitution_complaint", "Prostitution — quality-of-life", 2, "city", "night",
                "Resident complains of repeated sex-work activity on a particular block. Wants the area worked.",
                "vice"));
            // "juvenile" is paired here with "night" and priority 2. The school fight below uses
            // "day" and adds "assault".
            list.Add(S("lspd_underage_drinking", "Underage drinking party", 2, "city", "night",
                "Neighbor reports a house party with teens visibly drinking on the porch. Parents reportedly out of town.",
                "juvenile"));
            list.Add(S("lspd_school_fight", "School fight — outside campus", 2, "city", "day",
                "Off-duty teacher reports a brawl between students at a bus stop. Approximately five kids involved.",
                "juvenile", "assault"));
            list.Add(S("lspd_shoplifter_chase", "Shoplifter — store security pursuing", 2, "city", "day",
                "Department store loss-prevention has a subject in foot pursuit headed toward the parking lot.",
                "theft"));
            // A "fraud" call at priority 3 with a bank manager standing by. In this set,
            // report-style calls with no one fleeing are generally placed at 3.
            list.Add(S("lspd_atm_skimmer", "ATM skimmer found", 3, "city", "day",
                "Customer noticed a card-skimmer attachment on an ATM. Bank manager standing by.",
                "fraud"));

            // ================== PUBLIC ORDER ==================
            list.Add(S("lspd_protest_blocking", "Protest — blocking roadway", 2, "city", "day",
                "Group of approximately thirty protesters seated in roadway. Peaceful but obstructing traffic.",
                "civil"));
            // "civil" tags both the seated protest above, at priority 2, and this riot at 1. The
            // riot's added "felony" tag and higher priority mark the difference, not its first
            // tag.
            list.Add(S("lspd_riot_smashing", "Riot — smashing windows", 1, "city", "night",
                "Group of subjects breaking storefront windows along the boulevard. Multiple lookouts reported.",
                "civil", "felony"));
            // Here "weapons" is paired with "felony". The brandishing and road-rage weapon entries
            // below pair it with "disturbance" or "traffic" instead, so the second tag follows the
            // setting of the call.
            list.Add(S("lspd_active_shooter_uncertain", "Reported shots fired — unverified", 1, "city", "any",
                "Multiple callers report sounds that may be gunfire near a nightclub. No confirmed injuries yet.",
                "weapons", "felony"));
            // A silent alarm gets priority 1 with time "day". The bank-related shells in this
            // class, including the FIB bank entries, use "day" or "any" and never "night".
            list.Add(S("lspd_bank_alarm", "Bank alarm — silent", 1, "city", "day",
                "Silent alarm tripped at branch. No additional info; security indicates teller line is occupied.",
                "robbery", "felony"));
            list.Add(S("lspd_jewelry_smash_grab", "Jewelry store smash-and-grab", 1, "city", "any",
                "Caller reports a vehicle drove through the storefront of a jewelry shop. Multiple suspects fleeing on foot.",
                "robbery", "felony"));
            // "drugs" alone at priority 2, unlike the overdose shells, which add "medical" and sit
            // at 1.
            list.Add(S("lspd_drug_house_complaint", "Drug house — repeat traffic", 2, "city", "night",
                "Neighbor reports constant short-stay visitors at a residence consistent with narcotics sales.",
                "drugs"));
            // "homicide" appears on two LSPD shells, this one and the walk-up witness below. Both
            // are priority 1 and carry "felony".
            list.Add(S("lspd_homicide_discovery", "Body found — alley", 1, "city", "any",
                "Sanitation worker discovered an unresponsive subject behind a building. Possible foul play.",
                "homicide", "felony"));
            // The "kidnap" tag is shared with SAHP and FIB shells, so the same string spans the
            // municipal, highway and federal sets.
            list.Add(S("lspd_kidnap_in_progress", "Possible kidnapping", 1, "city", "any",
                "Witness reports seeing a struggling person forced into a vehicle. Plate partial.",
                "kidnap", "felony"));
            list.Add(S("lspd_robbery_with_knife", "Robbery — knife", 1, "city", "any",
                "Restaurant owner reports robbed at knifepoint. Suspect fled on foot through the dining room.",
                "robbery", "felony"));
            // Arson is priority 2 with "felony" here, while the BCSO grass fire is priority 1 with
            // the same tags. Each set assigns priority on its own terms.
            list.Add(S("lspd_arson_dumpster", "Arson — dumpster fire set", 2, "city", "night",
                "Witness saw subject light a dumpster on fire and walk away. Building structure threatened.",
                "arson", "felony"));
            list.Add(S("lspd_vehicle_break_in_string", "Vehicle break-ins — string", 2, "city", "any",
                "Multiple vehicles in the same parking lot reported broken into within the past hour.",
                "theft"));
            list.Add(S("lspd_stalker_complaint", "Stalking complaint", 2, "city", "any",
                "Resident reports a former partner has been parked outside their home for hours despite restraining order.",
                "stalking", "domestic"));
            // A runaway at priority 3. The LSSD runaway-recovery shell uses priority 2, so similar
            // calls can carry different priorities in different sets.
            list.Add(S("lspd_runaway_juvenile", "Runaway juvenile", 3, "city", "any",
                "Parent reports teenage child has not returned home since school. Friends report the teen left with a known associate.",
                "juvenile"));
            // The train setting appears only in the synopsis text, because the location hint stays
            // "city". The "transit" tag also appears on one LSSD bus shell.
            list.Add(S("lspd_subway_disturbance", "Transit disturbance", 2, "city", "any",
                "Subway operator reports a disruptive passenger refusing to deboard at end of line. Possible mental health.",
                "disturbance", "transit"));
            list.Add(S("lspd_civil_landlord_dispute", "Landlord-tenant standoff", 3, "city", "day",
                "Landlord and tenant arguing on the curb. Tenant says they were illegally locked out.",
                "civil"));
            // Residential burglary is priority 1 with "felony", while the universal open-door
            // business call is "burglary" at priority 2 without a felony tag.
            list.Add(S("lspd_burglary_residential", "Burglary — residential", 1, "city", "any",
                "Homeowner returned to find back door pried open and home ransacked. Unclear if suspects still inside.",
                "burglary", "felony"));
            list.Add(S("lspd_battery_bar_outside", "Bar battery — outside", 2, "city", "night",
                "Patron knocked out outside a club. Suspect described as walking back inside.",
                "assault"));
            list.Add(S("lspd_gun_brandished_dispute", "Firearm brandished — dispute", 1, "city", "any",
                "Two motorists arguing; one allegedly displayed a handgun. Both vehicles still on scene.",
                "weapons", "disturbance"));
            list.Add(S("lspd_dispute_landlord_lockout", "Lockout dispute — multi-family", 3, "city", "day",
                "Renter says property manager removed their belongings without notice. Property manager refuses to discuss.",
                "civil"));
            // This is the only LSPD shell whose location hint is not "city". "park" is also used
            // by two LSSD park shells.
            list.Add(S("lspd_park_indecent", "Indecent activity — park", 2, "park", "any",
                "Park-goer reports adults engaged in sexual activity in public restroom. Children in area.",
                "sex_offense"));
            list.Add(S("lspd_subway_groping", "Transit — groping report", 2, "city", "any",
                "Passenger reports being groped on a packed train. Suspect deboarded at last station.",
                "sex_offense"));
            // Tagged like the purse snatch above, "theft" plus "robbery" at priority 2, because
            // both describe a grab-and-run with no weapon.
            list.Add(S("lspd_robbery_phone_snatch", "Phone snatch — sidewalk", 2, "city", "any",
                "Pedestrian reports a passing subject grabbed her phone out of her hand mid-call and sprinted away.",
                "theft", "robbery"));
            list.Add(S("lspd_road_rage_weapon", "Road rage — weapon displayed", 1, "city", "any",
                "Driver reports another motorist pointed a handgun out their window during a traffic dispute.",
                "weapons", "traffic"));
            list.Add(S("lspd_trespass_business", "Trespass — refused to leave", 3, "city", "day",
                "Business owner has an uncooperative subject who refuses to leave despite being told to.",
                "trespass"));
            list.Add(S("lspd_cyber_extortion", "Sextortion — in-person follow up", 3, "city", "day",
                "Resident reports being extorted online and now suspects the person is local. Wants in-person discussion.",
                "fraud"));
            // The tags are "traffic" then "dui" here, while the BCSO and SAHP DUI shells mostly
            // put "dui" first. S keeps whatever order it is given, so the first tag is not a fixed
            // category.
            list.Add(S("lspd_traffic_dui_observed", "Possible DUI driving", 2, "city", "night",
                "Motorist following a vehicle that's swerving across lanes and braking erratically. Stays on the line.",
                "traffic", "dui"));
            list.Add(S("lspd_panhandling_aggressive_intersection", "Aggressive intersection panhandler", 3, "city", "day",
                "Drivers complaining about a subject stepping in front of vehicles at a major intersection.",
                "disturbance"));
            list.Add(S("lspd_homicide_witness_walkin", "Homicide — witness walking up", 1, "city", "any",
                "Witness flags down patrol unit and says they just saw a stabbing two blocks away.",
                "homicide", "felony"));
            list.Add(S("lspd_residence_squatters", "Squatters in vacant residence", 2, "city", "day",
                "Property owner shows up at the address and finds an occupied house they don't own anyone living in.",
                "trespass", "civil"));
            list.Add(S("lspd_dispute_construction", "Construction dispute", 3, "city", "day",
                "Subcontractor refuses to leave a job site after being fired. Site foreman wants police to escort him off.",
                "civil"));
            // "drugs" at priority 2 with no felony tag, while the BCSO trailer meth lab is
            // priority 1 with "felony". Similar content, but each set chose its own values.
            list.Add(S("lspd_meth_lab_smell", "Suspicious chemical smell", 2, "city", "any",
                "Neighbor reports strong chemical odors coming from an apartment. Possible narcotics manufacturing.",
                "drugs"));
            list.Add(S("lspd_dispute_neighbor_fence", "Property line dispute — escalating", 3, "city", "day",
                "Two neighbors arguing over a fence line. One has reportedly stepped onto the other's property repeatedly.",
                "civil", "disturbance"));
            list.Add(S("lspd_assault_uber_driver", "Rideshare driver assaulted", 2, "city", "night",
                "Rideshare driver reports being punched by a passenger who ran off without paying.",
                "assault"));

            // Shells is set once, after every Add. The playbook is then returned with its code,
            // mission statement and list, and nothing else in the method touches it.
            p.Shells = list;
            return p;
        }

        /// <summary>
        /// Blaine County — rural, county road patrol, fewer interactions
        /// but more wide-area response and longer drive times.
        /// </summary>
        public static SpecialtyPlaybook Bcso()
        {
            // Uses the same build pattern as the LSPD method; only the code, statement and entries
            // differ.
            var p = new SpecialtyPlaybook();
            // Every shell id below starts with "bcso_", and every location hint in this method is
            // "rural".
            p.DepartmentCode = "BCSO";
            p.MissionStatement = "Blaine County Sheriff's Office — rural county patrol. Wide-area response, long drive times, agricultural and property-line calls, off-road / wilderness incidents, trailer-park disputes, biker bars, and rural meth / opioid activity.";

            var list = new List<SpecialtyShell>();

            // Priority 1 with "drugs" and "felony". In this set, priority 1 also goes to fires,
            // livestock or horses on roads, lost or overdue people, and disputes involving
            // firearms.
            list.Add(S("bcso_meth_lab_trailer", "Meth lab — trailer", 1, "rural", "any",
                "Neighbor reports strong ammonia smell and frequent late-night visitors at a trailer on a dirt access road.",
                "drugs", "felony"));
            // Agricultural disputes in this set are "civil" at priority 3 with time "day". The
            // water-rights, fence-line, grazing-lease and easement entries below follow the same
            // pattern.
            list.Add(S("bcso_cattle_dispute", "Livestock dispute — wandered", 3, "rural", "day",
                "Rancher reports neighbor's cattle wandered onto his property and refuses to retrieve them.",
                "civil"));
            list.Add(S("bcso_atv_trespass", "ATV trespass", 3, "rural", "day",
                "Property owner reports off-roaders cutting fences and riding on his land. Two ATVs visible.",
                "trespass"));
            // Tagged "dui" then "traffic" with time "night". The ATV entry further down uses the
            // same tags, hint and priority.
            list.Add(S("bcso_drunk_driver_rural", "Drunk driver — rural road", 2, "rural", "night",
                "Motorist reports vehicle weaving from shoulder to shoulder on a county route. No mile-markers nearby.",
                "dui", "traffic"));
            // A multi-person fight gets priority 1 with "assault" and "disturbance". The rodeo and
            // trailer-park fights below stay at 2 with "disturbance" alone.
            list.Add(S("bcso_biker_bar_fight", "Biker bar brawl", 1, "rural", "night",
                "Bartender at a roadhouse reports a multi-person fight spilling into the parking lot. At least one motorcycle damaged.",
                "assault", "disturbance"));
            // Priority 3 even though it is tagged "felony". A theft found after the fact stays low
            // in priority despite the felony tag, and the copper theft below sits at 2.
            list.Add(S("bcso_propane_theft", "Propane tank theft", 3, "rural", "any",
                "Property owner reports the 500-gallon propane tank vanished from his rear yard overnight.",
                "theft", "felony"));
            list.Add(S("bcso_copper_theft", "Copper wire theft — irrigation pump", 2, "rural", "any",
                "Farmer arrived at his irrigation pump shed and found the wiring stripped. Suspect tracks visible.",
                "theft", "felony"));
            list.Add(S("bcso_squatter_cabin", "Squatter — vacation cabin", 3, "rural", "any",
                "Property manager doing seasonal check found someone living in a vacation cabin without permission.",
                "trespass"));
            list.Add(S("bcso_hunting_dispute", "Hunting dispute — out of season", 3, "rural", "day",
                "Landowner reports gunshots on his property during off-season. Suspects may not realize they're on private land.",
                "trespass"));
            // "welfare" alone at priority 1. The overdue hunter further down has the same tag and
            // priority, while the cell-tower climber uses "welfare" at 2.
            list.Add(S("bcso_lost_hiker", "Lost hiker — wilderness", 1, "rural", "any",
                "Hiker called dispatch saying they took a wrong trail and don't know where they are. Phone battery low.",
                "welfare"));
            list.Add(S("bcso_abandoned_vehicle_rural", "Abandoned vehicle on shoulder", 3, "rural", "any",
                "Driver reports a vehicle parked partially on the shoulder of a county road for two days. No occupants visible.",
                "traffic"));
            // Tagged "arson" with "felony" at priority 1. The crop-stubble fire at the end of the
            // list is also priority 1 but carries "arson" alone.
            list.Add(S("bcso_arson_grass", "Suspicious grass fire", 1, "rural", "day",
                "Caller reports seeing a subject lighting brush along the property line. Fire is spreading.",
                "arson", "felony"));
            list.Add(S("bcso_tractor_theft", "Farm equipment theft", 2, "rural", "any",
                "Rancher reports tractor missing from open barn overnight. Wide tire tracks lead to the road.",
                "theft", "felony"));
            // "animal" at priority 1 here, against 3 for the universal loose-dog shell. The tag is
            // the same, but the priority follows what the synopsis describes.
            list.Add(S("bcso_dog_attack_livestock", "Dogs attacking livestock", 1, "rural", "any",
                "Sheep rancher reports loose dogs killing his flock. Has video of the dogs in action.",
                "animal"));
            // Tagged "juvenile" and "disturbance". Tags are set by hand for each entry, and
            // nothing checks them against the synopsis text.
            list.Add(S("bcso_off_road_party", "Off-road party — fire risk", 2, "rural", "night",
                "Caller reports a large bonfire and 20+ vehicles at a known off-road spot. High fire-danger conditions.",
                "juvenile", "disturbance"));
            list.Add(S("bcso_horse_loose_road", "Horse loose on roadway", 1, "rural", "any",
                "Motorist reports a horse trotting in the middle of the highway. Owner unknown.",
                "animal", "traffic"));
            list.Add(S("bcso_property_line_shots", "Shots fired — property line dispute", 1, "rural", "any",
                "Caller reports neighbor fired warning shots near their fence line during an argument.",
                "weapons", "disturbance"));
            // Tagged only "robbery" at priority 1, without the "felony" tag that the LSPD
            // robberies carry.
            list.Add(S("bcso_trail_assault", "Hiker assaulted on trail", 1, "rural", "day",
                "Hiker called dispatch after being knocked down and robbed on a remote trail. Suspect ran off into woods.",
                "robbery"));
            list.Add(S("bcso_dispute_water_rights", "Water rights argument", 3, "rural", "day",
                "Two neighbors arguing about a diverted ditch. Both shouting; no physical contact.",
                "civil"));
            list.Add(S("bcso_dispute_fence_line", "Fence line dispute", 3, "rural", "day",
                "Neighbor cut another neighbor's fence to allow his cattle to graze. Cut line confirmed.",
                "civil"));
            list.Add(S("bcso_susp_vehicle_dirt_road", "Suspicious vehicle on dirt road", 2, "rural", "any",
                "Rancher reports vehicle parked on his access road with subjects watching the main house through binoculars.",
                "suspicious"));
            list.Add(S("bcso_truck_dumping", "Illegal dumping observed", 3, "rural", "any",
                "Caller saw a pickup dumping construction debris into a roadside ditch.",
                "civil"));
            list.Add(S("bcso_drug_overdose_camp", "Overdose at campsite", 1, "rural", "any",
                "Other campers report a subject unresponsive in his tent. Drug paraphernalia visible.",
                "drugs", "medical"));
            list.Add(S("bcso_dispute_fishing_dock", "Fishing dock dispute", 3, "rural", "day",
                "Two anglers arguing over a fishing spot. One claims the other moved his gear.",
                "civil"));
            list.Add(S("bcso_dispute_lease_grazing", "Grazing lease dispute", 3, "rural", "day",
                "Lessee says lessor is overstocking the pasture. Two grown men shouting next to a feed bin.",
                "civil"));
            list.Add(S("bcso_dispute_easement", "Easement dispute", 3, "rural", "day",
                "Neighbor locked the gate on an access easement. Adjacent owner can't reach his own back forty.",
                "civil"));
            // A fleeing vehicle is tagged "traffic" with "felony" at priority 1. The LSSD
            // county-road pursuit uses the same tags and priority but location "any".
            list.Add(S("bcso_vehicle_pursuit_county", "Failure to yield — county route", 1, "rural", "any",
                "Deputy attempting traffic stop on a fleeing pickup. Vehicle headed deeper into rural roads.",
                "traffic", "felony"));
            list.Add(S("bcso_atv_drunk_road", "Drunk on ATV — public road", 2, "rural", "night",
                "Caller reports an ATV weaving down a county route with two riders, no helmets, possibly intoxicated.",
                "dui", "traffic"));
            list.Add(S("bcso_susp_camper", "Suspicious RV — long stay", 3, "rural", "any",
                "Property owner reports an RV parked on a turnout for over a week. Occupants rarely emerge.",
                "suspicious"));
            list.Add(S("bcso_threats_neighbor", "Threats — between neighbors", 2, "rural", "any",
                "Long-running feud escalating. One neighbor allegedly threatened to burn the other's barn down.",
                "threats"));
            list.Add(S("bcso_road_rage_truck", "Road rage — pickup standoff", 1, "rural", "day",
                "Two pickups blocking each other on a single-lane county road. Drivers out and confronting each other.",
                "disturbance", "traffic"));
            // A cut storage lock is tagged "burglary" at priority 2 and time "day".
            list.Add(S("bcso_dispute_storage_unit", "Storage unit cut lock", 2, "rural", "day",
                "Storage owner reports unit cut open. Renter standing by with inventory list.",
                "burglary"));
            // Two tags, "juvenile" and "welfare", at priority 2 with time "any".
            list.Add(S("bcso_abandoned_minor", "Minor left in vehicle — gas station", 2, "rural", "any",
                "Gas station clerk reports a small child left alone in a hot vehicle. Parent inside the convenience store.",
                "juvenile", "welfare"));
            list.Add(S("bcso_susp_circumstance_burnpile", "Suspicious burn pile", 2, "rural", "any",
                "Caller reports unusual smoke and chemical smell from a neighbor's burn pile. Possible cleanup of evidence.",
                "suspicious"));
            // Priority 1 with only "suspicious". The other BCSO "suspicious" shells, for the
            // dirt-road vehicle, RV, burn pile and helicopter landing, are priority 2 or 3.
            list.Add(S("bcso_smuggling_corridor", "Suspicious convoy — back road", 1, "rural", "night",
                "Resident reports a string of vehicles using a back road at 2 AM with no headlights.",
                "suspicious"));
            list.Add(S("bcso_meth_pickup_county", "Meth pickup — back road", 1, "rural", "night",
                "Anonymous caller says a known user just drove out to meet a dealer at a turnout off the county highway.",
                "drugs"));
            list.Add(S("bcso_dispute_winery", "Winery patron dispute", 2, "rural", "day",
                "Vineyard tasting room manager reports an aggressive patron who refuses to leave after being cut off.",
                "disturbance"));
            // A fence breach on an energy site is tagged "trespass", even though the synopsis
            // mentions possible copper theft.
            list.Add(S("bcso_solar_farm_intruder", "Solar farm intruder", 2, "rural", "any",
                "Solar farm operator reports a fence breach on perimeter. Possible copper theft attempt.",
                "trespass"));
            list.Add(S("bcso_cell_tower_climber", "Cell tower climber", 2, "rural", "any",
                "Caller reports a subject climbing a remote cell tower. Possibly stuck or in distress.",
                "welfare"));
            list.Add(S("bcso_school_bus_road_rage", "Road rage — school bus", 2, "rural", "day",
                "School bus driver radioed in a vehicle that's been tailgating and brake-checking the bus for several miles.",
                "traffic"));
            list.Add(S("bcso_dispute_rodeo", "Rodeo grounds disturbance", 2, "rural", "night",
                "Rodeo grounds security reports a fight in the parking lot involving multiple subjects.",
                "disturbance"));
            list.Add(S("bcso_dispute_atv_rental", "ATV rental dispute", 3, "rural", "day",
                "ATV rental shop reports a customer refusing to return rental and threatening staff.",
                "civil"));
            list.Add(S("bcso_dispute_trailer_park", "Trailer park dispute", 2, "rural", "any",
                "Park manager reports two residents in a long-running argument that's now physical.",
                "disturbance"));
            // Cabin arson is priority 1 with "arson" and "felony", like the grass fire above.
            list.Add(S("bcso_arson_cabin", "Vacation cabin arson", 1, "rural", "any",
                "Property owner returned to find their seasonal cabin burned down. Insurance fraud or vandalism unclear.",
                "arson", "felony"));
            list.Add(S("bcso_overdue_hunter", "Overdue hunter — wife reporting", 1, "rural", "any",
                "Hunter's wife says he was supposed to be back by sunset; multiple hours overdue and not answering radio.",
                "welfare"));
            list.Add(S("bcso_susp_chopper_landing", "Suspicious helicopter landing", 2, "rural", "night",
                "Resident reports a helicopter landing in an isolated field at night. Vehicles drove out to meet it.",
                "suspicious"));
            list.Add(S("bcso_dispute_trailer_eviction", "Trailer park eviction", 3, "rural", "day",
                "Park owner attempting to remove a resident's belongings. Resident has barricaded the door.",
                "civil"));
            list.Add(S("bcso_dispute_farmers_market", "Farmers market vendor dispute", 3, "rural", "day",
                "Two farmers market vendors arguing about booth placement. Heated but verbal only.",
                "disturbance"));
            // "mental_health" alone at priority 1. The universal roadway shell pairs the same tag
            // with "welfare".
            list.Add(S("bcso_suicidal_subject_rural", "Suicidal subject — barn", 1, "rural", "any",
                "Family member reports relative locked themselves in the barn with a firearm. Verbalizing intent to harm themselves.",
                "mental_health"));
            list.Add(S("bcso_arson_stubble", "Crop stubble arson", 1, "rural", "any",
                "Farmer reports neighbor setting fire to stubble against his wishes; wind is taking flames toward his crop.",
                "arson"));

            // Assigns the completed list to Shells and returns the playbook, exactly as the other
            // department methods do.
            p.Shells = list;
            return p;
        }

        /// <summary>
        /// San Andreas Highway Patrol — state routes / interstate. Heavy
        /// on pursuit, MVC, distracted driving, commercial vehicle
        /// violations, motorist assist.
        /// </summary>
        public static SpecialtyPlaybook Sahp()
        {
            // Same build pattern as the other department methods, with the code "SAHP".
            var p = new SpecialtyPlaybook();
            // Every shell id below starts with "sahp_", and every location hint in this method is
            // "highway".
            p.DepartmentCode = "SAHP";
            p.MissionStatement = "San Andreas Highway Patrol — interstate and state-route enforcement. Pursuits, commercial vehicle stops, motorist assists, fatal collisions, weight-station fraud, DUI corridors, road-rage between states, and felony-stop traffic interdiction.";

            var list = new List<SpecialtyShell>();

            // ----- Pursuits & felony stops -----
            list.Add(S("sahp_speeder_extreme", "Extreme speeder", 2, "highway", "any",
                "Driver clocked over 120 mph in light traffic. Lane discipline still good but well above any reasonable limit.",
                "traffic"));
            // "dui" then "traffic" at priority 1 with time "night". Most SAHP DUI shells use
            // "night", but the morning-DUI and school-bus entries use "day".
            list.Add(S("sahp_dui_wrong_way", "Wrong-way driver", 1, "highway", "night",
                "Multiple motorists calling in a vehicle traveling against the flow on a divided highway. Possible DUI.",
                "dui", "traffic"));
            // Pursuit and interdiction shells in this set, such as this handoff and the
            // spike-strip and PIT requests, pair "traffic" with "felony". Only the termination
            // request is priority 2; the others are priority 1.
            list.Add(S("sahp_pursuit_handoff", "Pursuit handoff from city", 1, "highway", "any",
                "Adjacent municipal agency is in pursuit of a felony-stop subject who just hit the highway. Coordinating handoff.",
                "traffic", "felony"));
            list.Add(S("sahp_truck_jackknife", "Truck jackknife", 1, "highway", "any",
                "Tractor-trailer reported jackknifed across two lanes after a sudden brake event. Driver self-extricated.",
                "traffic"));
            list.Add(S("sahp_multi_vehicle_pileup", "Multi-vehicle pileup", 1, "highway", "any",
                "Chain-reaction collision after fog bank. At least six vehicles involved; multiple injuries reported.",
                "traffic"));
            list.Add(S("sahp_unsecured_load", "Unsecured load — falling cargo", 2, "highway", "day",
                "Motorists report mattresses and furniture flying off a moving pickup. Several near-misses.",
                "traffic"));
            list.Add(S("sahp_road_rage_brake_check", "Road rage — brake-checking", 2, "highway", "any",
                "Two drivers playing chicken at speed. One brake-checking, the other tailgating in retaliation.",
                "traffic"));
            // A roadside assist is "traffic" at priority 3. This is the set's lowest level, also
            // used for animal debris, commercial checks and fuel drive-offs.
            list.Add(S("sahp_motorist_disabled_shoulder", "Disabled vehicle — shoulder", 3, "highway", "any",
                "Driver pulled over in the breakdown lane. Hazards on; no apparent injury but wants a welfare check before changing the tire.",
                "traffic"));
            list.Add(S("sahp_traffic_hazard_animal", "Deer carcass — lane block", 3, "highway", "any",
                "Large animal struck and partly in the right travel lane. Drivers swerving to avoid.",
                "traffic"));
            list.Add(S("sahp_pedestrian_walking_highway", "Pedestrian on the interstate", 1, "highway", "any",
                "Multiple callers report a person walking along the inside shoulder of the freeway. Possible welfare.",
                "welfare", "traffic"));
            list.Add(S("sahp_drunk_driver_swerving", "Suspected DUI — swerving", 2, "highway", "night",
                "Motorist tailing a vehicle that's been crossing the fog line repeatedly. Stays on the line.",
                "dui", "traffic"));
            list.Add(S("sahp_speeder_red_corvette", "Reckless street racing pair", 1, "highway", "night",
                "Two sports cars side-by-side at extreme speed, weaving through traffic. Possible street race.",
                "traffic"));
            // "commercial" marks truck and freight shells in this set. It is the second tag here,
            // the sole tag on the log-book and oversize-load entries, and is paired with "hazmat"
            // on the box-truck entry.
            list.Add(S("sahp_commercial_overweight", "Commercial overweight bypass", 3, "highway", "day",
                "Weight station personnel report a tractor-trailer ignored the open scale and continued past.",
                "traffic", "commercial"));
            list.Add(S("sahp_commercial_log_violation", "Commercial log-book check", 3, "highway", "day",
                "Routine check identified driver who appears to be falsifying hours-of-service log entries.",
                "commercial"));
            list.Add(S("sahp_box_truck_inspection", "Box truck — placard issue", 2, "highway", "day",
                "Tip line caller suggests a particular box truck is carrying hazardous material without placards.",
                "commercial", "hazmat"));
            // A smuggling stop is tagged "drugs" and "felony" at priority 2, even though the
            // synopsis also names human smuggling. Only the tags listed here are stored.
            list.Add(S("sahp_smuggling_traffic_stop", "Suspected smuggling stop", 2, "highway", "any",
                "Traffic stop on a U-Haul. Driver nervous and inconsistent on details. Possible drug or human smuggling.",
                "drugs", "felony"));
            list.Add(S("sahp_pedestrian_struck_ped", "Hit and run — pedestrian", 1, "highway", "any",
                "Pedestrian struck on a freeway off-ramp and the striking vehicle continued without stopping.",
                "traffic", "felony"));
            list.Add(S("sahp_motorcycle_down", "Motorcycle down", 1, "highway", "any",
                "Motorcyclist reportedly lost control on a curve. Rider thrown from bike. Other motorists rendering aid.",
                "traffic"));
            list.Add(S("sahp_road_rage_weapon_highway", "Road rage — firearm display", 1, "highway", "any",
                "Motorist reports another driver waved a handgun out the window during a merge dispute.",
                "weapons", "traffic"));
            list.Add(S("sahp_traffic_jam_disorderly", "Disorderly driver — stuck in traffic", 2, "highway", "any",
                "Caller reports a driver out of his vehicle yelling at others in a stopped traffic jam.",
                "disturbance"));
            // A single-vehicle DUI collision is priority 1, while the swerving-DUI report above is
            // priority 2. An actual collision raises the priority within this set.
            list.Add(S("sahp_collision_dui", "Collision — DUI suspected", 1, "highway", "night",
                "Single-vehicle into the median barrier. Driver smells of alcohol and is being uncooperative with witnesses.",
                "dui", "traffic"));
            list.Add(S("sahp_pursuit_terminated_request", "Pursuit termination requested", 2, "highway", "any",
                "City unit asking SAHP to terminate their pursuit due to traffic density. Suspect on freeway.",
                "traffic", "felony"));
            list.Add(S("sahp_spike_strip_request", "Spike strip request", 1, "highway", "any",
                "Pursuing units requesting interdiction. Need a spike strip deployed at a specified mile marker.",
                "traffic", "felony"));
            // "kidnap" with "felony" at priority 1. The same string is used by LSPD and FIB
            // kidnapping shells.
            list.Add(S("sahp_amber_alert_plate", "AMBER alert plate hit", 1, "highway", "any",
                "ALPR network just hit on a plate associated with an active AMBER alert. Vehicle northbound on freeway.",
                "kidnap", "felony"));
            list.Add(S("sahp_stolen_plate_highway", "Stolen vehicle — freeway", 1, "highway", "any",
                "ALPR ping on a plate listed as stolen. Vehicle traveling at posted speed; driver unaware of detection.",
                "theft", "felony"));
            list.Add(S("sahp_drunk_motorcyclist", "Motorcyclist — possible DUI", 2, "highway", "night",
                "Witness reports a motorcyclist weaving and dragging his foot. Pulled into a rest area.",
                "dui", "traffic"));
            list.Add(S("sahp_ride_rage_lane_dive", "Lane dive — near miss", 2, "highway", "any",
                "Driver merged at the last second and nearly clipped two other vehicles. Continued on at speed.",
                "traffic"));
            list.Add(S("sahp_disabled_truck_lane", "Stalled tractor in travel lane", 1, "highway", "any",
                "Tractor-trailer broke down in the right travel lane of a busy freeway segment.",
                "traffic"));
            // A fuel drive-off is "theft" at priority 3 with location "highway", because the
            // station in the synopsis sits off an exit.
            list.Add(S("sahp_fuel_drive_off", "Fuel drive-off", 3, "highway", "any",
                "Gas station off the exit reports a driver pumped a tank of diesel and left without paying.",
                "theft"));
            list.Add(S("sahp_overweight_oversized", "Oversize load — escort missing", 3, "highway", "day",
                "Wide load proceeding without required escort vehicle. Traffic backing up behind.",
                "commercial"));
            list.Add(S("sahp_uhaul_wrong_address", "U-Haul off-route", 2, "highway", "any",
                "U-Haul rental flagged on toll system for incorrect plate. Driver unaware.",
                "traffic"));
            list.Add(S("sahp_drunk_driver_road_block", "Drunk driver stopped in lane", 1, "highway", "night",
                "Witnesses report a driver came to a complete stop in the middle of a freeway lane. Now refusing to move.",
                "dui", "traffic"));
            list.Add(S("sahp_pursuit_pit_request", "PIT maneuver request", 1, "highway", "any",
                "Pursuit at low speed in clear conditions. Coordinating unit requesting authorization for PIT.",
                "traffic", "felony"));
            // "dui" alone at priority 2 with time "day". The DUI shells here do not all carry
            // "traffic".
            list.Add(S("sahp_open_container_truck", "Open container — semi driver", 2, "highway", "day",
                "Tipster reports observing a semi driver visibly drinking from a beer can at a truck stop.",
                "dui"));
            list.Add(S("sahp_construction_zone_speed", "Construction zone — speeders", 2, "highway", "day",
                "Flagger reports drivers blowing through the cone taper at full freeway speed. Workers nearly hit.",
                "traffic"));
            list.Add(S("sahp_road_rage_box_in", "Two semis boxing in a vehicle", 2, "highway", "any",
                "Driver of a sedan reports being deliberately boxed in by two semis traveling side-by-side.",
                "traffic"));
            list.Add(S("sahp_drag_race_hwy", "Drag race startup — on-ramp", 2, "highway", "night",
                "Caller reports a group of cars staging at an on-ramp for an apparent drag race.",
                "traffic"));
            list.Add(S("sahp_rolling_road_block_disabled", "Disabled vehicle blocking ramp", 2, "highway", "any",
                "Vehicle stalled across the throat of an on-ramp. Traffic backing onto surface street.",
                "traffic"));
            list.Add(S("sahp_collision_secondary", "Secondary collision — rubbernecking", 1, "highway", "day",
                "Rear-end collision in the lane next to a prior incident. Drivers were distracted.",
                "traffic"));
            list.Add(S("sahp_drunk_pedestrian_shoulder", "Drunk pedestrian — shoulder", 1, "highway", "night",
                "Pedestrian reportedly stumbling along the shoulder. Multiple drivers worried they'll step into traffic.",
                "welfare", "dui"));
            list.Add(S("sahp_carjack_suspect_freeway", "Carjacking suspect — freeway", 1, "highway", "any",
                "BOLO active for a stolen vehicle from a recent carjacking. ALPR hit indicates the suspect just entered freeway.",
                "theft", "felony"));
            // A suspended-driver plate hit is "traffic" at priority 3, the lowest among the
            // plate-reader shells in this set; the stolen and carjacked plates are priority 1.
            list.Add(S("sahp_suspended_repeat", "Suspended driver — repeat", 3, "highway", "any",
                "ALPR camera pinged a plate registered to a suspended driver with prior failures to appear.",
                "traffic"));
            list.Add(S("sahp_cargo_fell_road", "Cargo on roadway — debris", 2, "highway", "any",
                "Large cargo item in the lane. Drivers swerving and barely missing it. Source vehicle unknown.",
                "traffic"));
            // Tagged "dui" with time "day", because the synopsis places the call in the morning.
            list.Add(S("sahp_dui_morning", "Morning DUI — leaving bar zone", 2, "highway", "day",
                "Witness reports a driver leaving an after-hours bar weaving onto an on-ramp at 7 AM.",
                "dui"));
            // A long-stay RV is tagged "trespass" at priority 3, matching the plain squatter-style
            // calls elsewhere.
            list.Add(S("sahp_rest_stop_camper", "Rest area squatter — RV", 3, "highway", "any",
                "Rest area attendant reports an RV that's been parked at the maximum-stay area for three days.",
                "trespass"));
            list.Add(S("sahp_truck_stop_disturbance", "Truck stop disturbance", 2, "highway", "any",
                "Manager at a truck plaza reports a verbal altercation in the parking lot turning physical.",
                "disturbance"));
            // Priority 1 with "dui" and "traffic" during the day. Children on board is the
            // apparent reason this weaving report is priority 1, while other swerving reports are
            // 2.
            list.Add(S("sahp_swerving_school_bus", "School bus weaving", 1, "highway", "day",
                "Drivers behind a school bus on a long stretch of route say the driver is weaving across the line repeatedly.",
                "dui", "traffic"));
            list.Add(S("sahp_road_debris_loose_tire", "Loose tire on freeway", 2, "highway", "any",
                "Detached truck tire bouncing across multiple lanes. Already damaged at least one vehicle.",
                "traffic"));
            list.Add(S("sahp_speeder_followed_by_buddy", "Speed pair — buddy run", 2, "highway", "any",
                "Two vehicles running 100+ in tandem. Look like they know each other and are racing each other.",
                "traffic"));
            list.Add(S("sahp_traffic_jam_walking_lanes", "Subject walking lanes — jam", 2, "highway", "day",
                "Stuck-in-traffic caller reports a driver walking between cars yelling at other drivers.",
                "disturbance"));

            // Assigns the completed list to Shells and returns the playbook.
            p.Shells = list;
            return p;
        }

        /// <summary>
        /// LS County Sheriff's Office — county court/jail-side: civil
        /// service, probation contacts, transport, jail perimeter,
        /// recently released subjects.
        /// </summary>
        public static SpecialtyPlaybook Lssd()
        {
            // Same build pattern as the other department methods, with the code "LSSD".
            var p = new SpecialtyPlaybook();
            // Every shell id below starts with "lssd_". Location hints in this set are "city",
            // "any", "interior" and "park".
            p.DepartmentCode = "LSSD";
            p.MissionStatement = "Los Santos County Sheriff's Department — unincorporated county patrol, court service, jail and transport operations. Heavy on civil orders, probation contacts, transit incidents, suburban property crime, and prisoner transports.";

            var list = new List<SpecialtyShell>();

            // Court and civil-service work in this set is mostly tagged "civil" with time "day".
            // Where force or threats appear, as on the threats, armed-owner and no-contact
            // entries, a second tag is added.
            list.Add(S("lssd_court_warrant_service", "Court warrant service", 2, "city", "day",
                "Civil division asks for cover while serving an arrest warrant at a residence. No known weapons.",
                "civil"));
            list.Add(S("lssd_eviction_serve", "Eviction service — refusing", 2, "city", "day",
                "Constable arriving to perform a court-ordered eviction. Tenant has stated he will not leave.",
                "civil"));
            // "probation" tags the probation shells in this set. It stands alone here and on the
            // curfew, assist-arrest and release-violation entries, and is paired with "drugs" on
            // the paraphernalia entry.
            list.Add(S("lssd_probation_contact_no_show", "Probation contact — no answer", 3, "city", "day",
                "Probation officer asks for assistance contacting a probationer who hasn't been seen in 60 days. Last known address.",
                "probation"));
            // "transport" shells use location "any", because the van can be anywhere en route. The
            // medical and disturbance transport entries follow the same pattern.
            list.Add(S("lssd_prisoner_transport", "Prisoner transport check", 2, "any", "any",
                "Transport van reports an issue with one of the prisoners en route to court. Pulled over.",
                "transport"));
            list.Add(S("lssd_jail_release_dispute", "Just-released argument", 3, "city", "day",
                "Recently released subject is arguing in the booking lobby about returned property. Loud but not violent.",
                "disturbance"));
            list.Add(S("lssd_civil_standby", "Civil standby — property pickup", 3, "city", "day",
                "Estranged spouse needs to retrieve belongings under court order. Other party present.",
                "civil"));
            list.Add(S("lssd_civil_standby_kids", "Civil standby — child pickup", 2, "city", "day",
                "Court-ordered child exchange requested with civil standby due to history of conflict.",
                "civil"));
            list.Add(S("lssd_county_road_dui", "DUI — county road", 2, "any", "night",
                "Motorist reports erratic driving on a county-maintained stretch outside city limits.",
                "dui"));
            // "interior" is used for courthouse and jail-building calls, such as this lobby, the
            // unattended bag, the bailiff assist, the fence breach, the drone and the visitation
            // dispute.
            list.Add(S("lssd_courthouse_disturbance", "Courthouse lobby disturbance", 2, "interior", "day",
                "Bailiff reports a subject in the lobby refusing to leave after losing a hearing.",
                "disturbance"));
            list.Add(S("lssd_courthouse_protest", "Courthouse protest", 2, "city", "day",
                "Small group of demonstrators outside the courthouse blocking the public entry.",
                "civil"));
            list.Add(S("lssd_probation_violation_drugs", "Probation violation — drug observed", 2, "city", "any",
                "Probation officer observed drug paraphernalia during a home visit. Subject inside.",
                "drugs", "probation"));
            // A monitoring ping outside the curfew zone is "probation" at priority 3 with time
            // "night".
            list.Add(S("lssd_probation_curfew_violation", "Probation curfew violation", 3, "city", "night",
                "Probationer pinged outside curfew zone via electronic monitoring.",
                "probation"));
            list.Add(S("lssd_civil_repo_dispute", "Repossession — dispute", 3, "city", "day",
                "Repo agent in physical altercation with owner over vehicle being towed.",
                "civil"));
            list.Add(S("lssd_transit_dispute", "Bus dispute — transit", 2, "city", "any",
                "Transit driver reports a disruptive rider refusing to deboard. Pulled the bus over.",
                "transit", "disturbance"));
            list.Add(S("lssd_inmate_transport_medical", "Inmate transport — medical", 2, "any", "any",
                "Transport van's inmate reporting chest pain. Pulled into a hospital parking lot for evaluation.",
                "transport", "medical"));
            // A custody-writ refusal is tagged "civil" and "domestic" at priority 1, higher than
            // the other civil standbys, which are at 2 or 3.
            list.Add(S("lssd_kidnap_custody_writ", "Custody-writ enforcement", 1, "city", "day",
                "Court-ordered transfer of a minor. Custodial parent is refusing the handoff.",
                "civil", "domestic"));
            list.Add(S("lssd_civil_lockout_overrun", "Civil lockout — broken in", 2, "city", "day",
                "Locksmith and constable report tenant broke back inside after eviction was completed.",
                "trespass", "civil"));
            // Tagged "escape" with "felony" at priority 1. "escape" appears on no other shell in
            // the class.
            list.Add(S("lssd_jail_fence_breach", "Jail perimeter — fence breach", 1, "interior", "any",
                "Detention deputy reports cut hole in outer perimeter fencing. Inmate accountability check started.",
                "escape", "felony"));
            list.Add(S("lssd_civil_serve_threats", "Civil serve — threats made", 2, "city", "day",
                "Deputy attempting to serve papers; subject inside is making verbal threats through the door.",
                "threats", "civil"));
            list.Add(S("lssd_court_security_walkthrough", "Court security — suspicious bag", 2, "interior", "day",
                "Court security found an unattended bag in the lobby. Building partial-evacuation in progress.",
                "suspicious"));
            list.Add(S("lssd_jail_release_assault", "Just-released — assault outside", 1, "city", "day",
                "Subject released this morning is reportedly involved in a fight at the bus stop outside the jail.",
                "assault"));
            list.Add(S("lssd_county_animal_neglect", "County animal neglect", 3, "any", "day",
                "Animal control requesting deputy escort for a seizure at a known address. Owner reportedly hostile.",
                "animal"));
            list.Add(S("lssd_county_road_pursuit", "County road pursuit", 1, "any", "any",
                "Deputy attempting traffic stop; suspect taking off at speed on rural county route.",
                "traffic", "felony"));
            list.Add(S("lssd_unincorp_drug_house", "Unincorporated drug house", 2, "any", "any",
                "Anonymous tip about a known meth house in unincorporated area. High foot traffic.",
                "drugs"));
            list.Add(S("lssd_civil_standby_workplace", "Civil standby — workplace property", 3, "city", "day",
                "Recently fired employee returning to retrieve personal effects. Wants police presence.",
                "civil"));
            list.Add(S("lssd_civil_eviction_animals", "Eviction — animals left behind", 3, "city", "day",
                "After eviction was completed, animal control requesting standby to recover pets.",
                "civil", "animal"));
            list.Add(S("lssd_county_road_speed", "County road speeder", 3, "any", "any",
                "Resident reports a vehicle repeatedly speeding through their unincorporated neighborhood.",
                "traffic"));
            // "court" is paired with "assault" here at priority 1, while the witness-escort shell
            // uses "court" alone at 3.
            list.Add(S("lssd_courthouse_marshal_assist", "Courthouse — bailiff assist", 1, "interior", "day",
                "Bailiff calling for assistance with a defendant who became combative after sentencing.",
                "assault", "court"));
            list.Add(S("lssd_unincorp_squatter", "Vacant home — squatter", 2, "city", "any",
                "REO property has signs of occupancy. Bank wants squatters removed.",
                "trespass", "civil"));
            list.Add(S("lssd_road_repair_dispute", "Road repair dispute — county", 3, "any", "day",
                "Resident arguing with road crew about closure. Refusing to move from work zone.",
                "civil"));
            // "park" serves as both the location hint and a tag on this shell and on the
            // after-hours camping entry below. The hint and the tags are separate fields that
            // happen to share a value.
            list.Add(S("lssd_county_park_disturbance", "County park disturbance", 2, "park", "any",
                "Park ranger requesting deputy support with an unruly group at a county park.",
                "park", "disturbance"));
            list.Add(S("lssd_probation_assist_arrest", "Probation — assist arrest", 1, "city", "day",
                "Probation officer requesting deputy assistance to take a violator into custody. Subject combative.",
                "probation"));
            list.Add(S("lssd_inmate_transport_disturbance", "Transport disturbance — backseat", 2, "any", "any",
                "Transport unit reports an inmate kicking the rear barrier and threatening the deputy.",
                "transport"));
            list.Add(S("lssd_recently_released_dispute_family", "Just-released family dispute", 2, "city", "day",
                "Family member picking up just-released inmate; argument in front of jail. Verbal.",
                "domestic"));
            // The tag "contraband" appears only here; the jail-yard setting is given by the
            // "interior" location hint.
            list.Add(S("lssd_drone_intrusion_jail", "Drone over jail yard", 2, "interior", "any",
                "Tower deputy reports a drone hovering over the recreation yard. Possible contraband drop attempt.",
                "contraband"));
            list.Add(S("lssd_civil_repo_vehicle_armed", "Repo dispute — armed owner", 1, "city", "day",
                "Repo agent reports the vehicle owner came out with a firearm. Backed off; needs deputy.",
                "weapons", "civil"));
            // After-hours camping is "park" at priority 3 with time "night".
            list.Add(S("lssd_county_park_overnight", "Park camping after hours", 3, "park", "night",
                "Park personnel report tents set up in a closed county park after sundown.",
                "park"));
            list.Add(S("lssd_civil_serve_dog", "Civil service — dog attack", 2, "city", "day",
                "Deputy attempting service was charged by the resident's loose dog. Backed off; needs animal control.",
                "animal", "civil"));
            list.Add(S("lssd_courthouse_marshal_escort", "Witness escort — courthouse", 3, "city", "day",
                "Prosecutor requesting marshal escort for a witness with safety concerns from the courthouse to vehicle.",
                "court"));
            // Tagged "drugs" with "medical" at priority 1, like the LSPD overdose shells, even
            // though the setting is a bus.
            list.Add(S("lssd_transit_passenger_overdose", "Transit overdose", 1, "city", "any",
                "Bus driver reports a rider unresponsive at the rear of the bus. Possible overdose.",
                "drugs", "medical"));
            list.Add(S("lssd_civil_landlord_lockout", "Constable lockout supervision", 3, "city", "day",
                "Constable conducting court-ordered lockout. Landlord trying to also remove personal property.",
                "civil"));
            list.Add(S("lssd_jail_visitor_dispute", "Jail visitation dispute", 3, "interior", "day",
                "Visitor refusing to leave the lobby after being denied visitation due to attire.",
                "disturbance"));
            // Tagged "welfare" and "dui" with time "night", like the SAHP drunk-pedestrian shell,
            // but with location "any".
            list.Add(S("lssd_county_road_drunk_pedestrian", "County road drunk walker", 2, "any", "night",
                "Subject walking in the middle of an unincorporated county road. Possibly intoxicated.",
                "welfare", "dui"));
            list.Add(S("lssd_juvenile_runaway_recovery", "Runaway recovery — juvenile", 2, "city", "any",
                "Juvenile court asking for assistance recovering a runaway located at a known associate's address.",
                "juvenile"));
            list.Add(S("lssd_unincorp_animal_abuse", "Unincorporated animal abuse", 2, "any", "day",
                "Neighbor reports witnessing ongoing abuse of a dog at a property in unincorporated area.",
                "animal"));
            list.Add(S("lssd_court_serve_no_contact", "Serve no-contact order — present", 2, "city", "any",
                "Court order being served while protected party is in the home. Tense but not violent.",
                "domestic", "civil"));
            list.Add(S("lssd_unincorp_homeless_camp", "Unincorporated encampment", 3, "any", "day",
                "Property owner requests deputies to advise an encampment that they're on private property.",
                "trespass", "homelessness"));
            // A flight from the jail lot is "theft" with "felony" at priority 1, the only LSSD
            // shell whose synopsis involves a vehicle theft.
            list.Add(S("lssd_recently_released_pursuit", "Recently released — fleeing", 1, "city", "day",
                "Just-released subject taking a stolen vehicle from the jail visitor lot. Brief foot then vehicle flight.",
                "theft", "felony"));
            list.Add(S("lssd_inmate_release_violation", "Release condition violated immediately", 2, "city", "day",
                "Released inmate seen at a prohibited location within an hour of release. Probation aware.",
                "probation"));
            list.Add(S("lssd_civil_serve_inebriated", "Civil serve — inebriated", 3, "city", "any",
                "Deputy serving an order finds the recipient heavily intoxicated. Need to ensure proper service.",
                "civil"));

            // Assigns the completed list to Shells and returns the playbook.
            p.Shells = list;
            return p;
        }

        /// <summary>
        /// FIB — federal investigative bureau. Surveillance-heavy,
        /// organized crime, bank/fraud, terrorism lead, cybercrime,
        /// corruption, sting operations.
        /// </summary>
        public static SpecialtyPlaybook Fib()
        {
            // Same build pattern as the other department methods, with the code "FIB".
            var p = new SpecialtyPlaybook();
            // Every shell id below starts with "fib_". Location hints in this set are "city",
            // "any", "interior" and "industrial".
            p.DepartmentCode = "FIB";
            p.MissionStatement = "Federal Investigation Bureau — federal felony investigations: bank robbery, interstate fraud, terrorism nexus, public corruption, organized crime, cybercrime. Field work biases toward surveillance, source meets, subpoena service, and joint operations with locals.";

            var list = new List<SpecialtyShell>();

            // "felony" is the only tag here and on the apprehension-warrant entry below; no
            // offence-type tag is added.
            list.Add(S("fib_bank_robbery_lead", "Bank robbery — fresh lead", 1, "city", "any",
                "Tip developed by Bureau analyst identifies likely suspect address for a recent armed bank robbery.",
                "felony"));
            // "surveillance" stands alone here and is paired with "corruption" on the
            // meet-observed entry.
            list.Add(S("fib_surveillance_target_move", "Surveillance subject on the move", 2, "city", "any",
                "Subject under court-authorized surveillance just left his residence at an unusual hour. Direction unclear.",
                "surveillance"));
            // The tag "source" appears only on this shell, a priority-2 meet with location and
            // time both "any".
            list.Add(S("fib_source_meet", "Confidential source meet", 2, "any", "any",
                "Cooperator wants an unscheduled meet — says he has new information about an ongoing investigation.",
                "source"));
            list.Add(S("fib_kidnap_for_ransom", "Kidnap-for-ransom — interstate", 1, "city", "any",
                "Family reports a relative kidnapped with a ransom demand for cryptocurrency. Likely interstate nexus.",
                "kidnap", "felony"));
            // Office-building calls use the "interior" hint with time "day", like the subpoena,
            // raid, polygraph and corporate arrest entries.
            list.Add(S("fib_white_collar_subpoena", "Subpoena service — exec", 3, "interior", "day",
                "Grand jury subpoena delivery to a corporate executive. Building security on notice.",
                "fraud"));
            list.Add(S("fib_corruption_official_meet", "Public corruption — meet observed", 2, "city", "any",
                "Surveillance team observed a public official meeting with a target of an open corruption investigation.",
                "corruption", "surveillance"));
            // "organized_crime" with time "night". The witness-intimidation entry pairs the same
            // tag with "witness".
            list.Add(S("fib_organized_crime_op", "Organized crime — operations meet", 2, "any", "night",
                "Wiretap suggests a meeting between known organized crime figures at a specific location tonight.",
                "organized_crime"));
            // "terrorism" shells are all priority 1. The school-threat entry adds a "school" tag,
            // which is used nowhere else.
            list.Add(S("fib_terror_lead_threat", "Threat lead — public venue", 1, "city", "any",
                "Joint terrorism task force lead suggests a credible threat to a specific public venue this week.",
                "terrorism"));
            list.Add(S("fib_cyber_swat", "Cybercrime — swatting source", 1, "city", "any",
                "Subject suspected of operating a swatting-for-hire ring. Search warrant ready.",
                "cyber"));
            list.Add(S("fib_securities_fraud_arrest", "Securities fraud arrest", 2, "interior", "day",
                "Arrest warrant for a fund manager charged with multi-state securities fraud. Office building.",
                "fraud"));
            list.Add(S("fib_arms_buyer_meet", "Undercover arms-buyer meet", 1, "any", "night",
                "Undercover meet with subject offering to sell firearms across state lines. Takedown plan in motion.",
                "weapons", "felony"));
            list.Add(S("fib_human_trafficking_motel", "Trafficking — motel raid", 1, "city", "any",
                "Joint warrant on a motel where minors are believed to be held for trafficking. Multiple suspects expected.",
                "trafficking", "felony"));
            list.Add(S("fib_counterfeit_pickup", "Counterfeit currency pickup", 2, "city", "any",
                "Source advised that today is the day a courier picks up bulk counterfeit currency. Address known.",
                "fraud"));
            list.Add(S("fib_corporate_raid", "Corporate document raid", 2, "interior", "day",
                "Search warrant for executive offices to seize accounting records. Counsel on the premises.",
                "fraud"));
            // "witness" appears on six FIB shells with priorities from 1 to 3. The emergency
            // relocation is 1 and the quiet relocation is 2.
            list.Add(S("fib_witness_safety_relocation", "Witness relocation — emergency", 1, "city", "any",
                "Threats to a cooperating witness escalated overnight. Need to relocate immediately.",
                "witness", "threats"));
            list.Add(S("fib_postal_mail_theft", "Mail theft ring takedown", 2, "city", "any",
                "Postal inspection developed a search warrant on a residence operating an interstate mail theft ring.",
                "fraud"));
            list.Add(S("fib_extortion_demand", "Extortion demand received", 1, "city", "any",
                "Local businessperson received an extortion demand believed to be tied to organized crime.",
                "extortion"));
            list.Add(S("fib_hostage_negotiation_request", "Hostage situation — local agency request", 1, "any", "any",
                "Local agency asking for federal negotiator support on an active hostage incident.",
                "kidnap", "felony"));
            // "undercover" tags three FIB shells, all at priority 1: this buy, the compromise
            // extraction and the flash-money operation.
            list.Add(S("fib_undercover_meet_drugs", "Undercover narcotics meet", 1, "any", "night",
                "UC officer making large-quantity narcotics buy. Cover team in place.",
                "drugs", "undercover"));
            list.Add(S("fib_bank_robbery_apprehend", "Bank robbery apprehension warrant", 1, "city", "any",
                "Federal arrest warrant for a serial bank robbery suspect. Residence surveilled overnight.",
                "felony"));
            list.Add(S("fib_corruption_polygraph", "Polygraph delivery", 3, "interior", "day",
                "Public official agreed to voluntary polygraph at federal building. Need transport from his office.",
                "corruption"));
            list.Add(S("fib_cyber_search_warrant", "Cybercrime — residence search", 2, "city", "day",
                "Court-authorized search of a subject's residence for cybercrime evidence. Counsel present.",
                "cyber"));
            list.Add(S("fib_terror_threat_school", "Terror threat — school complex", 1, "city", "day",
                "Credible threat to a school complex received. Federal lead, local response.",
                "terrorism", "school"));
            list.Add(S("fib_organized_crime_witness_intim", "OC witness intimidation", 1, "city", "any",
                "Cooperating witness reports being followed and threatened. Possible OC retaliation.",
                "organized_crime", "witness"));
            list.Add(S("fib_securities_arrest_followup", "Securities arrest follow-up", 2, "interior", "day",
                "Follow-up interview at federal court holding cell. Subject's attorney requesting access.",
                "fraud"));
            list.Add(S("fib_arms_dealer_arrest", "Arms dealer takedown", 1, "any", "any",
                "Multi-agency operation to arrest a federally indicted arms dealer at his stash location.",
                "weapons", "felony"));
            list.Add(S("fib_trafficking_takedown", "Trafficking — coordinated takedown", 1, "city", "any",
                "Coordinated raid on multiple addresses tied to a trafficking ring. Federal lead.",
                "trafficking", "felony"));
            // "industrial" is used only on this print-shop search and the warehouse arms search
            // below.
            list.Add(S("fib_counterfeit_search", "Counterfeit operation — search", 2, "industrial", "day",
                "Federal search warrant on a print shop suspected of producing counterfeit currency.",
                "fraud"));
            list.Add(S("fib_corporate_walkout", "Corporate executive escort", 3, "interior", "day",
                "Executive being walked out of building under federal arrest. Need crowd management.",
                "fraud"));
            list.Add(S("fib_witness_protection_check", "Witness protection welfare check", 3, "any", "any",
                "Protected witness has not made his scheduled check-in. Welfare check at last known address.",
                "welfare", "witness"));
            list.Add(S("fib_postal_search_warrant", "Postal facility search warrant", 2, "interior", "day",
                "Search warrant on a postal contractor facility suspected of mail theft.",
                "fraud"));
            list.Add(S("fib_extortion_meet", "Extortion payoff observed", 1, "any", "any",
                "Cooperating victim instructed to meet extortion subject. Surveillance team will observe and take down.",
                "extortion"));
            list.Add(S("fib_hostage_handoff", "Hostage handoff observed", 1, "any", "any",
                "Federal informant reports a hostage may be moved tonight. Multiple agency operation in place.",
                "kidnap"));
            list.Add(S("fib_undercover_compromise", "Undercover compromise — extraction", 1, "any", "any",
                "UC believed compromised. Need immediate extraction from current meet location.",
                "undercover"));
            list.Add(S("fib_bank_robbery_witness", "Bank robbery — witness interview", 2, "city", "day",
                "Reluctant witness to a recent bank robbery. Need to convince her to provide a sworn statement.",
                "witness"));
            list.Add(S("fib_corruption_search", "Corruption — search warrant", 2, "interior", "day",
                "Federal search of a public official's office. Press will likely be present.",
                "corruption"));
            list.Add(S("fib_cyber_raid_botnet", "Cyber raid — botnet operator", 2, "city", "any",
                "Search warrant on a residential address operating a global botnet. Multiple devices to seize.",
                "cyber"));
            list.Add(S("fib_securities_witness_protect", "Securities — witness escort", 2, "city", "day",
                "Cooperating witness in a major securities case needs escort to grand jury.",
                "fraud", "witness"));
            list.Add(S("fib_arms_search_warehouse", "Arms search — warehouse", 1, "industrial", "any",
                "Industrial warehouse with suspected interstate weapons cache. Federal entry team.",
                "weapons", "felony"));
            list.Add(S("fib_trafficking_safe_house", "Trafficking safe house", 1, "city", "any",
                "Source identifies a residential safe house being used to hold trafficking victims.",
                "trafficking", "felony"));
            list.Add(S("fib_counterfeit_passing", "Counterfeit passing operation", 2, "city", "any",
                "Subjects passing counterfeit bills at multiple area businesses. Need coordinated takedown.",
                "fraud"));
            list.Add(S("fib_corporate_subpoena_dox", "Corporate subpoena — server room", 2, "interior", "day",
                "Subpoena execution at corporate data center. Need to oversee evidence handling chain of custody.",
                "fraud"));
            // Time "night" here agrees with the move hour written in the synopsis; the hint and
            // the text are set separately and nothing keeps them in step.
            list.Add(S("fib_witness_relocation_quiet", "Witness relocation — quiet move", 2, "city", "night",
                "Routine witness relocation; family of four. Move at 0200 to minimize visibility.",
                "witness"));
            list.Add(S("fib_postal_seizure", "Postal seizure", 3, "any", "day",
                "Postal inspection wants federal cover during a high-value seizure off a mail truck.",
                "fraud"));
            list.Add(S("fib_extortion_arrest", "Extortion arrest", 1, "city", "any",
                "Federal arrest warrant for a high-end extortion subject. Surveillance has him at home.",
                "extortion"));
            list.Add(S("fib_terror_search_apartment", "Terror search — apartment", 1, "city", "any",
                "Search warrant on a residence tied to a terrorism investigation. Possible booby-traps.",
                "terrorism"));
            list.Add(S("fib_undercover_buy_money", "Undercover buy — flash money", 1, "any", "any",
                "UC flash-money operation. Need rapid cover team and quick takedown after the flash.",
                "drugs", "undercover"));
            list.Add(S("fib_hostage_surveillance", "Surveillance — known kidnap location", 1, "city", "any",
                "Long surveillance on a suspected kidnap holding location waiting for victim transfer.",
                "kidnap"));
            list.Add(S("fib_securities_arrest_quiet", "Securities arrest — non-event", 3, "interior", "day",
                "Discreet arrest of a target who agreed to surrender at the federal building.",
                "fraud"));
            list.Add(S("fib_arms_dealer_meet", "Arms dealer meet — buyer side", 1, "any", "night",
                "Undercover meet with an arms dealer; UC is the buyer. Multi-state distribution operation.",
                "weapons"));

            // Assigns the completed list to Shells and returns the playbook.
            p.Shells = list;
            return p;
        }

        // ============================================================
        // INTERNAL HELPERS
        // ============================================================

        private static SpecialtyShell S(string id, string title, int priority, string location, string time, string synopsis, params string[] tags)
        {
            // S maps its positional arguments into the initializer. Its argument order (id, title,
            // priority, location, time, synopsis, tags) differs from the property order, and
            // location, time and synopsis are all strings, so swapping two of them at a call site
            // still compiles. Tags is copied into a new List<string>: passing no tags yields an
            // empty list, while an explicit null makes the List constructor throw. For example,
            // S("x", "T", 2, "city", "night", "...", "a", "b") gives PriorityCode 2, LocationHint
            // "city", TimeHint "night" and Tags ["a", "b"].
            return new SpecialtyShell
            {
                Id = id,
                Title = title,
                Synopsis = synopsis,
                LocationHint = location,
                TimeHint = time,
                PriorityCode = priority,
                Tags = new List<string>(tags)
            };
        }
    }
}
