using RAGENativeUI;
using RAGENativeUI.Elements;

namespace NexusDispatch.UI
{
}
