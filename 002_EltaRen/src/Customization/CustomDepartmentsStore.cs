using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Callouts.Llm;
using EltaRen.Core;
using EltaRen.Progression;

namespace EltaRen.Customization
{
    /// <summary>A user-created agency.</summary>
    internal class CustomDepartment
    {
        public string Code { get; set; }
        public string DisplayName { get; set; }
        /// <summary>Up to ten rank names, lowest first.</summary>
        public List<string> Ranks { get; set; } = new List<string>();
        /// <summary>Free text describing the agency to the AI.</summary>
        public string LlmContext { get; set; }
        /// <summary>AI-designed callout shells for the agency; null until generated.</summary>
        public SpecialtyPlaybook SpecialtyPlaybook { get; set; }
    }

    /// <summary>User-created agencies (custom-departments.json), listed after the built-ins in Ranks.AllDepartments.</summary>
    internal static class CustomDepartmentsStore
    {
        private static readonly object _lock = new object();
        private static List<CustomDepartment> _items = new List<CustomDepartment>();
        private static string _path;

        public static event Action Changed;

        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<List<CustomDepartment>>(_path, "CustomDepartmentsStore");
            lock (_lock) _items = loaded?.Where(d => d != null && !string.IsNullOrWhiteSpace(d.Code)).ToList() ?? new List<CustomDepartment>();
            Log.Info($"CustomDepartmentsStore: {_items.Count} custom department(s).");
            Notify();
        }

        /// <summary>Codes of every custom agency.</summary>
        public static List<string> Codes
        {
            get { lock (_lock) return _items.Select(d => d.Code).ToList(); }
        }

        /// <summary>The agency with this code (case-insensitive), or null.</summary>
        public static CustomDepartment Find(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            lock (_lock) return _items.FirstOrDefault(d => string.Equals(d.Code, code.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public static List<CustomDepartment> Snapshot()
        {
            lock (_lock) return _items.ToList();
        }

        /// <summary>Adds an agency; returns its (upper-cased) code, or null with <paramref name="err"/> set.</summary>
        public static string Add(string code, string displayName, List<string> ranks, string llmContext, out string err)
        {
            code = (code ?? "").Trim().ToUpperInvariant();
            if (!Validate(code, displayName, out err)) return null;
            if (Ranks.IsBuiltin(code) || Find(code) != null) { err = "A department with code " + code + " already exists."; return null; }
            var d = new CustomDepartment { Code = code, DisplayName = displayName.Trim(), Ranks = CleanRanks(ranks), LlmContext = llmContext?.Trim() ?? "" };
            lock (_lock) { _items.Add(d); Save(); }
            Notify();
            GeneratePlaybook(d);
            return code;
        }

        /// <summary>Replaces an agency's name, ranks and context; false with <paramref name="err"/> for an unknown code.</summary>
        public static bool Update(string code, string displayName, List<string> ranks, string llmContext, out string err)
        {
            if (!Validate(code, displayName, out err)) return false;
            var d = Find(code);
            if (d == null) { err = "Department not found."; return false; }
            lock (_lock)
            {
                d.DisplayName = displayName.Trim();
                d.Ranks = CleanRanks(ranks);
                d.LlmContext = llmContext?.Trim() ?? "";
                Save();
            }
            Notify();
            GeneratePlaybook(d);
            return true;
        }

        public static bool Remove(string code)
        {
            bool removed;
            lock (_lock)
            {
                removed = _items.RemoveAll(d => string.Equals(d.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase)) > 0;
                if (removed) Save();
            }
            if (removed) Notify();
            return removed;
        }

        private static bool Validate(string code, string displayName, out string err)
        {
            err = null;
            if (string.IsNullOrWhiteSpace(code) || code.Trim().Length > 12 || !code.Trim().All(char.IsLetterOrDigit))
                err = "Code must be 1-12 letters or digits.";
            else if (string.IsNullOrWhiteSpace(displayName))
                err = "Display name required.";
            return err == null;
        }

        private static List<string> CleanRanks(List<string> ranks) =>
            (ranks ?? new List<string>()).Take(Progression.Ranks.RanksPerDepartment).Select(r => r?.Trim() ?? "").ToList();

        /// <summary>Asks the AI for the agency's callout playbook in the background and stores it.</summary>
        private static void GeneratePlaybook(CustomDepartment d)
        {
            if (!Secrets.IsConfigured) return;
            SpecialtyPlaybookGenerator.GenerateInBackground(d.Code, d.DisplayName, d.LlmContext, pb =>
            {
                if (pb == null) return;
                lock (_lock)
                {
                    var cur = _items.FirstOrDefault(x => string.Equals(x.Code, d.Code, StringComparison.OrdinalIgnoreCase));
                    if (cur == null) return;
                    cur.SpecialtyPlaybook = pb;
                    Save();
                }
                Notify();
            });
        }

        private static void Save() => JsonFile.Save(_path, _items, "CustomDepartmentsStore");

        private static void Notify() => JsonFile.Raise(Changed, "CustomDepartmentsStore.Changed");
    }
}
