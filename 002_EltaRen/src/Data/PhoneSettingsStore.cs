using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;

namespace EltaRen.Data
{
    /// <summary>The player's phone settings, kept in phone-settings.json.</summary>
    internal static class PhoneSettingsStore
    {
        private static readonly object _lock = new object();
        private static PhoneSettings _settings = new PhoneSettings();
        private static string _path;

        public static event Action PhoneSettingsChanged;

        /// <summary>Loads the file; a missing or bad file keeps the defaults.</summary>
        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<PhoneSettings>(_path, "PhoneSettingsStore");
            lock (_lock) _settings = loaded ?? new PhoneSettings();
            JsonFile.Raise(PhoneSettingsChanged, "PhoneSettingsStore.PhoneSettingsChanged");
        }

        /// <summary>A copy of the current settings.</summary>
        public static PhoneSettings Snapshot()
        {
            lock (_lock) return Copy(_settings);
        }

        /// <summary>Applies <paramref name="mutate"/> to the settings, saves them and raises the change event.</summary>
        public static void Update(Action<PhoneSettings> mutate)
        {
            if (mutate == null) return;
            lock (_lock)
            {
                var next = Copy(_settings);
                mutate(next);
                _settings = next;
                JsonFile.Save(_path, _settings, "PhoneSettingsStore");
            }
            JsonFile.Raise(PhoneSettingsChanged, "PhoneSettingsStore.PhoneSettingsChanged");
        }

        /// <summary>The valid area codes new numbers are minted from; the defaults when none are set.</summary>
        public static IList<string> EffectiveAreaCodes()
        {
            List<string> codes;
            lock (_lock) codes = (_settings.AreaCodes ?? new List<string>()).Where(c => c != null).Select(c => c.Trim()).Where(PhonePool.IsValidAreaCode).Distinct().ToList();
            return codes.Count > 0 ? codes : new List<string>(PhonePool.DefaultAreaCodes);
        }

        private static PhoneSettings Copy(PhoneSettings s) => new PhoneSettings
        {
            AreaCodes = s.AreaCodes == null ? null : new List<string>(s.AreaCodes),
            ShowOnPedLookup = s.ShowOnPedLookup,
        };
    }
}
