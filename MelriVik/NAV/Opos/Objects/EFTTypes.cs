/*
 * Defines the request and response envelopes exchanged with devices, plus a shared text dump
 * helper. Each request derives from BaseRequest and carries routing fields (device, command, host,
 * client) with a loosely typed Data payload that GetData casts on demand, wrapping a failed cast
 * in IncompatibleDataTypeException. Responses derive from BaseResponse, whose request-taking
 * constructor copies the routing fields so a reply is addressed back to the same device and
 * client. All ToString overrides go through Utils.Serialize, which renders the runtime type name
 * followed by an indented JSON-like body.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MelriVik.NAV.Opos.Objects
{
    /// <summary>
    /// Raised by GetData when the payload cannot be cast; the message names the expected type, and
    /// the second constructor keeps the cast failure as the inner exception.
    /// </summary>
    internal class IncompatibleDataTypeException : Exception
    {
        public IncompatibleDataTypeException(string intended)
            : base("Type of [Data] in request is incompatible. Expected type: [" + intended + "].")
        {
        }

        public IncompatibleDataTypeException(string intended, Exception e)
            : base("Type of [Data] in request is incompatible. Expected type: [" + intended + "].", e)
        {
        }
    }

    public class BaseRequest : IHWSTCommObject
    {
        public string DeviceID { get; set; }
        public DeviceTypes DeviceType { get; set; }
        public Object Data { get; set; }    //class, string...
        public string Command { get; set; }
        public bool Https { get; set; }
        public string Host { get; set; }
        public string ClientID { get; set; }
        public string Message { get; set; } //for error handling in the pipeline
        public DeviceConfig DeviceConfig { get; set; }

        /// <summary>
        /// Performs a plain C# cast, so a boxed value only unboxes to its exact type: a boxed int
        /// requested as long fails. A null Data returns null for reference types but fails for
        /// non-nullable value types. Any failure surfaces as IncompatibleDataTypeException carrying
        /// the requested type's full name.
        /// </summary>
        public TType GetData<TType>()
        {
            try
            {
                return (TType)Data;
            }
            catch (Exception e)
            {
                throw new IncompatibleDataTypeException(typeof(TType).ToString(), e);
            }
        }
        public override string ToString()
        {
            // Serializes the runtime type, so fields of derived requests and the Data payload
            // appear too.
            return Utils.Serialize(this);
        }
    }

    public class EAMRequest : BaseRequest
    {
        public EAMProperty Property { get; set; }

    }
    public class EFTPrintingRequest : BaseRequest
    {
        public List<ReceiptLine> PrintBuffer { get; set; }
        public object Bitmap { get; set; }
        public BitmapType BitmapType { get; set; }
    }

    public class EFTReaderRequest : BaseRequest
    {
        public string DisplayText { get; set; }
        public ReadType ReadType { get; set; }
    }

    public class EFTTransactionRequest : BaseRequest
    {
        public AmountBreakdown AmountBreakdown { get; set; }
        public TransactionIdentification OriginalTransactionIds { get; set; }
        public CardDetails CardDetails { get; set; }
        public TransactionDetails TransactionDetails { get; set; }
        public Notification Notification { get; set; }
        public TransactionType TransactionType { get; set; }
        public TenderType TenderType { get; set; }
        public bool ManualEntry { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, unlike AdditionalData, which stays null until
        /// set.
        /// </summary>
        public List<Verification> Verification { get; set; } = new List<Verification>();
        public string Token { get; set; }
        public string TransactionId { get; set; }
        public bool AskGratuity { get; set; }
        public string QRCode { get; set; }
        public string CardExpiryDate { get; set; }
        public string MaskedCardNumber { get; set; }
        public Installments Installments { get; set; }
        public bool EnablePLB { get; set; }
        public bool ForceFlag { get; set; }	//Override duplicate transaction error
        public bool ManualSessionControl { get; set; }
        public string StaffID { get; set; }
        public string MerchantOrderId { get; set; }
        public List<KeyValue<string, string>> AdditionalData { get; set; }
    }

    public class LineItemRequest : BaseRequest
    {
        public List<LineItem> LineItems { get; set; }
        public decimal RunningSubTotal { get; set; }
        public decimal RunningTaxAmount { get; set; }
        public decimal RunningTransAmount { get; set; }
    }

    public class PrinterRequest : BaseRequest
    {
        public string PayloadBase64 { get; set; }
        public string DocName { get; set; }
        public string WindowsPrinterName { get; set; }
    }

    public class BaseResponse : IHWSTCommObject
    {
        protected BaseResponse()
        {
        }

        /// <summary>
        /// Copies the six routing fields so a reply goes back to the same device and client; Data
        /// and Message are not copied and start null. A null request leaves every field at its
        /// default instead of throwing.
        /// </summary>
        protected BaseResponse(IHWSTCommObject request)
        {
            if (request == null) return;
            DeviceID = request.DeviceID;
            DeviceType = request.DeviceType;
            Command = request.Command;
            Https = request.Https;
            Host = request.Host;
            ClientID = request.ClientID;
        }

        public string DeviceID { get; set; }
        public DeviceTypes DeviceType { get; set; }
        public object Data { get; set; }
        public string Command { get; set; }
        public bool Https { get; set; }
        public string Host { get; set; }
        public string ClientID { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            return Utils.Serialize(this);
        }
    }

    public class EFTReaderResponse : BaseResponse
    {
        public EFTReaderResponse(IHWSTCommObject request) : base(request)
        {
        }
        public string StringData { get; set; }
        public ReadType ReadType { get; set; }
    }

    public class EFTTransactionResponse : BaseResponse
    {
        /// <summary>
        /// Defaults to Error and None, so a response returned without being filled in reports
        /// failure rather than success.
        /// </summary>
        public ResultCode ResultCode { get; set; } = ResultCode.Error;
        public AuthorizationStatus AuthorizationStatus { get; set; } = AuthorizationStatus.None;
        public List<Verification> Verification { get; set; } = new List<Verification>();

        public EFTTransactionResponse(IHWSTCommObject request) : base(request)
        {
        }

        /// <summary>
        /// For the WCF serializer, which carries it inside an EFTResponse from a virtual EFT.
        /// </summary>
        public EFTTransactionResponse()
        {
        }

        public TransactionIdentification IDs { get; set; }

        public CardDetails CardDetails { get; set; }
        public CardReadDetails CardReadDetails { get; set; }

        public Signature CustomerSignature { get; set; }

        public TransactionType TransactionType { get; set; }
        public TenderType TenderType { get; set; }

        public Receipt MerchantReceipt { get; set; }
        public Receipt CustomerReceipt { get; set; }
        public EFTVerificationMethod VerificationMethod { get; set; }

        public AmountBreakdown AmountBreakdown { get; set; }
        public string Token { get; set; }
        public SessionResponse SessionResponse { get; set; }
        public LineItemResult LineItemResult { get; set; }
        public ReportResponse ReportResponse { get; set; }
        public List<KeyValue<string, string>> AdditionalData { get; set; } 
    }

    public class PrinterResponse : BaseResponse
    {
        public PrinterResponse(IHWSTCommObject request) : base(request)
        {
        }
    }

    public static class Utils
    {
        public static string Serialize(object instance)
        {
            // A new serializer per call, so the converter added below never accumulates across
            // calls.
            var serializer = new JsonSerializer();
            using (var stringWriter = new System.IO.StringWriter())
            {
                using (var jsonWriter = new JsonTextWriter(stringWriter))
                {
                    // Property names are written unquoted, so the output is readable text for logs
                    // and is not strict JSON that a standard parser would accept.
                    jsonWriter.QuoteName = false;
                    jsonWriter.Formatting = Formatting.Indented;
                    // Enums are written by name, e.g. ResultCode.Error appears as Error rather
                    // than its numeric value.
                    serializer.Converters.Add(new StringEnumConverter());
                    serializer.Serialize(jsonWriter, instance);
                }
                // Built after the inner using block so the JSON writer has been flushed into the
                // StringWriter; the result looks like "AmountBreakdown: {...}" with the type name
                // as prefix.
                return $"{instance.GetType().Name}: {stringWriter}";
            }
        }
    }
}
