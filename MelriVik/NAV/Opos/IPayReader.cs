/*
 * A single read call on a payment device, pairing an EFTReaderRequest with an EFTReaderResponse.
 */
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.Opos
{
    public interface IPayReader
    {
        EFTReaderResponse Read(EFTReaderRequest request);
    }
}
