/*
 * Exposes UltimateBackup's backup requests and one cop check by calling its static API through
 * reflection. EnsureResolved finds the assembly among LSPDFR's loaded user plugins and then the
 * API type. ResolveMethod looks up each public static method by exact parameter types and memoizes
 * the result, including lookups that found nothing. Call, Call1Bool and Call2Bool fix the
 * signature as no parameters, one bool or two bools. They throw NotSupportedException when the
 * method cannot be found, and they log and swallow anything thrown during invocation, access
 * violations included. IsUltimateBackupCop turns every failure into false, and some wrappers pick
 * the method by checking LSPDFR's current pullover or pursuit.
 */
using LSPD_First_Response.Mod.API;
using NexusDispatch.Util;
using Rage;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security;

namespace NexusDispatch.ExternalFunctions
{
    /// <summary>
    /// Reflection bridge to UltimateBackup.API.Functions, resolved through the plugins LSPDFR has loaded.
    /// On a missing plugin or method the calls throw NotSupportedException.
    /// </summary>
    internal static class UltimateBackupFunctions
    {
        private const string AssemblyName = "UltimateBackup";
        private const string TypeFullName = "UltimateBackup.API.Functions";

        private static Type _funcsType;
        /// <summary>
        /// Flipped to true before the search, so a resolution that failed or threw is not retried;
        /// later calls find _funcsType still null.
        /// </summary>
        private static bool _resolved;

        /// <summary>
        /// Concurrent map keyed by signature text; null values record methods that were not found,
        /// so the warning and the reflection lookup happen once per signature.
        /// </summary>
        private static readonly ConcurrentDictionary<string, MethodInfo> _cache = new ConcurrentDictionary<string, MethodInfo>();

        private static void EnsureResolved()
        {
            if (_resolved) return;
            _resolved = true;

            try
            {
                // Searches only the assemblies LSPDFR reports as loaded user plugins, comparing
                // simple names case-insensitively.
                var asm = Functions.GetAllUserPlugins()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, AssemblyName, StringComparison.OrdinalIgnoreCase));

                if (asm == null)
                {
                    Logging.Debug($"{AssemblyName} assembly not loaded — calls will throw NotSupported", AssemblyName);
                    return;
                }

                // Matched as a namespace-qualified, case-sensitive name; throwOnError false makes
                // a missing type come back as null instead of an exception.
                _funcsType = asm.GetType(TypeFullName, throwOnError: false);
                if (_funcsType == null)
                {
                    Logging.Warning($"{AssemblyName} loaded but {TypeFullName} type missing — API drift?", AssemblyName);
                    return;
                }

                Logging.Info($"{AssemblyName} API resolved", AssemblyName);
            }
            catch (Exception ex)
            {
                Logging.Error($"{AssemblyName} resolve threw: {ex.Message}", AssemblyName, ex);
            }
        }

        private static MethodInfo ResolveMethod(string name, params Type[] paramTypes)
        {
            EnsureResolved();
            if (_funcsType == null) return null;

            // Example: Call2Bool("callK9Backup", ...) produces the key
            // callK9Backup(Boolean,Boolean).
            string key = name + "(" + string.Join(",", paramTypes.Select(t => t.Name)) + ")";

            if (_cache.TryGetValue(key, out var cached)) return cached;

            // Exact-match lookup: a method whose parameter types differ from paramTypes, such as
            // an int where a bool is given, is not found and yields null.
            var m = _funcsType.GetMethod(
                name,
                BindingFlags.Public | BindingFlags.Static,
                binder: null,
                types: paramTypes,
                modifiers: null);

            if (m == null)
                Logging.Warning($"{AssemblyName}.{key} not found via reflection", AssemblyName);

            // TryAdd leaves an existing entry in place if another thread cached the same key
            // first.
            _cache.TryAdd(key, m);
            return m;
        }

        /// <summary>No-arg call. Throws NotSupportedException if plugin/method missing.</summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private static void Call(string methodName)
        {
            EnsureResolved();
            // No types are passed, so paramTypes is empty and only a parameterless overload
            // matches; the cache key ends in ().
            var method = ResolveMethod(methodName);
            if (method == null) throw new NotSupportedException($"{AssemblyName}.{methodName}() unavailable");

            try
            {
                Logging.Info($"calling {AssemblyName}: {methodName}", AssemblyName);
                method.Invoke(null, null);
            }
            catch (TargetInvocationException tie)
            {
                // The plugin's own exception is the inner one; the wrapper itself is logged only
                // when there is no inner exception.
                var inner = tie.InnerException ?? tie;
                Logging.Error($"{AssemblyName}.{methodName} threw: {inner.Message}", AssemblyName, inner);
            }
            catch (AccessViolationException)
            {
                Logging.Error($"{AssemblyName}.{methodName} AV — swallowed by HCSE", AssemblyName, null);
            }
            catch (Exception ex)
            {
                Logging.Error($"{AssemblyName}.{methodName} invocation failed: {ex.Message}", AssemblyName, ex);
            }
        }

        /// <summary>Call with a single <c>bool</c> argument (e.g. group or panic-button backup).</summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private static void Call1Bool(string methodName, bool arg)
        {
            EnsureResolved();
            // The parameter type is given explicitly here, unlike the StopThePed bridge, which
            // infers it from the argument values.
            var method = ResolveMethod(methodName, new[] { typeof(bool) });
            if (method == null) throw new NotSupportedException($"{AssemblyName}.{methodName}(bool) unavailable");

            try
            {
                Logging.Info($"calling {AssemblyName}: {methodName} with parameter: {arg}", AssemblyName);
                method.Invoke(null, new object[] { arg });
            }
            catch (TargetInvocationException tie)
            {
                var inner = tie.InnerException ?? tie;
                Logging.Error($"{AssemblyName}.{methodName} threw: {inner.Message}", AssemblyName, inner);
            }
            catch (AccessViolationException)
            {
                Logging.Error($"{AssemblyName}.{methodName} AV — swallowed by HCSE", AssemblyName, null);
            }
            catch (Exception ex)
            {
                Logging.Error($"{AssemblyName}.{methodName} invocation failed: {ex.Message}", AssemblyName, ex);
            }
        }

        /// <summary>Call with two <c>bool</c> arguments (e.g. Code-2 / Code-3 backup, SWAT).</summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private static void Call2Bool(string methodName, bool arg1, bool arg2)
        {
            EnsureResolved();
            var method = ResolveMethod(methodName, new[] { typeof(bool), typeof(bool) });
            if (method == null) throw new NotSupportedException($"{AssemblyName}.{methodName}(bool,bool) unavailable");

            try
            {
                Logging.Info($"calling {AssemblyName}: {methodName} with parameters: {arg1} {arg2}", AssemblyName);
                method.Invoke(null, new object[] { arg1, arg2 });
            }
            catch (TargetInvocationException tie)
            {
                var inner = tie.InnerException ?? tie;
                Logging.Error($"{AssemblyName}.{methodName} threw: {inner.Message}", AssemblyName, inner);
            }
            catch (AccessViolationException)
            {
                Logging.Error($"{AssemblyName}.{methodName} AV — swallowed by HCSE", AssemblyName, null);
            }
            catch (Exception ex)
            {
                Logging.Error($"{AssemblyName}.{methodName} invocation failed: {ex.Message}", AssemblyName, ex);
            }
        }

        /// <summary>Read-only predicate: whether UltimateBackup controls the given cop.</summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static bool IsUltimateBackupCop(Ped ped)
        {
            // A null ped returns before any reflection, so this check does not trigger plugin
            // resolution.
            if (ped == null) return false;

            EnsureResolved();
            if (_funcsType == null) return false;

            // Looked up with Rage's Ped as the parameter type, so the plugin method must take
            // exactly that type.
            var method = ResolveMethod("isUltimateBackupCop", new[] { typeof(Ped) });
            if (method == null) return false;

            try
            {
                object result = method.Invoke(null, new object[] { ped });
                // Only a boxed true counts; a null or non-bool result reads as false.
                return result is bool b && b;
            }
            catch (TargetInvocationException tie)
            {
                var inner = tie.InnerException ?? tie;
                // Failures are logged at Debug rather than Error and reported as false, so callers
                // cannot tell a missing plugin from a ped that is not an UltimateBackup cop.
                Logging.Debug($"{AssemblyName}.isUltimateBackupCop threw: {inner.Message}", AssemblyName);
                return false;
            }
            catch (AccessViolationException)
            {
                return false;
            }
            catch (Exception ex)
            {
                Logging.Debug($"{AssemblyName}.isUltimateBackupCop invocation failed: {ex.Message}", AssemblyName);
                return false;
            }
        }

        public static void CallFemaleBackup()       => Call2Bool("callFemaleBackup", false, false);
        public static void CallFireDepartment()     => Call("callFireDepartment");
        /// <summary>
        /// Identical to GroupBackup below; both pass false.
        /// </summary>
        public static void CallGroupBackup()        => Call1Bool("callGroupBackup", false);
        public static void CallK9Backup()           => Call2Bool("callK9Backup", false, false);
        public static void Code2()
        {
            // With a pullover active, Code 2 becomes a traffic-stop backup request; otherwise a
            // plain Code 2 request is made.
            if (Functions.GetCurrentPullover() != null)
                Call2Bool("callTrafficStopBackup", false, false);
            else
                Call2Bool("callCode2Backup", false, false);
        }
        /// <summary>
        /// Same method as the Code 2 fallback, but with the second argument set to true.
        /// </summary>
        public static void Code2State()             => Call2Bool("callCode2Backup", false, true);
        public static void Code3()
        {
            // Checked in order: an active pullover takes precedence over a pursuit, and the Code 3
            // request is used only when neither exists.
            if (Functions.GetCurrentPullover() != null)
                Call2Bool("callFelonyStopBackup", false, false);
            else if (Functions.GetActivePursuit() != null)
                Call2Bool("callPursuitBackup", false, false);
            else
                Call2Bool("callCode3Backup", false, false);
        }
        public static void Code3State()             => Call2Bool("callCode3Backup", false, true);
        public static void Dismiss()                => Call("dismissAllBackupUnits");
        public static void EMS()                    => Call("callAmbulance");
        public static void FelonyStopBackup()       => Call2Bool("callFelonyStopBackup", false, false);
        public static void GroupBackup()            => Call1Bool("callGroupBackup", false);
        /// <summary>
        /// Calls the same method as SWAT, differing only in the second argument.
        /// </summary>
        public static void NOOSE()                  => Call2Bool("callCode3SwatBackup", false, true);
        public static void Panic()                  => Call1Bool("callPanicButtonBackup", false);
        public static void Roadblock()              => Call("callRoadBlockBackup");
        public static void SpikeStrips()            => Call("callSpikeStripsBackup");
        public static void SWAT()                   => Call2Bool("callCode3SwatBackup", false, false);
        public static void TrafficStopBackup()      => Call2Bool("callTrafficStopBackup", false, false);
    }
}
