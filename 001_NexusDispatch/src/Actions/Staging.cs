/*
 * Maps staging menu actions onto StagingHandler. Each of the seven Stage methods passes one
 * StagedUnitType to Stage, and each of the seven Bring methods passes the same type to BringIn.
 * The last two methods call BringAllIn and CancelAll with no type. No logic lives here beyond
 * picking the unit type.
 */
using NexusDispatch.Handlers;
using NexusDispatch.Staging;
using NexusDispatch.Util;
using Rage;

namespace NexusDispatch.Actions
{
    /// <summary>
    /// The Stage and Bring methods pair up by unit type, so a new type needs one method of each
    /// plus a StagedUnitType value.
    /// </summary>
    public static class Staging
    {
        public static void StageEms()
        {
            StagingHandler.Stage(StagedUnitType.EMS);
        }

        public static void StageFire()
        {
            StagingHandler.Stage(StagedUnitType.Fire);
        }

        public static void StageTow()
        {
            StagingHandler.Stage(StagedUnitType.Tow);
        }

        public static void StageCoroner()
        {
            StagingHandler.Stage(StagedUnitType.Coroner);
        }

        public static void StageSwat()
        {
            StagingHandler.Stage(StagedUnitType.SWAT);
        }

        public static void StageK9()
        {
            StagingHandler.Stage(StagedUnitType.K9);
        }

        public static void StageCode3()
        {
            StagingHandler.Stage(StagedUnitType.Code3);
        }

        public static void BringEms()
        {
            StagingHandler.BringIn(StagedUnitType.EMS);
        }

        public static void BringFire()
        {
            StagingHandler.BringIn(StagedUnitType.Fire);
        }

        public static void BringTow()
        {
            StagingHandler.BringIn(StagedUnitType.Tow);
        }

        public static void BringCoroner()
        {
            StagingHandler.BringIn(StagedUnitType.Coroner);
        }

        public static void BringSwat()
        {
            StagingHandler.BringIn(StagedUnitType.SWAT);
        }

        public static void BringK9()
        {
            StagingHandler.BringIn(StagedUnitType.K9);
        }

        public static void BringCode3()
        {
            StagingHandler.BringIn(StagedUnitType.Code3);
        }

        /// <summary>
        /// Brings in every staged unit through one handler call rather than by walking the Bring
        /// methods.
        /// </summary>
        public static void BringAllStaged()
        {
            StagingHandler.BringAllIn();
        }

        public static void CancelStaging()
        {
            StagingHandler.CancelAll();
        }
    }
}
