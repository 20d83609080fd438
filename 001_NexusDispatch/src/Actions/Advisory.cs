using NexusDispatch.Handlers;
using NexusDispatch.Util;

namespace NexusDispatch.Actions
{
    /// <summary>
    /// Scene advisories from the unit. Each is acknowledged on the scanner, and some make the
    /// matching offer (backup, medical aid, transport) that a later "yes" accepts.
    /// </summary>
    public static class Advisory
    {
        public static void Fight()
        {
            DispatchHandler.OfferBackup(DispatchHandler.BackupRequestType.Fight, 1000, "copy_offer_backup");
        }

        /// <summary>A "yes" to the offer sends the coroner.</summary>
        public static void PersonDeceased()
        {
            DispatchHandler.OfferBackup(DispatchHandler.BackupRequestType.Death, 1000, "medical_aid");
        }

        /// <summary>A "yes" to the offer sends EMS.</summary>
        public static void PersonInjured()
        {
            DispatchHandler.OfferBackup(DispatchHandler.BackupRequestType.Injury, 1000, "medical_aid");
        }

        /// <summary>Starts the priority tone, or stops it when it is already on.</summary>
        public static void PriorityTone()
        {
            if (!ConfigHandler.EnablePriorityTone)
            {
                Logging.Info("priority tone requested but EnablePriorityTone is off", "Advisory");
                DispatchHandler.Copy();
                return;
            }
            if (PriorityToneHandler.IsRunning) PriorityToneHandler.Stop();
            else PriorityToneHandler.Start(500);
        }

        public static void SuspectCustody()
        {
            SoundHandler.Play("suspect_custody");
            if (ConfigHandler.OfferTransportSuspectCustody)
                DispatchHandler.OfferBackup(DispatchHandler.BackupRequestType.Transport, 4000, "attention_offer_transport");
        }

        public static void SuspectLost()
        {
            SoundHandler.Play("suspect_lost");
        }

        public static void Visual()
        {
            DispatchHandler.Copy();
        }
    }
}
