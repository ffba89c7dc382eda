/*
 * Wraps one fiscal device interface from the GMPSmartDLL libraries and drives its receipt
 * transaction. The constructor loads the interface from GMP.XML, or creates the interface, and
 * keeps its handle in CurrentInterface. A sale normally calls StartTransaction, then
 * SetTicketHeader, PrepareItem and SendItems, then optional offers, messages and GetPayment. It
 * ends with PrintTotals and then FinishTransaction. Every transactional call shares the TranHandle
 * and Ticket fields: the device fills or refreshes Ticket through the ref parameters. Close resets
 * both fields, and that reset is how Void and VoidAllItems tell that no transaction is open.
 * Non-zero return codes go through ResponseHandler.CheckForError.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.Sybeno.Turkey.Communication
{
    internal class DAL
    {
        public uint CurrentInterface;
        /// <summary>
        /// Filled by FP3_Start. Zero means no transaction is open, and Close, FinishTransaction,
        /// Void and VoidAllItems all test for that value.
        /// </summary>
        public ulong TranHandle;
        /// <summary>
        /// Holds the device's latest view of the open receipt, because most calls pass it by ref
        /// for the device to refresh. Close sets it to null.
        /// </summary>
        public ST_TICKET Ticket;
        /// <summary>
        /// Passed with its length as the user data argument of FP3_Start.
        /// </summary>
        private readonly byte[] UserData = { 0x74, 0x65, 0x73, 0x74, 0x64, 0x61, 0x74, 0x61 };
        /// <summary>
        /// A 24-byte buffer handed to FP3_Start together with the length 24. StartTransaction
        /// replaces it with a new array before each start.
        /// </summary>
        public byte[] uniqueID = new byte[24];

        /// <summary>
        /// The id is the port name used only when GMP.XML has to be created, for example "COM3"
        /// becomes the port \\.\COM3 in CreateInterface.
        /// </summary>
        public DAL(string id)
        {
            GMPSmartDLL.SetIniFilePath("C:\\MelveDex\\Sybeno\\");
            GMPSmartDLL.SetXmlFilePath("C:\\MelveDex\\Sybeno\\GMP.XML");

            // When the XML is missing, the interface is created from id and the one named "COM1"
            // is then removed unless id itself is "COM1". When the XML exists, only the first of
            // up to five listed handles is used, and the returned count is just logged.
            if (!File.Exists("C:\\MelveDex\\Sybeno\\GMP.XML"))
            {
                PluginLogger.Log(LoggingLevel.Debug, "GMP.XML file does not exist, will be created");
                CreateInterface(id);
                if (id != "COM1")
                {
                    ResponseHandler.CheckForError(GMPSmartDLL.FP3_RemoveInterfaceByID("COM1"));
                }

            }
            else
            {
                PluginLogger.Log(LoggingLevel.Debug, "GMP.XML exists, getting interface");
                uint[] handleArray = new uint[5];
                uint interfaceCount = GMPSmartDLL.FP3_GetInterfaceHandleList(handleArray, (uint)handleArray.Length);
                PluginLogger.Log(LoggingLevel.Debug, "InterfaceCount: "+ interfaceCount);
                CurrentInterface = handleArray[0];
            }

            PluginLogger.Log(LoggingLevel.Debug, "InterfaceHandle: " + CurrentInterface);


            uniqueID = new byte[24];
        }

        /// <summary>
        /// Allocates the arrays the device fills. Tax rates are read first, then departments, and
        /// both calls share nrExisting and nrReturned, so the second call overwrites the first
        /// call's counts. ProcessProperties turns the two filled arrays into the returned string.
        /// </summary>
        public string GetProperties(int nrRequestedDepartment, int nrRequestedTax)
        {
            int nrExisting = 0;
            int nrReturned = 0;
            ST_DEPARTMENT[] stDept = new ST_DEPARTMENT[nrRequestedDepartment];
            ST_TAX_RATE[] stTaxRate = new ST_TAX_RATE[nrRequestedTax];
            for (int i = 0; i < stDept.Length; i++)
            {
                stDept[i] = new ST_DEPARTMENT();
                if (i < nrRequestedTax)
                {
                    stTaxRate[i] = new ST_TAX_RATE();
                }
            }

            ResponseHandler.CheckForError(Json_GMPSmartDLL.FP3_GetTaxRates(CurrentInterface, ref nrExisting, ref nrReturned, ref stTaxRate, nrRequestedTax));
            ResponseHandler.CheckForError(Json_GMPSmartDLL.FP3_GetDepartments(CurrentInterface, ref nrExisting, ref nrReturned, ref stDept, nrRequestedDepartment));
            return ResponseHandler.ProcessProperties(stDept, stTaxRate);
        }

        public void SetProperties(string value, int nrDeptRequested, string password)
        {
            ST_DEPARTMENT[] stDept = RequestHandler.SetDepartmentProperties(value);
            // The count is cast to byte, so a value above 255 wraps, for example 256 becomes 0.
            ResponseHandler.CheckForError(Json_GMPSmartDLL.FP3_SetDepartments(CurrentInterface, ref stDept, (byte)nrDeptRequested, password));
        }

        /// <summary>
        /// Clears uniqueID and Ticket before opening a new transaction, so no data from the
        /// previous receipt carries over. FP3_Start writes the new handle into TranHandle, and the
        /// option-flags call must come after it because it needs that handle. EFTException is
        /// rethrown unchanged and any other exception is wrapped in EngineException with the same
        /// message.
        /// </summary>
        public void StartTransaction()
        {
            ulong OptionFlag = 0x00;
            uniqueID = new byte[24];
            Ticket = new ST_TICKET();

           
            try
            {
                PluginLogger.Log(LoggingLevel.Debug, "Starting transaction request sent to terminal");
                ResponseHandler.CheckForError(GMPSmartDLL.FP3_Start(CurrentInterface,
                    ref TranHandle, 0x00, uniqueID, 24, null,
                    0, UserData, UserData.Length, 10000));
                PluginLogger.Log(LoggingLevel.Debug, "Setting option flags request sent to terminal");
                ResponseHandler.CheckForError(GMPSmartDLL.FP3_OptionFlags(CurrentInterface, TranHandle, ref OptionFlag, 0x00000007, 0, 10000));
            }
            catch(EFTException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new EngineException(ex.Message, ex);
            }
        }

        public void SendCreditNote(ST_Gider_Pusulasi details)
        {
            ResponseHandler.CheckForError(Json_GMPSmartDLL.FP3_SendGiderPusulasi(CurrentInterface, TranHandle, ref details, ref Ticket, 10000));
        }
        public void SetOnlineInvoice(ST_ONLINE_INVIOCE_INFO info)
        {

            //Online invoice setting
            PluginLogger.Log(LoggingLevel.Debug, "Setting online invoice info");
            ResponseHandler.CheckForError(Json_GMPSmartDLL.FP3_SetOnlineInvoice(CurrentInterface, TranHandle, ref info, ref Ticket, 10000));
        }

        public void SetTicketHeader(TTicketType type)
        {
            PluginLogger.Log(LoggingLevel.Debug, "Setting ticket header "+type.ToString() +" request sent to terminal");
            ResponseHandler.CheckForError(GMPSmartDLL.FP3_TicketHeader(CurrentInterface, TranHandle, type, 10000));
        }

        /// <summary>
        /// The print call runs only when a transaction is open and the ticket already has items or
        /// payments. An EFTException with code Cancelled is swallowed, while any other is rethrown.
        /// Close runs in every case through finally.
        /// </summary>
        public void FinishTransaction()
        {
            PluginLogger.Log(LoggingLevel.Debug, "Finishing transaction");

            try
            {
                if (TranHandle != 0 && (Ticket.numberOfItemsInThis > 0 || Ticket.totalNumberOfPayments > 0))
                {
                    PluginLogger.Log(LoggingLevel.Debug, "Print MF request sent to terminal");
                    ResponseHandler.CheckForError(GMPSmartDLL.FP3_PrintMF(CurrentInterface, TranHandle, 10000));
                }
            }
            catch (EFTException ex)
            {
                if (ex.ErrorCode != EFTException.EFTErrorCode.Cancelled)
                    throw ex;
            }
            finally
            {
                Close();
            }
        }

        public void Close()
        {
            PluginLogger.Log(LoggingLevel.Debug, "Close request sent to terminal");
            // The fields are reset only after the close call, and only when both show an open
            // transaction. A second call therefore does nothing.
            if (TranHandle != 0 && (Ticket != null))
            {
                ResponseHandler.CheckForError(GMPSmartDLL.FP3_Close(CurrentInterface, TranHandle, 10000));
                TranHandle = 0;
                Ticket = null;
            }
        }

        /// <summary>
        /// Runs within the open transaction and uses a longer timeout than most calls. The
        /// refreshed Ticket is turned into the response, which is then labelled Purchase.
        /// </summary>
        private TransactionResponse Purchase(ST_PAYMENT_REQUEST req, string transactionId, TenderType tenderType)
        {
            ResponseHandler.CheckForError(Json_GMPSmartDLL.FP3_Payment(CurrentInterface, TranHandle, ref req, ref Ticket, 100000));

            TransactionResponse response = ResponseHandler.ProcessTicket(Ticket, transactionId, tenderType);

            response.TransactionType = TransactionType.Purchase;

            return response;
        }


        /// <summary>
        /// OtherBanking reverses the payment inside the open transaction and reports the first
        /// payment of Ticket as PurchaseReturn. Any other tender uses the banking refund call,
        /// which takes no transaction handle and returns its own payment response, reported as
        /// Refund.
        /// </summary>
        private TransactionResponse Refund(ST_PAYMENT_REQUEST req, string transactionId, TenderType tenderType)
        {
            ST_PAYMENT_RESPONSE stPaymentResponse = new ST_PAYMENT_RESPONSE();
            if (tenderType == TenderType.OtherBanking)
            {
                ResponseHandler.CheckForError(Json_GMPSmartDLL.FP3_ReversePayment(CurrentInterface, TranHandle, ref req, 1, ref Ticket, 100000));
                return ResponseHandler.ProcessPayment(Ticket.stPayment[0], transactionId, TransactionType.PurchaseReturn, tenderType);

            }
            else
            {
                ResponseHandler.CheckForError(Json_GMPSmartDLL.FP3_FunctionBankingRefundExt(CurrentInterface, ref req, ref stPaymentResponse, 100000));
                return ResponseHandler.ProcessPayment(stPaymentResponse, transactionId, TransactionType.Refund, tenderType);

            }
        }

        /// <summary>
        /// With no open transaction, a void falls back to Refund. Otherwise Ticket is first
        /// refreshed by GetTransaction. The payment to void is the first one whose bank payment
        /// stan equals req.stanNo, and its index is what the device's void call expects. If no
        /// payment matches, the method throws WrongData before anything is sent.
        /// </summary>
        private TransactionResponse Void(ST_PAYMENT_REQUEST req, string transactionId, TenderType tenderType)
        {
            if (TranHandle == 0 && Ticket == null)
            {
                return Refund(req, transactionId, tenderType);
            }
            else
            {
                GetTransaction(transactionId);

                int paymentIndex = -1;

                for (int i = 0; i < Ticket.totalNumberOfPayments; ++i)
                {
                    if (Ticket.stPayment[i].stBankPayment?.stan == req.stanNo)
                    {
                        paymentIndex = i;
                        break;
                    }
                }

                if (paymentIndex < 0)
                {
                    PluginLogger.Log(LoggingLevel.Error, "Payment with EFTTransaction = " + req.stanNo + " not found");
                    throw new EFTArgumentException(EFTException.EFTErrorCode.WrongData, ParamName.bankCode, "Payment with EFTTransaction = " + req.stanNo + " not found");
                }

                ResponseHandler.CheckForError(Json_GMPSmartDLL.FP3_VoidPayment(CurrentInterface, TranHandle, (ushort)paymentIndex, ref Ticket, 10000));

                return ResponseHandler.ProcessPayment(Ticket.stPayment[paymentIndex], transactionId, TransactionType.Void, tenderType);
            }
        }

        /// <summary>
        /// Builds the device request once and then branches on transType, casting request to the
        /// matching request class for its TenderType. A prepaid card purchase sets subtypeOfPayment
        /// to 2 and every other tender sets 0. Any other transaction type returns null without a
        /// device call.
        /// </summary>
        public TransactionResponse GetPayment(BaseRequest request, TransactionType transType, string terminalId)
        {
            PluginLogger.Log(LoggingLevel.Debug, "Get Payment request sent to terminal");
            ST_PAYMENT_REQUEST req = RequestHandler.GetPayment(request, transType, terminalId);
            switch (transType)
            {
                case TransactionType.Purchase:
                    PurchaseRequest purcRequest = request as PurchaseRequest;
                    req.subtypeOfPayment = (uint)(purcRequest.TenderType == TenderType.PrepaidCard ? 2 : 0);
                    return Purchase(req, request.TransactionId, purcRequest.TenderType);

                case TransactionType.Refund:
                    RefundRequest refRequest = request as RefundRequest;
                    return Refund(req, request.TransactionId, refRequest.TenderType);

                case TransactionType.Void:
                    VoidRequest voidRequest = request as VoidRequest;
                    return Void(req, request.TransactionId, voidRequest.TenderType);

                default:
                    return null;
            }
        }

        /// <summary>
        /// Refreshes Ticket from the device for the open transaction. Void relies on this before it
        /// searches the payments. The result uses TenderType.None.
        /// </summary>
        public TransactionResponse GetTransaction(string transactionId)
        {
            ResponseHandler.CheckForError(Json_GMPSmartDLL.FP3_GetTicket(CurrentInterface, TranHandle, ref Ticket, 10000));

            return ResponseHandler.ProcessTicket(Ticket, transactionId, TenderType.None);
        }

        /// <summary>
        /// If variables empty then just reprint the last one, else specific reprint
        /// </summary>
        public void Reprint(string ekuNo = "", string fNo = "", string zNo = "", string password = "")
        {
            // Specific mode needs all three numbers. Start and finish use the same Z and F
            // numbers, so for example zNo "12" and fNo "5" select the single receipt Z 12, F 5.
            // Only in this mode is the password set. Convert.ToUInt32 throws for non-numeric text
            // or values out of the uint range.
            ST_FUNCTION_PARAMETERS stParameters = new ST_FUNCTION_PARAMETERS();

            if(!String.IsNullOrEmpty(ekuNo) && !String.IsNullOrEmpty(fNo) && !String.IsNullOrEmpty(zNo))
            {
                stParameters.EKUNo = Convert.ToUInt32(ekuNo);
                stParameters.start.ZNo = Convert.ToUInt32(zNo);
                stParameters.finish.ZNo = Convert.ToUInt32(zNo);

                stParameters.start.FNo = Convert.ToUInt32(fNo);
                stParameters.finish.FNo = Convert.ToUInt32(fNo);

                stParameters.Password.supervisor = password;
            }

            ResponseHandler.CheckForError(Json_GMPSmartDLL.FP3_FunctionReports(CurrentInterface, 19, ref stParameters, 120000));
        }

        /// <summary>
        /// Uses function code 20 with empty parameters, while the overload with arguments uses code
        /// 19.
        /// </summary>
        public void Reprint()
        {
            ST_FUNCTION_PARAMETERS stParameters = new ST_FUNCTION_PARAMETERS();

            ResponseHandler.CheckForError(Json_GMPSmartDLL.FP3_FunctionReports(CurrentInterface, 20, ref stParameters, 120000));
        }

        /// <summary>
        /// Totals and payments are printed first, then the before-MF step, both against the open
        /// transaction. FinishTransaction later issues the MF print itself.
        /// </summary>
        public void PrintTotals()
        {
            PluginLogger.Log(LoggingLevel.Debug, "Print totals and payments request sent to terminal");
            ResponseHandler.CheckForError(GMPSmartDLL.FP3_PrintTotalsAndPayments(CurrentInterface, TranHandle, 10000));

            PluginLogger.Log(LoggingLevel.Debug, "Print before MF request sent to terminal");
            ResponseHandler.CheckForError(GMPSmartDLL.FP3_PrintBeforeMF(CurrentInterface, TranHandle, 10000));
        }


        /// <summary>
        /// Exactly one of two layout bits is chosen by QR, and two more bits are always added. For
        /// example, plain text gives 0x00100000 | 0x2 | 0x10 = 0x00100012. len is the character
        /// count of message.
        /// </summary>
        public void PrintMessage(string message, bool QR = false)
        {
            ST_USER_MESSAGE[] stUserMessage = new ST_USER_MESSAGE[1];

            ulong flag = 0;
            if (QR)
            {
                flag |= 0x00000800;
            }
            else
            {
                flag |= 0x00100000;
            }

            //apply options 
            flag |= 0x00000002;
            flag |= 0x00000010;
            stUserMessage[0] = new ST_USER_MESSAGE { message = message, flag = Convert.ToUInt32(flag), len = (ushort)message.Length };


            ResponseHandler.CheckForError(Json_GMPSmartDLL.FP3_PrintUserMessage_Ex(CurrentInterface, TranHandle, ref stUserMessage, 1, ref Ticket, 10000));
        }

        public Receipt ZReport(string password)
        {
            return Report(password, ReceiptType.ZReport);
        }

        public Receipt XReport(string password)
        {
            return Report(password, ReceiptType.XReport);
        }

        /// <summary>
        /// The supervisor password is the only parameter set. ZReport maps to function code 2 and
        /// XReport to code 3. The returned Receipt carries only the type, not data read back from
        /// the device.
        /// </summary>
        private Receipt Report(string password, ReceiptType type)
        {
            ST_FUNCTION_PARAMETERS stParameters = new ST_FUNCTION_PARAMETERS();
            stParameters.Password.supervisor = password;

            int funcCode = type == ReceiptType.ZReport ? 2 : 3;

            ResponseHandler.CheckForError(Json_GMPSmartDLL.FP3_FunctionReports(CurrentInterface, funcCode, ref stParameters, 120000));

            return new Receipt(type);
        }

        /// <summary>
        /// this function performs pairing with GMP Tablet
        /// </summary>
        public async Task Pair(string comPort)
        {

            // The blocking DLL calls run on a thread-pool thread so the awaiting caller is not
            // blocked.
            await Task.Run(() =>
            {
                // The stored port name carries the \\.\ prefix written by UpdateCOMPort and
                // CreateInterface, so it is checked with Contains rather than equality. It is
                // rewritten only when comPort is not part of it.
                if (!GetCurrentCOMPort().Contains(comPort))
                    UpdateCOMPort(comPort);

                ST_GMP_PAIR stInput = new ST_GMP_PAIR();
                ST_GMP_PAIR_RESP stOutput = new ST_GMP_PAIR_RESP();
                // The pairing request carries the local date as day.month.two-digit-year and the
                // time in 24-hour form. A failing return code becomes an EAException with the
                // trimmed error text, not an EFTException.
                stInput.szProcDate = DateTime.Now.ToString("dd.MM.yy");
                stInput.szProcTime = DateTime.Now.ToString("HH:mm:ss");
                UInt32 ret = Json_GMPSmartDLL.FP3_StartPairingInit(CurrentInterface, ref stInput, ref stOutput, 10000);

                if (ResponseHandler.IsError(ret))
                {
                    string error = ResponseHandler.GetErrorText(ret);
                    throw new MelveDex.Domain.ExternalAccessoryManagement.EAException(MelveDex.Domain.ExternalAccessoryManagement.EAException.EAErrorCode.Indeterminate, error.Trim());

                }
            });


        }

        /// <summary>
        /// Reports any non-zero echo return code as false instead of throwing, so it can be used as
        /// a reachability probe.
        /// </summary>
        public bool Ping()
        {
            ST_ECHO stEcho = new ST_ECHO();
            UInt32 retValue = Json_GMPSmartDLL.FP3_Echo(CurrentInterface, ref stEcho, 10000);

            if (retValue != 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public bool IsPaired()
        {
            uint pairing = GMPSmartDLL.FP3_IsGmpPairingDone(CurrentInterface);

            return pairing != 0;
        }

        /// <summary>
        /// this will send item to GMP
        /// </summary>
        /// <param name="buffer">prepared item data</param>
        /// <param name="bufferLen">length of the prepared item data</param>
        public void SendItems(byte[] buffer, ushort bufferLen)
        {
            PluginLogger.Log(LoggingLevel.Debug, "MultipleCommand (ItemSale) request sent to terminal");
            ST_MULTIPLE_RETURN_CODE[] stMultipleReturnCode = new ST_MULTIPLE_RETURN_CODE[1024];
            ushort retCodeNum = 512;
            ResponseHandler.CheckForError(Json_GMPSmartDLL.FP3_MultipleCommand(CurrentInterface, ref TranHandle, ref stMultipleReturnCode, ref retCodeNum, buffer, bufferLen, ref Ticket, 10000));

            for (int i = 0; i < retCodeNum; i++)
            {
                ResponseHandler.CheckForError(stMultipleReturnCode[i].retcode);
            }

            if (Ticket.stPayment == null)
            {
                Ticket.stPayment = new ST_PAYMENT[24];
            }
        }

        /// <summary>
        /// called for every item, prepares buffer where data is stored
        /// </summary>
        /// <param name="item"></param>
        /// <param name="buffer"></param>
        /// <param name="bufferLen"></param>
        public void PrepareItem(ST_ITEM item, ref byte[] buffer, ref int bufferLen)
        {
            PluginLogger.Log(LoggingLevel.Debug, "prepare_ItemSale request sent to terminal");
            byte[] itemBuffer = new byte[1024];
            int len = Json_GMPSmartDLL.prepare_ItemSale(itemBuffer, itemBuffer.Length, ref item);
          
            Buffer.BlockCopy(itemBuffer, 0, buffer, bufferLen, len);
            bufferLen += len;
        }
   
      
        /// <summary>
        /// voids all tickets (will disply void all in GMP)
        /// </summary>
        public void VoidAllItems()
        {
            // Does nothing when no transaction is open, since the void-all call needs a
            // transaction handle and a ticket to refresh.
            if (this.Ticket == null || this.TranHandle == 0)
            {
                return;
            }

            ResponseHandler.CheckForError(Json_GMPSmartDLL.FP3_VoidAll(this.CurrentInterface, this.TranHandle, ref this.Ticket, 10000));
        }

        public void ApplyOffer(Offer offer,int itemIndex)
        {
            PluginLogger.Log(LoggingLevel.Debug, "FP3_Minus request sent to terminal for item index: "+itemIndex);
            // The amount is scaled by 100 and truncated by the int cast. For example, 2.5 becomes
            // 250 and 1.239 becomes 123. The item index is narrowed to ushort for the device call.
            int AdjustmentValue = (int)(offer.OfferAmount * 100);

            ResponseHandler.CheckForError(Json_GMPSmartDLL.FP3_Minus(CurrentInterface, TranHandle, AdjustmentValue, offer.Description, ref Ticket, (ushort)itemIndex, 10000));
        }

        private string GetCurrentCOMPort()
        {
            ST_INTERFACE_XML_DATA xmlData = new ST_INTERFACE_XML_DATA();
            uint ret = Json_GMPSmartDLL.FP3_GetInterfaceXmlDataByHandle(CurrentInterface, ref xmlData);
            return xmlData.PortName;
        }

        /// <summary>
        /// Reads the current interface record, replaces only PortName with the \\.\ form, and
        /// writes the record back by handle. It returns the new name.
        /// </summary>
        private string UpdateCOMPort(string comPort)
        {
            ST_INTERFACE_XML_DATA xmlData = new ST_INTERFACE_XML_DATA();
            uint ret = Json_GMPSmartDLL.FP3_GetInterfaceXmlDataByHandle(CurrentInterface, ref xmlData);
            xmlData.PortName = @"\\.\" + comPort;
            uint setRet = Json_GMPSmartDLL.FP3_UpdateInterfaceXmlDataByHandle(CurrentInterface, ref xmlData);
            return xmlData.PortName;
        }

        private void CreateInterface(string id)
        { 
            // Describes a serial interface on port id at 115200 baud with 8-bit bytes and
            // IsTcpConnection set to 0. The device writes the created handle into CurrentInterface
            // through the ref parameter.
            ST_INTERFACE_XML_DATA st = new ST_INTERFACE_XML_DATA();
            st.PortName = "\\\\.\\" + id;
            st.IP = "127.0.0.0";
            st.Port = 7005;
            st.RetryCounter = 3;
            st.IpRetryCount = 3;
            st.AckTimeOut = 3000;
            st.CommTimeOut = 90000;
            st.InterCharacterTimeOut = 100;
            st.BaudRate = 115200;
            st.ByteSize = 8;
            st.IsTcpConnection = 0;
             
            ResponseHandler.CheckForError(Json_GMPSmartDLL.FP3_CreateInterface(ref CurrentInterface, id, (byte)eInterfaceType.NORMAL_INTERFACE, st));
        }
    }
}
