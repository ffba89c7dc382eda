/*
 * Turns a plain-text receipt from the terminal into Receipt line lists, either whole or cut into
 * its merchant or customer part. It then reads the currency and transaction type back from those
 * lines. Rows are split on "\r\n" only, and empty rows are kept.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Core;

namespace MelveDex.Plugin.Worldpay.Standard.WorldpayResponse
{
    internal class ReceiptParser
    {
        #region Constructor

        public ReceiptParser()
        {
        }

        #endregion

        #region Public methods

        public Receipt CreateReceipt(ReceiptType type, string plainTextReceipt, bool mandatory)
        {
            Receipt receipt = new Receipt(type, mandatory);
            
            foreach (var row in plainTextReceipt.Split(new string[] { "\r\n" }, System.StringSplitOptions.None))
            {
                if (row.Contains("MERCHANT:") || row.Contains("CUSTOMER:"))
                {
                    // Both markers are exactly nine characters long, so removing the first nine
                    // characters strips the marker when it starts the row.
                    string s = row.Remove(0, 9);
                    receipt.Lines.Add(new ReceiptLine() { Line = s });
                }
                else
                {
                    receipt.Lines.Add(new ReceiptLine() { Line = row });
                }
            }

            return receipt;
        }

        public Receipt CreateReceiptMerchantRecipt(string plainTextReceipt, bool mandatory)
        {
            Receipt receipt = new Receipt(ReceiptType.MerchantReceipt, mandatory);


            foreach (var row in plainTextReceipt.Split(new string[] { "\r\n" }, System.StringSplitOptions.None))
            {
                if (row.Contains("MERCHANT:"))
                {
                    string s = row.Remove(0, 9);
                    receipt.Lines.Add(new ReceiptLine() { Line = s });
                }
                else if(row.Contains("CUSTOMER:"))
                {
                    // The merchant copy stops where the customer part begins, so every row from
                    // the first "CUSTOMER:" row on is left out.
                    return receipt;
                }
                else
                {
                    receipt.Lines.Add(new ReceiptLine() { Line = row });
                }
            }

            return receipt;
        }

        public Receipt CreateReceiptCustomerRecipt(string plainTextReceipt, bool mandatory)
        {
            Receipt receipt = new Receipt(ReceiptType.CustomerReceipt, mandatory);

            foreach (var row in plainTextReceipt.Split(new string[] { "\r\n" }, System.StringSplitOptions.None))
            {
                if (row.Contains("CUSTOMER:"))
                {
                    // Clearing on each "CUSTOMER:" row discards everything before it, leaving only
                    // the lines from the last such row on. If no row has the marker, the whole
                    // text is kept.
                    receipt.Lines.Clear();
                    string s = row.Remove(0, 9);
                    receipt.Lines.Add(new ReceiptLine() { Line = s });
                }
                else
                {
                    receipt.Lines.Add(new ReceiptLine() { Line = row });
                }
            }

            return receipt;
        }

        public CurrencyCode GetCurrencyCodeFromReceipt(Receipt receipt)
        {
            // The greedy .* anchors the match on the last TOTAL in a row and then captures the
            // upper-case letters after it. For example, "TOTAL GBP 12.50" gives "GBP".
            const string regularExpression = ".*TOTAL\\s*([A-Z]*)";

            foreach (var row in receipt.Lines)
            {
                foreach (Match match in Regex.Matches(row.Line, regularExpression))
                {
                    // Only the first match is used. A successful lookup returns its code, while a
                    // failed lookup logs a warning and returns Unkown without trying later rows.
                    try
                    {
                        return CurrencyCodeService.Instance.GetCurrencyCode(match.Groups[1].Value);
                    }
                    catch
                    {
                        PluginLogger.Log(LoggingLevel.Warning, "could not parse receipt to get currency code");
                        return CurrencyCode.Unkown;
                    }
                }
            }
            return CurrencyCode.Unkown;
        }

        public TransactionType GetTransactionTypeFromReceipt(Receipt receipt)
        {
            foreach (var row in receipt.Lines)
            {
                // The first row naming SALE or REFUND decides the result, and SALE is checked
                // first within a row.
                if (row.Line.IndexOf("SALE") >= 0)
                {
                    return TransactionType.Authorize;
                }
                else if (row.Line.IndexOf("REFUND") >= 0)
                {
                    return TransactionType.Refund;
                }
            }

            return TransactionType.NotAssigned;
        }
        #endregion
    }
}
