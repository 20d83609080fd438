using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Progression;

namespace EltaRen.Core
{
    /// <summary>One local MDT user profile.</summary>
    internal class UserProfile
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Department { get; set; }
        public string OfficerName { get; set; }
        public string UnitNumber { get; set; }
        public int ManualRankIndex { get; set; }
        public string DefaultWallpaperId { get; set; }

        internal UserProfile Clone() => (UserProfile)MemberwiseClone();
    }

    /// <summary>
    /// Local MDT profiles (profiles.json) and which one is active. The "default" profile always
    /// exists and keeps the original per-officer storage; other profiles get their own keys.
    /// </summary>
    internal static class ProfilesStore
    {
        private class FileShape
        {
            public string ActiveId { get; set; }
            public List<UserProfile> Profiles { get; set; }
        }

        public const string DefaultId = "default";
        private static readonly object _lock = new object();
        private static List<UserProfile> _profiles = new List<UserProfile>();
        private static string _activeId = DefaultId;
        private static string _path;

        /// <summary>Raised after load and after every change, including a switch of the active profile.</summary>
        public static event Action ProfilesChanged;

        public static void Initialize(string filePath)
        {
            _path = filePath;
            var f = JsonFile.Load<FileShape>(_path, "ProfilesStore");
            lock (_lock)
            {
                _profiles = f?.Profiles?.Where(p => p != null && !string.IsNullOrWhiteSpace(p.Id)).ToList() ?? new List<UserProfile>();
                if (!_profiles.Any(p => IsDefaultId(p.Id)))
                    _profiles.Insert(0, new UserProfile { Id = DefaultId, DisplayName = "Default", Department = "LSPD" });
                _activeId = Find(f?.ActiveId)?.Id ?? DefaultId;
            }
            Log.Info($"ProfilesStore: {_profiles.Count} profile(s), active '{_activeId}'.");
            Notify();
        }

        /// <summary>A copy of the active profile.</summary>
        public static UserProfile Active
        {
            get { lock (_lock) return (Find(_activeId) ?? Find(DefaultId))?.Clone(); }
        }

        /// <summary>Copies of every profile, default first.</summary>
        public static List<UserProfile> All()
        {
            lock (_lock) return _profiles.Select(p => p.Clone()).ToList();
        }

        public static bool IsDefaultId(string id) => string.Equals(id, DefaultId, StringComparison.OrdinalIgnoreCase);

        /// <summary>Makes <paramref name="id"/> active; false for an unknown id.</summary>
        public static bool SetActive(string id)
        {
            lock (_lock)
            {
                var p = Find(id);
                if (p == null) return false;
                _activeId = p.Id;
                SaveUnsafe();
            }
            Notify();
            return true;
        }

        /// <summary>Adds a profile (not made active). A blank name becomes "Profile N"; an unknown department "LSPD".</summary>
        public static UserProfile Create(string displayName, string department)
        {
            UserProfile p;
            lock (_lock)
            {
                string name = string.IsNullOrWhiteSpace(displayName) ? "Profile " + (_profiles.Count + 1) : displayName.Trim();
                string dept = Ranks.AllDepartments.FirstOrDefault(d => string.Equals(d, department?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "LSPD";
                string slug = new string(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
                if (slug.Length > 24) slug = slug.Substring(0, 24);
                p = new UserProfile
                {
                    Id = (slug.Length > 0 ? slug + "-" : "") + Guid.NewGuid().ToString("N").Substring(0, 6),
                    DisplayName = name,
                    Department = dept,
                };
                _profiles.Add(p);
                SaveUnsafe();
            }
            Log.Info("ProfilesStore: created profile '" + p.Id + "'.");
            Notify();
            return p.Clone();
        }

        /// <summary>Applies <paramref name="mutate"/> to a profile; false for an unknown id.</summary>
        public static bool Update(string id, Action<UserProfile> mutate)
        {
            lock (_lock)
            {
                var p = Find(id);
                if (p == null || mutate == null) return false;
                string keepId = p.Id;
                mutate(p);
                p.Id = keepId;
                SaveUnsafe();
            }
            Notify();
            return true;
        }

        /// <summary>Removes a profile (never the default one); the default becomes active if it was.</summary>
        public static bool Delete(string id)
        {
            lock (_lock)
            {
                var p = Find(id);
                if (p == null || IsDefaultId(p.Id)) return false;
                _profiles.Remove(p);
                if (string.Equals(_activeId, p.Id, StringComparison.OrdinalIgnoreCase)) _activeId = DefaultId;
                SaveUnsafe();
            }
            Notify();
            return true;
        }

        /// <summary>Storage key for per-officer data: the raw name for the default profile, "name #id" otherwise.</summary>
        public static string RosterKeyFor(UserProfile profile, string rawName)
        {
            if (profile == null || IsDefaultId(profile.Id)) return rawName;
            return rawName + " #" + profile.Id;
        }

        /// <summary>The profile's officer name when set, otherwise <paramref name="rawName"/>.</summary>
        public static string DisplayNameFor(UserProfile profile, string rawName)
        {
            return string.IsNullOrWhiteSpace(profile?.OfficerName) ? rawName : profile.OfficerName.Trim();
        }

        private static UserProfile Find(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            return _profiles.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        private static void SaveUnsafe() => JsonFile.Save(_path, new FileShape { ActiveId = _activeId, Profiles = _profiles }, "ProfilesStore");

        private static void Notify() => JsonFile.Raise(ProfilesChanged, "ProfilesStore.ProfilesChanged");
    }
}
