using System.Net.NetworkInformation;
using System.Windows.Forms;
using NexusDispatch.Util;
using NexusDispatch.Voip;
using NexusDispatch.ExternalFunctions;
using NexusDispatch.Handlers;
using Rage;
using RAGENativeUI;
using RAGENativeUI.Elements;
using IPT.Common;
using IPT.Common.Handlers;
using NexusDispatch.API;

namespace NexusDispatch.UI
{
}
