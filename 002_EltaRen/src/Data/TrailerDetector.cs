using System;
using Rage;
using EltaRen.Core;

namespace EltaRen.Data
{
    /// <summary>
    /// Detects whether a vehicle is currently pulling a trailer, and if so
    /// what kind. Powers the commercial_inspection scenario's trailer-vs-rig
    /// area and trailer-type filtering. Reads the live RAGE vehicle each time
    /// so a mid-shift trailer swap reflects in the next scenario pick.
    /// </summary>
    internal static class TrailerDetector
    {
        /// <summary>Returns the trailer type string ("Refrigerated Van" /
        /// "Tanker" / "Flatbed" / etc.) or null if the vehicle has no
        /// trailer attached OR the attached trailer's model doesn't map to
        /// a recognized type — in the latter case the caller treats the rig
        /// as a bobtail tractor.</summary>
        public static string TryDetect(Vehicle veh)
        {
            // Every RAGE access is wrapped, and any failure means "no trailer" rather than an
            // exception.
            if (veh == null) return null;
            try { if (!veh.Exists()) return null; } catch { return null; }

            // Returns null if nothing's towed.
            Vehicle trailer = null;
            try { trailer = veh.Trailer; }
            catch (Exception ex) { Log.Info("TrailerDetector: veh.Trailer threw — " + ex.Message); }
            // Nothing towed gives null, which callers treat as a bobtail tractor.
            if (trailer == null) return null;
            try { if (!trailer.Exists()) return null; } catch { return null; }

            // The trailer's model name decides its type.
            string modelName = null;
            try { modelName = trailer.Model.Name; } catch { }
            if (string.IsNullOrWhiteSpace(modelName)) return null;
            return MapModelNameToTrailerType(modelName);
        }

        /// <summary>Maps a trailer model name (case-insensitive) to our
        /// canonical trailer-type string. Public so the AI's
        /// specific-vehicle-request handler can use the same table when
        /// scanning detected vehicles for a matching type.</summary>
        public static string MapModelNameToTrailerType(string modelName)
        {
            var m = (modelName ?? "").ToLowerInvariant();
            if (string.IsNullOrEmpty(m)) return null;

            // Most specific matches first.
            if (m.Contains("tanker"))                    return "Tanker";
            // Order matters: a name matching several checks takes the first type, so the "tr"
            // prefix catch-all must stay last.
            if (m.Contains("flat"))                      return "Flatbed";          // trflat
            if (m.Contains("dock"))                      return "Intermodal Container";
            if (m.Contains("container"))                 return "Intermodal Container";
            if (m.Contains("army"))                      return "Military Transport";
            if (m.Contains("tvtrailer"))                 return "Broadcast Equipment";
            // "freightcont" has to be tested before the plain "freight" check below, or it would
            // map to Dry Van.
            if (m.Contains("reefer") || m.Contains("freightcont")) return "Refrigerated Van";
            // Any model starting with "tr" that none of the above matched is treated as a dry van.
            if (m.StartsWith("tr") || m.Contains("freight") || m.Contains("trailer")) return "Dry Van";

            // Unknown trailer — let the caller fall through to bobtail.
            return null;
        }
    }
}
