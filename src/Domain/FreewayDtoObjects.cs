/*
 * Request inputs and reply shapes for the Freeway transaction calls. Callers fill the input
 * classes (sale, token sale, token refund, void, refund, end of day), and most of them take the
 * store type in their constructor and keep it read-only. Replies arrive as XML and are read into
 * FWSubmitResult through XmlSerializer, where every XmlElement and XmlArray name must match the
 * reply's element name exactly, case included. The parsed result is then carried in FWOutput
 * beside the shared outcome fields. Elements with no matching member are skipped, and missing
 * elements leave members at their defaults.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml;
using System.Xml.Serialization;

namespace ALVOVIA.FreedomPay.Domain
{
    /// <summary>
    /// FWSaleInput takes raw card data through Card, unlike the token inputs, which carry Token and
    /// GatewayTransactionID strings instead.
    /// </summary>
    public class FWSaleInput : FWTransactionInput
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// is optional.
        /// </summary>
        public FPAddressInfo Address { get; set; }
        public FPCardInput Card { get; set; }
        /// <summary>
        /// Only default currency supported now
        /// </summary>
        public string CurrencyCode { get; set; }
        public bool CreateToken { get; set; }
        public FWHotelInfo HotelData { get; set; }
        public List<FPItem> Items { get; set; }
    }
    public class FWTokenSaleInput : FWTransactionInput
    {
        /// <summary>
        /// The store type is set only here; the private setter keeps it fixed for the object's
        /// life, so a new input is needed to change it.
        /// </summary>
        public FWTokenSaleInput(StoreTypes orginalStoreType)
        {
            OrginalStoreType = orginalStoreType;
        }
        public StoreTypes OrginalStoreType { get; private set; }
        public string GatewayTransactionID { get; set; }
        public string Token { get; set; }
        public string NameOnCard { get; set; }
        /// <summary>
        /// BillTo uses FWAddress, which holds only two street lines and a postal code, not the
        /// fuller FPAddressInfo that FWSaleInput uses.
        /// </summary>
        public FWAddress BillTo { get; set; }
        public FWHotelInfo HotelData { get; set; }
        public TokenSaleTypes SaleType { get; set; }
        public InstallmentInfo Installment { get; set; }
        public bool CreateToken { get; set; }
        public List<FPItem> Items { get; set; }
        public string CofComplianceData { get; set; }
    }
    public class FWTokenRefundInput : FWTransactionInput
    {
        public FWTokenRefundInput(StoreTypes orginalStoreType)
        {
            OrginalStoreType = orginalStoreType;
        }
        public StoreTypes OrginalStoreType { get; private set; }
        public string GatewayTransactionID { get; set; }
        public string Token { get; set; }
        public FWHotelInfo HotelData { get; set; }
        public List<FPItem> Items { get; set; }
    }
    public class FWVoidInput : FWTransactionInputBase
    {
        public FWVoidInput(StoreTypes orginalStoreType)
        {
            OrginalStoreType = orginalStoreType;
        }
        public StoreTypes OrginalStoreType { get; private set; }
        /// <summary>
        /// Hpc -Transactionid
        /// APR -TransactionRequestId
        /// </summary>
        public string GatewayTransactionID { get; set; }
        /// <summary>
        /// Apr Fcc-FolioNo
        /// </summary>
        public string FolioNo { get; set; }
    }
    public class FWRefundInput : FWTransactionInputBase
    {
        public FWRefundInput(StoreTypes orginalStoreType)
        {
            OrginalStoreType = orginalStoreType;
        }
        public StoreTypes OrginalStoreType { get; private set; }
        /// <summary>
        /// Hpc -Transactionid
        /// APR -TransactionRequestId
        /// </summary>
        public string GatewayTransactionID { get; set; }
        public string Remarks { get; set; }
        public string InvoiceNo { get; set; }
        /// <summary>
        /// Amount is a decimal, so it is 0 when a caller leaves it unset.
        /// </summary>
        public decimal Amount { get; set; }
        public string PurchaserID { get; set; }
        /// <summary>
        /// APR,FCC
        /// </summary>
        public string FolioNo { get; set; }      
    }
    public class FWAddress
    {
        public string Street1 { get; set; }
        public string Street2 { get; set; }
        public string PostalCode { get; set; }
    }

    public class FWHotelInfo
    {
        /// <summary>
        /// An unset check-in or check-out date stays at DateTime.MinValue, the DateTime default.
        /// </summary>
        public DateTime CheckinOn { get; set; }
        public DateTime CheckoutOn { get; set; }
        public decimal RoomRate { get; set; }
        public decimal RoomTax { get; set; }
        public string FolioNo { get; set; }
    }

    public class FWOutput : FPTransactionOutputBase
    {
        /// <summary>
        /// Result keeps the whole parsed reply, so reply fields beyond the base outcome fields stay
        /// available to callers.
        /// </summary>
        public FWSubmitResult Result { get; set; }
    }

    /// <summary>
    /// The root must be an element named SubmitResult with no namespace; XmlSerializer rejects any
    /// other root with an InvalidOperationException when ToXmlObject reads it.
    /// </summary>
    [XmlRoot("SubmitResult")]
    public class FWSubmitResult
    {
        /// <summary>
        /// decision and reasonCode are kept as raw strings; nothing in this class turns them into
        /// an approval flag.
        /// </summary>
        [XmlElement("decision")]
        public string Decision { get; set; }
        [XmlElement("reasonCode")]
        public string ReasonCode { get; set; }
        [XmlElement("requestID")]
        public string RequestID { get; set; }
        [XmlElement("requestToken")]
        public string RequestToken { get; set; }
        [XmlElement("merchantReferenceCode")]
        public string MerchantReferenceCode { get; set; }
        /// <summary>
        /// Each cc reply element maps to its own reply class, and the ones absent from a reply stay
        /// null, so callers must check the one that matches the request type.
        /// </summary>
        [XmlElement("ccAuthReply")]
        public FWAuthReplyInfo AuthReply { get; set; }
        [XmlElement("ccCaptureReply")]
        public FWCaptureReplyInfo CaptureReply { get; set; }
        [XmlElement("ccCreditReply")]
        public FWCreditReplyInfo CreditReply { get; set; }
        [XmlElement("ccVoidReply")]
        public FWVoidReplyInfo VoidReply { get; set; }
        [XmlElement("ccFollowupReply")]
        public FWFollowupReplyInfo FollowupReply { get; set; }
        [XmlElement("dccReply")]
        public FWDccReplyInfo DccReply { get; set; }
        /// <summary>
        /// The eodReply element is read with the same shape as dccReply, so only child elements
        /// with the DCC names, such as processorResponseCode or reasonCode, are picked up from it.
        /// </summary>
        [XmlElement("eodReply")]
        public FWDccReplyInfo FWEodReply { get; set; }
        [XmlElement("receiptData")]
        public FWReceiptDataInfo ReceiptData { get; set; }        
        [XmlElement("tokenInformation")]
        public FWTokenInfo TokenInformation { get; set; }
        /// <summary>
        /// With XmlArray and no XmlArrayItem, XmlSerializer expects child elements named string, as
        /// in missingFields containing string elements; children with other names are not read.
        /// </summary>
        [XmlArray("missingFields")]
        public string[] MissingFields { get; set; }
        [XmlArray("invalidFields")]
        public string[] InvalidFields { get; set; }
    }

    public class FWEodReply
    {
    }

    /// <summary>
    /// Every network data field is a string, so no value here can fail to parse; each holds the
    /// element text as sent.
    /// </summary>
    public class FWNetworkDataInfo
    {
        [XmlElement("network")]
        public string Network { get; set; }
        [XmlElement("stan")]
        public string Stan { get; set; }
        [XmlElement("aci")]
        public string Aci { get; set; }
        [XmlElement("tdcc")]
        public string Tdcc { get; set; }
        [XmlElement("pcode")]
        public string Pcode { get; set; }
        [XmlElement("vcode")]
        public string Vcode { get; set; }
        [XmlElement("downgradeCode")]
        public string DowngradeCode { get; set; }
        [XmlElement("cvcError")]
        public string CvcError { get; set; }
        [XmlElement("dataError")]
        public string DataError { get; set; }
        [XmlElement("authSource")]
        public string AuthSource { get; set; }
        [XmlElement("responseCode")]
        public string ResponseCode { get; set; }
        /// <summary>
        /// Element names here mix casing: ProductId and PosSeqNum start upper case while their
        /// neighbours start lower case, and XML matching is case-sensitive, so only the exact
        /// spelling is read.
        /// </summary>
        [XmlElement("ProductId")]
        public string productId { get; set; }
        [XmlElement("programId")]
        public string ProgramId { get; set; }
        [XmlElement("merchantAdvice")]
        public string MerchantAdvice { get; set; }
        [XmlElement("serviceOption")]
        public string ServiceOption { get; set; }
        [XmlElement("fleetPrompts")]
        public string FleetPrompts { get; set; }
        /// <summary>
        /// The program element is read into FWNetworkCustomDataInfo, whose code element and data
        /// array are its children.
        /// </summary>
        [XmlElement("program")]
        public FWNetworkCustomDataInfo customData { get; set; }
        [XmlElement("mac")]
        public string Mac { get; set; }
        [XmlElement("PosSeqNum")]
        public string posSeqNum { get; set; }
        [XmlElement("macKey")]
        public string MacKey { get; set; }
        [XmlElement("pinKey")]
        public string PinKey { get; set; }
        [XmlElement("fieldKey")]
        public string FieldKey { get; set; }
        [XmlElement("transDate")]
        public string TransDate { get; set; }
        [XmlElement("transTime")]
        public string TransTime { get; set; }
        [XmlElement("hostControlData")]
        public string HostControlData { get; set; }

    }
    public class FWNetworkCustomDataInfo
    {
        /// <summary>
        /// data is read as a container whose children are string elements, as with missingFields.
        /// </summary>
        [XmlArray("data")]
        public string[] Data { get; set; }
        [XmlElement("code")]
        public string code { get; set; }
    }
    public class FWDccReplyInfo
    {
        [XmlElement("processorResponseCode")]
        public string ProcessorResponseCode { get; set; }

        [XmlElement("supported")]
        public string Supported { get; set; }

        [XmlElement("margin")]
        public string Margin { get; set; }

        [XmlElement("reasonCode")]
        public string ReasonCode { get; set; }
        [XmlElement("rate")]
        public string Rate { get; set; }
        [XmlElement("rateTimestamp")]
        public string RateTimestamp { get; set; }
        [XmlElement("foreignAmount")]
        public string ForeignAmount { get; set; }
        [XmlElement("foreignCurrency")]
        public string ForeignCurrency { get; set; }
        [XmlElement("foreignCurrencyAlpha")]
        public string ForeignCurrencyAlpha { get; set; }
        [XmlElement("foreignCurrencyScale")]
        public string ForeignCurrencyScale { get; set; }
        [XmlElement("hostData")]
        public string HostData { get; set; }
        [XmlElement("rateSource")]
        public string RateSource { get; set; }
        [XmlElement("rateLifetime")]
        public string RateLifetime { get; set; }
    }
    public class FWFollowupReplyInfo
    {
        [XmlElement("reasonCode")]
        public string ReasonCode { get; set; }
        [XmlElement("processorResponseCode")]
        public string ProcessorResponseCode { get; set; }
        [XmlElement("processorResponseMessage")]
        public string ProcessorResponseMessage { get; set; }
    }
    public class FWReceiptDataInfo
    {
        [XmlElement("pan")]
        public string Pan { get; set; }
        [XmlElement("networkLabel")]
        public string NetworkLabel { get; set; }
        /// <summary>
        /// XmlArrayItem without XmlArray makes receiptMessage the container name too, so the
        /// expected layout is a receiptMessage element holding receiptMessage children.
        /// </summary>
        [XmlArrayItem("receiptMessage")]
        public string[] receiptMessage { get; set; }       
    }

    public class FWAuthReplyInfo
    {
        [XmlElement("authorizationCode")]
        public string AuthorizationCode { get; set; }
        /// <summary>
        /// amount is a decimal, so its text must be a plain XML number such as 12.50; an empty or
        /// comma-decimal value makes deserialization throw instead of giving 0.
        /// </summary>
        [XmlElement("amount")]
        public decimal Amount { get; set; }
    }
    public class FWCaptureReplyInfo
    {
        [XmlElement("authorizationCode")]
        public string AuthorizationCode { get; set; }
        [XmlElement("amount")]
        public decimal Amount { get; set; }
    }
    public class FWCreditReplyInfo
    {
        [XmlElement("authorizationCode")]
        public string AuthorizationCode { get; set; }
        /// <summary>
        /// The processorResponseMessage element lands in a member named Message.
        /// </summary>
        [XmlElement("processorResponseMessage")]
        public string Message { get; set; }
        [XmlElement("amount")]
        public decimal Amount { get; set; }
    }

    public class FWVoidReplyInfo
    {
        [XmlElement("prevRequestID")]
        public string PrevRequestID { get; set; }
        [XmlElement("enhancedDataEnabled")]
        public string EnhancedDataEnabled { get; set; }
        [XmlElement("partialAmount")]
        public string PartialAmount { get; set; }
        [XmlElement("processorResponseCode")]
        public string ProcessorResponseCode { get; set; }
        [XmlElement("processorResponseMessage")]
        public string ProcessorResponseMessage { get; set; }
        [XmlElement("processorTransactionID")]
        public string ProcessorTransactionID { get; set; }
        [XmlElement("reasonCode")]
        public string ReasonCode { get; set; }
        [XmlElement("reconciliationID")]
        public string ReconciliationID { get; set; }
        [XmlElement("requestDateTime")]
        public string RequestDateTime { get; set; }
        [XmlElement("forwardCode")]
        public string ForwardCode { get; set; }
        [XmlElement("settlementDate")]
        public string SettlementDate { get; set; }
        [XmlElement("conversionRate")]
        public string ConversionRate { get; set; }
        [XmlElement("amount")]
        public decimal Amount { get; set; }
    }
    public class FWTokenInfo
    {
        [XmlElement("token")]
        public string Token { get; set; }
        [XmlElement("accountNumberMasked")]
        public string AccountNumberMasked { get; set; }
        /// <summary>
        /// Expiry month and year are separate ints, for example 4 and 2027, and tokenExpiration
        /// must be in XML date-time form to parse; text that isn't makes deserialization throw.
        /// </summary>
        [XmlElement("cardExpirationMonth")]
        public int CardExpirationMonth { get; set; }
        [XmlElement("cardExpirationYear")]
        public int CardExpirationYear { get; set; }
        [XmlElement("tokenExpiration")]
        public DateTime TokenExpiration { get; set; }
        [XmlElement("cardType")]
        public string CardType { get; set; }
        /// <summary>
        /// The brand element fills IssuerName.
        /// </summary>
        [XmlElement("brand")]
        public string IssuerName { get; set; }
    }


    /// <summary>
    /// Identifies the transaction and the selling system and middleware names and versions;
    /// FWEODInput derives from it directly rather than from the transaction input bases.
    /// </summary>
    public class FWTransactionInputObject
    {
        public string TransactionID { get; set; }        
        public string SellingSystemName { get; set; }
        public string SellingSystemVersion { get; set; }
        public string MiddlewareName { get; set; }
        public string MiddlewareVersion { get; set; }
    }
    public class FWEODInput : FWTransactionInputObject
    {
        public FWEODInput(StoreTypes storeType)
        {
            StoreType = storeType;
        }

        public StoreTypes StoreType { get; private set; }
    }
}
