/*
 * Translates prop category names into single model names through a fixed table, answering blank or
 * unlisted names with a cardboard box model. There is no random choice: the same category always
 * yields the same model.
 */
using System;
using System.Collections.Generic;
using EltaRen.Core;

namespace EltaRen.Callouts.Llm.Spawning
{
    internal static class PropModelCategoryRegistry
    {
        /// <summary>
        /// Same string as the "cardboard_box" entry, so Pick's result alone cannot tell an unknown
        /// category from that one; IsKnown answers that.
        /// </summary>
        private const string FallbackModel = "prop_cardbordbox_01a";

        /// <summary>
        /// Filled by the static initializer, so no lazy setup is needed; keys ignore case, and
        /// several share a model, e.g. gas_can and jerry_can both give prop_jerrycan_01.
        /// </summary>
        private static readonly Dictionary<string, string> _map =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["drug_brick"]       = "prop_drug_package_01",
            ["drug_bag_clear"]   = "prop_cs_drug_bag_01",
            ["weed_bag"]         = "prop_weed_bottle",
            ["weed_plant"]       = "bkr_prop_weed_bigbud_03b",
            ["meth_bag"]         = "prop_meth_bag_01",
            ["syringe"]          = "prop_syringe_01",
            ["pill_bottle"]      = "prop_pill_bottle",

            ["money_pile"]       = "prop_cash_pile_01",
            ["money_briefcase"]  = "prop_ld_case_01",
            ["jewelry_box"]      = "prop_cs_jewel_box",
            ["duffel_bag"]       = "prop_ld_case_01",

            ["beer_bottle"]      = "prop_beer_bottle",
            ["whiskey_bottle"]   = "prop_drink_whisky",
            ["wine_bottle"]      = "prop_wine_red",
            ["vodka_bottle"]     = "prop_vodka_bottle",

            ["gas_can"]          = "prop_jerrycan_01",
            ["jerry_can"]        = "prop_jerrycan_01",
            ["fuel_can_metal"]   = "prop_jerrycan_01a",
            ["spray_paint_can"]  = "prop_cs_spraycan",

            ["body_armor"]       = "prop_bodyarmour_03",
            ["weapon_pistol_on_ground"]  = "w_pi_pistol",
            ["weapon_rifle_on_ground"]   = "w_ar_assaultrifle",
            ["weapon_knife_on_ground"]   = "w_me_knife_01",
            ["weapon_bat_on_ground"]     = "w_me_bat",

            ["traffic_cone"]     = "prop_roadcone02a",
            ["construction_cone"] = "prop_mp_cone_01",
            ["wrecked_car_part"]  = "prop_rub_carwreck_2",

            ["paper_evidence_bag"] = "prop_paper_bag_01",
            ["broken_window_glass"] = "prop_offwindow_smashed",
            ["atm_damaged"]        = "prop_atm_03",

            ["first_aid_kit"]    = "prop_first_aid_kit",
            ["medical_bag"]      = "prop_med_bag_01b",

            ["ammo_box"]         = "prop_box_ammo04a",
            ["cardboard_box"]    = "prop_cardbordbox_01a",
            ["brick"]            = "prop_brick_dock_01",
        };

        public static string Pick(string category)
        {
            // Returns before the lookup because TryGetValue throws on a null key.
            if (string.IsNullOrWhiteSpace(category))
            {
                return FallbackModel;
            }
            string model;
            return _map.TryGetValue(category, out model) ? model : FallbackModel;
        }

        public static bool IsKnown(string category)
        {
            // Null or whitespace counts as unknown; otherwise case is ignored, so "Syringe" is
            // known.
            if (string.IsNullOrWhiteSpace(category)) return false;
            return _map.ContainsKey(category);
        }
    }
}
