/*
 * Static event hub: each Fire method writes a debug log line, then raises its matching event with
 * the given arguments. If nothing is subscribed, the call only logs. Handlers run synchronously on
 * the caller's thread, in subscription order.
 */
using LSPD_First_Response.Mod.API;
using Rage;

namespace NexusDispatch.API
{
    internal static class Events
    {
        internal delegate void ActionEventHandler(string action);
        /// <summary>
        /// The action names the hotkey binding, and isPressed tells whether it went down (true) or
        /// up (false).
        /// </summary>
        internal delegate void KeyChangeEventHandler(string action, bool isPressed);
        internal delegate void ListenChangeEventHandler(bool isListening);
        /// <summary>
        /// Carries the LSPDFR pursuit handle along with whether that pursuit is now active.
        /// </summary>
        internal delegate void PursuitChangeEventHandler(LHandle pursuit, bool isActive);
        internal delegate void RadioCheckEventHandler();
        internal delegate void TargetChangeEventHandler(Vehicle vehicle);

        internal static event ActionEventHandler OnAction;
        internal static event ListenChangeEventHandler OnListenChange;
        internal static event KeyChangeEventHandler OnKeyChange;
        internal static event PursuitChangeEventHandler OnPursuitChange;
        internal static event RadioCheckEventHandler OnRadioCheck;
        internal static event TargetChangeEventHandler OnTargetChange;

        internal static void FireActionEvent(string action)
        {
            Util.Logging.Debug("firing action event, action = " + action, "Events");

            // Copying the delegate to a local before the null check means a handler removed on
            // another thread between the check and the call cannot leave a null to invoke. The
            // same copy-then-check step is repeated in every Fire method below.
            var a = OnAction;
            if (a != null)
                a(action);
        }

        internal static void FireKeyPressChangeEvent(string action, bool isPressed)
        {
            Util.Logging.Debug(string.Format("firing key press change event, hotkey action = {0}  isPressed = {1}", action, isPressed), "Events");

            var a = OnKeyChange;
            if (a != null)
                a(action, isPressed);
        }

        internal static void FireListenChangeEvent(bool isListening)
        {
            Util.Logging.Debug(string.Format("firing listen change event, isListening = {0}", isListening), "Events");

            var a = OnListenChange;
            if (a != null)
                a(isListening);
        }

        internal static void FirePursuitChangeEvent(LHandle pursuit, bool isActive)
        {
            Util.Logging.Debug(string.Format("firing pursuit change event, isActive = {0}", isActive), "Events");

            var a = OnPursuitChange;
            if (a != null)
                a(pursuit, isActive);
        }

        internal static void FireRadioCheckEvent()
        {
            Util.Logging.Debug("firing radio check event", "Events");

            var a = OnRadioCheck;
            if (a != null)
                a();
        }

        internal static void FireTargetChangeEvent(Vehicle vehicle)
        {
            Util.Logging.Debug("firing target change event", "Events");

            var a = OnTargetChange;
            if (a != null)
                a(vehicle);
        }
    }
}
