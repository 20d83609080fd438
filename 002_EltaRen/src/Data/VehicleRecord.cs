using System;
using System.Linq;
using LSPD_First_Response.Mod.API;

namespace EltaRen.Data {
    /// <summary>
    /// One snapshot per distinct vehicle the player has run a plate / completed a contact on.
    /// Pulls what it needs from LSPDFR, CDF and STP at snapshot time so the MDT can show a
    /// complete dossier even after the vehicle has despawned.
    /// </summary>
    internal class VehicleRecord {
        /// <summary>Trimmed license plate. Primary key for the MDT.</summary>
        public string Plate { get; set; }

        /// <summary>VIN if CDF provided one; secondary lookup key for IdentityKey.</summary>
        public string Vin { get; set; }

        public string Make { get; set; }
        public string Model { get; set; }
        /// <summary>Vehicle class label e.g. "Sedans", "SUVs".</summary>
        public string Class { get; set; }
        public string PrimaryColor { get; set; }
        public string SecondaryColor { get; set; }

        public string OwnerName { get; set; }
        public string OwnerDob { get; set; }
        /// <summary>Owner type as reported by CDF.</summary>
        public string OwnerType { get; set; }

        public bool IsStolen { get; set; }
        public bool HasBolo { get; set; }

        /// <summary>Registration status and expiration.</summary>
        public string RegistrationStatus { get; set; }
        public DateTime? RegistrationExpiration { get; set; }
        /// <summary>Insurance status and expiration.</summary>
        public string InsuranceStatus { get; set; }
        public DateTime? InsuranceExpiration { get; set; }
        public string VinStatus { get; set; }

        /// <summary>
        /// Synthetic registration number — surfaced to the AI so a vehicle-contact owner
        /// reply can speak from real-looking paperwork instead of hallucinating numbers.
        /// Generated on snapshot; null/empty means the generator path didn't run for this row.
        /// </summary>
        public string RegistrationNumber { get; set; }

        /// <summary>
        /// Synthetic insurance policy number.
        /// </summary>
        public string InsurancePolicyNumber { get; set; }

        /// <summary>
        /// Synthetic coverage type.
        /// </summary>
        public string InsuranceCoverageType { get; set; }

        public DateTime ContactedAt { get; set; }
        public string ContactType { get; set; }

        /// <summary>Key the MDT uses to dedupe: plate first, then VIN, then UNKNOWN.</summary>
        public string IdentityKey {
            get {
                return (!string.IsNullOrWhiteSpace(Plate) ? Plate
                      : !string.IsNullOrWhiteSpace(Vin) ? "VIN:" + Vin
                      : "UNKNOWN").Trim().ToUpperInvariant();
            }
        }

        /// <summary>Construct a snapshot from a live Vehicle, querying LSPDFR, CDF and STP.</summary>
        public static VehicleRecord SnapshotFrom(Rage.Vehicle veh, string contactType) {
            var rec = new VehicleRecord {
                ContactedAt = DateTime.Now,
                ContactType = contactType ?? "Contact",
            };

            // A despawned vehicle leaves Plate and Class empty; the later lookups are each wrapped
            // so they fail quietly.
            if (veh != null && veh.Exists()) {
                rec.Plate = SafeTrim(veh.LicensePlate);
                rec.Class = ClassLabel(veh);
            }

            // Called even for a null or missing vehicle; any exception just leaves the owner name
            // null.
            try { rec.OwnerName = Functions.GetVehicleOwnerName(veh); } catch { }
            // OwnerDob is always empty on a new record here, so a date of birth is derived
            // whenever an owner name exists.
            if (!string.IsNullOrWhiteSpace(rec.OwnerName) && string.IsNullOrWhiteSpace(rec.OwnerDob)) {
                try { rec.OwnerDob = PedRecord.SynthesizeDob(rec.OwnerName).ToString("yyyy-MM-dd"); } catch { }
            }

            try {
                var cdfData = CommonDataFramework.Modules.VehicleDatabase.VehicleDataController.GetVehicleData(veh);
                if (cdfData != null) {
                    if (!string.IsNullOrWhiteSpace(cdfData.Make))          rec.Make = cdfData.Make;
                    if (!string.IsNullOrWhiteSpace(cdfData.Model))         rec.Model = cdfData.Model;
                    if (!string.IsNullOrWhiteSpace(cdfData.PrimaryColor))  rec.PrimaryColor = cdfData.PrimaryColor;
                    if (!string.IsNullOrWhiteSpace(cdfData.SecondaryColor)) rec.SecondaryColor = cdfData.SecondaryColor;
                    rec.IsStolen = cdfData.IsStolen;
                    rec.HasBolo = cdfData.HasAnyBOLOs;
                    if (cdfData.Registration != null) {
                        rec.RegistrationStatus = cdfData.Registration.Status.ToString();
                        rec.RegistrationExpiration = cdfData.Registration.ExpirationDate;
                    }
                    if (cdfData.Insurance != null) {
                        rec.InsuranceStatus = cdfData.Insurance.Status.ToString();
                        rec.InsuranceExpiration = cdfData.Insurance.ExpirationDate;
                    }
                    // Runs after the CDF values are set so STP can overwrite them; it sits inside
                    // the CDF null check, so STP is never asked when CDF returns nothing.
                    TryOverlayStpVehicleStatus(rec, veh);
                    if (cdfData.Vin != null) {
                        rec.Vin = cdfData.Vin.Number;
                        rec.VinStatus = cdfData.Vin.Status.ToString();
                    }
                    // An exception anywhere in this block keeps the fields already copied and
                    // skips the rest.
                    rec.OwnerType = cdfData.OwnerType.ToString();
                }
            } catch (Exception) {
                // CDF/STP may not have data for this vehicle — fine, MDT shows OwnerName anyway.
            }

            // Final fallback: ask the engine for the model name when CDF returned nothing,
            // so the "<Make> <Model>" display isn't empty.
            if (string.IsNullOrWhiteSpace(rec.Model) && veh != null && veh.Exists()) {
                try { rec.Model = veh.Model.Name; } catch { }
            }

            // Generation of the synthetic paperwork numbers (reg, policy, coverage).
            EnsurePaperworkGenerated(rec);

            return rec;
        }

        /// <summary>
        /// Generate the synthetic registration / policy / coverage fields if they're
        /// missing. Only fills fields that are unset, so existing numbers are kept.
        /// </summary>
        public static void EnsurePaperworkGenerated(VehicleRecord rec) {
            if (rec == null) return;
            var plate = rec.Plate;
            var vin   = rec.Vin;
            // With neither plate nor VIN there is nothing to derive numbers from, so all three
            // fields stay unset.
            if (string.IsNullOrWhiteSpace(plate) && string.IsNullOrWhiteSpace(vin)) return;
            if (string.IsNullOrEmpty(rec.RegistrationNumber))
                rec.RegistrationNumber = IdentifierPool.GenerateRegistrationNumber(plate, vin);
            if (string.IsNullOrEmpty(rec.InsurancePolicyNumber))
                rec.InsurancePolicyNumber = IdentifierPool.GeneratePolicyNumber(plate, vin);
            if (string.IsNullOrEmpty(rec.InsuranceCoverageType))
                rec.InsuranceCoverageType = IdentifierPool.GenerateCoverageType(plate, vin, rec.Class);
        }

        static string SafeTrim(string s) { return s?.Trim(); }

        static string ClassLabel(Rage.Vehicle veh) {
            try {
                // Read by reflection, so a vehicle type without a Class property gives an empty
                // label instead of a build or runtime break.
                var p = veh.GetType().GetProperty("Class");
                if (p != null) {
                    var cls = p.GetValue(veh);
                    if (cls != null) return cls.ToString();
                }
            } catch { }
            return "";
        }

        /// <summary>How long ago this vehicle was contacted, formatted compactly for the UI.</summary>
        public string ContactedRelative() {
            var delta = DateTime.Now - ContactedAt;
            // Casts truncate: 59.9 seconds shows "59s ago" and 90 minutes shows "1h ago"; a future
            // ContactedAt gives a negative seconds value.
            if (delta.TotalSeconds < 60)    return $"{(int)delta.TotalSeconds}s ago";
            if (delta.TotalMinutes < 60)    return $"{(int)delta.TotalMinutes}m ago";
            if (delta.TotalHours < 24)      return $"{(int)delta.TotalHours}h ago";
            return ContactedAt.ToString("yyyy-MM-dd HH:mm");
        }

        /// <summary>
        /// Explicit STP query for the vehicle's registration and insurance status. Only
        /// overwrites when STP returns a non-default status — never downgrades a CDF-derived
        /// value.
        /// </summary>
        public static void TryOverlayStpVehicleStatus(VehicleRecord rec, Rage.Vehicle veh) {
            if (rec == null || veh == null) return;
            try {
                // Existence is checked again before each query because the vehicle can despawn
                // between calls.
                if (!veh.Exists()) return;
                var reg = StopThePed.API.Functions.getVehicleRegistrationStatus(veh);
                // The default enum value counts as "no answer", so it never replaces what CDF
                // already set.
                if (reg != default(StopThePed.API.STPVehicleStatus)) rec.RegistrationStatus = reg.ToString();
            } catch (Exception ex) {
                Core.Log.Warn("VehicleRecord: STP registration overlay threw: " + ex.Message);
            }
            try {
                if (!veh.Exists()) return;
                var ins = StopThePed.API.Functions.getVehicleInsuranceStatus(veh);
                if (ins != default(StopThePed.API.STPVehicleStatus)) rec.InsuranceStatus = ins.ToString();
            } catch (Exception ex) {
                Core.Log.Warn("VehicleRecord: STP insurance overlay threw: " + ex.Message);
            }
        }
    }
}
