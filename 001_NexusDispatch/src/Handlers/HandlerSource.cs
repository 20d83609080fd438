using NexusDispatch.Util;

namespace NexusDispatch.Handlers
{
    /// <summary>
    /// Identifies the executing plugin.
    /// </summary>
    internal enum HandlerSource
    {
        /// <summary>
        /// The plugin currently acting as the source.
        /// </summary>
        NexusDispatch,
        BejoIjo,
        PolicingRedefined,
    }

}
