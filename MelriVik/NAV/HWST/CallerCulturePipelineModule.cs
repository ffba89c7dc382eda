using System;
using System.Threading;
using System.Globalization;
using Microsoft.AspNet.SignalR.Hubs;

namespace MelriVik.NAV.HWST
{
    // This interface will set language depending on the headers in an incoming request.
    internal class CallerCulturePipelineModule : HubPipelineModule
    {
        // Default language.
        string language = "en";

        // Constructor.
        public CallerCulturePipelineModule(string language)
        {
            // A null or empty argument keeps the "en" default.
            if (!string.IsNullOrEmpty(language)) { this.language = language; };
        }

        // Invoked before socket requests reach the hub. 
        protected override bool OnBeforeIncoming(IHubIncomingInvokerContext context)
        {
            // Set language and culture.
            try
            {
                // Every incoming call gets the one language set at construction; request headers
                // are not read here. An unknown culture name throws, which falls through to the
                // English fallback.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(language);
                Thread.CurrentThread.CurrentCulture = new CultureInfo(language);
            }
            catch (Exception)
            {
                // This resets both cultures to "en", so the thread never keeps a culture from an
                // earlier call.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en");
            }

            return base.OnBeforeIncoming(context);
        }
    }
}
