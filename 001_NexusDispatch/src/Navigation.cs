/*
 * Six navigation inputs as an internal enum, numbered 0 (Back) to 5 (Up) in declared order.
 */
using Rage;
using LSPD_First_Response.Mod.API;
using NexusDispatch.Actions;
using NexusDispatch.Handlers;
using NexusDispatch.ExternalFunctions;

namespace NexusDispatch
{
    internal enum Navigation
    {
        Back,
        Down,
        Left,
        Right,
        Select,
        Up
    }
}
