/*
 * Holds the JSON Schema that ScenarioGenerator sends with every chat request to constrain the
 * model's reply. Its property names mirror the public fields of ScenarioPlan, PedSpec,
 * VehicleSpec, PropSpec and EffectSpec, so the serializer can fill them by name. Renaming one side
 * without the other leaves that field at its default. ScenarioPlan's template_id is not in the
 * schema, so deserialization leaves it null. Of the many scene_shape values listed, SanityCheck
 * accepts only four; a plan using any other shape is rejected and that attempt fails.
 */
namespace EltaRen.Callouts.Llm
{
    /// <summary>
    /// JSON Schema for the shape the scenario generator expects back from the
    /// LLM. Embedded as a plain C# string so we don't need to ship a separate
    /// .json file — and so the schema is version-matched to the generator code.
    ///
    /// Used with response_format=json_schema and strict mode, so the model
    /// returns the ScenarioPlan shape directly.
    ///
    /// The conventions IMPORTANT for OpenAI strict mode:
    ///   - every property listed in `required`
    ///   - every object has `additionalProperties: false`
    ///   - top-level type is `object` (no oneOf at the top)
    ///   - no `default` keys
    /// </summary>
    internal static class ScenarioJsonSchema
    {
        /// <summary>
        /// Passed with Json to OpenAiClient.SendChatWithJsonSchema as the schema's name, alongside
        /// the schema text.
        /// </summary>
        public const string Name = "eltaren_scenario_plan";

        /// <summary>
        /// Returns the same constant string on every read, so each request sends an identical
        /// schema.
        /// </summary>
        public static string Json => SchemaJson;

        // Verbatim C# literal; JSON quotes are doubled.
        private const string SchemaJson = @"{
  ""type"": ""object"",
  ""additionalProperties"": false,
  ""required"": [
    ""scenario_type"",
    ""scenario_display_name"",
    ""scene_shape"",
    ""location_category"",
    ""dispatch_text"",
    ""dispatch_audio_tag"",
    ""scenario_summary"",
    ""peds"",
    ""vehicles"",
    ""twist"",
    ""end_conditions"",
    ""scene_motion"",
    ""caller_position"",
    ""props"",
    ""effects""
  ],
  ""properties"": {
    ""scenario_type"": {
      ""type"": ""string"",
      ""description"": ""Short snake_case label you (the LLM) invent for this call's nature. Examples: 'suspected_dui', 'noise_complaint', 'panhandler_harassing', 'loud_music_residence', 'shoplifter_fleeing', 'drug_deal_in_progress', 'stranded_motorist', 'public_intoxication'.""
    },
    ""scenario_display_name"": {
      ""type"": ""string"",
      ""description"": ""Human-readable name shown to the player. Title Case, under 35 chars.""
    },
    ""scene_shape"": {
      ""type"": ""string"",
      ""enum"": [
        ""pedestrian_only"",
        ""vehicle_with_driver"",
        ""vehicle_with_occupants"",
        ""pedestrian_and_parked_vehicle"",
        ""multi_party_no_vehicle"",
        ""crowd_disturbance"",
        ""subject_down"",
        ""loiter_at_storefront"",
        ""street_fight"",
        ""vehicle_in_ditch"",
        ""vehicle_pursuit"",
        ""road_rage_confrontation"",
        ""traffic_accident"",
        ""drug_deal_in_progress"",
        ""public_intox_solo"",
        ""public_intox_group"",
        ""panhandler_at_curb"",
        ""graffiti_in_progress"",
        ""breaking_into_building"",
        ""suspicious_meeting"",
        ""prowler_around_residence"",
        ""window_peeper"",
        ""assault_with_assailant"",
        ""assault_solo_victim"",
        ""mental_health_episode"",
        ""lost_child"",
        ""person_in_distress"",
        ""brandishing_weapon_public"",
        ""kidnapping_in_progress"",
        ""homeless_camp"",
        ""shots_fired_no_subject"",
        ""noise_complaint_no_subject"",
        ""suspicious_phone_call"",
        ""abandoned_vehicle"",
        ""vehicle_blocking_traffic"",
        ""vehicle_fire"",
        ""broken_down_motorist_outside"",
        ""stranded_family_with_vehicle"",
        ""gas_pump_drive_off"",
        ""driver_unconscious_in_vehicle"",
        ""commercial_vehicle_violation"",
        ""rolling_dispute_two_vehicles"",
        ""rear_end_collision"",
        ""drag_racing"",
        ""parking_lot_dispute_with_vehicles""
      ],
      ""description"": ""The spatial layout your scenario commits to. PICK THE ONE THAT VISUALLY MATCHES THE CALL — variety here is what makes the scene feel different from the last one. pedestrian_only = 1-3 standing peds, no cars. vehicle_with_driver = 1 ped in driver seat of 1 vehicle (DUI, stranded). vehicle_with_occupants = driver + passenger BOTH in vehicle (suspicious 2-occupant vehicle, sex trafficking tip, friends parked too long). pedestrian_and_parked_vehicle = 1-2 peds standing OUTSIDE near a parked vehicle. multi_party_no_vehicle = 2-4 peds clustered (dispute, deal, small fight). crowd_disturbance = 5-8 peds in tight cluster (bar-fight crowd, protest, party overflow, demonstration). subject_down = 1 ped LYING ON GROUND (overdose, medical, unconscious, body call) plus 0-2 standing bystanders. loiter_at_storefront = 1-3 peds standing AT a business front (loiterer, panhandler, trespass at business) — location_category MUST be business_front / gas_station / motel_or_hotel / bank_or_financial / etc. street_fight = 2-3 peds THROWING PUNCHES at each other (assault in progress, mutual combat). vehicle_in_ditch = 1 vehicle off-road tilted with damage (single-car wreck, DUI ran off road, run-off-the-road accident) optional driver in or out. vehicle_pursuit = 2 vehicles 2 drivers one CHASING the other. road_rage_confrontation = 2 vehicles stopped 2 drivers OUT arguing. traffic_accident = 2 damaged vehicles in T-bone, 1-2 drivers out.""
    },
    ""location_category"": {
      ""type"": ""string"",
      ""description"": ""Pick the category that best fits this scenario's setting. The world-builder will choose an actual coord from a curated pool of 7000+ community-validated spawn spots in this category. Pick from the AVAILABLE categories listed in the patrol context — using an unavailable category falls back to generic spawn finding which is less ideal. Common values: parking_lot, highway_shoulder, residential_curb, bar_or_nightclub, business_front, gas_station, industrial_warehouse, wilderness_trail, park_or_beach, alley_or_backlot, drug_scene, animal_scene, crash_scene, fire_scene, rail_scene, public_building, water_or_canal. Use empty string only if no available category fits.""
    },
    ""dispatch_text"": {
      ""type"": ""string"",
      ""description"": ""1-3 sentences of realistic dispatch text the player hears/sees. Must MATCH the scenario_type and scene_shape — don't reference cars if scene_shape is pedestrian_only.""
    },
    ""dispatch_audio_tag"": {
      ""type"": ""string"",
      ""description"": ""LSPDFR scanner-audio token string for the radio call. Pick from the stock scanner pool — common starters: ATTENTION_ALL_UNITS, UNITS_RESPOND. Followed by WE_HAVE + a CRIMES_* token. Example: 'ATTENTION_ALL_UNITS WE_HAVE CRIMES_SUSPICIOUS_PERSON IN_OR_ON_POSITION'.""
    },
    ""scenario_summary"": {
      ""type"": ""string"",
      ""description"": ""One-line summary for MDT history. Under 120 chars.""
    },
    ""peds"": {
      ""type"": ""array"",
      ""items"": {
        ""type"": ""object"",
        ""additionalProperties"": false,
        ""required"": [
          ""role"", ""first_name"", ""last_name"", ""age"", ""gender"",
          ""model_category"", ""mood"", ""compliance_tier"",
          ""hidden_truth"", ""behavior_hint"", ""criminal_history_tier"",
          ""speech_style"", ""escalation_trigger"", ""escalation_reason"",
          ""scenario_anim""
        ],
        ""properties"": {
          ""role"":           { ""type"": ""string"" },
          ""first_name"":     { ""type"": ""string"" },
          ""last_name"":      { ""type"": ""string"" },
          ""age"":            { ""type"": ""integer"", ""minimum"": 16, ""maximum"": 90 },
          ""gender"":         { ""type"": ""string"", ""enum"": [""male"", ""female""] },
          ""model_category"": { ""type"": ""string"" },
          ""mood"":           { ""type"": ""string"" },
          ""compliance_tier"": { ""type"": ""string"", ""enum"": [""low"", ""medium"", ""high""] },
          ""hidden_truth"":   { ""type"": ""string"" },
          ""behavior_hint"":  { ""type"": ""string"" },
          ""criminal_history_tier"": { ""type"": ""string"", ""enum"": [""none"", ""minor"", ""moderate"", ""extensive""] },
          ""speech_style"":   { ""type"": ""string"", ""description"": ""Optional — empty string when not used."" },
          ""escalation_trigger"": { ""type"": ""string"", ""enum"": [""comply"", ""flee_on_foot"", ""flee_in_vehicle"", ""draw_weapon""], ""description"": ""How this ped reacts when officer engages. 'comply' is the default — most peds. 'flee_on_foot' for warrant-runners, drug carriers. 'flee_in_vehicle' for ped in driver seat in vehicle_with_driver / vehicle_pursuit scenes. 'draw_weapon' only when hidden_truth includes an illegal firearm AND criminal_history_tier='extensive'."" },
          ""escalation_reason"":  { ""type"": ""string"", ""description"": ""First-person justification ('I have an open warrant, I can't get caught'). Surfaced to NPCAI dossier. Empty string when escalation_trigger='comply'."" },
          ""scenario_anim"":      { ""type"": ""string"", ""description"": ""Optional GTA V WORLD_HUMAN_* scenario name to specialize this ped's activity. Lets you turn any shape into a department-appropriate scene. Empty string = no override. Examples: WORLD_HUMAN_STAND_FISHING (fisherman), WORLD_HUMAN_HAMMERING (worker), WORLD_HUMAN_SMOKING, WORLD_HUMAN_STAND_GUARD, WORLD_HUMAN_BUM_FREEWAY, WORLD_HUMAN_DRINKING, WORLD_HUMAN_CONST_DRILL, WORLD_HUMAN_LEANING, WORLD_HUMAN_PAPARAZZI, WORLD_HUMAN_TOURIST_MAP, WORLD_HUMAN_STUPOR, WORLD_HUMAN_VEHICLE_MECHANIC, WORLD_HUMAN_WELDING, WORLD_HUMAN_CLIPBOARD, WORLD_HUMAN_STAND_MOBILE."" }
        }
      }
    },
    ""vehicles"": {
      ""type"": ""array"",
      ""items"": {
        ""type"": ""object"",
        ""additionalProperties"": false,
        ""required"": [
          ""role"", ""model_category"", ""color_hint"", ""plate_visible"", ""prior_history""
        ],
        ""properties"": {
          ""role"":           { ""type"": ""string"" },
          ""model_category"": { ""type"": ""string"" },
          ""color_hint"":     { ""type"": ""string"" },
          ""plate_visible"":  { ""type"": ""boolean"" },
          ""prior_history"":  { ""type"": ""string"", ""description"": ""Optional — empty string when not used."" }
        }
      }
    },
    ""twist"": {
      ""type"": ""string"",
      ""description"": ""Optional reveal/escalation. Empty string when not used.""
    },
    ""end_conditions"": {
      ""type"": ""array"",
      ""items"": { ""type"": ""string"" }
    },
    ""scene_motion"": {
      ""type"": ""string"",
      ""enum"": [""static"", ""moving_focal_vehicle""],
      ""description"": ""Whether the focal vehicle is parked or actively moving when the player arrives. Use 'moving_focal_vehicle' for wrong-way driver, reckless driving, drag racing, fleeing felon, high-speed driver — calls where the suspect is genuinely in motion. The blip will follow the moving vehicle. Use 'static' for everything else (parked, broken-down, stopped at scene).""
    },
    ""caller_position"": {
      ""type"": ""string"",
      ""enum"": [""default"", ""across_road"", ""at_distance""],
      ""description"": ""Where the caller is positioned. 'default' = standard ~30m offset. 'across_road' = caller is on the OPPOSITE side of the road from the suspects, used when the caller is a passerby / neighbor / motorist who witnessed from a safe distance (the realistic position for someone reporting suspicious activity). 'at_distance' = caller is 60m+ away from the scene. If scene includes a caller role, prefer 'across_road' for any scenario where the caller would realistically NOT stand right next to suspects (drug deal, suspicious meeting, prowler report, weapon brandishing, fight). Only use 'default' when the caller is a victim AT the scene (assault victim, mugging victim).""
    },
    ""props"": {
      ""type"": ""array"",
      ""description"": ""Physical objects visible at the scene — bottles, weapons, drug bricks, money piles, gas cans, syringes, traffic cones, evidence bags, etc. EMPTY array is fine for clean scenes (suspicious-person, welfare-check). Aim for 1-4 props on scenes where they ADD STORY ('beer bottle next to DUI driver', 'spray paint can at graffiti site', 'money pile + drug brick at deal'). Don't add props for the sake of it."",
      ""items"": {
        ""type"": ""object"",
        ""additionalProperties"": false,
        ""required"": [""category"", ""offset_x_meters"", ""offset_y_meters""],
        ""properties"": {
          ""category"": {
            ""type"": ""string"",
            ""description"": ""Prop category. Valid: money_pile, money_briefcase, drug_brick, drug_bag_clear, weed_bag, weed_plant, meth_bag, syringe, pill_bottle, beer_bottle, whiskey_bottle, wine_bottle, vodka_bottle, gas_can, jerry_can, spray_paint_can, body_armor, jewelry_box, duffel_bag, paper_evidence_bag, weapon_pistol_on_ground, weapon_rifle_on_ground, weapon_knife_on_ground, weapon_bat_on_ground, traffic_cone, construction_cone, wrecked_car_part, broken_window_glass, atm_damaged, first_aid_kit, medical_bag, ammo_box, fuel_can_metal, cardboard_box, brick. CHOOSE the one that tells the story.""
          },
          ""offset_x_meters"": { ""type"": ""number"", ""description"": ""Meters east/west from anchor (-15 to 15).""},
          ""offset_y_meters"": { ""type"": ""number"", ""description"": ""Meters north/south from anchor (-15 to 15).""}
        }
      }
    },
    ""effects"": {
      ""type"": ""array"",
      ""description"": ""Visual effects — fire, smoke, dust, broken glass, sparks, burn marks. EMPTY array is fine. Use sparingly but with intent: 'fire hazard' calls SHOULD have effects[fire]; 'broken-down RV' SHOULD have effects[smoke_column]; 'vandalism' MIGHT have broken_glass; 'hit and run' might have broken_glass + burn_mark. Don't pile effects."",
      ""items"": {
        ""type"": ""object"",
        ""additionalProperties"": false,
        ""required"": [""type"", ""offset_x_meters"", ""offset_y_meters"", ""intensity""],
        ""properties"": {
          ""type"": {
            ""type"": ""string"",
            ""enum"": [""fire"", ""smoke_column"", ""dust_cloud"", ""broken_glass"", ""spark_shower"", ""burn_mark""],
            ""description"": ""'fire' = visible flames (uses START_SCRIPT_FIRE). 'smoke_column' = rising smoke plume. 'dust_cloud' = settled dust. 'broken_glass' = glass shards scattered. 'spark_shower' = sparks (welding/electrical). 'burn_mark' = scorch decal on ground.""
          },
          ""offset_x_meters"": { ""type"": ""number"" },
          ""offset_y_meters"": { ""type"": ""number"" },
          ""intensity"": {
            ""type"": ""string"",
            ""enum"": [""small"", ""medium"", ""large""],
            ""description"": ""Scale of effect. small = a single flame / wisp of smoke. medium = a few feet wide. large = full-scale (raging fire, dense smoke).""
          }
        }
      }
    }
  }
}";
    }
}
