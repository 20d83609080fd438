using EltaRen.Core;
using Rage;
using Rage.Native;
using System;
using System.Collections.Generic;

namespace EltaRen.Callouts.Llm.Spawning
{
    /// <summary>
    /// Spawns ambient scene effects by type discriminator. The LLM names
    /// an effect as "fire", "smoke_column", "dust_cloud", "broken_glass",
    /// "spark_shower" or "burn_mark", with an intensity of "small",
    /// "medium" or "large", and we dispatch per type.
    ///
    /// Lifetime contract: every effect handle the caller gets back from
    /// Spawn should be released via ReleaseOne / ReleaseAll when the
    /// call ends. Scene effects have no automatic cleanup.
    /// </summary>
    internal static class SceneEffects
    {
        /// <summary>
        /// Spawn one effect by type. Returns null on unknown type or
        /// asset-load failure. The returned handle is opaque to the
        /// caller; pass back to ReleaseOne / ReleaseAll.
        /// </summary>
        public static EffectHandle Spawn(string type, Vector3 position, string intensity)
        {
            if (string.IsNullOrWhiteSpace(type)) return null;
            // The type is normalised before the switch, so "Fire " and "FIRE" both dispatch to the
            // fire spawner.
            string t = type.Trim().ToLowerInvariant();
            // A null intensity becomes "medium". Trimming and lower-casing let values like "
            // Large" match the spawners' comparisons.
            string i = (intensity ?? "medium").Trim().ToLowerInvariant();
            try
            {
                switch (t)
                {
                    case "fire":
                        return SpawnFire(position, i);
                    case "smoke_column":
                        return SpawnLoopedParticle(position, i,
                            dictName: "core", effectName: "exp_grd_grenade_smoke",
                            baseScale: 1.0f);
                    case "dust_cloud":
                        return SpawnLoopedParticle(position, i,
                            dictName: "core", effectName: "ent_amb_dust_road",
                            baseScale: 0.7f);
                    case "broken_glass":
                        return SpawnOneshotParticle(position, i,
                            dictName: "core", effectName: "scr_amb_chop_glass_smash",
                            baseScale: 1.0f);
                    case "spark_shower":
                        return SpawnLoopedParticle(position, i,
                            dictName: "core", effectName: "scr_amb_chop_sparks",
                            baseScale: 0.6f);
                    case "burn_mark":
                        return SpawnLoopedParticle(position, i,
                            dictName: "core", effectName: "exp_grd_grenade_residue",
                            baseScale: 0.5f);
                    default:
                        // The raw type, before trimming, is logged so the log shows exactly what
                        // was asked for.
                        Log.Warn("SceneEffects.Spawn: unknown type '" + type + "'.");
                        return null;
                }
            }
            catch (Exception ex)
            {
                // Every spawner failure surfaces to the caller as null, never as an exception.
                Log.Warn("SceneEffects.Spawn '" + type + "' threw — " + ex.Message);
                return null;
            }
        }

        /// <summary>Remove a single effect by handle.</summary>
        public static void ReleaseOne(EffectHandle h)
        {
            if (h == null) return;
            try
            {
                if (h.FireHandle != -1)
                {
                    NativeFunction.Natives.REMOVE_SCRIPT_FIRE(h.FireHandle);
                    // Resetting to -1 after removal makes a repeat ReleaseOne on the same handle a
                    // no-op.
                    h.FireHandle = -1;
                }
                if (h.ParticleHandle != -1)
                {
                    // Both fields are checked independently, so a handle holding a fire and a
                    // particle has both removed.
                    NativeFunction.Natives.REMOVE_PARTICLE_FX(h.ParticleHandle, false);
                    h.ParticleHandle = -1;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("SceneEffects.ReleaseOne '" + h.Type + "' threw — " + ex.Message);
            }
        }

        /// <summary>
        /// Is there a script fire in a small bounding box around this
        /// position? Asks the area-query native over a cube of the given
        /// radius.
        /// </summary>
        public static bool IsFireAtPoint(Vector3 pos, float radius = 4f)
        {
            try
            {
                // The box is a cube with an edge of twice the radius, 8 units at the default
                // radius of 4.
                bool hasFire = NativeFunction.Natives.IS_SCRIPT_FIRE_IN_AREA<bool>(
                    pos.X - radius, pos.Y - radius, pos.Z - radius,
                    pos.X + radius, pos.Y + radius, pos.Z + radius);
                return hasFire;
            }
            catch
            {
                // On any error, fall back to "fire present".
                return true;
            }
        }

        /// <summary>Remove every effect in the enumerable. Safe with nulls.</summary>
        public static void ReleaseAll(IEnumerable<EffectHandle> handles)
        {
            if (handles == null) return;
            foreach (EffectHandle h in handles)
            {
                if (h == null) continue;
                // Each handle gets its own try, so one failed removal does not stop the rest of
                // the list.
                try
                {
                    // The handle fields are not reset to -1 here.
                    if (h.FireHandle != -1)
                        NativeFunction.Natives.REMOVE_SCRIPT_FIRE(h.FireHandle);
                    if (h.ParticleHandle != -1)
                        NativeFunction.Natives.REMOVE_PARTICLE_FX(h.ParticleHandle, false);
                }
                catch (Exception ex)
                {
                    Log.Warn("SceneEffects.ReleaseAll release '" + h.Type + "' threw — " + ex.Message);
                }
            }
        }

        /// <summary>Handle to a spawned effect, with its type and position.</summary>
        internal class EffectHandle
        {
            public string Type;
            public Vector3 Position;
            /// <summary>
            /// -1 means no fire. Only SpawnFire sets this field.
            /// </summary>
            public int FireHandle = -1;
            /// <summary>
            /// -1 means no particle. One-shot handles keep -1 here and in FireHandle.
            /// </summary>
            public int ParticleHandle = -1;
            public bool PairedWithFire;
        }

        // ===================================================================
        // Per-type spawners
        // ===================================================================

        /// <summary>
        /// Script fire. Intensity maps to MaxChildren: small=1, medium=4,
        /// large=12.
        /// </summary>
        private static EffectHandle SpawnFire(Vector3 pos, string intensity)
        {
            // Any intensity other than "small" or "large" gets 4, the medium value, including
            // misspelled intensities.
            int maxChildren = intensity == "small" ? 1 : intensity == "large" ? 12 : 4;
            int handle = NativeFunction.Natives.START_SCRIPT_FIRE<int>(
                pos.X, pos.Y, pos.Z,
                maxChildren,
                false);

            // -1 is also the "no fire" marker in EffectHandle, so a failed start must not be
            // wrapped in a handle.
            if (handle == -1)
            {
                Log.Warn("SceneEffects.SpawnFire: START_SCRIPT_FIRE returned -1 at " +
                         "(" + pos.X.ToString("F0") + "," + pos.Y.ToString("F0") + "," + pos.Z.ToString("F0") + ").");
                return null;
            }

            Log.Info("SceneEffects: spawned fire (intensity=" + intensity + ", handle=" + handle + ").");
            // Fire handles use the literal type "fire", while particle handles carry the effect
            // asset name as their Type.
            return new EffectHandle { FireHandle = handle, Type = "fire", Position = pos };
        }

        /// <summary>
        /// Looped particle FX (smoke column, dust cloud, spark shower, burn mark).
        /// Loads the dict on demand and caches it.
        /// </summary>
        private static EffectHandle SpawnLoopedParticle(Vector3 pos, string intensity,
            string dictName, string effectName, float baseScale)
        {
            if (!LoadDict(dictName)) return null;

            // Unknown intensities scale like medium. For example, a large dust cloud is 0.7 × 1.8
            // = 1.26 and a small spark shower is 0.6 × 0.5 = 0.3.
            float scale = baseScale *
                (intensity == "small" ? 0.5f : intensity == "large" ? 1.8f : 1.0f);

            try
            {
                // This selects the asset for the very next particle call only, so it is repeated
                // right before each start call, even when the dict is cached.
                NativeFunction.Natives.USE_PARTICLE_FX_ASSET(dictName);
                int handle = NativeFunction.Natives.START_PARTICLE_FX_LOOPED_AT_COORD<int>(
                    effectName,
                    pos.X, pos.Y, pos.Z,
                    0f, 0f, 0f,
                    scale,
                    false, false, false, false);
                // The looped start call signals failure with 0, while START_SCRIPT_FIRE signals
                // failure with -1.
                if (handle == 0)
                {
                    Log.Warn("SceneEffects.SpawnLoopedParticle '" + effectName + "': handle was 0.");
                    return null;
                }
                Log.Info("SceneEffects: spawned looped '" + effectName + "' (intensity=" + intensity + ", scale=" + scale.ToString("F2") + ").");
                return new EffectHandle { ParticleHandle = handle, Type = effectName, Position = pos };
            }
            catch (Exception ex)
            {
                Log.Warn("SceneEffects.SpawnLoopedParticle '" + effectName + "' threw — " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// One-shot burst particle (broken glass). There's no "loop"
        /// version — we fire it once and it plays a short burst.
        /// </summary>
        private static EffectHandle SpawnOneshotParticle(Vector3 pos, string intensity,
            string dictName, string effectName, float baseScale)
        {
            if (!LoadDict(dictName)) return null;

            // The same multiplier as the looped spawner applies here. Broken glass runs from 0.5
            // (small) through 1.0 (medium) to 1.8 (large).
            float scale = baseScale *
                (intensity == "small" ? 0.5f : intensity == "large" ? 1.8f : 1.0f);

            try
            {
                NativeFunction.Natives.USE_PARTICLE_FX_ASSET(dictName);
                NativeFunction.Natives.START_PARTICLE_FX_NON_LOOPED_AT_COORD(
                    effectName,
                    pos.X, pos.Y, pos.Z,
                    0f, 0f, 0f,
                    scale,
                    false, false, false);
                Log.Info("SceneEffects: spawned one-shot '" + effectName + "' (intensity=" + intensity + ").");
                // One-shot has no handle to track; placeholder type-only handle for the caller's
                // bookkeeping. ReleaseOne / ReleaseAll will see FireHandle == -1 and ParticleHandle
                // == -1 and skip removal.
                return new EffectHandle { Type = effectName, Position = pos };
            }
            catch (Exception ex)
            {
                Log.Warn("SceneEffects.SpawnOneshotParticle '" + effectName + "' threw — " + ex.Message);
                return null;
            }
        }

        // ===================================================================
        // Internal
        // ===================================================================

        /// <summary>
        /// Dicts that loaded successfully. A cached dict is still checked
        /// and re-requested if it is no longer resident.
        /// </summary>
        private static readonly HashSet<string> _loadedDicts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static bool LoadDict(string dictName)
        {
            try
            {
                // Being in the cache is not enough: the dict is checked again and falls through to
                // a new request if it has been unloaded.
                if (_loadedDicts.Contains(dictName))
                {
                    if (NativeFunction.Natives.HAS_NAMED_PTFX_ASSET_LOADED<bool>(dictName))
                        return true;
                }

                NativeFunction.Natives.REQUEST_NAMED_PTFX_ASSET(dictName);
                int waited = 0;
                while (!NativeFunction.Natives.HAS_NAMED_PTFX_ASSET_LOADED<bool>(dictName))
                {
                    // GameFiber.Sleep yields, so this must run inside a fiber. The poll runs every
                    // 50 ms and gives up once waited passes 40, which is 41 sleeps, about 2.05 s.
                    GameFiber.Sleep(50);
                    waited++;
                    if (waited > 40)
                    {
                        Log.Warn("SceneEffects.LoadDict: '" + dictName + "' didn't load after 2s.");
                        return false;
                    }
                }
                // The dict is only added once HAS_NAMED_PTFX_ASSET_LOADED has reported true, so a
                // timed-out dict is requested again on the next spawn.
                _loadedDicts.Add(dictName);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("SceneEffects.LoadDict '" + dictName + "' threw — " + ex.Message);
                return false;
            }
        }
    }
}
