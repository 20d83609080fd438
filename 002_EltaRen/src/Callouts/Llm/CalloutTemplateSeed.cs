/*
 * Builds a fixed set of callout templates, each created by its own private factory method and
 * handed out lazily through All(). Each template pairs numeric limits (priority, ped count range,
 * vehicle flag, allowed location and time kinds) with a verbatim prompt block whose PED COUNT,
 * ROLES and VEHICLE lines repeat those limits in words. The factories share no state and can be
 * called in any order. The yield order in All() sets the order consumers see.
 */
using System.Collections.Generic;

namespace EltaRen.Callouts.Llm
{
    // MVP seed templates. These are the three scenarios supported at launch. Each is structured
    // around a hidden-truth schema that emits a JSON shape the LLM can reliably fill in.
    // Per-template per-location variation lives here so the LLM doesn't have to improvise around
    // missing constraints.
    //
    // Templates in this file are hardcoded by design — they're the canonical examples the catalog
    // set can grow from independently.
    internal static class CalloutTemplateSeed
    {
        /// <summary>
        /// All() is an iterator, so no template is built until it is enumerated. Each enumeration
        /// calls the factories again and yields new CalloutTemplate instances. Callers that
        /// enumerate twice and compare objects by reference should materialize the sequence once,
        /// for example with ToList().
        /// </summary>
        public static IEnumerable<CalloutTemplate> All()
        {
            // Yield order is enumeration order. A caller taking only First() gets the suspicious
            // persons template and never runs the other two factories.
            yield return SuspiciousPersons();
            yield return DomesticDisturbance();
            yield return TheftInProgress();
        }

        /// <summary>
        /// The only template with a single fixed ped count: minPeds and maxPeds are both 1,
        /// matching "PED COUNT: exactly 1" and the single 'person_of_interest' role in the prompt.
        /// </summary>
        private static CalloutTemplate SuspiciousPersons()
        {
            // Location and time kinds are fresh empty arrays here, unlike the domestic template,
            // which lists specific kinds. The prompt is a verbatim @-string, so its line breaks
            // and indentation become part of the text. Its role names use single quotes, so
            // nothing needs doubling. If minPeds, maxPeds or hasVehicle change, update the
            // matching PED COUNT or VEHICLE line too, or the numbers and the prompt will disagree.
            return new CalloutTemplate(
                id: "suspicious_persons",
                name: "Suspicious Persons Report",
                category: "disturbance",
                priority: CalloutPriority.Code2,
                minPeds: 1, maxPeds: 1,
                hasVehicle: false,
                applicableLocations: new LocationKind[0],
                applicableTimes: new TimeOfDayKind[0],

                promptFragment: @"TEMPLATE: suspicious_persons
A single individual is reported behaving oddly in a public area — loitering, casing, looking into vehicles or windows, asking strange questions, or otherwise unusual but not yet criminal. Caller did not see a crime in progress.
PED COUNT: exactly 1.
ROLES: 'person_of_interest' (the only valid role).
HIDDEN TRUTH POSSIBILITIES (vary widely; do not always pick the most dramatic):
  - Casing for an upcoming property crime (lockpicks, fence to push goods to, plan with accomplice).
  - Genuinely innocent reason that looks bad (waiting for a date, lost, medication wearing off).
  - Sex offender violating a stay-away order from a nearby location.
  - Recently released parolee scoping out the neighborhood where they grew up.
  - Buying / dealing on a corner.
  - Mental health crisis — disoriented, off meds, not dangerous.
  - Stalker watching for an ex who lives nearby.
BEHAVIOR: ranges from cooperative-but-anxious to defensive-and-evasive. Never opens hostile unless the hidden truth includes a weapon or wanted warrant. NEVER spawn as armed unless the criminal_history_tier is 'extensive' AND the hidden truth justifies it.
VEHICLE: none — pedestrian only.
DISPATCH AUDIO TAG must be assembled from: ATTENTION_ALL_UNITS + WE_HAVE + CRIMES_SUSPICIOUS_PERSON + IN_OR_ON_POSITION."
            );
        }

        /// <summary>
        /// The ped range 2–3 follows the role rules in the prompt. Two peds take primary_party and
        /// secondary_party, and a third is allowed only as the witness.
        /// </summary>
        private static CalloutTemplate DomesticDisturbance()
        {
            // The only template that narrows its settings: two location kinds and three
            // evening-to-late-night time kinds. Widening these arrays without rewording the
            // prompt's neighbor-called, residential framing would pair the scenario with settings
            // its text does not describe.
            return new CalloutTemplate(
                id: "domestic_disturbance",
                name: "Domestic Disturbance",
                category: "domestic",
                priority: CalloutPriority.Code2,
                minPeds: 2, maxPeds: 3,
                hasVehicle: false,
                applicableLocations: new[] { LocationKind.Residential, LocationKind.CommercialDistrict },
                applicableTimes: new[] { TimeOfDayKind.Evening, TimeOfDayKind.Night, TimeOfDayKind.LateNight },

                promptFragment: @"TEMPLATE: domestic_disturbance
Two or three people involved in a domestic argument that neighbors called in. The scene is at least heated, possibly already physical, and the stories WILL conflict.
PED COUNT: 2 or 3.
ROLES (use one each, no duplicates):
  - 'primary_party' — the person the dispute is most about (often the homeowner or lease holder).
  - 'secondary_party' — the other half of the dispute.
  - 'witness' (only with 3 peds) — a roommate, child, neighbor, or relative who saw something.
REQUIRED CONTRAST: the primary and secondary HIDDEN TRUTHS must DIFFER. One should describe the same event from a different angle, exaggerating the other's actions and downplaying their own. The witness, if present, has a partial view that contradicts BOTH parties on at least one detail.
RELATIONSHIP: include explicitly in each hidden_truth (married 7 years, recently broken up, roommates, parent + adult child, etc.).
BEHAVIOR: at least one party should be in escalated emotional state — crying, yelling, refusing to speak. The other party may be calmer or equally agitated. NEVER make this scenario require a physical altercation in progress on arrival — that's a different template.
VEHICLE: none.
DISPATCH AUDIO TAG: ATTENTION_ALL_UNITS + WE_HAVE + CRIMES_DOMESTIC_VIOLENCE + IN_OR_ON_POSITION."
            );
        }

        /// <summary>
        /// The ped range 1–2 maps to a required suspect plus an optional witness, as the ROLES
        /// section of its prompt spells out.
        /// </summary>
        private static CalloutTemplate TheftInProgress()
        {
            // hasVehicle stays false to match the prompt's "VEHICLE: none" line, which also rules
            // out getaway vehicles. Location and time kinds are empty arrays, as in the suspicious
            // persons template.
            return new CalloutTemplate(
                id: "theft_in_progress",
                name: "Theft In Progress",
                category: "crime",
                priority: CalloutPriority.Code2,
                minPeds: 1, maxPeds: 2,
                hasVehicle: false,
                applicableLocations: new LocationKind[0],
                applicableTimes: new TimeOfDayKind[0],

                promptFragment: @"TEMPLATE: theft_in_progress
A theft (shoplifting, package theft off a porch, bicycle stolen from a rack, gas drive-off) just occurred or is still occurring. The suspect may have fled the immediate scene on foot.
PED COUNT: 1 or 2.
ROLES:
  - 'suspect' (always present) — the alleged thief.
  - 'witness' (optional, 2-ped scenarios) — clerk, neighbor, owner who placed the call.
HIDDEN TRUTH SHAPE for suspect:
  - The thing taken is in their pocket / bag / waistband and they know it.     Be specific (a phone, $42 in cash, a six-pack of beer, a bicycle still in view).
  - May have an opportunistic motive (broke, addiction) OR a desperate one (feeding their kid,     eviction in a week) OR no good reason (impulse, peer-pressure dare).
  - About 1 in 5 suspects are misidentified by the caller — generate an INNOCENT suspect     whose hidden_truth says exactly that, so they have nothing to hide. Officer must work it out.
BEHAVIOR for suspect: edgy, evasive, may try to walk away calmly. If pressed, may flee on foot. Use behavior_hint to describe the trigger: 'I will walk fast if questioned, run if pat-down begins'.
BEHAVIOR for witness: usually cooperative, often slightly mistaken about specifics (clothing color, direction of flight, exact number stolen).
VEHICLE: none in MVP — getaway vehicles ship in Phase 4 expansion.
DISPATCH AUDIO TAG: ATTENTION_ALL_UNITS + WE_HAVE + CRIMES_THEFT + IN_OR_ON_POSITION."
            );
        }
    }
}
