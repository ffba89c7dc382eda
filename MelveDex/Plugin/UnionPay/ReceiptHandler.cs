/*
 * Reads the terminal's receipt text file, decoded as GB2312, and turns its lines into domain
 * Receipt objects. GetReceipt splits the tail of the file into a merchant copy and a customer
 * copy. GetZReport wraps every line as one report receipt. GetTraceId searches the file for a
 * transaction id and returns part of a nearby line. Each method rereads the file from the same
 * fixed path on every call, so results reflect whatever the terminal last wrote there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using MelveDex.Domain;
using MelveDex.Domain.EFT;

namespace MelveDex.Plugin.UnionPay
{
    internal class ReceiptHandler
    {
        /// <summary>
        /// Returns the copy asked for by type. Merchant and Customer get their slices, and any
        /// other type gets an empty Receipt. A read failure is logged as a warning and also returns
        /// an empty Receipt instead of throwing.
        /// </summary>
        public static Receipt GetReceipt(ReceiptType type)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines("C:\\MelveDex\\gmc\\receipt.txt", Encoding.GetEncoding("gb2312"));
            }
            catch
            {
                PluginLogger.Log(LoggingLevel.Warning, "Unable to read receipt.txt at C:\\MelveDex\\gmc Please check if the location is correct");

                // Return empty receipt to avoid NullReferenceException
                return new Receipt();
            }

            var merchantReceipt = new Receipt(ReceiptType.Merchant);
            merchantReceipt.Lines = new List<ReceiptLine>();

            var customerReceipt = new Receipt(ReceiptType.Customer);
            customerReceipt.Lines = new List<ReceiptLine>();

            try
            {
                // The last 64 lines hold the two copies, and the block of up to 32 lines before
                // the final 32 is the merchant copy. With a 100-line file, merchant gets indexes
                // 36 to 67. With 40 lines, Math.Max clamps the start to 0 and merchant gets
                // indexes 0 to 7.
                for (int i = Math.Max(0, lines.Length - 64); i < lines.Length - 32; i++)
                {
                    var line = new ReceiptLine();
                    line.Line = lines[i];
                    merchantReceipt.Lines.Add(line);
                }

                // The final 32 lines are the customer copy, indexes 68 to 99 in the 100-line
                // example. A file with fewer than 32 lines starts this loop below zero, and the
                // resulting exception becomes the ParseError thrown below.
                for (int i = lines.Length - 32; i < lines.Length; i++)
                {
                    var line = new ReceiptLine();
                    line.Line = lines[i];
                    customerReceipt.Lines.Add(line);
                }
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Failed to get the receipt in GMC/receipt.txt.\n" + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.ParseError, "Could not parse the response from the terminal", e);
            }

            if (type == ReceiptType.Customer)
            {
                return customerReceipt;
            }
            else if (type == ReceiptType.Merchant)
            {
                return merchantReceipt;
            }

            // Reached for ReceiptType values other than Customer and Merchant, such as Report.
            return new Receipt();
        }

        /// <summary>
        /// Unlike GetReceipt, this copies every line of the file in order into a single Report
        /// receipt. A read failure yields a response holding an empty Receipt rather than an
        /// exception.
        /// </summary>
        public static ReportResponse GetZReport()
        {
            string[] lines;
            var response = new ReportResponse();
            try
            {
                lines = File.ReadAllLines("C:\\MelveDex\\gmc\\receipt.txt", Encoding.GetEncoding("gb2312"));
            }
            catch
            {
                PluginLogger.Log(LoggingLevel.Warning, "Unable to read receipt.txt at C:\\MelveDex\\gmc Please check if the location is correct");
                response.Receipt = new Receipt();
                return response;
            }

            var receipt = new Receipt(ReceiptType.Report);
            receipt.Lines = new List<ReceiptLine>();

            try
            {
                foreach (var l in lines)
                {
                    var line = new ReceiptLine();
                    line.Line = l;
                    receipt.Lines.Add(line);
                }

                response.Receipt = receipt;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Unable to parse data in receipt.txt, e.message: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.ZReportFailed, "Could not parse the response from the terminal", e);
            }

            return response;
        }

        /// <summary>
        /// Unlike the other two readers, a missing or unreadable file throws ReceiptFileNotFound
        /// here instead of returning an empty value.
        /// </summary>
        public static string GetTraceId(string eftTransactionId)
        {
            string[] lines;

            try
            {
                lines = File.ReadAllLines("C:\\MelveDex\\gmc\\receipt.txt", Encoding.GetEncoding("gb2312"));
            }
            catch
            {
                PluginLogger.Log(LoggingLevel.Error, "Unable to read receipt.txt at C:\\MelveDex\\gmc Please check if the location is correct");
                throw new EFTException(EFTException.EFTErrorCode.ReceiptFileNotFound,
                    "Unable to read receipt.txt at C:\\MelveDex\\gmc Please check if the location is correct");
            }

            // Scans from the top and stops at the first line containing the id. The result is the
            // last six characters of the line two above it. If no line matches,
            // TransactionWithIdsNotFound is thrown after logging.
            for (int i = 0; i < lines.Length; i++)
            {
                // Trace Id is 2 lines above the line containing the TransactionId
                if (lines[i].Contains(eftTransactionId))
                {
                    var t = lines[i - 2];
                    return t.Substring(t.Length - 6);
                }
            }

            PluginLogger.Log(LoggingLevel.Error, "Unable to find the transaction with the EFTTransaction ID: " + eftTransactionId);
            throw new EFTException(EFTException.EFTErrorCode.TransactionWithIdsNotFound, "Transaction not found");
        }
    }
}
