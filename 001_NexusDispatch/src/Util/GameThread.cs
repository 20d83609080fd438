/*
 * Runs work on the game's main loop by handing it to a public static bool PostToGameThread(Action)
 * method. That method is found by reflection in another loaded plugin assembly. When no such
 * method can be bound, the work runs inline on the caller's thread instead. The binding is looked
 * up lazily on the first Post, guarded by _gate, and dropped again if a call through it throws.
 */
using System;
using System.Linq;
using LSPD_First_Response.Mod.API;
using Rage;

namespace NexusDispatch.Util
{
    public static class GameThread
    {
        private const string AssemblyName = "EltaRen";
        private const string TypeFullName = "EltaRen.Api.DispatchBridge";
        private const string MethodName = "PostToGameThread";

        /// <summary>
        /// The bound delegate. It stays null until TryResolve succeeds and is reset to null when a
        /// call through it throws.
        /// </summary>
        private static Func<Action, bool> _post;
        /// <summary>
        /// Becomes true once the lookup reaches a final answer: type absent, method missing or
        /// wrong, or bound. It stays false when the plugin assembly is not loaded or the lookup
        /// throws, so later Posts try again.
        /// </summary>
        private static bool _resolvedOnce;
        private static readonly object _gate = new object();

        /// <summary>
        /// Returns true only when the bound delegate accepts the work. If the delegate returns
        /// false, the work is not run at all. If the delegate throws, the binding is cleared and
        /// the work runs inline, the same as when nothing is bound, and the result is false.
        /// </summary>
        public static bool Post(Action work)
        {
            if (work == null)
            {
                return false;
            }

            // Reads the field once without the lock; a stale null only costs an extra TryResolve,
            // which rechecks under the lock.
            var post = _post;
            if (post == null && !_resolvedOnce)
            {
                TryResolve();
                post = _post;
            }

            if (post != null)
            {
                try
                {
                    if (post(work))
                    {
                        return true;
                    }

                    return false;
                }
                catch
                {
                    lock (_gate)
                    {
                        _post = null;
                        _resolvedOnce = false;
                    }
                }
            }

            try
            {
                // Inline fallback; any exception from the work is logged at debug level and
                // swallowed.
                work();
            }
            catch (Exception ex)
            {
                Logging.Debug("GameThread inline fallback threw: " + ex.Message, nameof(GameThread));
            }

            return false;
        }

        public static bool IsMarshalAvailable => _post != null;

        private static void TryResolve()
        {
            lock (_gate)
            {
                // A second check inside the lock, because another thread may have bound the
                // delegate while this one waited.
                if (_post != null)
                {
                    return;
                }

                try
                {
                    var asm = Functions.GetAllUserPlugins()
                        .FirstOrDefault(a => a.GetName().Name.Equals(AssemblyName, StringComparison.OrdinalIgnoreCase));

                    if (asm == null)
                    {
                        return;
                    }

                    var type = asm.GetType(TypeFullName, throwOnError: false, ignoreCase: false);
                    if (type == null)
                    {
                        _resolvedOnce = true;
                        return;
                    }

                    var method = type.GetMethod(MethodName,
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                        null, new[] { typeof(Action) }, null);

                    // The method must take exactly one Action and return bool, or the delegate
                    // cast below would fail.
                    if (method == null || method.ReturnType != typeof(bool))
                    {
                        _resolvedOnce = true;
                        Logging.Info("EltaRen present but PostToGameThread seam missing (older MDT) — native marshaling falls back to inline.", nameof(GameThread));
                        return;
                    }

                    _post = (Func<Action, bool>)Delegate.CreateDelegate(typeof(Func<Action, bool>), method);
                    _resolvedOnce = true;
                    Logging.Info("Game-thread marshal bound to EltaRen — NexusDispatch native calls now serialize onto the MainLoop thread.", nameof(GameThread));
                }
                catch (Exception ex)
                {
                    Logging.Warning("GameThread.TryResolve threw: " + ex.Message, nameof(GameThread));
                }
            }
        }
    }
}
