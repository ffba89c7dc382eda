/*
 * Adds line items to a payment device, or clears them all, through a LineItemRequest.
 */
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.Opos
{
    public interface IPayLineItems
    {
        EFTTransactionResponse AddLineItems(LineItemRequest request);
        EFTTransactionResponse RemoveAllLineItems(LineItemRequest request);
    }

}
