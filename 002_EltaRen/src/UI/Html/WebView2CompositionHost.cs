using EltaRen.Core;

namespace EltaRen.UI.Html
{
    /// <summary>
    /// Composition-mode WebView2 host (the MDT drawn into the game's own frame instead of a
    /// window), the alternative to <see cref="MdtHtmlHost"/>. Start-up never builds it; Main only
    /// shuts it down and switches its input mode, so it is never ready.
    /// </summary>
    internal class WebView2CompositionHost
    {
        /// <summary>True once a composition surface exists; none is ever created.</summary>
        public bool IsReady { get; private set; }

        /// <summary>Routes mouse and keyboard to the composed page.</summary>
        public void EnableInputMode()
        {
            if (IsReady) Log.Info("WebView2CompositionHost: input mode on.");
        }

        /// <summary>Gives mouse and keyboard back to the game.</summary>
        public void DisableInputMode()
        {
            if (IsReady) Log.Info("WebView2CompositionHost: input mode off.");
        }

        /// <summary>Drops the composition surface.</summary>
        public void Shutdown()
        {
            IsReady = false;
            Log.Info("WebView2CompositionHost: shut down.");
        }
    }
}
