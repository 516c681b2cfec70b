/*
 * Data shapes for the result of a hosted payment page transaction, read from and written as JSON.
 * HPPTransactionInfo is the root: it holds the authorization and capture replies as
 * HPPCaptureResponse objects, a list of failed replies of the same type, token details, and a copy
 * of the request in HPPOriginalPaymentRequest. That request in turn nests addresses, invoice and
 * purchase lines, level-three items and free key/value fields. The types carry no logic, and every
 * collection and nested object stays null unless set. Newtonsoft.Json and
 * System.Text.Json.Serialization are both imported and each has a JsonConverter type, so the one
 * converter attribute here names the Newtonsoft type in full.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ALVOVIA.FreedomPay.Domain
{
    /// <summary>
    /// Root result object. AuthResponse and CaptureResponse share one reply type, so a reader tells
    /// them apart by the property that holds the reply and by its WasAuthorized and WasCaptured
    /// flags.
    /// </summary>
    public class HPPTransactionInfo
    {
        public string ReasonCode { get; set; }
        public string ResponseMessage { get; set; }
        public HPPCaptureResponse AuthResponse { get; set; }
        public HPPCaptureResponse CaptureResponse { get; set; }
        public string CardIssuer { get; set; }
        public string CreditApplicationInformation { get; set; }
        public string CustomerEmail { get; set; }
        public string DealerCustomerNumber { get; set; }
        /// <summary>
        /// Expiry month and year exist twice: as ints here and as strings in FormattedDynExpMonth
        /// and FormattedDynExpYear. Nothing ties the pairs together, so code that sets one pair
        /// must set the other itself.
        /// </summary>
        public int DynExpMonth { get; set; }
        public int DynExpYear { get; set; }
        /// <summary>
        /// Replies that did not succeed. There is no initializer, so this is null rather than empty
        /// when no list was set; check for null before iterating.
        /// </summary>
        public List<HPPCaptureResponse> FailedResponses { get; set; }
        public string FormattedDynExpMonth { get; set; }
        public string FormattedDynExpYear { get; set; }
        public string FreewayResponseCode { get; set; }
        public string InvoiceNumber { get; set; }
        public string LastPromoCode { get; set; }
        public string LastPromoDescription { get; set; }
        public string MaskedCardNumber { get; set; }
        public string MerchantReferenceCode { get; set; }
        public string NameOnCard { get; set; }
        /// <summary>
        /// Holds the request that started the transaction, kept beside the replies it produced.
        /// </summary>
        public HPPOriginalPaymentRequest OriginalRequest { get; set; }

        /// <summary>
        /// Newtonsoft, the serializer the library uses, writes the enum as its name.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public HPCPaymentTypes PaymentType { get; set; }
        public string ProcessorResponseCode { get; set; }
        public string StoreName { get; set; }
        public string ThreeDSecureActionCode { get; set; }
        /// <summary>
        /// Token details at the top level; each HPPFreewayReply also has its own TokenInfo of the
        /// same type, and the two are set independently.
        /// </summary>
        public HPPTokenInformation TokenInformation { get; set; }

        /// <summary>
        /// Leaves every property at its default: null references, 0 for the ints, and PaymentType
        /// at its enum's zero value. Deserializers call this before filling in the properties found
        /// in the input.
        /// </summary>
        public HPPTransactionInfo()
        {

        }

    }

    /// <summary>
    /// One processor reply, used for authorization, capture and each entry of FailedResponses. The
    /// two bools default to false, so a reply whose source omitted them reads as neither authorized
    /// nor captured.
    /// </summary>
    public class HPPCaptureResponse
    {
        public string AuthorizationDecision { get; set; }

        public HPPAddress BillingAddress { get; set; }

        /// <summary>
        /// Processor reply detail with amount, codes and decision; null unless set.
        /// </summary>
        public HPPFreewayReply FreewayResponse { get; set; }

        /// <summary>
        /// DCCInfo and DCCOptIn are independent properties, so conversion details can be filled in
        /// while DCCOptIn is false.
        /// </summary>
        public HPPDCCReply DCCInfo { get; set; }
        public bool DCCOptIn { get; set; }
        public bool WasAuthorized { get; set; }
        public bool WasCaptured { get; set; }
    }

    public class HPPFreewayReply
    {
        /// <summary>
        /// Amount is decimal, so a value such as 10.99 is held exactly, with no binary rounding.
        /// </summary>
        public decimal Amount { get; set; }
        public string AuthorizationCode { get; set; }
        public string AvsResponse { get; set; }
        public string CvvResponse { get; set; }
        public string Decision { get; set; }
        public string FreewayRequestId { get; set; }
        public HPPTokenInformation TokenInfo { get; set; }
    }

    public class HPPTokenInformation
    {
        /// <summary>
        /// Expiry fields are strings here, while HPCTokenInfo holds them as ints; moving a value
        /// between the two needs explicit parsing.
        /// </summary>
        public string CardExpirationMonth { get; set; }
        public string CardExpirationYear { get; set; }
        public string Token { get; set; }
        public string TokenExpiration { get; set; }
    }

    public class HPPDCCReply
    {
        public string CurrencyCode { get; set; }
        public string CurrencySymbol { get; set; }
        public string DisclosureText { get; set; }
        /// <summary>
        /// Rate, Margin, ForeignAmount and FormattedCurrency are all decimal. Nothing here computes
        /// one from another; they only carry the values given.
        /// </summary>
        public decimal ForeignAmount { get; set; }
        public decimal FormattedCurrency { get; set; }
        public decimal Margin { get; set; }
        public decimal Rate { get; set; }
        public string RateSource { get; set; }
    }

    public class HPPAddress
    {
        public string City { get; set; }
        public string CountryCode { get; set; }
        public string Name { get; set; }
        public string PostalCode { get; set; }
        public string State { get; set; }
        public string Street1 { get; set; }
        public string Street2 { get; set; }
    }

    /// <summary>
    /// The StringLength limits below are checked only when a DataAnnotations validator runs over
    /// the object. Assigning or deserializing a longer value succeeds without error.
    /// </summary>
    public class HPPOriginalPaymentRequest
    {
        public decimal TransactionTotal { get; set; }
        /// <summary>
        /// taxTotal and TaxTotal are two separate properties that differ only in case. Each keeps
        /// its own value, so code that sets one and reads the other gets 0.
        /// </summary>
        public decimal taxTotal { get; set; }
        public bool AddressRequired { get; set; }
        public bool AllowInternationalAddresses { get; set; }
        public HPPAddress BillingAddress { get; set; }
        public bool CaptureMode { get; set; }
        public string CultureCode { get; set; }
        public bool DCCenabled { get; set; }
        public List<HPPInvoiceItem> InvoiceItems { get; set; }

        /// <summary>
        /// Allows up to 20 characters: a 21-character value fails validation. Null passes, because
        /// StringLength does not check for presence.
        /// </summary>
        [System.ComponentModel.DataAnnotations.StringLength(20)]
        public string InvoiceNumber { get; set; }

        [System.ComponentModel.DataAnnotations.StringLength(50)]
        public string MerchantReferenceCode { get; set; }
        public List<HPPPurchaseItem> PurchaseItems { get; set; }
        public bool RequestToken { get; set; }
        public bool ShowAddress { get; set; }

        /// <summary>
        /// Up to 32 characters, checked only by validation.
        /// </summary>
        [System.ComponentModel.DataAnnotations.StringLength(32)]
        public string TokenValue { get; set; }
        public string CSSID { get; set; }
        public string CallbackUri { get; set; }
        public string ClerkId { get; set; }
        public string ClientAuthenticationKey { get; set; }
        public string CommerceTypeOverride { get; set; }
        public string ConsumerAuthentication { get; set; }
        public string CurrencyCode { get; set; }
        public string CustomerCode { get; set; }
        public string CustomerPODate { get; set; }
        public string CustomerPONumber { get; set; }
        public string DateOfBirth { get; set; }
        public bool DateOfBirthRequired { get; set; }
        public string DealerCustomerNumber { get; set; }
        /// <summary>
        /// Expiry appears both as the single string DynExp and as separate DynExpMonth and
        /// DynExpYear ints; the three are independent properties.
        /// </summary>
        public string DynExp { get; set; }
        public int DynExpMonth { get; set; }
        public int DynExpYear { get; set; }
        /// <summary>
        /// Free-form key/value pairs, each an HPPFreewayField; null unless set.
        /// </summary>
        public List<HPPFreewayField> Fields { get; set; }
        public bool InStore { get; set; }
        public List<HPPLevelThreeItem> LevelThreeItems { get; set; }
        public HPPAddress ShipFromAddress { get; set; }
        public HPPAddress ShipToAddress { get; set; }
        public string StoreId { get; set; }
        public decimal TaxTotal { get; set; }
        public string TerminalId { get; set; }
        public int TimeoutMinutes { get; set; }
        public int TokenType { get; set; }
        public bool Validations { get; set; }

       
    }

    /// <summary>
    /// Line item with level-three detail. OrigTotalAmount and OrigUnitPrice are ints while
    /// TotalAmount and UnitPrice are decimal, so only the decimal pair can hold a fractional amount
    /// such as 4.50.
    /// </summary>
    public class HPPLevelThreeItem
    {
        public string AllocCode { get; set; }
        public string CommodityCode { get; set; }
        public string Custom1 { get; set; }
        public string Custom2 { get; set; }
        public string Custom3 { get; set; }
        public string Custom4 { get; set; }
        public string Custom5 { get; set; }
        public string Custom6 { get; set; }
        public string Custom7 { get; set; }
        public string Custom8 { get; set; }
        public string Custom9 { get; set; }
        public string CustomFormatId { get; set; }
        public string CustomerAssetId { get; set; }
        public decimal DiscountAmount { get; set; }
        public bool DiscountFlag { get; set; }
        public string EidIndicator { get; set; }
        public decimal FreightAmount { get; set; }
        public string Id { get; set; }
        public int OrigTotalAmount { get; set; }
        public int OrigUnitPrice { get; set; }
        public int PayAlloc { get; set; }
        public string ProductCode { get; set; }
        public string ProductDescription { get; set; }
        public string ProductMake { get; set; }
        public string ProductModel { get; set; }
        public string ProductName { get; set; }
        public string ProductPartNumber { get; set; }
        public string ProductSKU { get; set; }
        public string ProductSerial1 { get; set; }
        public string ProductSerial2 { get; set; }
        public string ProductSerial3 { get; set; }
        public string ProductUPC { get; set; }
        public int ProductYear { get; set; }
        public string PromoCode { get; set; }
        public int Quantity { get; set; }
        public string SaleCode { get; set; }
        public string Tag { get; set; }
        public decimal TaxAmount { get; set; }
        public bool TaxIncludedFlag { get; set; }
        public decimal TotalAmount { get; set; }
        public string UnitOfMeasure { get; set; }
        public decimal UnitPrice { get; set; }
    }

    public class HPPFreewayField
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// DisplayOrder and IsVisible are plain values; nothing here sorts or filters by them.
    /// </summary>
    public class HPPInvoiceItem
    {
        public int DisplayOrder { get; set; }
        public string FreewayItemType { get; set; }
        public bool IsVisible { get; set; }
        public string Label { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Price and Quantity are stored separately, and no line total is computed here.
    /// </summary>
    public class HPPPurchaseItem
    {
        public string Description { get; set; }
        public int DisplayOrder { get; set; }
        public decimal Price { get; set; }
        public int Quantity { get; set; }
    }
}
