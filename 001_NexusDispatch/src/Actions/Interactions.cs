/*
 * Holds menu callbacks. Cancel_Checks, Copy, No, Normal and Yes have empty bodies. Taser requests
 * Code 3 backup, either as an offer or directly, depending on config. TicketNumber reads out a
 * random ticket number after a copy.
 */
using System;
using NexusDispatch.Handlers;
using NexusDispatch.Util;
using Rage;
using NexusDispatch.ExternalFunctions;

namespace NexusDispatch.Actions
{
    /// <summary>
    /// Menu-option callbacks. The names here are the action keys referenced by menu XML.
    /// </summary>
    public static class Interactions
    {
        private static System.Random random = new System.Random();

        public static void Cancel_Checks()
        {
        }

        public static void Copy()
        {
        }

        public static void No()
        {
        }

        public static void Normal()
        {
        }

        public static void Taser()
        {
            if (ConfigHandler.OfferBackupTaser)
            {
                DispatchHandler.OfferBackup(DispatchHandler.BackupRequestType.Code3, 1000, "copy_offer_backup");
            }
            else
            {
                Backup.Code3();
            }
        }

        public static void TicketNumber()
        {
            // These sleeps block the calling fiber: 500 ms before the copy, then 4000 ms before
            // the number.
            GameFiber.Sleep(500);
            DispatchHandler.Copy();
            GameFiber.Sleep(4000);
            string format = "D4";
            // Next(1, 10000) gives 1..9999 and D4 pads the result to four digits, so 7 becomes
            // "0007" and "0000" never appears.
            string number = random.Next(1, 10000).ToString(format);
            SoundHandler.PlayAlphanumeric(number, true);
            IPT.Common.API.Notifications.DispatchMessage("Ticket #" + number);
        }


        public static void Yes()
        {
        }
    }
}
