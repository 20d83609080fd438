/*
 * Lists ten backup unit kinds; with no explicit values, they number 0 (LocalPatrol) to 9 (Tow) in
 * declared order.
 */
using LSPD_First_Response.Mod.API;
using NexusDispatch.ExternalFunctions;
using NexusDispatch.Util;
using NexusDispatch.Staging;
using NexusDispatch.Voip;
using NexusDispatch.Handlers;
using Rage;
using IPT.Common;
        
namespace NexusDispatch.Handlers
{
    public enum BackupUnit
    {
        LocalPatrol,
        Ambulance,
        Coroner,
        Fire,
        Animal,
        K9,
        SWAT,
        NOOSE,
        Female,
        Tow
    }
}
