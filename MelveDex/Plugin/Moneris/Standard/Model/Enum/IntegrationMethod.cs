/*
 * Selects whether AppendIntegrationMethod adds postback and polling fields to requests.
 */
using System;

namespace MelveDex.Plugin.Moneris.Standard.Model.Enum
{
    public enum IntegrationMethod
    {
        Postback,
        Polling,
        Both
    }
}
