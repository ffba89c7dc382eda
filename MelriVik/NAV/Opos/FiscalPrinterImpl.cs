namespace MelriVik.NAV.Opos {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    using MelriVik.NAV.Posoph;

    /// <summary>
    /// This holds one sales line from the XML. Amounts are in currency units, before scaling for
    /// the printer.
    /// </summary>
    internal class SalesEntry {
        public string Description;
        public decimal Price;
        public string Unit;
        public decimal Quantity;
        public decimal NetAmount;
        public decimal VatAmount;
        public int VatInfo;
        public decimal LineDiscountAmount;
        public string PreLine;
        public string PostLine;
        }

    internal class PaymentEntry {
        public decimal AmountTendered;
        public bool ChangeLine;
        public string TenderType;
        public TenderFunction TenderFunction;
        public string TenderID;
        }

    internal class DeclarationEntry {
        public string TenderType;
        public TenderFunction TenderFunction;
        public string TenderID;
        public decimal AmountTendered;
        }

    internal enum TenderFunction {
        Normal,
        Card,
        Check,
        Customer,
        TenderRemoveFloat,
        Coupons,
        Voucher,
        Member
        }

    /// <summary>
    /// Sends XML transactions to a fiscal printer.
    /// </summary>
    public class FiscalPrinterImpl : IFiscalPrinterImpl {
        private IFiscalPrinter     m_printer;
        private string             m_lastError;

        private Dictionary<int, double>        m_vatTable;

        /// <summary>
        /// Initializes the Implementation class.
        /// </summary>
        /// <param name="fiscalPrinter">Pointer to the IFiscalPrinter Interface object.</param>
        /// <returns>true=success, false=fail</returns>
        public bool SetFiscalPrinter(IFiscalPrinter fiscalPrinter) {
            this.m_printer = fiscalPrinter;
            return true;
            }

        public bool SetVatTable(Dictionary<int, double> vatTable) {
            this.m_vatTable = vatTable;
            return true;
            }

        /// <summary>
        /// Return the last internal error as a string.
        /// </summary>
        /// <returns>Last Error String</returns>
        public string GetLastError() {
            return this.m_lastError;
            }

        /// <summary>
        /// Resets the printer
        /// </summary>
        /// <returns>true when success ; otherwise false</returns>       
        public bool ResetPrinter() {
            // The printer's failure is reported as false and m_lastError is left unchanged.
            if(!m_printer.ResetPrinter())
                return false;
            return true;
            }

        /// <summary>
        /// Prints a sale to the fiscal printer
        /// </summary>
        /// <param name="xml">Contents of the slip to be printed as XML</param>
        /// <returns>true when success ; otherwise false</returns>       
        public bool PrintSale(byte[] xml) {
            m_lastError = "";

            XmlElement root;
            if (!OpenXml(out root, xml))
                return false;

            // Is the document empty?
            if (root == null) {
                m_lastError = "Transaction Element not found in XML";
                return false;
                }

            // Fetch the Sales Entries and the payment entries
            List<SalesEntry> salesEntries = new List<SalesEntry>();
            List<PaymentEntry> paymentEntries = new List<PaymentEntry>();

            // TransactionTotals
            decimal GrossAmount;
            GrossAmount = 0;
            int currencyInfo = 0;
            bool ReturnSale = false;
            try {
                GrossAmount = XmlConvert.ToDecimal(root.Attributes["GrossAmount"].Value);
                // These attributes are read only to make sure they exist and parse; a missing or
                // malformed one throws and fails the whole call before anything is sent to the
                // printer.
                XmlConvert.ToDecimal(root.Attributes["DiscountAmount"].Value);
                XmlConvert.ToDecimal(root.Attributes["TotalDiscount"].Value);
                XmlConvert.ToDecimal(root.Attributes["Payment"].Value);
                currencyInfo = XmlConvert.ToInt32(root.Attributes["CurrencyInfo"].Value);
                ReturnSale = XmlConvert.ToBoolean(root.Attributes["ReturnSale"].Value);

                // Loop through XML tags
                foreach (XmlNode node in root) {
                    if(node.Name.Equals("SalesEntry")) {
                        SalesEntry sl = new SalesEntry();
                        sl.Description = Convert.ToString(node.Attributes["Description"].Value);
                        sl.Price = XmlConvert.ToDecimal(node.Attributes["Price"].Value);
                        sl.Unit = Convert.ToString(node.Attributes["Unit"].Value);
                        sl.Quantity = XmlConvert.ToDecimal(node.Attributes["Quantity"].Value);
                        sl.NetAmount = XmlConvert.ToDecimal(node.Attributes["NetAmount"].Value);
                        sl.VatAmount = XmlConvert.ToDecimal(node.Attributes["VatAmount"].Value);
                        sl.VatInfo = XmlConvert.ToInt32(node.Attributes["VatInfo"].Value);
                        sl.LineDiscountAmount = XmlConvert.ToDecimal(node.Attributes["DiscountAmount"].Value);
                        sl.PreLine = Convert.ToString(node.Attributes["PreLine"].Value);
                        sl.PostLine = Convert.ToString(node.Attributes["PostLine"].Value);
                        salesEntries.Add(sl);
                        }
                    else if(node.Name.Equals("PaymentEntry")) {
                        PaymentEntry pay = new PaymentEntry();
                        pay.AmountTendered = XmlConvert.ToDecimal(node.Attributes["AmountTendered"].Value);
                        pay.ChangeLine = XmlConvert.ToBoolean(node.Attributes["ChangeLine"].Value);

                        // there is a Tendertype element in the XML
                        XmlNode innerNode = node.FirstChild;
                        if (innerNode != null) {
                            pay.TenderType = Convert.ToString(innerNode.Attributes["Code"].Value);
                            pay.TenderFunction = (TenderFunction) XmlConvert.ToInt32(innerNode.Attributes["TenderFunction"].Value);
                            pay.TenderID = Convert.ToString(innerNode.Attributes["FiscalID"].Value);
                            }
                        paymentEntries.Add(pay);
                        }
                    }
                }
            catch (XmlException ex) {
                m_lastError = "XML Error: " + ex.Message;
                return false;
                }
            catch (Exception ex) {
                m_lastError = "Unexpected Error: " + ex.Message;
                return false;
                }

            // The XML is parsed completely before the printer is touched, so bad input never
            // leaves a receipt half open.
            if(!InitPrinter(currencyInfo, (int) LSOPOSPOSConstantsDLL.FPTR_RT_SALES))
                return false;

            // Calculate amount multiplier - used to prepare "integer" values for the printer
            int tmpAmt;
            tmpAmt = 1;
            for(int i = 0; i < this.m_printer.AmountDecimalPlaces; i++)
                tmpAmt *= 10;

            // Calculate quantity multiplier - used to prepare "integer" values for the printer
            int tmpQuantity;
            // Quantities get their own scale from QuantityDecimalPlaces; with 3 places a quantity
            // of 1.5 becomes 1500, and the cast to int drops any finer fraction.
            tmpQuantity = 1;
            for(int i = 0; i < this.m_printer.QuantityDecimalPlaces; i++)
                tmpQuantity *= 10;

            // Send the sales entries to the printer.
            foreach(SalesEntry s in salesEntries) {
                if(this.m_printer.CapPostPreLine) {
                    this.m_printer.PreLine = s.PreLine;
                    this.m_printer.PostLine = s.PostLine;
                    }

                // Return lines are sent as refunds of the absolute line total (net plus VAT), so
                // quantity, unit price and line discount are not sent for them; no adjustment line
                // follows.
                if(ReturnSale) {
                    if(!this.m_printer.PrintRecRefund(s.Description,
                        Math.Abs(s.VatAmount + s.NetAmount) * tmpAmt,
                        s.VatInfo))
                        return false;
                    continue;
                    }

                // Item amount is without any discounts. We calculate this discounts after.
                if(!this.m_printer.PrintRecItem(
                    s.Description,
                    (Math.Abs(s.VatAmount + s.NetAmount) + s.LineDiscountAmount) * tmpAmt,
                    (int) (Math.Abs(s.Quantity) * tmpQuantity),
                    s.VatInfo,
                    s.Price * tmpAmt,
                    s.Unit))
                    return false;

                // Item Discounts - first discount will get number 1.
                if(s.LineDiscountAmount != 0 &&
                  !this.m_printer.PrintRecItemAdjustment(
                  (int) LSOPOSPOSConstantsDLL.FPTR_AT_AMOUNT_DISCOUNT,
                  "",
                  s.LineDiscountAmount * tmpAmt,
                  s.VatInfo))
                    return false;
                }

            // The receipt total is sent as the negated GrossAmount, so a positive gross amount
            // from the XML reaches the printer as a negative total.
            decimal Amount = GrossAmount * -1;

            // Send the payments to the printer
            foreach(PaymentEntry pay in paymentEntries) {
                // Change lines and zero tenders are skipped, so only real tenders produce total
                // lines. A tender's fiscal ID takes precedence over its code when it is present.
                if(pay.AmountTendered != 0 && pay.ChangeLine == false) {
                    if(!this.m_printer.PrintRecTotal(
                        Amount * tmpAmt,
                        pay.AmountTendered * tmpAmt,
                        string.IsNullOrEmpty(pay.TenderID) ? pay.TenderType : pay.TenderID)) { // Used instead of: GetPaymentPayment
                        return false;
                        }
                    }
                }

            // Send the end fiscal receipt message
            return (this.m_printer.EndFiscalReceipt(false));
            }

        /// <summary>
        /// Prints a return to the fiscal printer
        /// </summary>											
        /// <param name="xml">Contents of the slip to be printed as XML</param>
        /// <returns>true when success ; otherwise false</returns>                                           
        public bool PrintReturn(byte[] xml) {
            // Returns use the same path as sales; the ReturnSale attribute in the XML picks the
            // refund branch.
            return PrintSale(xml);
            }

        /// <summary>
        /// Prints a Z-Report to the fiscal printer
        /// </summary>											
        /// <returns>true when success ; otherwise false</returns>
        public bool PrintZReport() {
            return this.m_printer.PrintZReport();
            }

        /// <summary>
        /// Prints an X-Report to the fiscal printer
        /// </summary>											
        /// <returns>true when success ; otherwise false</returns>
        public bool PrintXReport() {
            return this.m_printer.PrintXReport();
            }

        /// <summary>
        /// Float/Lost Cash
        /// </summary>            
        /// <param name="xml">Contents of the slip to be printed as XML</param>
        /// <returns>true when success ; otherwise false</returns>
        public bool PrintFloatEntry(byte[] xml) {        
            return PrintAddRemoveTender(xml, (int) LSOPOSPOSConstantsDLL.FPTR_RT_CASH_IN);
            }

        /// <summary>
        /// Remove Cash
        /// </summary>
        /// <param name="xml">Contents of the slip to be printed as XML</param>
        /// <returns>true when success ; otherwise false</returns>
        public bool PrintRemoveTender(byte[] xml) {
            return PrintAddRemoveTender(xml, (int) LSOPOSPOSConstantsDLL.FPTR_RT_CASH_OUT);
            }

        /// <summary>
        /// Declare the payment of the entire tenders in the system
        /// </summary>
        /// <param name="xml">Contents of the slip to be printed as XML</param>
        /// <returns>true when success ; otherwise false</returns>
        public bool PrintTenderDecl(byte[] xml) {
            m_lastError = "";

            XmlElement root;
            if(!OpenXml(out root, xml))
                return false;

            // Is the document empty?
            if(root == null) {
                m_lastError = "Transaction Element not found in XML";
                return false;
                }

            // Fetch the declaration entries
            List<DeclarationEntry> DeclEntries = new List<DeclarationEntry>();

            try {
                // Loop through XML tags
                foreach(XmlNode node in root) {
                    if(node.Name.Equals("DeclarationEntry")) {
                        DeclarationEntry dcl = new DeclarationEntry();
                        dcl.AmountTendered = XmlConvert.ToDecimal(node.Attributes["AmountTendered"].Value);

                        // there is a Tendertype element in the XML
                        XmlNode innerNode = node.FirstChild;
                        if(innerNode != null) {
                            dcl.TenderType = Convert.ToString(innerNode.Attributes["Code"].Value);
                            dcl.TenderFunction = (TenderFunction) XmlConvert.ToInt32(innerNode.Attributes["TenderFunction"].Value);
                            dcl.TenderID = Convert.ToString(innerNode.Attributes["FiscalID"].Value);
                            }

                        DeclEntries.Add(dcl);
                        }
                    }
                }
            catch(XmlException ex) {
                m_lastError = "XML Error: " + ex.Message;
                return false;
                }
            catch(Exception ex) {
                m_lastError = "Unexpected Error: " + ex.Message;
                return false;
                }

            // Will get information about the printer
            if(!this.m_printer.ClearError())
                return false;

            if(!this.m_printer.DeviceEnabled &&
                !this.m_printer.EnableDevice())
                return false;

            // First get the total amount
            decimal Amount;
            Amount = 0;

            string tenderid = "";

            // Only Normal tenders are counted. The first non-empty fiscal ID or code among them
            // names the tender for the whole declaration.
            foreach(DeclarationEntry dcl in DeclEntries) {
                if(dcl.TenderFunction == TenderFunction.Normal) {
                    Amount += dcl.AmountTendered;

                    // Use the first tender type
                    if(string.IsNullOrEmpty(tenderid))
                        tenderid = string.IsNullOrEmpty(dcl.TenderID) ?
                            dcl.TenderType : dcl.TenderID;
                    }
                }

            // Calculate amount multiplier - used to prepare "integer" values for the printer
            int tmpAmt;
            tmpAmt = 1;
            for(int i = 0; i < this.m_printer.AmountDecimalPlaces; i++)
                tmpAmt *= 10;

            // If 0 do nothing
            if(Amount == 0)
                return true;

            // Set Receipt Type
            if(Amount < 0) {
                this.m_printer.FiscalReceiptType = (int)LSOPOSPOSConstantsDLL.FPTR_RT_CASH_IN;
                }
            else {
                this.m_printer.FiscalReceiptType = (int)LSOPOSPOSConstantsDLL.FPTR_RT_CASH_OUT;
                }

            // Check for Printer Errors
            if(this.m_printer.GetLastErrorNo() > 0)
                return false;

            // Start receipt
            if(!this.m_printer.BeginFiscalReceipt(true))
                return false;

            decimal tenderamount = Math.Abs(Amount) * tmpAmt;

            // Print the tender line
            if(!this.m_printer.PrintRecCash(tenderamount))
                return false;

            // Print the Total line
            if(!this.m_printer.PrintRecTotal(tenderamount, tenderamount, tenderid))
                return false;

            // End fiscal receipt for float
            if(!this.m_printer.EndFiscalReceipt(false))
                return false;

            return true;
            }

        #region Private Members

        /// <summary>
        /// Opens an XML Document
        /// </summary>
        /// <param name="root">XMLElement reference for transaction node</param>
        /// <param name="xml">The xml document</param>
        /// <returns>true = success</returns>
        private bool OpenXml(out XmlElement root, byte[] xml) {
            try {
                // Only XmlException is caught here; a null byte array throws out of this method to
                // the caller.
                MemoryStream st = new MemoryStream(xml);
                XmlDocument xmltrans = new XmlDocument();
                // With no resolver, external entities and DTDs that point to other resources are
                // not fetched while loading.
                xmltrans.XmlResolver = null;
                xmltrans.Load(st);

                root = xmltrans.DocumentElement;
                // Is the document empty?
                if(root == null) {
                    m_lastError = "Root Element not found in XML";
                    return false;
                    }
                }
            catch(XmlException e) {
                m_lastError = e.Message;
                root = null;
                return false;
                }
            return true;
            }

        /// <summary>
        /// Initializes and checks the printer - will open a fiscal receipt
        /// </summary>
        /// <param name="CurrencyInfo">Currency of the document</param>
        /// <returns>true = success</returns>
        private bool InitPrinter(int CurrencyInfo, int receiptType) {
            // Will get information about the printer
            if(!this.m_printer.ClearError())
                return false;

            if(!this.m_printer.DeviceEnabled &&
                !this.m_printer.EnableDevice())
                return false;

            // Load VatTable and currency. Only if day is not opened
            if(!this.m_printer.DayOpened) {
                // Set Currency
                if(this.m_printer.CapSetCurrency &&
                  !this.m_printer.SetCurrency(CurrencyInfo))
                    return false;

                // VatTable has to be sent before the receipt is opened!
                if(this.m_printer.CapHasVatTable &&
                    this.m_printer.CapSetVatTable &&
                    this.m_vatTable != null) {
                    foreach(int n in m_vatTable.Keys) {
                        // Each rate is sent as a string using the current culture, so the decimal
                        // separator depends on the thread culture.
                        if(!this.m_printer.SetVatValue(n, m_vatTable[n].ToString()))
                            return false;
                        }

                    // Rates are first staged one at a time, then committed together with
                    // SetVatTable.
                    if(!this.m_printer.SetVatTable())
                        return false;
                    }
                }

            // Set Receipt Type
            this.m_printer.FiscalReceiptType = receiptType;

            // Check for Printer Errors
            if(this.m_printer.GetLastErrorNo() > 0)
                return false;

            // Start receipt
            return this.m_printer.BeginFiscalReceipt(true);
            }

        /// <summary>
        /// Used to match PrintFloatEntry and PrintRemoveTender since they are difference only in 2 calls.
        /// </summary>
        /// <param name="xml">The xml document</param>
        /// <param name="receiptType">receipttype</param>
        /// <returns>true = success</returns>
        private bool PrintAddRemoveTender(byte[] xml, int receiptType) {
            m_lastError = "";

            XmlElement root;
            if(!OpenXml(out root, xml))
                return false;

            // Is the document empty?
            if(root == null) {
                m_lastError = "Transaction Element not found in XML";
                return false;
                }

            // Fetch the payment entries
            List<PaymentEntry> paymentEntries = new List<PaymentEntry>();

            // TransactionTotals
            int currencyInfo = 0;
            try {
                currencyInfo = XmlConvert.ToInt32(root.Attributes["CurrencyInfo"].Value);

                // Loop through XML tags
                foreach(XmlNode node in root) {
                    if(node.Name.Equals("PaymentEntry")) {
                        PaymentEntry pay = new PaymentEntry();
                        pay.AmountTendered = XmlConvert.ToDecimal(node.Attributes["AmountTendered"].Value);
                        pay.ChangeLine = XmlConvert.ToBoolean(node.Attributes["ChangeLine"].Value);

                        // there is a Tendertype element in the XML
                        XmlNode innerNode = node.FirstChild;
                        if(innerNode != null) {
                            pay.TenderType = Convert.ToString(innerNode.Attributes["Code"].Value);
                            pay.TenderFunction = (TenderFunction) XmlConvert.ToInt32(innerNode.Attributes["TenderFunction"].Value);
                            pay.TenderID = Convert.ToString(innerNode.Attributes["FiscalID"].Value);
                            }
                        paymentEntries.Add(pay);
                        }
                    }
                }
            catch(XmlException ex) {
                m_lastError = "XML Error: " + ex.Message;
                return false;
                }
            catch(Exception ex) {
                m_lastError = "Unexpected Error: " + ex.Message;
                return false;
                }

            if (!InitPrinter(currencyInfo, receiptType))
                return false;

            // Calculate amount multiplier - used to prepare "integer" values for the printer
            int tmpAmt;
            tmpAmt = 1;
            for (int i = 0; i < this.m_printer.AmountDecimalPlaces; i++)
                tmpAmt *= 10;

            // Calculate quantity multiplier - used to prepare "integer" values for the printer
            int tmpQuantity;
            tmpQuantity = 1;
            for (int i = 0; i < this.m_printer.QuantityDecimalPlaces; i++)
                tmpQuantity *= 10;

            // Send the payments to the printer
            foreach (PaymentEntry pay in paymentEntries) {
                // Only entries whose tender function is TenderRemoveFloat are printed. Every other
                // payment in the document is ignored, whether cash is being added or removed.
                if (pay.AmountTendered != 0 && pay.TenderFunction == TenderFunction.TenderRemoveFloat) {

                    // AmountTendered is negative. Convert absolute value.
                    decimal Amount = Math.Abs(pay.AmountTendered * tmpAmt);

                    if (!this.m_printer.PrintRecCash(Amount)) {
                        return false;
                        }

                    if (!this.m_printer.PrintRecTotal(Amount, Amount,
                            string.IsNullOrEmpty(pay.TenderID) ? pay.TenderType : pay.TenderID)) { // Used instead of: GetPaymentPayment
                        return false;
                    }
                }
            }

            // Send the end fiscal receipt message
            return (this.m_printer.EndFiscalReceipt(false));
            }

        /// <summary>
        /// Switches the printer into training mode when supported.
        /// </summary>
        /// <returns>true when training mode is active ; otherwise false</returns>
        public bool BeginTrainingMode() {
            if(!this.m_printer.CapTrainingMode) {
                this.m_lastError = "TrainingMode not Supported (CapTrainingMode = FALSE)";
                return false;
                }

            // Asking for training mode when it is already active counts as success and is not sent
            // to the device again.
            if(this.m_printer.TrainingModeActive)
                return true;

            return this.m_printer.BeginTraining();
            }

        /// <summary>
        /// Switches the printer out of training mode when supported.
        /// </summary>
        /// <returns>true when training mode is inactive ; otherwise false</returns>

        public bool EndTrainingMode() {
            if(!this.m_printer.CapTrainingMode) {
                this.m_lastError = "TrainingMode not Supported (CapTrainingMode = FALSE)";
                return false;
                }

            // Ending training mode when it is not active counts as success.
            if(!this.m_printer.TrainingModeActive)
                return true;

            return this.m_printer.EndTraining();
            }

        /// <summary>
        /// NOT IMPLEMENTED.
        /// </summary>
        /// <returns>Currently only returns true</returns>
        public bool ExecuteFunction(int lineType, byte[] xml) {
            // This does nothing and always reports success, whatever the line type or XML.
            return true;
            }

        #endregion
        }
    }
