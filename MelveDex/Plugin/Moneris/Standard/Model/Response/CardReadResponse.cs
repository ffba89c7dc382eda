/*
 * Holds a card-read reply whose receipt extends the shared base receipt with three encrypted track
 * strings.
 */
namespace MelveDex.Plugin.Moneris.Standard.Model.Response
{
    public class CardReadResponse
    {
        public CardReadResponseReceipt Receipt { get; set; }
    }
    public class CardReadResponseReceipt : MonerisBaseResponseReceipt
    {
        public string EncryptedTrack1 { get; set; }
        public string EncryptedTrack2 { get; set; }
        public string EncryptedTrack3 { get; set; }
    }
}
