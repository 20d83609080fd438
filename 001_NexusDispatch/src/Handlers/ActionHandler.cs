/*
 * Loads a name-to-delegate action table from ActionRegistry and later runs named actions on the
 * game thread, gated by a token. Initialize must run first: it copies the registry into _actions
 * and, only on success, creates the Guid that callers must hand back to InvokeAction. An empty
 * registry or an exception returns Guid.Empty and leaves _guid unset, so Initialize can be tried
 * again.
 */
using System;
using System.Collections.Generic;
using NexusDispatch.GrammarStuff;
using NexusDispatch.Util;
using Rage;

namespace NexusDispatch.Handlers
{
    internal class ActionHandler
    {
        /// <summary>
        /// Uses the default string comparer, so lookups in InvokeAction are case-sensitive and
        /// names must match the registry exactly.
        /// </summary>
        private readonly Dictionary<string, Action> _actions = new Dictionary<string, Action>();
        /// <summary>
        /// Stays Guid.Empty until Initialize succeeds; it doubles as the "already initialized" flag
        /// and as the token InvokeAction checks.
        /// </summary>
        private Guid _guid = Guid.Empty;

        internal Dictionary<string, Action> Actions()
        {
            // Returns a new dictionary, so callers cannot add or remove entries in the live table,
            // though the delegates themselves are the same instances.
            return new Dictionary<string, Action>(_actions);
        }

        internal Guid Initialize()
        {
            // Make sure not initialized already
            if (_guid != Guid.Empty)
            {
                Logging.Warning("ActionHandler is already initialized", "ActionHandler");
                // A second call gets Guid.Empty rather than a new token, so the token from the
                // first successful call remains the only valid one.
                return Guid.Empty;
            }

            // Registry-driven. ActionRegistry is the single source of truth.
            // A duplicate name is logged and the later entry wins; any
            // exception surfaces as a clean Initialize failure.
            try
            {
                Logging.Info("initializing...", "ActionHandler");
                int duplicates = 0;
                foreach (var kvp in ActionRegistry.All())
                {
                    if (_actions.ContainsKey(kvp.Key))
                    {
                        Logging.Warning(
                            "duplicate action name in registry: " + kvp.Key + " (later entry overrides)",
                            "ActionHandler");
                        duplicates++;
                    }
                    // Indexer assignment overwrites, so the later entry wins: a registry yielding
                    // "x" twice keeps the second delegate and logs duplicates = 1.
                    _actions[kvp.Key] = kvp.Value;
                }

                // An empty table counts as failure, so no token is issued.
                if (_actions.Count == 0)
                {
                    Logging.Error("action table is empty - ActionRegistry returned no entries", "ActionHandler");
                    Game.DisplayNotification("new_editor", "warningtriangle", "NexusDispatch",
                        "~r~Initialization Error", "Action registry empty. Reinstall the plugin.");
                    return Guid.Empty;
                }

                Logging.Info(
                    $"loaded {_actions.Count} actions" + (duplicates > 0 ? $" ({duplicates} duplicate(s) collapsed)" : ""),
                    "ActionHandler");

                _guid = Guid.NewGuid();
                return _guid;
            }
            catch (Exception ex)
            {
                Game.DisplayNotification("new_editor", "warningtriangle", "NexusDispatch",
                    "~r~Initialization Error", "Could not load actions. See RagePluginHook.log for details.");
                Logging.Error("could not load action registry", "ActionHandler", ex);
                // Entries copied before the exception stay in _actions, but _guid remains empty.
                return Guid.Empty;
            }
        }

        internal void InvokeAction(string name, Guid guid)
        {
            // Only the token returned by a successful Initialize passes this check.
            if (guid != _guid)
            {
                Logging.Error("Invalid invoker source for action " + name, "ActionHandler");
                return;
            }

            if (!_actions.TryGetValue(name, out var action))
            {
                Logging.Warning("action table has no entry for action: " + name, "ActionHandler");
                return;
            }

            Logging.Debug("invoking action: " + name, "ActionHandler");

            // Run the action on the game thread; an exception it throws is
            // logged rather than escaping.
            GameThread.Post(() =>
            {
                try
                {
                    action.Invoke();
                }
                catch (Exception ex)
                {
                    Logging.Error("error executing action " + name + ": " + ex.Message, "ActionHandler", ex);
                }
            });
        }
    }
}
