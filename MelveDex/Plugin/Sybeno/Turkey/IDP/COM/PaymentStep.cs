/*
 * Lists the payment stages: Start to WaitStepInfo take 0–3, and End is fixed at 65535.
 */
namespace MelveDex.Plugin.Sybeno.Turkey.IDP.COM
{
    internal enum PaymentStep
    {
        Start,
        WaitBankSelection,
        WaitBilgiSorguResponse,
        WaitStepInfo,
        End = 65535
    }
}
