/*
 * The licence state that goes with update requests: read from what is stored (no server call)
 * before the first request, so the server offers the build for this edition.
 */
using System;
using Services.Definitions;
using Services.Interfaces;

namespace Services.AppUpdate
{
    public static class UpdateSecurity
    {
        /// <summary>"pro" or "free" once read; null before.</summary>
        public static string Edition { get; private set; }

        public static void ReadLicenseBeforeFirstRequest(ILog logger)
        {
            RegistrationResponseTypes status;
            try
            {
                status = new SubscriptionUtils().getRegistrationStatus("", false);
            }
            catch (Exception e)
            {
                logger?.Warning("[Update] licence could not be read", e);
                status = RegistrationResponseTypes.Unknown;
            }
            Edition = status == RegistrationResponseTypes.RegisteredPaid ? "pro" : "free";
            UpdateDecision.Log(logger, "licence read before the update request: " + status);
        }
    }
}
