/*
 * Logs SignalR hub traffic at trace level: each incoming call with its arguments and result, each
 * outgoing client call, and each incoming error with its exception. Before logging, arguments and
 * results go through FilterArg, which replaces the value of every sensitive setting in an EFT
 * configuration with asterisks. Other values are logged unchanged.
 */
using MelriVik.NAV.Opos.Objects;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelriVik.NAV.HWST
{
    public class HubLogging : HubPipelineModule
    {

        protected override object OnAfterIncoming(object result, IHubIncomingInvokerContext context)
        {
            var newResult = FilterArg(result);
            Log.Instance.Trace(GetMethodString(context) + ": {Value2}", FilterMessage(context.Args), newResult);
            // The masked copy is only logged; the unfiltered result is what goes back to the
            // caller.
            return base.OnAfterIncoming(result, context);
        }

        protected override bool OnBeforeOutgoing(IHubOutgoingInvokerContext context)
        {
            Log.Instance.Trace(GetHubName(context.Invocation.Hub) + "|" + context.Invocation.Method + "({Value1})", FilterMessage(context.Invocation.Args));
            return base.OnBeforeOutgoing(context);
        }

        protected override void OnIncomingError(ExceptionContext exceptionContext, IHubIncomingInvokerContext invokerContext)
        {
            Log.Instance.Error(GetMethodString(invokerContext), FilterMessage(invokerContext.Args));
            Log.Instance.Error(exceptionContext.Error);
            base.OnIncomingError(exceptionContext, invokerContext);
        }

        /// <summary>
        /// Builds a text such as "EFTHub|Purchase({Value1})" from the last dot-separated part of
        /// the hub string and the method name.
        /// </summary>
        private static string GetMethodString(IHubIncomingInvokerContext context) => GetHubName(context.Hub.ToString()) + "|" + context.MethodDescriptor.Name + "({Value1})";

        // Lazy way to get just the name of type, for a better log
        private static string GetHubName(string hub) => hub.Split('.').Last();

        private static List<Object> FilterMessage(IEnumerable<Object> args)
        {
            try
            {
                List<Object> list = new List<Object>();
                list.AddRange(args);
                // If copying or filtering throws, a warning is logged and an empty list is
                // returned, so a failure here only drops the arguments from the log line.
                return list.Select(FilterArg).ToList();
            }
            catch (Exception)
            {
                Log.Instance.Warn("Failed to filter message");
                return new List<Object>();
            }
        }

        private static Object FilterArg(Object arg)
        {
            EFTConfig eftConfig;
            switch (arg)
            {
                case EFTConfig o:
                    eftConfig = o.Clone();
                    break;

                case JObject jObject:
                    // A JSON argument counts as an EFT config only when its DeviceType property is
                    // the string "EFT". Any other JObject, including one without DeviceType, is
                    // returned as is.
                    if ((string)jObject["DeviceType"] != "EFT")
                        return arg;

                    eftConfig = ((EFTConfig)jObject.ToObject(typeof(EFTConfig))).Clone();
                    break;

                default:
                    return arg;
            }

            // Masking is done on the object Clone returns, so each sensitive setting shows in the
            // log as ten asterisks.
            foreach (Setting setting in eftConfig.Settings.Where(setting => setting.SensitiveData))
            {
                setting.Value = "**********";
            }

            return eftConfig;
        }
    }
}
