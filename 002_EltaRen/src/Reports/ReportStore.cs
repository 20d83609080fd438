using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;
using EltaRen.Data;

namespace EltaRen.Reports
{
    /// <summary>
    /// In-memory store of <see cref="Report"/> records. Reports reference peds
    /// by <c>LinkedPedId</c> and optionally cite/arrest records by their own Id.
    /// Persistence is best-effort JSON.
    /// </summary>
    internal static class ReportStore
    {
        /// <summary>
        /// Guarded by _lock. Every read hands back a copy, so callers never enumerate the live list
        /// while another thread adds to it.
        /// </summary>
        private static readonly List<Report> _reports = new List<Report>();
        private static readonly object _lock = new object();
        private static string _path;

        /// <summary>
        /// The JavaScriptSerializer default MaxJsonLength is 2,097,152 characters. It is raised to
        /// 16 * 1024 * 1024 = 16,777,216 so a large report file still loads and saves.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer _json =
            new System.Web.Script.Serialization.JavaScriptSerializer
            {
                MaxJsonLength = 16 * 1024 * 1024
            };

        /// <summary>
        /// Fired outside the lock and after the save. A subscriber that throws is logged and does
        /// not stop the caller.
        /// </summary>
        public static event Action ReportsChanged;

        /// <summary>
        /// Order matters here. The path must be set before Load reads it, and NotifyChanged then
        /// writes the file back, including any legacy-subject migration done in memory.
        /// </summary>
        public static void Initialize(string filePath)
        {
            _path = filePath;
            Load();
            NotifyChanged();
        }

        public static int Count
        {
            get { lock (_lock) return _reports.Count; }
        }

        public static List<Report> All()
        {
            // This copies the list, not the Report objects. A caller that edits a returned report
            // must call NotifyChanged to persist the change.
            lock (_lock) return _reports.ToList();
        }

        public static Report ById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            lock (_lock) return _reports.FirstOrDefault(r => r.Id == id);
        }

        public static List<Report> ForPed(string pedId)
        {
            if (string.IsNullOrEmpty(pedId)) return new List<Report>();
            lock (_lock) return _reports.Where(r => r.ReferencesPed(pedId)).ToList();
        }

        public static List<Report> ForCase(string caseId)
        {
            if (string.IsNullOrEmpty(caseId)) return new List<Report>();
            lock (_lock)
            {
                // One case id is matched against both the citation and the arrest id lists. A null
                // list is skipped rather than treated as a match.
                return _reports.Where(r =>
                    (r.LinkedCitationIds != null && r.LinkedCitationIds.Contains(caseId)) ||
                    (r.LinkedArrestIds != null && r.LinkedArrestIds.Contains(caseId))
                ).ToList();
            }
        }

        /// <summary>
        /// All reports whose ReviewDueAt is at or before <paramref name="now"/>
        /// and that are still in "Pending Review" state.
        /// </summary>
        public static List<Report> DueForReview(DateTime now)
        {
            lock (_lock)
            {
                // Status is compared by exact, case-sensitive text. A report with no ReviewDueAt
                // is never due.
                return _reports.Where(r =>
                    r.Status == "Pending Review" &&
                    r.ReviewDueAt.HasValue &&
                    r.ReviewDueAt.Value <= now
                ).ToList();
            }
        }

        public static void Add(Report r)
        {
            if (r == null) return;
            // The generated id is 32 hex characters with no dashes ("N" format).
            if (string.IsNullOrEmpty(r.Id)) r.Id = Guid.NewGuid().ToString("N");

            // Auto-stamp ReportNumber if the caller didn't already pick one.
            // A populated value is never overwritten.
            if (string.IsNullOrWhiteSpace(r.ReportNumber))
            {
                // Allocated outside the lock. If allocation fails, the report is still stored with
                // a blank number, and the next Load backfills it.
                try { r.ReportNumber = ReportNumberStore.Allocate("R"); }
                catch (Exception ex)
                {
                    Log.Error("ReportStore.Add: failed to allocate ReportNumber.", ex);
                }
            }

            lock (_lock)
            {
                // Saved inside the same lock, so the file reflects the list including this report.
                _reports.Add(r);
                SaveUnsafe();
            }
            // NotifyChanged saves again, so each Add writes the file twice.
            NotifyChanged();
        }

        /// <summary>
        /// Force a save + fire ReportsChanged. Call after a direct mutation on a
        /// Report instance.
        /// </summary>
        public static void NotifyChanged()
        {
            // SaveUnsafe must only run while _lock is held.
            lock (_lock) SaveUnsafe();
            try { ReportsChanged?.Invoke(); }
            catch (Exception ex) { Log.Error("ReportStore.ReportsChanged subscriber threw.", ex); }
        }

        private static void Load()
        {
            // With no path, nothing is read and the store stays memory-only. SaveUnsafe skips for
            // the same reason.
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                if (!System.IO.File.Exists(_path))
                {
                    Log.Info("ReportStore: no file at " + _path + " — starting empty.");
                    // A missing file is a normal first run, not an error.
                    lock (_lock) _reports.Clear();
                    return;
                }
                var n = System.IO.File.ReadAllText(_path);
                var list = _json.Deserialize<List<Report>>(n);
                lock (_lock)
                {
                    _reports.Clear();
                    if (list != null)
                    {
                        // Defensive: reports saved before the LinkedSubjects refactor
                        // carry a single-subject link only. Hydrate LinkedSubjects from
                        // those legacy fields so old data remains visible in the new
                        // multi-subject UI without requiring the user to retype names.
                        int migrated = 0;
                        // This migration only changes memory. It reaches disk on the next save,
                        // which Initialize always triggers.
                        foreach (var r in list)
                        {
                            if (r.LinkedSubjects == null) r.LinkedSubjects = new List<LinkedSubject>();
                            if (r.LinkedSubjects.Count == 0 && !string.IsNullOrEmpty(r.LinkedPedId))
                            {
                                r.LinkedSubjects.Add(new LinkedSubject
                                {
                                    PedId   = r.LinkedPedId,
                                    PedName = r.LinkedPedName,
                                    Role    = "Subject"
                                });
                                migrated++;
                            }
                        }
                        _reports.AddRange(list);
                        if (migrated > 0)
                            Log.Info($"ReportStore: migrated {migrated} legacy single-subject report{(migrated == 1 ? "" : "s")} → LinkedSubjects.");
                    }
                }

                // Ratchet ReportNumberStore to at least the highest number already
                // on disk, and backfill any reports that pre-date this feature so
                // the counter starts contiguous.
                int backfilled = 0, ratcheted = 0;
                lock (_lock)
                {
                    // The ratchet over every existing number must finish before the backfill loop.
                    // Otherwise a backfilled number could reuse a sequence already on disk for the
                    // same prefix and year.
                    foreach (var r in _reports)
                    {
                        string pfx; int y, seq;
                        if (ReportNumberStore.TryParse(r.ReportNumber, out pfx, out y, out seq))
                        {
                            ReportNumberStore.EnsureAtLeast(pfx, y, seq);
                            ratcheted++;
                        }
                    }
                    foreach (var r in _reports)
                    {
                        if (!string.IsNullOrWhiteSpace(r.ReportNumber)) continue;
                        try
                        {
                            r.ReportNumber = ReportNumberStore.Allocate("R");
                            backfilled++;
                        }
                        catch (Exception ex)
                        {
                            Log.Error("ReportStore.Load: backfill allocate failed.", ex);
                        }
                    }
                    // The file is rewritten here only when new numbers were assigned. The ratchet
                    // alone changes nothing in the report list.
                    if (backfilled > 0) SaveUnsafe();
                }
                if (ratcheted > 0 || backfilled > 0)
                    Log.Info($"ReportStore: ratcheted {ratcheted} existing number(s), backfilled {backfilled} new ReportNumber(s).");

                Log.Info($"ReportStore: loaded {_reports.Count} report{(_reports.Count == 1 ? "" : "s")} from {_path}.");
            }
            catch (Exception ex)
            {
                // Any failure, including unreadable JSON, drops everything read so far. A copy of the
                // file is kept first, since the next save writes the empty list over it.
                Log.Error("ReportStore.Load failed for " + _path + " — starting empty.", ex);
                lock (_lock) _reports.Clear();
                try
                {
                    if (System.IO.File.Exists(_path))
                        System.IO.File.Copy(_path, _path + ".unreadable-" + DateTime.Now.ToString("yyyyMMddHHmmss"), false);
                }
                catch (Exception copyEx)
                {
                    // Without a copy the file must not be overwritten, so the store stays memory-only.
                    Log.Error("ReportStore.Load could not copy " + _path + " — saving disabled.", copyEx);
                    _path = null;
                }
            }
        }

        /// <summary>
        /// The text goes to a ".tmp" file first and then replaces the target. A failed serialize or
        /// write leaves the previous file in place. Errors are only logged.
        /// </summary>
        private static void SaveUnsafe()
        {
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                var dir = System.IO.Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);

                var n = _json.Serialize(_reports);
                var tmp = _path + ".tmp";
                System.IO.File.WriteAllText(tmp, n);
                // On .NET Framework, File.Move throws if the destination exists, so the old file
                // is deleted first.
                if (System.IO.File.Exists(_path)) System.IO.File.Delete(_path);
                System.IO.File.Move(tmp, _path);
            }
            catch (Exception ex)
            {
                Log.Error("ReportStore.Save failed.", ex);
            }
        }
    }
}
