using NexusDispatch.Handlers;
using Rage;

namespace NexusDispatch.UI.StatusRenderers
{
    /// <summary>
    /// One renderer per <see cref="StatusUIStyle"/>.
    /// </summary>
    internal interface IStatusUIRenderer
    {
        /// <summary>
        /// Anchor and scale are fixed when Build is called; Refresh and Draw are then called on the
        /// built layout.
        /// </summary>
        void Build(int anchorX, int anchorY, float scale);
        void Refresh(StatusUIState state);
        void Draw();
    }
}
