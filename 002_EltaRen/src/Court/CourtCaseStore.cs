using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;
using EltaRen.Reports;

namespace EltaRen.Court
{
    /// <summary>
    /// Filed court cases (courtcases.json). Reads hand back the live case objects, which
    /// <see cref="CourtResolver"/> changes in place and then persists with <see cref="NotifyChanged"/>.
    /// </summary>
    internal static class CourtCaseStore
    {
        private static readonly object _lock = new object();
        private static List<FiledCase> _cases = new List<FiledCase>();
        private static string _path;

        public static event Action CasesChanged;

        /// <summary>Loads the file (missing or bad → empty) and ratchets the A/C number counters past it.</summary>
        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<List<FiledCase>>(_path, "CourtCaseStore");
            lock (_lock)
            {
                _cases = loaded?.Where(c => c != null).ToList() ?? new List<FiledCase>();
                foreach (var c in _cases)
                {
                    // The serializer reloads local times as UTC; the resolver compares with DateTime.Now.
                    c.FiledAt = Local(c.FiledAt).Value;
                    c.PhaseStartedAt = Local(c.PhaseStartedAt);
                    c.ResolutionDueAt = Local(c.ResolutionDueAt);
                    c.ResolvedAt = Local(c.ResolvedAt);
                    c.ReviewDueAt = Local(c.ReviewDueAt);
                    c.OutcomeReviewDueAt = Local(c.OutcomeReviewDueAt);
                    if (ReportNumberStore.TryParse(c.ReportNumber, out string pfx, out int year, out int seq))
                        ReportNumberStore.EnsureAtLeast(pfx, year, seq);
                }
            }
            Log.Info("CourtCaseStore: " + _cases.Count + " case(s) loaded.");
            JsonFile.Raise(CasesChanged, "CourtCaseStore.CasesChanged");
        }

        public static List<FiledCase> All()
        {
            lock (_lock) return _cases.ToList();
        }

        public static FiledCase ById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            lock (_lock) return _cases.FirstOrDefault(c => c.Id == id);
        }

        /// <summary>Cases filed against one ped (IdentityKey, case-insensitive).</summary>
        public static List<FiledCase> ForPed(string identityKey)
        {
            if (string.IsNullOrEmpty(identityKey)) return new List<FiledCase>();
            lock (_lock) return _cases.Where(c => string.Equals(c.PedId, identityKey, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>Stores a case, stamping an id and an A- (arrest) or C- (citation) number when missing.</summary>
        public static void Add(FiledCase c)
        {
            if (c == null) return;
            if (string.IsNullOrEmpty(c.Id)) c.Id = Guid.NewGuid().ToString("N");
            if (string.IsNullOrWhiteSpace(c.ReportNumber))
            {
                try { c.ReportNumber = ReportNumberStore.Allocate(c.Type == "arrest" ? "A" : "C"); }
                catch (Exception ex) { Log.Error("CourtCaseStore.Add: failed to allocate ReportNumber.", ex); }
            }
            lock (_lock) _cases.Add(c);
            NotifyChanged();
        }

        /// <summary>Saves and raises <see cref="CasesChanged"/>; call after changing a case in place.</summary>
        public static void NotifyChanged()
        {
            lock (_lock) JsonFile.Save(_path, _cases, "CourtCaseStore");
            JsonFile.Raise(CasesChanged, "CourtCaseStore.CasesChanged");
        }

        internal static DateTime? Local(DateTime? d)
        {
            return d.HasValue && d.Value.Kind == DateTimeKind.Utc ? d.Value.ToLocalTime() : d;
        }
    }
}
