using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using LSPD_First_Response.Mod.API;
using EltaRen.Core;

namespace EltaRen.Data
{
    /// <summary>
    /// Thread-safe in-memory store of recently-seen pedestrian records,
    /// most recent first. Every added record is given a phone number via
    /// PhoneRegistry.
    /// </summary>
    internal static class RecordsStore
    {
        /// <summary>Bounded ring — oldest entry evicted when full.</summary>
        private const int MaxRecent = 20;

        /// <summary>
        /// Kept in order with the most recently added record first; index 0 in GetAt is the latest.
        /// </summary>
        private static readonly LinkedList<PedRecord> _records = new LinkedList<PedRecord>();
        private static readonly object _lock = new object();

        public static event Action RecordsChanged;

        /// <summary>
        /// Publicly raise the change notification so a UI subscriber can
        /// refresh its view immediately. Guarded — we never want a subscriber
        /// crash to terminate the producer that triggered the mutation.
        /// </summary>
        public static void RaiseRecordsChanged()
        {
            // The event is read with ?. so a null list of subscribers does nothing. One throwing
            // subscriber stops the later ones but not the caller.
            try { RecordsChanged?.Invoke(); }
            catch (Exception ex) { Log.Error("RecordsStore.RaiseRecordsChanged subscriber threw.", ex); }
        }

        /// <summary>
        /// Insert (or move-to-front) a record. Deduplicates by IdentityKey
        /// (name+DOB combo) and makes sure the record has a phone number.
        /// </summary>
        public static void Add(PedRecord record)
        {
            if (record == null) return;
            lock (_lock)
            {
                // Remove any existing record with the same identity key.
                for (var n = _records.First; n != null; )
                {
                    var next = n.Next;
                    // Every match is removed, not just the first, so any duplicates that got in
                    // are collapsed.
                    if (string.Equals(n.Value.IdentityKey, record.IdentityKey, StringComparison.OrdinalIgnoreCase))
                        _records.Remove(n);
                    n = next;
                }
                _records.AddFirst(record);
                while (_records.Count > MaxRecent) _records.RemoveLast();
            }

            // Runs outside the lock, so another thread may already see the record before it has a
            // number.
            try { PhoneRegistry.EnsureNumber(record); }
            catch (Exception ex) { Log.Warn($"PhoneRegistry.EnsureNumber threw — {ex.Message}"); }

            try { RecordsChanged?.Invoke(); }
            catch (Exception ex) { Log.Error("RecordsStore.RecordsChanged subscriber threw.", ex); }
        }

        public static IList<PedRecord> GetRecent()
        {
            // Returns a copy, so callers can iterate without holding the lock. The PedRecord
            // objects themselves are shared.
            lock (_lock) return _records.ToList();
        }

        public static void Clear()
        {
            int cleared;
            lock (_lock)
            {
                cleared = _records.Count;
                _records.Clear();
            }
            Log.Info($"RecordsStore.Clear: removed {cleared} recent record(s).");
            try { RecordsChanged?.Invoke(); }
            catch (Exception ex) { Log.Error("RecordsStore.Clear: RecordsChanged subscriber threw.", ex); }
        }

        public static PedRecord GetAt(int index)
        {
            lock (_lock)
            {
                if (index < 0 || index >= _records.Count) return null;
                // ElementAt walks the list in O(n), which is fine with at most 20 entries.
                return _records.ElementAt(index);
            }
        }

        public static PedRecord FindByIdentityKey(string identityKey)
        {
            if (string.IsNullOrEmpty(identityKey)) return null;
            lock (_lock)
            {
                foreach (var r in _records)
                    if (string.Equals(r.IdentityKey, identityKey, StringComparison.OrdinalIgnoreCase))
                        return r;
            }
            return null;
        }

        public static PedRecord FindByPed(Rage.Ped ped)
        {
            if (ped == null) return null;
            try { if (!ped.Exists()) return null; } catch { return null; }

            try
            {
                var persona = LSPD_First_Response.Mod.API.Functions.GetPersonaForPed(ped);
                if (persona == null) return null;
                // Must build the same "FullName|yyyy-MM-dd" form as PedRecord.IdentityKey, or
                // lookups by ped never match.
                return FindByIdentityKey($"{persona.FullName}|{persona.Birthday:yyyy-MM-dd}");
            }
            catch (Exception ex)
            {
                // Persona lookup raised — the ped may have just been deleted by the
                // engine, or LSPDFR's API threw.
                Log.Info($"RecordsStore.FindByPed: persona/lookup threw — {ex.Message}");
                return null;
            }
        }

        public static int Count { get { lock (_lock) return _records.Count; } }

        /// <summary>
        /// Append a freshly-issued arrest to a ped's record (by IdentityKey).
        /// Returns false if no record matches, so the caller can log/back off
        /// quietly.
        /// </summary>
        public static bool AppendArrest(string identityKey, Arrest arrest)
        {
            if (string.IsNullOrEmpty(identityKey) || arrest == null) return false;
            bool appended = false;
            lock (_lock)
            {
                for (var n = _records.First; n != null; n = n.Next)
                {
                    if (string.Equals(n.Value.IdentityKey, identityKey, StringComparison.OrdinalIgnoreCase))
                    {
                        if (n.Value.ArrestHistory == null)
                            n.Value.ArrestHistory = new List<Arrest>();
                        // Newest first so the list leads with what the
                        // cop just did.
                        n.Value.ArrestHistory.Insert(0, arrest);
                        appended = true;
                        break;
                    }
                }
            }
            if (appended)
            {
                try { RecordsChanged?.Invoke(); }
                catch (Exception ex) { Log.Error("RecordsStore.AppendArrest: RecordsChanged subscriber threw.", ex); }
            }
            return appended;
        }

        /// <summary>
        /// Append one or more freshly-issued citations to a ped's record.
        ///
        /// Mirrors AppendArrest. Newest-first insert into the record's
        /// CitationHistory; case-insensitive match against IdentityKey. Bumps
        /// PedRecord.Citations by one per appended citation so the count
        /// stays in step with the history.
        ///
        /// Returns false if no record matches (or nothing was appended) so
        /// the caller can log/back off quietly.
        /// </summary>
        public static bool AppendCitations(string identityKey, IEnumerable<Citation> newCitations)
        {
            if (string.IsNullOrEmpty(identityKey) || newCitations == null) return false;
            bool appended = false;
            lock (_lock)
            {
                for (var n = _records.First; n != null; n = n.Next)
                {
                    if (string.Equals(n.Value.IdentityKey, identityKey, StringComparison.OrdinalIgnoreCase))
                    {
                        if (n.Value.CitationHistory == null)
                            n.Value.CitationHistory = new List<Citation>();
                        // newCitations is enumerated inside the lock. Each insert at 0 reverses
                        // the input order, so the last given citation ends up first.
                        foreach (var c in newCitations)
                        {
                            n.Value.CitationHistory.Insert(0, c);
                            n.Value.Citations++;
                            appended = true;
                        }
                        // Stops at the first match; Add keeps identity keys unique.
                        break;
                    }
                }
            }
            if (appended)
            {
                try { RecordsChanged?.Invoke(); }
                catch (Exception ex) { Log.Error("RecordsStore.AppendCitations: RecordsChanged subscriber threw.", ex); }
            }
            return appended;
        }
    }
}
