/*
 * Carries the masked card data and the voice-approval value from a stop-list request.
 */
namespace MelveDex.Plugin.Nets.Standard.ComBridge
{
    public class VoiceApproval
    {
        public string MaskedCardData { get; set; }
        public int VoiceApprovalRequested { get; set; }
    }
}
