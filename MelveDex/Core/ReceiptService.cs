using MelveDex.Domain.EFT;

namespace MelveDex.Core
{
    /// <summary>Lays out receipt lines and tells which receipts must be printed.</summary>
    public static class ReceiptService
    {
        /// <summary>A line of the given width with the left text at its start, the centre text in its middle and the right text at its end.</summary>
        public static string AlignLine(string left, string centre, string right, int width)
        {
            left = left ?? ""; centre = centre ?? ""; right = right ?? "";
            var line = new char[width];
            for (int i = 0; i < width; i++) line[i] = ' ';
            void Put(string text, int at) { for (int i = 0; i < text.Length && at + i < width; i++) if (at + i >= 0) line[at + i] = text[i]; }
            Put(left, 0);
            Put(centre, (width - centre.Length) / 2);
            Put(right, width - right.Length);
            return new string(line);
        }

        /// <summary>Adds a line with the label at its start and the value at its end, and the line to the receipt's text.</summary>
        public static Receipt AlignLineAndCreateLine(string label, string value, int width, Receipt receipt, ref string text)
        {
            CreateLine(AlignLine(label, "", value, width), ref receipt, ref text);
            return receipt;
        }

        public static void CreateLine(string line, ref Receipt receipt, ref string text)
        {
            receipt.Lines.Add(new ReceiptLine { Line = line });
            text += line + "\n";
        }

        /// <summary>Adds the text as lines of at most the given width.</summary>
        public static void CreateLine(string line, ref Receipt receipt, ref string text, int width)
        {
            for (int at = 0; at < line.Length || at == 0; at += width)
                CreateLine(line.Substring(at, System.Math.Min(width, line.Length - at)), ref receipt, ref text);
        }

        /// <summary>The customer must get the receipt of an approved transaction.</summary>
        public static bool CheckIfMandatoryToPrintCustomerReceipt(TransactionResponse response) =>
            response.AuthorizationStatus == AuthorizationStatus.Approved;

        /// <summary>The merchant must keep the receipt of a transaction the cardholder signed for.</summary>
        public static bool CheckIfMandatoryToPrintMerchantReceipt(TransactionResponse response) =>
            response.AuthorizationStatus == AuthorizationStatus.Approved && response.VerificationMethod == EFTVerificationMethod.Signature;
    }
}
