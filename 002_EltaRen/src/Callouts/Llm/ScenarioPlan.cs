using System.Collections.Generic;

namespace EltaRen.Callouts.Llm
{
    /// <summary>
    /// What the LLM gives back to EltaRen. <see cref="scene_shape"/> determines
    /// the spatial arrangement; <see cref="peds"/> and <see cref="vehicles"/>
    /// carry per-subject identity, motive, and a free-text behavior hint.
    /// Field names match the JSON keys in <see cref="ScenarioJsonSchema"/>.
    /// </summary>
    internal class ScenarioPlan
    {
        /// <summary>
        /// LLM-invented short snake_case label for the scenario. Examples:
        /// "suspected_dui", "noise_complaint", "panhandler_harassing".
        /// </summary>
        public string scenario_type;

        /// <summary>
        /// Human-readable label shown to the player. Title Case, under 35
        /// chars.
        /// </summary>
        public string scenario_display_name;

        /// <summary>
        /// Spatial arrangement of the scene. Shapes accepted by the
        /// generator's sanity check:
        /// <list type="bullet">
        /// <item><c>pedestrian_only</c> — 1-3 standing NPCs, no vehicle.</item>
        /// <item><c>vehicle_with_driver</c> — one vehicle, one ped (the driver).</item>
        /// <item><c>pedestrian_and_parked_vehicle</c> — 1-2 NPCs standing OUTSIDE one parked vehicle.</item>
        /// <item><c>multi_party_no_vehicle</c> — 2-4 NPCs clustered with no vehicle.</item>
        /// </list>
        /// </summary>
        public string scene_shape;

        /// <summary>
        /// Location category for the scene, picked by the LLM from the
        /// categories available near the player (e.g. <c>parking_lot</c>,
        /// <c>highway_shoulder</c>, <c>residential_curb</c>). Empty when
        /// no available category fits.
        /// </summary>
        public string location_category;

        /// <summary>Template identifier.</summary>
        public string template_id;

        /// <summary>
        /// 1–3 sentences of dispatch text the player hears/sees. Must match
        /// the scenario_type and scene_shape.
        /// </summary>
        public string dispatch_text;

        /// <summary>
        /// LSPDFR scanner-audio token string for the radio call.
        /// </summary>
        public string dispatch_audio_tag;

        /// <summary>
        /// One-line summary for MDT history. Under 120 chars.
        /// </summary>
        public string scenario_summary;

        /// <summary>
        /// Optional reveal/escalation. Empty when not used.
        /// </summary>
        public string twist;

        /// <summary>
        /// One ped per spawned NPC, with identity (name, age, gender),
        /// motive and a free-text behavior_hint.
        /// </summary>
        public List<PedSpec> peds = new List<PedSpec>();

        /// <summary>
        /// Vehicles in the scene, depending on scene_shape. Empty list for
        /// pedestrian_only.
        /// </summary>
        public List<VehicleSpec> vehicles = new List<VehicleSpec>();

        /// <summary>
        /// Conditions under which the scenario ends.
        /// </summary>
        public List<string> end_conditions = new List<string>();

        /// <summary>
        /// Whether the scene's focal vehicle is <c>static</c> (parked /
        /// stopped at scene) or <c>moving_focal_vehicle</c> (in motion when
        /// the player arrives — wrong-way driver, reckless driving, drag
        /// racing).
        /// </summary>
        public string scene_motion;

        /// <summary>
        /// Where the caller is placed relative to the scene.
        /// <c>default</c> = standard ~30m offset.
        /// <c>across_road</c> = caller is on the OPPOSITE side of the road
        /// from the suspects.
        /// <c>at_distance</c> = caller is 60m+ away.
        /// </summary>
        public string caller_position;

        /// <summary>
        /// Optional physical objects at the scene (bottles, weapons, money
        /// piles, etc.) placed at offsets from the anchor. Empty list = no
        /// props.
        /// </summary>
        public List<PropSpec> props = new List<PropSpec>();

        /// <summary>
        /// Optional visual effects, each at an offset from the anchor.
        /// Use sparingly. Empty list = no effects.
        /// </summary>
        public List<EffectSpec> effects = new List<EffectSpec>();
    }

    /// <summary>
    /// Offsets are in meters from the scene anchor. The schema asks for -15 to 15, but nothing in
    /// the sanity check enforces that range.
    /// </summary>
    internal class PropSpec
    {
        /// <summary>
        /// Prop category, e.g. money_pile, beer_bottle, gas_can, traffic_cone.
        /// </summary>
        public string category;
        public double offset_x_meters;
        public double offset_y_meters;
    }

    /// <summary>
    /// Effect types and intensities are held to the schema enums only by strict mode; the sanity
    /// check does not look at them.
    /// </summary>
    internal class EffectSpec
    {
        /// <summary>One of: fire, smoke_column, dust_cloud, broken_glass,
        /// spark_shower, burn_mark.</summary>
        public string type;
        public double offset_x_meters;
        public double offset_y_meters;
        /// <summary>small | medium | large — scale hint.</summary>
        public string intensity;
    }

    /// <summary>
    /// Only role, first_name, last_name, model_category, hidden_truth, behavior_hint and age are
    /// checked by the generator. The other fields can be empty strings in an accepted plan.
    /// </summary>
    internal class PedSpec
    {
        /// <summary>
        /// Free-form role label the LLM authors per-call.
        /// </summary>
        public string role;

        /// <summary>First name. Last name in <see cref="last_name"/>.</summary>
        public string first_name;
        /// <summary>Last name (surname).</summary>
        public string last_name;
        /// <summary>Age in years. Valid range 16–90.</summary>
        public int age;
        /// <summary>"male" or "female".</summary>
        public string gender;

        /// <summary>
        /// Free-text archetype hint for the ped model.
        /// </summary>
        public string model_category;

        /// <summary>
        /// Free-text mood of the ped.
        /// </summary>
        public string mood;

        /// <summary>
        /// Compliance tier: <c>low</c>, <c>medium</c> or <c>high</c>.
        /// </summary>
        public string compliance_tier;

        /// <summary>
        /// Free-text hidden truth about the ped. Required.
        /// </summary>
        public string hidden_truth;

        /// <summary>
        /// Free-text description of how the NPC should act. Required.
        /// </summary>
        public string behavior_hint;

        /// <summary>
        /// Criminal history tier: <c>none</c>, <c>minor</c>,
        /// <c>moderate</c> or <c>extensive</c>.
        /// </summary>
        public string criminal_history_tier;

        /// <summary>
        /// Optional per-ped speech style. Empty when not used.
        /// </summary>
        public string speech_style;

        /// <summary>
        /// How this ped reacts when the officer engages:
        /// <list type="bullet">
        /// <item><c>comply</c> — the default, most peds.</item>
        /// <item><c>flee_on_foot</c> — warrant-runners, drug carriers.</item>
        /// <item><c>flee_in_vehicle</c> — ped in the driver seat.</item>
        /// <item><c>draw_weapon</c> — only with an illegal firearm and an
        ///  extensive criminal history.</item>
        /// </list>
        /// </summary>
        public string escalation_trigger;

        /// <summary>
        /// First-person justification for escalating ("I have an open
        /// warrant, I can't get caught"). Empty when escalation_trigger
        /// is comply.
        /// </summary>
        public string escalation_reason;

        /// <summary>
        /// Optional GTA V WORLD_HUMAN_* scenario name to specialize this
        /// ped's activity (e.g. WORLD_HUMAN_STAND_FISHING,
        /// WORLD_HUMAN_HAMMERING). Empty = no override.
        /// </summary>
        public string scenario_anim;
    }

    /// <summary>
    /// No field here is checked by the generator; only the number of vehicles is checked against
    /// scene_shape.
    /// </summary>
    internal class VehicleSpec
    {
        /// <summary>
        /// Free-form role label the LLM authors per-call.
        /// </summary>
        public string role;

        /// <summary>Vehicle model hint as free text.</summary>
        public string model_category;

        /// <summary>
        /// Cosmetic color hint.
        /// </summary>
        public string color_hint;

        /// <summary>
        /// Whether the plate is visible at the scene.
        /// </summary>
        public bool plate_visible;

        /// <summary>
        /// Optional free-text history of the vehicle. Empty when not used.
        /// </summary>
        public string prior_history;
    }
}
