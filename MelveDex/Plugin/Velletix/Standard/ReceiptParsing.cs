/*
 * Copies each line of a terminal receipt into a new MelveDex receipt of the given type, splitting
 * any line longer than the width into consecutive pieces.
 */
using System.Collections.Generic;
using MelveDex.Domain.EFT;
using MelveDex.Plugin.Velletix.Standard.VelletixService;

namespace MelveDex.Plugin.Velletix.Standard
{
    /// <summary>
    /// Turns a receipt of the terminal into a MelveDex receipt, each line cut to the receipt width.
    /// </summary>
    internal static class ReceiptParsing
    {
        internal static Receipt ProcessReceipt(ReceiptPrintData receipt, int receiptWidth, ReceiptType receiptType)
        {
            var result = new Receipt(receiptType);
            foreach (var line in receipt.ReceiptData?.ReceiptLines ?? new string[0])
            {
                var text = line ?? string.Empty;
                // The do-while adds at least one line even for a null or empty input line, so
                // blank lines survive; a width of zero or less turns splitting off.
                do
                {
                    // For example, width 10 and a 25-character line give parts of 10, 10 and 5
                    // characters.
                    var part = receiptWidth > 0 && text.Length > receiptWidth ? text.Substring(0, receiptWidth) : text;
                    result.Lines.Add(new ReceiptLine() { Line = part });
                    text = text.Substring(part.Length);
                } while (text.Length > 0);
            }

            return result;
        }
    }
}
