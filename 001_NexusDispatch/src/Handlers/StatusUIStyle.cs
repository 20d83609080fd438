/*
 * Names four status display styles; with no explicit values, Card is 0 and DispatchCard is 3, so
 * any stored number depends on this order.
 */
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Xml.Serialization;
using IPT.Common;
using IPT.Common.API;
using LSPD_First_Response.Mod.API;
using NexusDispatch.Util;
using NexusDispatch.Voip;
using NexusDispatch.ExternalFunctions;
using Rage;
using RAGENativeUI;
using RAGENativeUI.Elements;
using NexusDispatch.UI.StatusRenderers;

namespace NexusDispatch.Handlers
{
    public enum StatusUIStyle
    {
        Card,
        Modern,
        Banner,
        DispatchCard
    }
}
