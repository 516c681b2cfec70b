/*
 * Request and response shapes for the hosted card payment flow. HPCInitInput carries customer,
 * amount and option data, and HPCInitOutput returns a session key, context id, frame markup and
 * sync id. HPCSubmitInput carries a SessionKey and PosSyncId of the same names, together with
 * payment, 3-D Secure, hotel and item data. The reply is an HPCSubmitResponse whose
 * HPCCompleteOutput nests either a processor result (HPCFreewayResponseInfo) or a PayPal reply.
 * Only Newtonsoft.Json is imported, so the JsonProperty keys on the reply types are the ones
 * Newtonsoft reads and writes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace ALVOVIA.FreedomPay.Domain
{
    /// <summary>
    /// Adds the processor result and an Invoke3ds flag to the shared output base; Invoke3ds is
    /// false unless set.
    /// </summary>
    public class HPCCompleteOutput : FPTransactionOutputBase
    {
        public HPCCompleteResult Result { get; set; }
        public bool Invoke3ds { get; set; }
    }

    /// <summary>
    /// Wraps HPCCompleteOutput in the generic API response and adds RetryPayment, which is false
    /// unless set.
    /// </summary>
    public class HPCSubmitResponse : FPApiResponse<HPCCompleteOutput>
    {
        public bool RetryPayment { get; set; }

    }

    public class HPCCompleteResult
    {
        /// <summary>
        /// FreewayResponse and PayPalResponse are separate properties and either can be null, so a
        /// reader checks each before use.
        /// </summary>
        public HPCFreewayResponseInfo FreewayResponse { get; set; }
        public HPCPayPalReply PayPalResponse { get; set; }
    }

    public class HPCFreewayResponseInfo
    {
        /// <summary>
        /// Each JsonProperty fixes the JSON key, so renaming a C# property does not change the wire
        /// format. The keys are camelCase, such as decision and reasonCode.
        /// </summary>
        [JsonProperty("decision")]
        public string Decision { get; set; }

        [JsonProperty("reasonCode")]
        public string ReasonCode { get; set; }

        [JsonProperty("requestID")]
        public string RequestID { get; set; }

        /// <summary>
        /// The keys ccAuthReply, ccCaptureReply and ccCreditReply map to three different reply
        /// types. A key missing from the JSON leaves its property null.
        /// </summary>
        [JsonProperty("ccAuthReply")]
        public HPCAuthReplyInfo AuthReply { get; set; }

        [JsonProperty("ccCaptureReply")]
        public HPCCaptureReplyInfo CaptureReply { get; set; }

        [JsonProperty("ccCreditReply")]
        public HPCCreditReplyInfo CreditReply { get; set; }

        [JsonProperty("tokenInformation")]
        public HPCTokenInfo TokenInformation { get; set; }
    }

    public class HPCCreditReplyInfo
    {
        [JsonProperty("authorizationCode")]
        public string AuthorizationCode { get; set; }

        /// <summary>
        /// The C# name Message differs from the JSON key processorResponseMessage; match payloads
        /// by the key.
        /// </summary>
        [JsonProperty("processorResponseMessage")]
        public string Message { get; set; }

        [JsonProperty("amount")]
        public decimal Amount { get; set; }
    }

    public class HPCAuthReplyInfo
    {
        [JsonProperty("authorizationCode")]
        public string AuthorizationCode { get; set; }

        [JsonProperty("amount")]
        public decimal Amount { get; set; }

        /// <summary>
        /// Nullable, so an absent or null authorizedDateTime stays null instead of becoming
        /// DateTime.MinValue.
        /// </summary>
        [JsonProperty("authorizedDateTime")]
        public DateTime? AuthorizedDateTime { get; set; }

        [JsonProperty("cofComplianceData")]
        public string CofComplianceData { get; set; }
    }

    public class HPCCaptureReplyInfo
    {
        [JsonProperty("authorizationCode")]
        public string AuthorizationCode { get; set; }

        [JsonProperty("amount")]
        public decimal Amount { get; set; }
    }

    public class HPCTokenInfo
    {
        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("accountNumberMasked")]
        public string AccountNumberMasked { get; set; }

        /// <summary>
        /// Month and year are ints here. A JSON value that cannot be read as an integer makes
        /// Newtonsoft throw during deserialization.
        /// </summary>
        [JsonProperty("cardExpirationMonth")]
        public int CardExpirationMonth { get; set; }

        [JsonProperty("cardExpirationYear")]
        public int CardExpirationYear { get; set; }

        [JsonProperty("tokenExpiration")]
        public DateTime? TokenExpiration { get; set; }

        [JsonProperty("cardType")]
        public string CardType { get; set; }

        /// <summary>
        /// The JSON key brand is read into IssuerName.
        /// </summary>
        [JsonProperty("brand")]
        public string IssuerName { get; set; }


    }
    public class HPCPayPalReply
    {
        /// <summary>
        /// create_time is kept as the raw string and is not parsed into a date.
        /// </summary>
        [JsonProperty("create_time")]
        public string CreatedOn { get; set; }

        [JsonProperty("intent")]
        public string Intent { get; set; }

        [JsonProperty("id")]
        public string ID { get; set; }
    }

    public class HPCInitInput
    {
        /// <summary>
        /// Newtonsoft calls this constructor before filling properties. A payload that omits
        /// CardOnFile or RetryCount therefore keeps true and 3 rather than false and 0.
        /// </summary>
        public HPCInitInput()
        {
            CardOnFile = true;
            IsAuthorization = false;
            RetryCount = 3;
        }
        public TokenInformation TokenInformation { get; set; }
        public bool IsIntegrated { get; set; }
        public decimal Amount { get; set; }
        public HPCPaymentTypes PaymentType { get; set; }
        public HPCRequestTypes RequestType { get; set; }
        public CurrencyInfo Currency { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string MobilePhone { get; set; }
        public FPAddressInfo BillingAddress { get; set; }
        public string TransactionID { get; set; }
        public string Remarks { get; set; }
        public bool EnableDynamicCurrency { get; set; }
        public bool CardOnFile { get; set; }
        public bool ThreeDSecureEnabled { get; set; }
        public bool FraudCheckEnabled { get; set; }
        public bool IsAuthorization { get; set; }
        public string InvoiceNo { get; set; }
        public int RetryCount { get; set; }
    }

    public class HPCInitOutput
    {
        /// <summary>
        /// SessionKey and PosSyncId match the properties of the same names on HPCSubmitInput.
        /// </summary>
        public string SessionKey { get; set; }
        public string ContextID { get; set; }
        public string HtmlFrameControl { get; set; }
        public string PosSyncId { get; set; }
    }

    public class HPCSubmitInput
    {
        /// <summary>
        /// Defaults: auto submit-or-reversal and 3-D Secure validation on, no SCA exemption, and
        /// RetryCount 3. As with HPCInitInput, a deserialized payload keeps these for any field it
        /// omits.
        /// </summary>
        public HPCSubmitInput()
        {
            AutoSumbitOrReversal = true;
            Validate3ds = true;
            SCAExemption = SCAExemptions.None;
            RetryCount = 3;
        }
        public bool AutoSumbitOrReversal { get; set; }
        public int Timeout { get; set; }
        public string PaymentKey { get; set; }
        public string SessionKey { get; set; }
        public TokenInformation TokenInformation { get; set; }
        /// <summary>
        /// AttemptNo and RetryCount are independent ints; nothing here compares them or stops at
        /// RetryCount.
        /// </summary>
        public int AttemptNo { get; set; }
        public HPCPaymentTypes PaymentType { get; set; }
        public HPCRequestTypes RequestType { get; set; }
        public decimal Amount { get; set; }
        public bool ThreeDSecureEnabled { get; set; }
        public bool Medium3DSRisk { get; set; }
        public SCAExemptions SCAExemption { get; set; }
        public bool Validate3ds { get; set; }
        public string TransactionID { get; set; }
        public string NameOnCard { get; set; }
        public string PosSyncId { get; set; }
        public string SellingSystemName { get; set; }
        public string SellingSystemVersion { get; set; }
        public string SellingMiddlewareName { get; set; }
        public string SellingMiddlewareVersion { get; set; }
        public bool FraudCheckEnabled { get; set; }
        public CurrencyInfo Currency { get; set; }
        public string InvoiceNo { get; set; }
        /// <summary>
        /// Each attribute's Value is object. When Newtonsoft fills it from JSON, nested objects and
        /// arrays arrive as JObject or JArray, and numbers as long or double, not as a specific C#
        /// type.
        /// </summary>
        public List<FreedomPaymentAttibute> PaymentAttributes { get; set; }
        public bool IsAuthorization { get; set; }
        public HotelDataInfo HotelData { get; set; }
        public PurchaseInfo Purchase { get; set; }
        public List<ItemInfo> Items { get; set; }
        public bool InitialRecurring { get; set; }

        public bool EnableAVS { get; set; }

        public int RetryCount { get; set; }
    }

    /// <summary>
    /// Same five fields as FPItem in the POS inputs.
    /// </summary>
    public class ItemInfo
    {
        public string ID { get; set; }
        public string Description { get; set; }
        public int Qty { get; set; }
        public decimal Amount { get; set; }
        public decimal TaxAmount { get; set; }
    }

    public class HotelDataInfo
    {
        /// <summary>
        /// Non-nullable dates: an unset CheckinOn or CheckoutOn is DateTime.MinValue, not null.
        /// </summary>
        public DateTime CheckinOn { get; set; }
        public DateTime CheckoutOn { get; set; }
        public decimal RoomRate { get; set; }
        public decimal RoomTax { get; set; }
        public string FolioNo { get; set; }
    }

    /// <summary>
    /// TaxTotal and Gross are stored as given; nothing here checks one against the other.
    /// </summary>
    public class PurchaseInfo
    {
        public decimal TaxTotal { get; set; }
        public decimal Gross { get; set; }
    }

    public class FreedomPaymentAttibute
    {
        public string Key { get; set; }
        public object Value { get; set; }
    }
}
