/*
 * Exposes the SignalR hub that clients reach as hardwareHub. Its one method passes a raw print
 * request to the shared printing context and returns that context's response.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using MelriVik.NAV.Opos.Objects;
using System;

namespace EvleTra {
    [HubName("hardwareHub")]
    public class HardwareHub : Hub {

        private readonly PrintingApplicationContext _printingContext;

        /// <summary>
        /// Hubs built through this constructor all use the process-wide printing context singleton.
        /// </summary>
        public HardwareHub() : this(PrintingApplicationContext.Instance) {
        }

        public HardwareHub(PrintingApplicationContext context) {
            _printingContext = context;
        }

        public PrinterResponse PrintRaw(PrinterRequest request) {
            if (request == null) {
                throw new Exception("Request object is null.");
            }

            return _printingContext.PrintRaw(request);
        }
    }
}
