/*
 * Calls the StopThePed plugin's static API by reflection, with no compile-time reference to it.
 * Each public wrapper passes a method name and arguments to Call. Call builds a signature from the
 * arguments' runtime types, gets the MethodInfo through ResolveMethod and invokes it statically.
 * ResolveMethod first runs EnsureResolved, which finds the assembly among LSPDFR's loaded user
 * plugins and then the API type. It then memoizes each lookup by name and signature. A method that
 * cannot be found raises NotSupportedException to the caller, while exceptions thrown during the
 * invocation are logged and swallowed.
 */
using NexusDispatch.Util;
using LSPD_First_Response.Mod.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace NexusDispatch.ExternalFunctions
{
    internal static class StopThePedFunctions
    {
        private const string AssemblyName = "StopThePed";
        private const string TypeFullName = "StopThePed.API.Functions";
        private static Type _funcsType;
        /// <summary>
        /// Set before the lookup runs, so resolution is tried once per process; a plugin absent at
        /// the first call is not searched for again.
        /// </summary>
        private static bool _resolved;
        /// <summary>
        /// Keyed by name plus parameter type names; lookups that found nothing are stored as null,
        /// so the warning is logged once and reflection is not repeated.
        /// </summary>
        private static readonly Dictionary<string, MethodInfo> _cache = new Dictionary<string, MethodInfo>();

        private static void EnsureResolved()
        {
            if (_resolved) return;
            _resolved = true;
            try
            {
                var asm = Functions.GetAllUserPlugins()
                    .FirstOrDefault(a => a.GetName().Name.Equals(AssemblyName, StringComparison.OrdinalIgnoreCase));
                if (asm == null)
                {
                    Logging.Debug($"{AssemblyName} assembly not loaded — calls will throw NotSupported", AssemblyName);
                    return;
                }
                _funcsType = asm.GetType(TypeFullName, throwOnError: false, ignoreCase: false);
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
            // For PedCheck the key is requestDispatchPedCheck(Boolean); a call with no arguments
            // gives a key such as callTowService().
            string key = name + "(" + string.Join(",", paramTypes.Select(t => t.Name)) + ")";
            if (_cache.TryGetValue(key, out var cached)) return cached;
            var m = _funcsType.GetMethod(
                name,
                BindingFlags.Public | BindingFlags.Static,
                binder: null,
                types: paramTypes,
                modifiers: null);
            if (m == null)
                Logging.Warning($"{AssemblyName}.{key} not found via reflection", AssemblyName);
            _cache[key] = m;
            return m;
        }

        private static void Call(string methodName, params object[] args)
        {
            EnsureResolved();
            // Parameter types come from the arguments' runtime types: a boxed false matches a bool
            // parameter, and a null argument is matched as object.
            var paramTypes = args.Length == 0 ? System.Type.EmptyTypes : args.Select(a => a?.GetType() ?? typeof(object)).ToArray();
            var method = ResolveMethod(methodName, paramTypes);
            // Only this case reaches the caller; failures inside the invoked method are logged
            // below and not rethrown.
            if (method == null) throw new NotSupportedException($"{AssemblyName}.{methodName} unavailable");
            try
            {
                Logging.Info($"calling StopThePed: {methodName}" + (args.Length > 0 ? $" with {string.Join(",", args)}" : ""), AssemblyName);
                method.Invoke(null, args);
            }
            catch (TargetInvocationException tie)
            {
                // Reflection wraps the plugin's own exception, so the inner one carries the useful
                // message.
                var inner = tie.InnerException ?? tie;
                Logging.Error($"{AssemblyName}.{methodName} threw: {inner.Message}", AssemblyName, inner);
            }
            catch (Exception ex)
            {
                Logging.Error($"{AssemblyName}.{methodName} invocation failed: {ex.Message}", AssemblyName, ex);
            }
        }

        public static void Animal()       => Call("callAnimalControl");
        public static void Coroner()      => Call("callCoroner");
        public static void Insurance()    => Call("callInsuranceService");
        public static void PedCheck()     => Call("requestDispatchPedCheck", false);
        public static void Pit()          => Call("requestPIT");
        public static void PlateCheck()   => Call("requestDispatchVehiclePlateCheck", false);
        public static void Tow()          => Call("callTowService");
        public static void Transport()    => Call("callPoliceTransport");
    }
}
