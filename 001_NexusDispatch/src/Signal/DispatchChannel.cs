/*
 * Declares four dispatch channels, numbered 0 (LosSantos) to 3 (Statewide) in declared order.
 */
using System.Collections.Concurrent;
using System.Media;
using System.Windows.Forms;
using System.Xml.Serialization;
using LSPD_First_Response.Mod.API;
using NexusDispatch.Handlers;
using NexusDispatch.Util;
using Rage;

namespace NexusDispatch.Signal
{
    internal enum DispatchChannel { LosSantos, BlaineCounty, FortZancudo, Statewide }
}
