/*
 * Bridges page requests to game and app state: it pushes a looked-up ped record to the NPC
 * context, serialises ped records into plain dictionaries for the page, and lists, selects,
 * uploads and deletes wallpapers. Every handler returns a string-keyed dictionary with an "ok" or
 * "pushed" flag and catches exceptions into an "error" entry instead of throwing back to the
 * caller. Ped serialisation merges court-filed cases from CourtCaseStore with the record's own
 * history. Wallpaper handlers write through WallpaperStore and UserWallpaperScanner, and
 * OnWallpaperChanged rebuilds the full wallpaper state and sends it to the page on _uiDispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LSPD_First_Response.Mod.API;
using Rage;
using Microsoft.Web.WebView2.Wpf;
using EltaRen.Core;
using EltaRen.Court;
using EltaRen.Data;
using EltaRen.Integration;

namespace EltaRen.UI.Html
{
    /// <summary>
    /// The C# side of the WebView2 bridge.
    /// </summary>
    internal partial class BridgeApi : IDisposable
    {
        /// <summary>
        /// Runs a chain of checks, and each failed check returns pushed=false with a distinct
        /// "reason" string. Only a record that is found, not search-only, and whose ped still
        /// exists reaches the push. An exception returns an "error" key instead of "reason", so the
        /// page has to look at both keys.
        /// </summary>
        private object HandleNoticePedRecord(Dictionary<string, object> msg)
        {
            try
            {
                string recordId = null;
                // A missing "params" entry, a params value that is not a dictionary, or a recordId
                // that is not a string all leave recordId null, because of the "as string" cast.
                if (msg.TryGetValue("params", out var pRaw))
                {
                    if (pRaw is Dictionary<string, object> p)
                    {
                        recordId = p.TryGetValue("recordId", out var rRaw) ? rRaw as string : null;
                    }
                }
                if (string.IsNullOrWhiteSpace(recordId))
                {
                    return new Dictionary<string, object>
                    {
                        ["pushed"] = false,
                        ["reason"] = "no recordId",
                    };
                }

                // Only the records that GetRecent returns are searched, and the comparison ignores
                // case, so "ABC" matches an IdentityKey of "abc". If several records match, the
                // first one in that sequence wins.
                var rec = RecordsStore.GetRecent().FirstOrDefault(r =>
                    string.Equals(r.IdentityKey, recordId, StringComparison.OrdinalIgnoreCase));
                if (rec == null)
                {
                    return new Dictionary<string, object>
                    {
                        ["pushed"] = false,
                        ["reason"] = "record not found",
                    };
                }
                // Search-only records are never pushed, even when their ped is still live.
                if (rec.SearchableOnly)
                {
                    return new Dictionary<string, object>
                    {
                        ["pushed"] = false,
                        ["reason"] = "search-only",
                    };
                }

                var ped = LivePedTracker.TryGet(rec.IdentityKey);
                // Both a null tracker result and a ped that no longer exists in the world produce
                // the same "ped not live" reply.
                if (ped == null || !ped.Exists())
                {
                    return new Dictionary<string, object>
                    {
                        ["pushed"] = false,
                        ["reason"] = "ped not live",
                    };
                }

                NpcaiContextPusher.PushPedRecord(ped, rec, "Record opened");
                return new Dictionary<string, object> { ["pushed"] = true };
            }
            catch (Exception ex)
            {
                Log.Error("HandleNoticePedRecord threw.", ex);
                return new Dictionary<string, object>
                {
                    ["pushed"] = false,
                    ["error"] = ex.Message,
                };
            }
        }
        /// <summary>
        /// Returns null in three cases: the settings snapshot is missing, ShowOnPedLookup is off,
        /// or anything throws. Otherwise the registry is queried by identity key. A null record
        /// passes a null key through the ?. operator.
        /// </summary>
        private static string ResolvePhoneForRecord(PedRecord r)
        {
            try
            {
                var s = PhoneSettingsStore.Snapshot();
                if (s == null || !s.ShowOnPedLookup) return null; // honour the toggle
                return PhoneRegistry.LookupByIdentity(r?.IdentityKey);
            }
            catch { return null; }
        }
        private static string ResolvePhoneDisplayForRecord(PedRecord r)
        {
            string e164 = ResolvePhoneForRecord(r);
            // Formats the display form only when a raw number was resolved, so "phone" and
            // "phoneDisplay" are either both null or both set.
            return e164 != null ? PhonePool.Display(e164) : null;
        }
        private static List<object> SerialisePersonalityFlags(PedRecord r)
        {
            // Flags are generated on demand before they are read, so the first serialisation of a
            // record can fill them.
            r.EnsurePersonalityFlagsGenerated();
            var list = new List<object>();
            if (r.PersonalityFlags == null) return list;
            foreach (var fid in r.PersonalityFlags)
            {
                var f = PedFlagDefinitions.CatalogById(fid);
                // Ids missing from the catalog are skipped without a message, so the list can be
                // shorter than PersonalityFlags.
                if (f == null) continue;
                list.Add(new Dictionary<string, object>
                {
                    ["id"] = f.Id,
                    ["name"] = f.Name,
                    ["severity"] = f.Severity,
                });
            }
            return list;
        }
        private static object SerialiseSupervision(PedRecord r)
        {
            r.EnsureSupervisionGenerated();
            var s = r.Supervision;
            // With no supervision the page receives an explicit null value, not a missing key.
            // Null Type falls back to "Probation", and null Conditions become an empty list.
            if (s == null) return null;
            return new Dictionary<string, object>
            {
                ["type"] = s.Type ?? "Probation",
                ["offense"] = s.Offense ?? "",
                ["reason"] = s.Reason ?? "",
                ["conditions"] = s.Conditions ?? new List<string>(),
                ["aiGenerated"] = s.AiGenerated,
            };
        }
        private static object SerialiseWarrant(PedRecord r)
        {
            r.EnsureWarrantGenerated();
            var w = r.Warrant;
            // Works the same way as the supervision serialiser: a null warrant yields null, and
            // string fields get defaults. IssuedAt uses the round-trip "o" format so the page
            // keeps the full timestamp.
            if (w == null) return null;
            return new Dictionary<string, object>
            {
                ["charge"] = w.Charge ?? "",
                ["severity"] = w.Severity ?? "misdemeanor",
                ["type"] = w.Type ?? "Arrest Warrant",
                ["reason"] = w.Reason ?? "",
                ["bondAmount"] = w.BondAmount ?? "",
                ["issuingCourt"] = w.IssuingCourt ?? "",
                ["issuingCounty"] = w.IssuingCounty ?? "",
                ["issuedAt"] = w.IssuedAt.ToString("o"),
                ["extradition"] = w.Extradition ?? "",
            };
        }
        private static List<object> SerialiseOtherLicenses(PedRecord r)
        {
            r.EnsureOtherLicensesGenerated();
            var list = new List<object>();
            if (r.OtherLicenses == null) return list;
            foreach (var h in r.OtherLicenses)
            {
                // Null entries in OtherLicenses are skipped. Expiration is sent as a date only,
                // and a null Status is reported as "Valid".
                if (h == null) continue;
                list.Add(new Dictionary<string, object>
                {
                    ["kind"] = h.Kind ?? "",
                    ["class"] = h.Class ?? "",
                    ["number"] = h.Number ?? "",
                    ["status"] = h.Status ?? "Valid",
                    ["expirationDate"] = h.ExpirationDate.ToString("yyyy-MM-dd"),
                });
            }
            return list;
        }
        private static object SerialiseOne(PedRecord r)
        {
            // Prepend court-filed citations/arrests (newest first) so cases filed through
            // the court also appear in the ped search's citation and arrest history lists,
            // ahead of the record's own CitationHistory / ArrestHistory.
            var courtFiled = CourtCaseStore.ForPed(r.IdentityKey);
            // Court filings are sorted newest-first only among themselves. The record's own
            // CitationHistory and ArrestHistory keep their stored order and are appended after
            // them.
            var courtCitations = courtFiled
                .Where(f => f.Type == "citation")
                .OrderByDescending(f => f.FiledAt)
                .Select(f => f.ToCitation())
                .ToList();
            var courtArrests = courtFiled
                .Where(f => f.Type == "arrest")
                .OrderByDescending(f => f.FiledAt)
                .Select(f => f.ToArrest())
                .ToList();
            // For example, 2 court citations and 3 stored citations give 5 entries, with the two
            // court ones first. A null history counts as empty.
            var mergedCitations = courtCitations.Concat(r.CitationHistory ?? new List<Citation>()).ToList();
            var mergedArrests = courtArrests.Concat(r.ArrestHistory ?? new List<Arrest>()).ToList();
            // Also filter out dismissed entries so the search page doesn't list them.
            var mergedCitationsActive = mergedCitations.Where(c => c.Status != "Dismissed").ToList();
            // Arrests are filtered on Outcome, whereas citations are filtered on Status. The match
            // is an exact, case-sensitive comparison with "Dismissed".
            var mergedArrestsActive = mergedArrests.Where(a => a.Outcome != "Dismissed").ToList();
            // The count is taken after the merge and the dismissal filter. For example, 5 merged
            // citations with 1 dismissed give citations=4. timesStopped, by contrast, is read
            // straight from the record.
            int citationCount = mergedCitationsActive.Count;
            // Optional values are turned into "" or empty lists so the page seldom sees nulls. The
            // exceptions are phone, phoneDisplay, supervision, warrant and the resolution
            // timestamps, which can be null. mugshotTxd is "" until a headshot is ready for the
            // record's full name.
            return new Dictionary<string, object>
            {
                ["id"] = r.IdentityKey,
                ["fullName"] = r.FullName ?? "Unknown",
                ["forename"] = r.Forename ?? "",
                ["surname"] = r.Surname ?? "",
                ["dob"] = r.Birthday.ToString("yyyy-MM-dd"),
                ["age"] = r.Age,
                ["gender"] = r.Gender.ToString(),
                ["address"] = r.FullAddressLine,
                ["phone"] = ResolvePhoneForRecord(r),
                ["phoneDisplay"] = ResolvePhoneDisplayForRecord(r),
                ["advisoryText"] = r.AdvisoryText ?? "",
                ["licenseState"] = r.LicenseState.ToString(),
                ["licenseExpiration"] = r.LicenseExpiration?.ToString("yyyy-MM-dd") ?? "",
                ["licenseIssuingState"] = r.LicenseIssuingState ?? "",
                ["licenseNumber"] = r.LicenseNumber ?? "",
                ["licenseRestrictions"] = r.LicenseRestrictions ?? new List<string>(),
                ["mugshotTxd"] = EltaRen.Integration.PedHeadshotProvider.TryGetReadyTxdName(r.FullName) ?? "",
                ["citations"] = citationCount,
                ["timesStopped"] = r.TimesStopped,
                ["wanted"] = r.Wanted,
                ["onParole"] = r.OnParole,
                ["searchableOnly"] = r.SearchableOnly,
                ["onProbation"] = r.OnProbation,
                ["personalityFlags"] = SerialisePersonalityFlags(r),
                ["supervision"] = SerialiseSupervision(r),
                ["warrant"] = SerialiseWarrant(r),
                ["otherLicenses"] = SerialiseOtherLicenses(r),
                ["contactedAt"] = r.ContactedAt.ToString("o"),
                ["contactType"] = r.ContactType ?? "Contact",
                ["citationHistory"] = mergedCitationsActive.Select(c => (object)new Dictionary<string, object>
                {
                    // Each citation is sent both as a date-only "date" and as a full "issuedAt".
                    // Null resolution times become null entries through the ?. operator.
                    ["date"] = c.IssuedAt.ToString("yyyy-MM-dd"),
                    ["issuedAt"] = c.IssuedAt.ToString("o"),
                    ["charge"] = c.Charge ?? "",
                    ["fine"] = c.Fine,
                    ["status"] = c.Status ?? "",
                    ["resolutionDueAt"] = c.ResolutionDueAt?.ToString("o"),
                    ["resolvedAt"] = c.ResolvedAt?.ToString("o"),
                    ["courtRuling"] = c.CourtRuling ?? "",
                    ["communityServiceHours"] = c.CommunityServiceHours,
                }).ToList(),
                ["arrestHistory"] = mergedArrestsActive.Select(a => (object)new Dictionary<string, object>
                {
                    // AllCharges is copied into a new list, and a null value becomes an empty
                    // list.
                    ["date"] = a.ArrestedAt.ToString("yyyy-MM-dd"),
                    ["arrestedAt"] = a.ArrestedAt.ToString("o"),
                    ["primaryCharge"] = a.PrimaryCharge ?? "",
                    ["severity"] = a.Severity ?? "",
                    ["outcome"] = a.Outcome ?? "",
                    ["allCharges"] = a.AllCharges?.ToList() ?? new List<string>(),
                    ["resolutionDueAt"] = a.ResolutionDueAt?.ToString("o"),
                    ["resolvedAt"] = a.ResolvedAt?.ToString("o"),
                    ["courtRuling"] = a.CourtRuling ?? "",
                    ["jailDays"] = a.JailDays,
                    ["fine"] = a.Fine,
                    ["communityServiceHours"] = a.CommunityServiceHours,
                    ["probationMonths"] = a.ProbationMonths,
                }).ToList(),
            };
        }
        /// <summary>
        /// Called when the active wallpaper changes. Builds the payload and sends it
        /// to the page as a "wallpaperStateUpdated" event. Marshals onto
        /// <see cref="_uiDispatcher"/> first so the send happens on the WebView2's
        /// home thread.
        /// </summary>
        private void OnWallpaperChanged()
        {
            // BeginInvoke only queues the work and returns, so the outer catch covers queuing
            // failures only. The inner try is needed because send or serialise errors happen later
            // on the dispatcher thread, where the outer catch cannot see them.
            try
            {
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        SendEvent("wallpaperStateUpdated", SerialiseWallpaperState());
                    }
                    catch (Exception ex)
                    {
                        Log.Error("BridgeApi.PushWallpaperState failed.", ex);
                    }
                }));
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.OnWallpaperChanged marshal failed.", ex);
            }
        }
        /// <summary>
        /// Serialises the current wallpaper state for the JS hook. Includes the
        /// selected id, every built-in, every user-uploaded file in the scan folder,
        /// the folder path (so the UI can show "where do I drop files?"), and the
        /// per-file size cap.
        /// </summary>
        private static object SerialiseWallpaperState()
        {
            // Each source is read under its own guard. A failing built-in list, folder scan,
            // selection read or folder path falls back to an empty value or default, and the other
            // parts are still sent.
            List<object> builtins;
            List<object> userFiles;
            try
            {
                builtins = EltaRen.Customization.WallpaperPool.Builtins
                    .Select(SerialiseWallpaper)
                    .Cast<object>()
                    .ToList();
            }
            catch (Exception ex)
            {
                Log.Error("SerialiseWallpaperState: builtins enumeration failed.", ex);
                builtins = new List<object>();
            }
            try
            {
                userFiles = EltaRen.Customization.UserWallpaperScanner.ScanAll()
                    .Select(SerialiseWallpaper)
                    .Cast<object>()
                    .ToList();
            }
            catch (Exception ex)
            {
                Log.Warn("SerialiseWallpaperState: user wallpapers scan failed: " + ex.Message);
                userFiles = new List<object>();
            }
            string selected;
            try { selected = EltaRen.Customization.WallpaperStore.SelectedId; }
            catch (Exception ex)
            {
                Log.Warn("SerialiseWallpaperState: SelectedId read failed: " + ex.Message);
                // This fallback id is the same default that HandleDeleteUserWallpaper selects
                // after deleting the current wallpaper.
                selected = "builtin:midnight-blue";
            }
            string folderPath;
            try { folderPath = EltaRen.Customization.UserWallpaperScanner.FolderPath ?? ""; }
            catch { folderPath = ""; }
            // maxFileBytes is 16 × 1024 × 1024 = 16,777,216 bytes, written as a long literal. It
            // is only reported to the page here.
            return new Dictionary<string, object>
            {
                ["selectedId"]      = selected,
                ["builtins"]        = builtins,
                ["userWallpapers"]  = userFiles,
                ["userFolderPath"]  = folderPath,
                ["maxFileBytes"]    = 16L * 1024 * 1024,
            };
        }
        /// <summary>
        /// Produces the shape used both in the state lists and in the upload reply. SolidGradient
        /// maps to "gradient", and every other kind maps to "image".
        /// </summary>
        private static Dictionary<string, object> SerialiseWallpaper(EltaRen.Customization.Wallpaper w)
        {
            return new Dictionary<string, object>
            {
                ["id"]              = w.Id,
                ["name"]            = w.Name,
                ["kind"]            = w.Kind == EltaRen.Customization.WallpaperKind.SolidGradient ? "gradient" : "image",
                ["cssBackground"]   = w.CssBackground ?? "",
                ["imageUrl"]        = w.ImageUrl ?? "",
                ["isUserUploaded"]  = w.IsUserUploaded,
            };
        }
        /// <summary>
        /// JS → C# wallpaper selection. Accepts built-in ids directly, or user-uploaded
        /// ids of the form "user:&lt;filename&gt;" — but only if the file actually exists
        /// in the scan folder.
        /// </summary>
        private object HandleSetWallpaper(Dictionary<string, object> msg)
        {
            try
            {
                // A missing params entry and a params value that is not a dictionary get the same
                // "Missing params." error.
                if (!msg.TryGetValue("params", out var pRaw) || !(pRaw is Dictionary<string, object> p))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                string id = TryGetString(p, "id");
                if (string.IsNullOrWhiteSpace(id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "id required." };
                bool isBuiltin = EltaRen.Customization.WallpaperPool.FindBuiltin(id) != null;
                // A user id such as "user:beach.png" is accepted only when it carries the prefix
                // and the scanner resolves it to a path. A built-in id is accepted on lookup
                // alone.
                bool isUserFile = id.StartsWith("user:")
                    && EltaRen.Customization.UserWallpaperScanner.ResolvePath(id) != null;
                if (!isBuiltin && !isUserFile)
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Unknown wallpaper id." };
                // The global selection is written before the profile mirror, so a failed mirror
                // does not undo it.
                EltaRen.Customization.WallpaperStore.SetSelectedId(id);

                // Mirror the pick into the active user profile so the next login on this
                // profile boots into the same wallpaper. Best-effort: if there's no active
                // profile the global write still completed.
                try
                {
                    var active = EltaRen.Core.ProfilesStore.Active;
                    if (active != null && !string.IsNullOrWhiteSpace(active.Id))
                    {
                        // Only DefaultWallpaperId on the active profile is changed, and only when
                        // there is an active profile with a non-blank id.
                        EltaRen.Core.ProfilesStore.Update(active.Id, prof => prof.DefaultWallpaperId = id);
                    }
                }
                catch (Exception profEx)
                {
                    Log.Warn("HandleSetWallpaper: mirror to active profile failed — " + profEx.Message);
                }

                return new Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleSetWallpaper threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }
        /// <summary>
        /// Asks the user (on the dispatcher thread) to pick an image file, imports it
        /// via <see cref="EltaRen.Customization.UserWallpaperScanner"/>, and pins it as
        /// the selected wallpaper. Returns the imported entry or an error. Cancellation
        /// returns ok=false with cancelled=true.
        /// </summary>
        private object HandleUploadWallpaper()
        {
            try
            {
                // The dialog runs on the UI dispatcher thread; we block until it closes.
                bool dialogResult = false;
                string chosenPath = null;
                // Invoke is synchronous, so the calling thread waits until the dialog closes. The
                // dialog outcome comes back through the captured locals dialogResult and
                // chosenPath.
                _uiDispatcher.Invoke(new Action(() =>
                {
                    // Use a visible window as owner so the dialog is staged on top of it.
                    System.Windows.Window owner = null;
                    // restoreOwner records whether Topmost was actually cleared, so the finally
                    // block restores it only on a window that had it set.
                    bool restoreOwner = false;
                    try
                    {
                        var app = System.Windows.Application.Current;
                        if (app != null)
                        {
                            // Prefer a window that's actually visible — the launcher
                            // is what we want to float the dialog over.
                            foreach (System.Windows.Window w in app.Windows)
                            {
                                if (w == null) continue;
                                if (w.IsVisible) { owner = w; break; }
                            }
                        }
                        // Briefly drop the owner's Topmost so the dialog can take
                        // the foreground — we restore it once the dialog closes.
                        if (owner != null && owner.Topmost)
                        {
                            restoreOwner = true;
                            owner.Topmost = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("BridgeApi.HandleUploadWallpaper: owner resolution: " + ex.Message);
                    }

                    try
                    {
                        // Exactly one existing file can be chosen, and it starts in the user's
                        // Pictures folder. The "All files" filter means any extension can still
                        // reach Import.
                        var dlg = new Microsoft.Win32.OpenFileDialog
                        {
                            Title         = "Choose a wallpaper",
                            Filter        = "Images (*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.gif)|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.gif|All files (*.*)|*.*",
                            CheckFileExists = true,
                            Multiselect   = false,
                            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                        };
                        // Pass the visible owner when there is one; otherwise fall back
                        // to the ownerless overload.
                        dialogResult = (owner != null) ? (dlg.ShowDialog(owner) ?? false)
                                                       : (dlg.ShowDialog() ?? false);
                        // FileName is read even when the dialog was cancelled. The check after
                        // Invoke decides whether the value is used.
                        chosenPath = dlg.FileName;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("BridgeApi.HandleUploadWallpaper: dialog threw.", ex);
                    }
                    finally
                    {
                        // The restore sits in finally, so Topmost comes back even if the dialog
                        // throws.
                        try { if (owner != null && restoreOwner) owner.Topmost = true; }
                        catch (Exception ex) { Log.Warn("BridgeApi.HandleUploadWallpaper: topmost restore: " + ex.Message); }
                    }
                }));

                // A dialog that threw also leaves dialogResult false, so it is reported as
                // cancelled=true, not as an error.
                if (!dialogResult || string.IsNullOrEmpty(chosenPath))
                {
                    return new Dictionary<string, object> { ["ok"] = false, ["cancelled"] = true };
                }

                // Import signals failure with a null result plus an out message. A null message is
                // replaced by "Import failed."
                var imported = EltaRen.Customization.UserWallpaperScanner.Import(chosenPath, out string err);
                if (imported == null)
                {
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = err ?? "Import failed." };
                }
                // The library change is announced first, then the new file becomes the selection
                // by its imported id.
                EltaRen.Customization.WallpaperStore.NotifyLibraryChanged();
                EltaRen.Customization.WallpaperStore.SetSelectedId(imported.Id);
                // The imported entry is returned in the same shape as the entries in the state
                // lists.
                return new Dictionary<string, object> { ["ok"] = true, ["wallpaper"] = SerialiseWallpaper(imported) };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleUploadWallpaper threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }
        /// <summary>
        /// Deletes a user-uploaded wallpaper file. Only accepts ids of the form
        /// "user:&lt;filename&gt;" — built-ins can't be removed. If the deleted file was
        /// the current selection, the selection falls back to the default built-in.
        /// </summary>
        private object HandleDeleteUserWallpaper(Dictionary<string, object> msg)
        {
            try
            {
                if (!msg.TryGetValue("params", out var pRaw) || !(pRaw is Dictionary<string, object> p))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Missing params." };
                string id = TryGetString(p, "id");
                // Any id without the "user:" prefix is rejected before the scanner is called, so
                // built-ins cannot reach Delete.
                if (string.IsNullOrWhiteSpace(id) || !id.StartsWith("user:"))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Can only delete user-uploaded wallpapers." };
                if (!EltaRen.Customization.UserWallpaperScanner.Delete(id))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "File not found or could not be deleted." };
                // The selection is reset only when the deleted id equals it exactly, compared
                // ordinally and case-sensitively.
                if (EltaRen.Customization.WallpaperStore.SelectedId == id)
                    EltaRen.Customization.WallpaperStore.SetSelectedId("builtin:midnight-blue");
                // Every successful delete announces a library change, whether or not the selection
                // moved.
                EltaRen.Customization.WallpaperStore.NotifyLibraryChanged();
                return new Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleDeleteUserWallpaper threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }
        /// <summary>
        /// Opens the user-wallpapers folder in Explorer (creating it if absent) and
        /// fires a library-changed notification.
        /// </summary>
        private object HandleOpenUserWallpapersFolder()
        {
            try
            {
                // A null or empty FolderPath stops here, before any directory is created.
                string folder = EltaRen.Customization.UserWallpaperScanner.FolderPath;
                if (string.IsNullOrEmpty(folder))
                    return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Folder not initialised." };
                // CreateDirectory also creates any missing parent directories.
                if (!System.IO.Directory.Exists(folder))
                    System.IO.Directory.CreateDirectory(folder);
                // A directory path can be opened only through the shell. Without UseShellExecute,
                // Process.Start would try to run the folder as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName        = folder,
                    UseShellExecute = true, // routes through Explorer
                });
                // The library-changed notice goes out as soon as Explorer is launched, not after
                // the user adds any files.
                EltaRen.Customization.WallpaperStore.NotifyLibraryChanged();
                return new Dictionary<string, object> { ["ok"] = true };
            }
            catch (Exception ex)
            {
                Log.Error("BridgeApi.HandleOpenUserWallpapersFolder threw.", ex);
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = ex.Message };
            }
        }
    }
}
