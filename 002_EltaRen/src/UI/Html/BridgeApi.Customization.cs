using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using EltaRen.Core;
using EltaRen.Reports;
using LSPD_First_Response.Mod.API;
using Rage;

namespace EltaRen.UI.Html
{
    /// <summary>
    /// C# side of the bridge protocol. Privileged work routes through the existing
    /// Core/Chat/Reports/Customization services.
    /// </summary>
    internal partial class BridgeApi : IDisposable
    {
        /// <summary>Officer chat — sends a one-to-one message to a specific supervisor persona on the active officer's roster. Rejects when the messaging server isn't configured.</summary>
        private object HandleSendOfficerChat(Dictionary<string, object> msg)
        {
            try
            {
                if (!(msg.TryGetValue("params", out var p) && p is Dictionary<string, object> d)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                string personaId = d.TryGetValue("personaId", out var pid) ? pid as string : null;
                string body = d.TryGetValue("body", out var bd) ? bd as string : null;
                if (string.IsNullOrWhiteSpace(personaId)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "personaId required." };
                if (string.IsNullOrWhiteSpace(body)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "body required." };
                // The configuration check comes after parameter validation, so a malformed request
                // reports the missing field even when the server is down, and no message is
                // created or logged while unconfigured.
                if (!Secrets.IsConfigured) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Messaging server unavailable. Try again in a moment." };
                // The officer name is resolved at send time, so a message goes to the thread of
                // whichever officer is current when the request arrives, not when the page was
                // opened.
                var msg2 = Chat.ChatService.OnOfficerToOfficerMessage(CurrentOfficerName(), personaId, body);
                return new Dictionary<string, object> { ["ok"] = true, ["messageId"] = msg2.Id, ["sentAt"] = msg2.SentAt.ToString("o") };
            }
            catch (Exception ex) { Log.Error("BridgeApi.HandleSendOfficerChat threw.", ex); return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>Called whenever this officer's chat roster changes. Marshals to the UI dispatcher and pushes a fresh roster snapshot so any open chat tab refreshes.</summary>
        private void OnOfficerRosterChanged()
        {
            try
            {
                // BeginInvoke queues the push on the UI thread without blocking the thread that
                // raised the change event; SendEvent runs there.
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // The snapshot is built inside the dispatched callback, so it reflects the
                        // roster state when the UI thread runs it, not when the event fired.
                        SendEvent("officerRosterUpdated", SerialiseOfficerRoster());
                    }
                    catch (Exception ex) { Log.Error("BridgeApi.PushOfficerRoster failed.", ex); }
                }));
            }
            catch (Exception ex) { Log.Error("BridgeApi.OnOfficerRosterChanged marshal failed.", ex); }
        }

        /// <summary>Officer chat — asks a supervisor persona to come to the active officer's scene, giving a reason. Returns the id and send time of the logged request message.</summary>
        private object HandleRequestSupervisorOnScene(Dictionary<string, object> msg)
        {
            try
            {
                if (!(msg.TryGetValue("params", out var p) && p is Dictionary<string, object> d)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                string personaId = d.TryGetValue("personaId", out var pid) ? pid as string : null;
                string reason = d.TryGetValue("reason", out var rs) ? rs as string : null;
                if (string.IsNullOrWhiteSpace(personaId)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "personaId required." };
                if (string.IsNullOrWhiteSpace(reason)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "reason required." };
                // Unlike direct chat, this path does not check Secrets.IsConfigured before the
                // request is logged.
                var msg2 = Chat.SupervisorOnSceneService.RequestOnScene(CurrentOfficerName(), personaId, reason);
                return new Dictionary<string, object> { ["ok"] = true, ["messageId"] = msg2.Id, ["sentAt"] = msg2.SentAt.ToString("o") };
            }
            catch (Exception ex) { Log.Error("BridgeApi.HandleRequestSupervisorOnScene threw.", ex); return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>Marks the active officer's chat thread with the given persona as read and returns the resulting count. Called when the officer opens or refreshes a chat thread in the UI.</summary>
        private object HandleMarkChatThreadRead(Dictionary<string, object> msg)
        {
            try
            {
                if (!(msg.TryGetValue("params", out var p) && p is Dictionary<string, object> d)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                string personaId = d.TryGetValue("personaId", out var pid) ? pid as string : null;
                if (string.IsNullOrWhiteSpace(personaId)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "personaId required." };
                // The value returned is the count MarkRead reports after marking, which the page
                // receives as "count".
                int unread = Chat.ChatThreadStore.MarkRead(CurrentOfficerName(), personaId);
                return new Dictionary<string, object> { ["ok"] = true, ["count"] = unread };
            }
            catch (Exception ex) { Log.Error("BridgeApi.HandleMarkChatThreadRead threw.", ex); return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message }; }
        }

        // ---------- Supervisor customization (name/specialty overrides) ----------

        /// <summary>Serialises the active officer's current chat roster for the supervisor customization panel. Each slot carries its base persona (name, rank, style) plus any officer overrides and the effective values.</summary>
        private static object SerialiseSupervisorCustomization()
        {
            try
            {
                // Slots are sorted by their Slot number below, so the page gets a stable order
                // whatever order the roster returns.
                var slots = Chat.ChatRoster.ForOfficer(CurrentOfficerName());
                var rows = new List<object>(slots.Count);
                foreach (var s in slots.OrderBy(e => e.Slot))
                {
                    // A persona id that no longer resolves yields null; the base fields then fall
                    // back to empty strings and a "Sergeant" rank so the panel still renders the
                    // slot.
                    var persona = Reports.SupervisorPool.ById(s.PersonaId);
                    rows.Add(new Dictionary<string, object>
                    {
                        ["slot"]                = s.Slot,
                        ["personaId"]           = s.PersonaId,
                        ["baseFullName"]        = persona?.FullName ?? "",
                        ["baseLastName"]        = persona?.LastName ?? "",
                        ["baseRank"]            = persona?.Rank     ?? "Sergeant",
                        ["baseStyle"]           = persona?.Style    ?? "",
                        ["baseSpecialty"]       = s.Specialty ?? "",
                        // Effective values (override ?? base).
                        ["effectiveFullName"]   = s.ResolvedFullName(persona),
                        ["effectiveLastName"]   = s.ResolvedLastName(persona),
                        ["effectiveRank"]       = s.ResolvedRank(persona),
                        ["effectiveStyle"]      = s.ResolvedStyle(persona),
                        ["effectiveSpecialty"]  = s.ResolvedSpecialty(),
                        // Raw overrides (empty when unset).
                        ["overrideFullName"]    = s.OverrideFullName ?? "",
                        ["overrideLastName"]    = s.OverrideLastName ?? "",
                        ["overrideRank"]        = s.OverrideRank ?? "",
                        ["overrideStyle"]       = s.OverrideStyle ?? "",
                        ["overrideSpecialty"]   = s.OverrideSpecialty ?? "",
                        ["isCustomised"]        = s.HasOverrides,
                        ["reviewsReports"]      = s.ReviewsReports,
                    });
                }
                return new Dictionary<string, object>
                {
                    ["slots"]               = rows,
                    ["specialties"]         = Chat.ChatSpecialty.All,
                    ["availableSpecialties"] = Chat.ChatSpecialty.AllAvailable(),
                };
            }
            catch (Exception ex)
            {
                // The error payload keeps the same keys as a successful one, with an empty slot
                // list, so the panel can still draw its specialty pickers. It also adds ok=false
                // and the error text.
                Log.Error("BridgeApi.SerialiseSupervisorCustomization threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message, ["slots"] = new List<object>(), ["specialties"] = Chat.ChatSpecialty.All, ["availableSpecialties"] = Chat.ChatSpecialty.AllAvailable() };
            }
        }

        /// <summary>Sets one or more overrides on a chat slot from the msg params (full name, last name, rank, specialty, style and the optional report-review flag).</summary>
        private object HandleUpdateSupervisorOverride(Dictionary<string, object> msg)
        {
            try
            {
                if (!(msg.TryGetValue("params", out var p) && p is Dictionary<string, object> d)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                // The slot must parse as an integer before any override is touched; the individual
                // text fields may all be null, and passing them on as null is how unchanged fields
                // are expressed to UpdateOverrides.
                int? slot = TryGetInt(d, "slot");
                if (slot == null) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "slot required." };
                // reviewsReports is a tristate — absent passes null; present-as-bool sets it.
                bool? reviews = null;
                // Only a real bool sets the flag; a string or number under "reviewsReports" is
                // treated the same as an absent key and leaves the stored value unchanged.
                if (d.TryGetValue("reviewsReports", out var rv) && rv is bool rvb) reviews = rvb;
                bool ok = Chat.ChatRoster.UpdateOverrides(
                    CurrentOfficerName(),
                    slot.Value,
                    TryGetString(d, "fullName"),
                    TryGetString(d, "lastName"),
                    TryGetString(d, "rank"),
                    TryGetString(d, "specialty"),
                    TryGetString(d, "style"),
                    reviews);
                return new Dictionary<string, object> { ["ok"] = ok };
            }
            catch (Exception ex) { Log.Error("BridgeApi.HandleUpdateSupervisorOverride threw.", ex); return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>Resets all overrides on the specified slot back to the base persona's values. The persona itself stays.</summary>
        private object HandleResetSupervisorOverride(Dictionary<string, object> msg)
        {
            try
            {
                if (!(msg.TryGetValue("params", out var p) && p is Dictionary<string, object> d)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                int? slot = TryGetInt(d, "slot");
                if (slot == null) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "slot required." };
                // Only the overrides are cleared; the slot keeps its current persona, so a reset
                // never re-rolls.
                bool ok = Chat.ChatRoster.ResetSlotOverrides(CurrentOfficerName(), slot.Value);
                return new Dictionary<string, object> { ["ok"] = ok };
            }
            catch (Exception ex) { Log.Error("BridgeApi.HandleResetSupervisorOverride threw.", ex); return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>Forces a re-roll on a single slot, swapping in an unused persona.</summary>
        private object HandleRegenerateSupervisorSlot(Dictionary<string, object> msg)
        {
            try
            {
                if (!(msg.TryGetValue("params", out var p) && p is Dictionary<string, object> d)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                int? slot = TryGetInt(d, "slot");
                if (slot == null) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "slot required." };
                bool ok = Chat.ChatRoster.RegenerateSlot(CurrentOfficerName(), slot.Value);
                // A false result is reported as having no unused personas, which is the only
                // failure reason this handler gives.
                return ok ? new Dictionary<string, object> { ["ok"] = true } : new Dictionary<string, object> { ["ok"] = false, ["error"] = "No unused personas to swap in." };
            }
            catch (Exception ex) { Log.Error("BridgeApi.HandleRegenerateSupervisorSlot threw.", ex); return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message }; }
        }

        // ---------- Report review roster ----------

        /// <summary>Serialises the active officer's review roster as a list of per-slot summaries (slot index, label, enabled flag, persona) for the report-review settings panel.</summary>
        private object SerialiseReviewRoster()
        {
            try
            {
                // The review roster is keyed by ResolveActiveOfficerName, while the chat handlers
                // use CurrentOfficerName, so the two rosters can be keyed differently for the same
                // session.
                string officer = ResolveActiveOfficerName();
                var entries = Reports.SupervisorRoster.SnapshotFor(officer);
                var slots = new List<object>();
                foreach (var (slotIndex, label, personaId, enabled) in entries)
                {
                    var persona = Reports.SupervisorPool.ById(personaId);
                    slots.Add(new Dictionary<string, object>
                    {
                        ["slotIndex"]      = slotIndex,
                        ["slotLabel"]      = label,
                        ["enabled"]        = enabled,
                        ["personaId"]      = persona?.Id        ?? "",
                        ["personaName"]    = persona?.FullName  ?? "",
                        ["personaTitle"]   = persona?.Title     ?? "",
                        ["personaInitials"] = persona != null && !string.IsNullOrEmpty(persona.FullName)
                            ? string.Join("", persona.FullName.Split(' ').Where(p => p.Length > 0).Select(p => p[0].ToString()))
                            : "?",
                    });
                }
                return new Dictionary<string, object>
                {
                    ["officerName"] = officer,
                    ["slots"]       = slots,
                };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.SerialiseReviewRoster threw.", ex);
                // On failure the panel gets an empty officer name and no slots instead of an error
                // flag.
                return new Dictionary<string, object> { ["officerName"] = "", ["slots"] = new List<object>() };
            }
        }

        /// <summary>Sets the enabled state for one review-roster slot.</summary>
        private object HandleSetReviewSlotEnabled(Dictionary<string, object> msg)
        {
            try
            {
                if (!(msg.TryGetValue("params", out var p) && p is Dictionary<string, object> d)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                // A missing or non-integer slotIndex becomes -1 rather than being rejected here,
                // so the store decides how to treat an out-of-range index and the reply is just
                // its ok flag.
                int slotIndex = TryGetInt(d, "slotIndex") ?? -1;
                bool enabled = false;
                // Anything other than a real bool for "enabled", including an absent key or a
                // string such as "true", counts as false, so a malformed request disables the
                // slot.
                if (d.TryGetValue("enabled", out var v) && v is bool b) enabled = b;
                bool ok = Reports.SupervisorRoster.SetSlotEnabled(ResolveActiveOfficerName(), slotIndex, enabled);
                return new Dictionary<string, object> { ["ok"] = ok };
            }
            catch (Exception ex) { Log.Error("BridgeApi.HandleSetReviewSlotEnabled threw.", ex); return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>Re-rolls one review-roster slot to a fresh persona.</summary>
        private object HandleCycleReviewSlot(Dictionary<string, object> msg)
        {
            try
            {
                if (!(msg.TryGetValue("params", out var p) && p is Dictionary<string, object> d)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                // As in the enable handler, an absent slotIndex is passed on as -1 instead of
                // returning "slotIndex required.", unlike the chat-slot handlers, which reject a
                // null slot before calling the roster.
                int slotIndex = TryGetInt(d, "slotIndex") ?? -1;
                bool ok = Reports.SupervisorRoster.CycleSlot(ResolveActiveOfficerName(), slotIndex);
                return new Dictionary<string, object> { ["ok"] = ok };
            }
            catch (Exception ex) { Log.Error("BridgeApi.HandleCycleReviewSlot threw.", ex); return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>Called whenever the active officer's review roster changes. Marshals to the UI dispatcher and pushes a fresh roster snapshot so any open settings panel updates without a manual refresh.</summary>
        private void OnReviewRosterChanged()
        {
            try
            {
                // The snapshot is serialised on the UI thread at dispatch time, so several quick
                // changes can each push the same final state.
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        SendEvent("reviewRosterUpdated", SerialiseReviewRoster());
                    }
                    catch (Exception ex) { Log.Error("BridgeApi.PushReviewRoster failed.", ex); }
                }));
            }
            catch (Exception ex) { Log.Error("BridgeApi.OnReviewRosterChanged marshal failed.", ex); }
        }

        /// <summary>Resolves the officer name to key off — the active local MDT profile's name first, falling back to the player's LSPDFR persona name, then "Unknown Officer".</summary>
        private static string ResolveActiveOfficerName()
        {
            try
            {
                // Any failure reading the profile store is swallowed so the lookup can fall
                // through to the game persona.
                var profile = Core.ProfilesStore.Active;
                if (profile != null && !string.IsNullOrWhiteSpace(profile.OfficerName))
                    return profile.OfficerName.Trim();
            }
            catch { }
            try
            {
                // This call reaches into the game, so it is wrapped separately; a throw or a null
                // persona both end in "Unknown Officer".
                string dn = LSPD_First_Response.Mod.API.Functions.GetPersonaForPed(Rage.Game.LocalPlayer.Character)?.FullName;
                return dn ?? "Unknown Officer";
            }
            catch { return "Unknown Officer"; }
        }

        // ---------- Department customization ----------

        /// <summary>Called when an officer adds, edits, or removes a custom department. Marshals to the UI dispatcher and pushes a fresh department snapshot so any open panel re-renders.</summary>
        private void OnDepartmentsChanged()
        {
            try
            {
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // The departments event is sent first; if it throws, the settings refresh
                        // is skipped too and only the outer log records it.
                        SendEvent("departmentsUpdated", SerialiseDepartmentCustomization());
                        // Department changes can affect the settings page too, so refresh it.
                        try { SendEvent("settingsUpdated", SerialiseSettings()); }
                        catch { /* best effort — the page re-fetches settings on open */ }
                    }
                    catch (Exception ex) { Log.Error("BridgeApi.PushDepartments failed.", ex); }
                }));
            }
            catch (Exception ex) { Log.Error("BridgeApi.OnDepartmentsChanged marshal failed.", ex); }
        }

        /// <summary>Serialises the department customization payload — the built-in departments (read-only, with their names and ranks) plus the custom departments.</summary>
        private static object SerialiseDepartmentCustomization()
        {
            // SerialiseDepartmentCustomization has no catch of its own; an exception reaches the
            // caller, which in OnDepartmentsChanged is the dispatched handler that logs it.
            var builtins = new List<object>();
            foreach (var code in Progression.Ranks.BuiltinDepartments)
            {
                builtins.Add(new Dictionary<string, object>
                {
                    ["code"]        = code,
                    ["displayName"] = Progression.Ranks.DisplayName(code),
                    ["ranks"]       = Progression.Ranks.RanksFor(code).ToList(),
                    ["isBuiltin"]   = true,
                });
            }
            var customs = new List<object>();
            foreach (var d in Customization.CustomDepartmentsStore.Snapshot())
            {
                customs.Add(new Dictionary<string, object>
                {
                    ["code"]        = d.Code,
                    ["displayName"] = d.DisplayName ?? "",
                    ["ranks"]       = d.Ranks?.ToList() ?? new List<string>(),
                    ["llmContext"]  = d.LlmContext ?? "",
                    ["isBuiltin"]   = false,
                });
            }
            return new Dictionary<string, object>
            {
                ["builtins"]      = builtins,
                ["customs"]       = customs,
                ["ranksRequired"] = 10,
            };
        }

        /// <summary>Adds a new custom department from the code, display name, rank list and LLM context in the msg params. Returns the new code on success.</summary>
        private object HandleAddCustomDepartment(Dictionary<string, object> msg)
        {
            try
            {
                if (!(msg.TryGetValue("params", out var p) && p is Dictionary<string, object> d)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                string code        = TryGetString(d, "code");
                string displayName = TryGetString(d, "displayName");
                // The code, display name, rank list and context are passed to the store without
                // checks here; it reports a validation failure through err and a null result.
                var    ranks       = ReadRanksList(d);
                string llmContext  = TryGetString(d, "llmContext");
                var result = Customization.CustomDepartmentsStore.Add(code, displayName, ranks, llmContext, out string err);
                // When the store fails without setting err, a generic message is used so the page
                // always gets error text.
                return result == null ? new Dictionary<string, object> { ["ok"] = false, ["error"] = err ?? "Could not add department." } : new Dictionary<string, object> { ["ok"] = true, ["code"] = result };
            }
            catch (Exception ex) { Log.Error("BridgeApi.HandleAddCustomDepartment threw.", ex); return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>Edits an existing custom department's display name, rank list, or LLM context in place. The department code is the key.</summary>
        private object HandleUpdateCustomDepartment(Dictionary<string, object> msg)
        {
            try
            {
                if (!(msg.TryGetValue("params", out var p) && p is Dictionary<string, object> d)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                string code        = TryGetString(d, "code");
                string displayName = TryGetString(d, "displayName");
                var    ranks       = ReadRanksList(d);
                string llmContext  = TryGetString(d, "llmContext");
                // The code is the lookup key and cannot be changed through this call; a missing
                // code is left for the store to reject.
                bool ok = Customization.CustomDepartmentsStore.Update(code, displayName, ranks, llmContext, out string err);
                return ok ? new Dictionary<string, object> { ["ok"] = true } : new Dictionary<string, object> { ["ok"] = false, ["error"] = err ?? "Could not update department." };
            }
            catch (Exception ex) { Log.Error("BridgeApi.HandleUpdateCustomDepartment threw.", ex); return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>Removes a custom department by code.</summary>
        private object HandleRemoveCustomDepartment(Dictionary<string, object> msg)
        {
            try
            {
                if (!(msg.TryGetValue("params", out var p) && p is Dictionary<string, object> d)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                string code = TryGetString(d, "code");
                // Unlike add and update, remove checks for a blank code before calling the store,
                // and it reports any false result as not found.
                if (string.IsNullOrWhiteSpace(code)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "code required." };
                return Customization.CustomDepartmentsStore.Remove(code) ? new Dictionary<string, object> { ["ok"] = true } : new Dictionary<string, object> { ["ok"] = false, ["error"] = "Department not found." };
            }
            catch (Exception ex) { Log.Error("BridgeApi.HandleRemoveCustomDepartment threw.", ex); return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message }; }
        }

        // ---------- Specialty customization ----------

        /// <summary>Called when an officer adds, edits, or removes a custom specialty. Pushes the combined built-in + custom specialty list to any open UI and re-pushes the supervisor customization panel so its specialty pickers re-render.</summary>
        private void OnCustomSpecialtiesChanged()
        {
            try
            {
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // The specialty list is pushed before the supervisor panel because the
                        // panel's pickers are built from the same set.
                        SendEvent("customSpecialtiesUpdated", SerialiseCustomSpecialties());
                        // Refresh the supervisor panel so its specialty pickers reflect the new set.
                        try { SendEvent("supervisorCustomizationUpdated", SerialiseSupervisorCustomization()); }
                        catch { /* best effort — supervisor panel re-fetches on next open */ }
                    }
                    catch (Exception ex) { Log.Error("BridgeApi.PushCustomSpecialties failed.", ex); }
                }));
            }
            catch (Exception ex) { Log.Error("BridgeApi.OnCustomSpecialtiesChanged marshal failed.", ex); }
        }

        /// <summary>Serialises the specialty customization payload — all built-in specialties (read-only, with their briefs) plus the custom specialties.</summary>
        private static object SerialiseCustomSpecialties()
        {
            // This method also has no catch, so any exception reaches the dispatched handler's
            // log.
            var builtins = new List<object>();
            foreach (var name in Chat.ChatSpecialty.All)
            {
                builtins.Add(new Dictionary<string, object>
                {
                    ["name"]      = name,
                    ["brief"]     = Chat.ChatSpecialty.Brief(name),
                    ["isBuiltin"] = true,
                });
            }
            var customs = new List<object>();
            foreach (var s in Customization.CustomSpecialtiesStore.Snapshot())
            {
                customs.Add(new Dictionary<string, object>
                {
                    ["name"]      = s.Name ?? "",
                    ["brief"]     = s.Brief ?? "",
                    ["isBuiltin"] = false,
                });
            }
            return new Dictionary<string, object> { ["builtins"] = builtins, ["customs"] = customs };
        }

        /// <summary>Adds a new custom specialty with its brief. Returns the new name on success.</summary>
        private object HandleAddCustomSpecialty(Dictionary<string, object> msg)
        {
            try
            {
                if (!(msg.TryGetValue("params", out var p) && p is Dictionary<string, object> d)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                string name  = TryGetString(d, "name");
                string brief = TryGetString(d, "brief");
                // The store's output decides what is returned as the new name, so the page should
                // use the returned name rather than the text it sent.
                var result   = Customization.CustomSpecialtiesStore.Add(name, brief, out string err);
                return result == null ? new Dictionary<string, object> { ["ok"] = false, ["error"] = err ?? "Could not add specialty." } : new Dictionary<string, object> { ["ok"] = true, ["name"] = result };
            }
            catch (Exception ex) { Log.Error("BridgeApi.HandleAddCustomSpecialty threw.", ex); return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>Edits an existing custom specialty's brief. The specialty name is the key.</summary>
        private object HandleUpdateCustomSpecialty(Dictionary<string, object> msg)
        {
            try
            {
                if (!(msg.TryGetValue("params", out var p) && p is Dictionary<string, object> d)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                string name  = TryGetString(d, "name");
                string brief = TryGetString(d, "brief");
                // Only the brief can change; a specialty is renamed by removing it and adding a
                // new one.
                bool ok = Customization.CustomSpecialtiesStore.Update(name, brief, out string err);
                return ok ? new Dictionary<string, object> { ["ok"] = true } : new Dictionary<string, object> { ["ok"] = false, ["error"] = err ?? "Could not update specialty." };
            }
            catch (Exception ex) { Log.Error("BridgeApi.HandleUpdateCustomSpecialty threw.", ex); return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>Removes a custom specialty by name.</summary>
        private object HandleRemoveCustomSpecialty(Dictionary<string, object> msg)
        {
            try
            {
                if (!(msg.TryGetValue("params", out var p) && p is Dictionary<string, object> d)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                string name = TryGetString(d, "name");
                // A blank name is rejected before the store is called, and any false result from
                // Remove is reported as not found.
                if (string.IsNullOrWhiteSpace(name)) return new Dictionary<string, object> { ["ok"] = false, ["error"] = "name required." };
                return Customization.CustomSpecialtiesStore.Remove(name) ? new Dictionary<string, object> { ["ok"] = true } : new Dictionary<string, object> { ["ok"] = false, ["error"] = "Specialty not found." };
            }
            catch (Exception ex) { Log.Error("BridgeApi.HandleRemoveCustomSpecialty threw.", ex); return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message }; }
        }
    }
}
