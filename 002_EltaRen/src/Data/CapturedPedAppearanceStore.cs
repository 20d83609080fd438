using System;
using System.Collections.Generic;
using Rage;
using Rage.Native;
using EltaRen.Core;

namespace EltaRen.Data
{
    /// <summary>A ped's model and clothing (drawable/texture per component slot).</summary>
    internal class CapturedPedAppearance
    {
        public string ModelName { get; set; }
        public List<int> Drawables { get; set; } = new List<int>();
        public List<int> Textures { get; set; } = new List<int>();
        public DateTime CapturedAtUtc { get; set; }
    }

    /// <summary>
    /// Looks of people met in person, by identity key, so a later spawn of the same person (a meetup)
    /// wears the same model and clothes. Kept in captured-peds.json.
    /// </summary>
    internal static class CapturedPedAppearanceStore
    {
        private const int ComponentSlots = 12;
        private static readonly object _lock = new object();
        private static Dictionary<string, CapturedPedAppearance> _byKey = new Dictionary<string, CapturedPedAppearance>(StringComparer.OrdinalIgnoreCase);
        private static string _path;

        public static event Action Changed;

        /// <summary>Loads the file; a missing or bad file starts empty.</summary>
        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<Dictionary<string, CapturedPedAppearance>>(_path, "CapturedPedAppearanceStore");
            lock (_lock) _byKey = new Dictionary<string, CapturedPedAppearance>(loaded ?? new Dictionary<string, CapturedPedAppearance>(), StringComparer.OrdinalIgnoreCase);
        }

        public static CapturedPedAppearance Get(string identityKey)
        {
            if (string.IsNullOrEmpty(identityKey)) return null;
            lock (_lock) return _byKey.TryGetValue(identityKey, out var a) ? a : null;
        }

        /// <summary>Reads the ped's model and clothing and stores them under the identity.</summary>
        public static void CaptureAndStore(Ped ped, string identityKey)
        {
            if (ped == null || !ped.Exists() || string.IsNullOrEmpty(identityKey)) return;
            try
            {
                var a = new CapturedPedAppearance { ModelName = ped.Model.Name, CapturedAtUtc = DateTime.UtcNow };
                for (int slot = 0; slot < ComponentSlots; slot++)
                {
                    a.Drawables.Add((int)NativeFunction.Natives.GET_PED_DRAWABLE_VARIATION<int>(ped, slot));
                    a.Textures.Add((int)NativeFunction.Natives.GET_PED_TEXTURE_VARIATION<int>(ped, slot));
                }
                lock (_lock)
                {
                    _byKey[identityKey] = a;
                    JsonFile.Save(_path, _byKey, "CapturedPedAppearanceStore");
                }
                Log.Info($"CapturedPedAppearanceStore: captured {a.ModelName} for {identityKey}.");
                JsonFile.Raise(Changed, "CapturedPedAppearanceStore.Changed");
            }
            catch (Exception ex) { Log.Warn("CapturedPedAppearanceStore.CaptureAndStore failed — " + ex.Message); }
        }

        /// <summary>The loaded model for a stored model name, or null when the name is not a valid model.</summary>
        public static Model? ResolveModel(string modelName)
        {
            if (string.IsNullOrWhiteSpace(modelName)) return null;
            var m = new Model(modelName);
            if (!m.IsValid) return null;
            m.LoadAndWait();
            return m;
        }

        /// <summary>Dresses the ped in the stored clothing; false when nothing could be applied.</summary>
        public static bool TryApply(Ped ped, CapturedPedAppearance appearance)
        {
            if (ped == null || !ped.Exists() || appearance?.Drawables == null) return false;
            try
            {
                for (int slot = 0; slot < appearance.Drawables.Count && slot < (appearance.Textures?.Count ?? 0); slot++)
                    NativeFunction.Natives.SET_PED_COMPONENT_VARIATION(ped, slot, appearance.Drawables[slot], appearance.Textures[slot], 0);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("CapturedPedAppearanceStore.TryApply failed — " + ex.Message);
                return false;
            }
        }
    }
}
