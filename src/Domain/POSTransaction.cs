/*
 * Input and output shapes for card-terminal (POS) operations and receipts. POSSaleBaseInput holds
 * the card, amount, tax and item fields shared by the sale, preauth, auth and refund inputs, each
 * of which adds a token, a gateway id and its own transaction type. The capture, preauth-sale,
 * top-up and token inputs derive directly from FWTransactionInputBase, so they inherit Timeout and
 * AutoTimeoutCancel without the card fields. ReceiptInfo gathers merchant, card, EMV and amount
 * fields for a receipt, and POSTransactionOutput returns a POSResponse with receipt text.
 */
using static ALVOVIA.FreedomPay.Services.POSService;
using System;
using System.Collections.Generic;

namespace ALVOVIA.FreedomPay.Domain
{
    /// <summary>
    /// Amount and TaxAmount are stored as given; no per-line total is computed.
    /// </summary>
    public class FPItem
    {
        public string ID { get; set; }
        public string Description { get; set; }

        public int Qty { get; set; }

        public decimal TaxAmount { get; set; }

        public decimal Amount { get; set; }

    }

    /// <summary>
    /// Because this derives from FWTransactionInputBase, every sale, preauth, auth and refund input
    /// starts with AutoTimeoutCancel true and Timeout 0.
    /// </summary>
    public class POSSaleBaseInput : FWTransactionInputBase
    {
        public bool AllowPartialAmount { get; set; }
        public string InvoiceNo { get; set; }
        public decimal Amount { get; set; }
        public decimal FloorLimit { get; set; }
        public decimal TaxAmount { get; set; }
        public bool CreateToken { get; set; }
        public string CardNo { get; set; }

        /// <summary>
        /// Nullable, so a missing expiry stays null instead of DateTime.MinValue.
        /// </summary>
        public DateTime? ExipryDate { get; set; }
        public string CvvNo { get; set; }
        public string NameOnCard { get; set; }
        public bool UseDCC { get; set; }
        public bool DynamicExpirationToken { get; set; }
        public bool EnableAVS { get; set; }

        public string BillToPostalCode { get; set; }
        /// <summary>
        /// Null unless set; check before iterating.
        /// </summary>
        public List<FPItem> Items { get; set; }
    }

    public class POSSaleInput : POSSaleBaseInput
    {
        /// <summary>
        /// Defaults to a normal, card-present sale. Newtonsoft keeps these values when a payload
        /// omits SaleType or TransactionType.
        /// </summary>
        public POSSaleInput()
        {
            SaleType = SaleTypes.Normal;
            TransactionType = SaleTransactionTypes.CardPresent;
        }
        public SaleTypes SaleType { get; set; }
        public SaleTransactionTypes TransactionType { get; set; }
        public string Token { get; set; }

        public HotelDataInfo HotelData { get; set; }
    }

    public class POSPreauthInput : POSSaleBaseInput
    {
        public POSPreauthInput()
        {
            // Defaults to card-present; each input type uses its own enum for TransactionType.
            TransactionType = PreAuthTransactionTypes.CardPresent;
        }
        public PreAuthTransactionTypes TransactionType { get; set; }
        public string Token { get; set; }
        public string GatewayTransactionID { get; set; }
        public HotelDataInfo HotelData { get; set; }
    }

    public class POSAuthInput : POSSaleBaseInput
    {
        public POSAuthInput()
        {
            // TransactionTypes here is not ReceiptInfo's nested enum of the same name, which is in
            // scope only inside ReceiptInfo.
            TransactionType = TransactionTypes.CardPresent;
        }
        public TransactionTypes TransactionType { get; set; }
        public string Token { get; set; }
        public string GatewayTransactionID { get; set; }
        public HotelDataInfo HotelData { get; set; }
    }

    public class POSCaptureInput : FWTransactionInputBase
    {
        public decimal Amount { get; set; }
        /// <summary>
        /// Unlike the other inputs' TaxAmount, this is nullable, so null (no tax given) is distinct
        /// from 0.
        /// </summary>
        public decimal? TaxAmount { get; set; }
        public string InvoiceNo { get; set; }
        public string GatewayTransactionID { get; set; }
        public List<FPItem> Items { get; set; }
        public decimal FloorLimit { get; set; }

        public HotelDataInfo HotelData { get; set; }
    }

    /// <summary>
    /// There is no constructor, so TransactionType stays at its enum's zero value unless set.
    /// </summary>
    public class POSRefundInput : POSSaleBaseInput
    {
        public TransactionTypes TransactionType { get; set; }
        public string GatewayTransactionID { get; set; }
        public string Token { get; set; }
    }

    public class POSPreauthSaleInput : FWTransactionInputBase
    {
        public decimal Amount { get; set; }
        public decimal TaxAmount { get; set; }
        public string InvoiceNo { get; set; }
        public string GatewayTransactionID { get; set; }
        public List<FPItem> Items { get; set; }
        public decimal FloorLimit { get; set; }

        public HotelDataInfo HotelData { get; set; }
    }

    public class POSTokenSaleInput : FWTransactionInputBase
    {
        public bool AllowPartialAmount { get; set; }
        public decimal Amount { get; set; }
        public decimal TaxAmount { get; set; }
        public string InvoiceNo { get; set; }
        public string GatewayTransactionID { get; set; }
        public string Token { get; set; }
        public DateTime? ExipryDate { get; set; }

    }

    public class POSPreauthTopupInput : FWTransactionInputBase
    {
        public string GatewayTransactionID { get; set; }
        public decimal Amount { get; set; }
        public string InvoiceNo { get; set; }

        public List<FPItem> Items { get; set; }

        public decimal FloorLimit { get; set; }
        public decimal TaxAmount { get; set; }

        public HotelDataInfo HotelData { get; set; }
    }

    /// <summary>
    /// Token sale fields plus FloorLimit.
    /// </summary>
    public class POSTokenRefundInput : POSTokenSaleInput
    {
        public decimal FloorLimit { get; set; }
    }

    /// <summary>
    /// Adds installment, items, floor limit and hotel data to the token sale fields; SaleType
    /// starts as Normal.
    /// </summary>
    public class TokenSaleInput : POSTokenSaleInput
    {
        public TokenSaleInput()
        {
            SaleType = TokenSaleTypes.Normal;
        }
        public TokenSaleTypes SaleType { get; set; }
        public InstallmentInfo Installment { get; set; }

        public List<FPItem> Items { get; set; }

        public decimal FloorLimit { get; set; }

        public HotelDataInfo HotelData { get; set; }
    }

    /// <summary>
    /// Total and No are plain ints; nothing checks that No lies between 1 and Total.
    /// </summary>
    public class InstallmentInfo
    {
        public int Total { get; set; }
        public int No { get; set; }
    }

    /// <summary>
    /// Carries only TransactionID, with no timeout settings.
    /// </summary>
    public class POSCancelInput
    {
        public string TransactionID { get; set; }
    }

    /// <summary>
    /// Derives from FWTransactionInputObject, not FWTransactionInputBase, so it has no Timeout or
    /// AutoTimeoutCancel.
    /// </summary>
    public class POSVoidInput : FWTransactionInputObject
    {
        public decimal Amount { get; set; }
        public string GatewayTransactionID { get; set; }
        public string InvoiceNo { get; set; }
    }

    /// <summary>
    /// Pairs a receipt kind with a response held as a plain string.
    /// </summary>
    public class ReceiptInput
    {
        public ReceiptTypes ReceiptType { get; set; }
        public string POSRespoonse { get; set; }
    }

    public class HTMLReceiptOutput
    {
        public string MerchantCopy { get; set; }
        public string CustomerCopy { get; set; }
    }

    public class ReceiptInfo
    {
        public string VATNo { get; set; }
        public string LogoPath { get; set; }
        public string NameOnCard { get; set; }
        public string CustomerLegendText { get; set; }
        public string MerchantCopyText { get; set; }
        public string CustomerCopyText { get; set; }
        public List<string> RefundPolicies { get; set; }

        public string MerchantName { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public DateTime TransactionOn { get; set; }
        /// <summary>
        /// Inside ReceiptInfo this resolves to the nested TransactionTypes enum (Authorization,
        /// Sale, Refund), not to the enum used by POSAuthInput and POSRefundInput.
        /// </summary>
        public TransactionTypes TransactionType { get; set; }
        public string PurchaseRemarks { get; set; }
        public string CardType { get; set; }
        public string CardBrand { get; set; }
        public string EntryMode { get; set; }
        public string EntryModeType { get; set; }
        public string CardNo { get; set; }
        public string InvoiceNo { get; set; }
        public string ApprovalCode { get; set; }
        public string AID { get; set; }
        public string AIDName { get; set; }
        public string AC { get; set; }
        public string AuthorizationMode { get; set; }
        public string TVR { get; set; }
        public string IAD { get; set; }
        public string TSI { get; set; }
        public string ARC { get; set; }
        public string CVM { get; set; }
        public decimal Amount { get; set; }
        public string Currency { get; set; }
        public string CurrencySymbol { get; set; }
        public bool PINVerified { get; set; }
        public bool SignatureRequired { get; set; }
        public string NoSignatureRemark { get; set; }
        public bool DeviceVerified { get; set; }
        /// <summary>
        /// Null unless set.
        /// </summary>
        public ForeignCurrencyInfo ForeignCurrency { get; set; }
        /// <summary>
        /// Sets default receipt texts, sterling as the currency with its symbol, a default VAT
        /// number and a default logo location. Any of these can be overwritten after construction
        /// or by deserialization.
        /// </summary>
        public ReceiptInfo()
        {
            PurchaseRemarks = "Merchandise";
            CustomerLegendText = "Please retain a copy of this receipt for your records";
            MerchantCopyText = "Merchant Copy";
            CustomerCopyText = "Customer Copy";
            NoSignatureRemark = "NO SIGNATURE REQUIRED";
            Currency = "GBP";
            CurrencySymbol = "£";
            VATNo = "GB000000000";
            LogoPath = "http://www.samplehotels.example/assets/logo/hotel.jpg";
        }

        /// <summary>
        /// Nested enum: outside ReceiptInfo it must be written ReceiptInfo.TransactionTypes.
        /// Authorization is 0, so an unset TransactionType reads as Authorization.
        /// </summary>
        public enum TransactionTypes
        {
            Authorization,
            Sale,
            Refund
        }


        #region Pending info

        /// <summary>
        /// IsApproved defaults to false and ApproveText to null; nothing here links them to
        /// ApprovalCode.
        /// </summary>
        public bool IsApproved { get; set; }
        public string ApproveText { get; set; }
        #endregion
    }
    /// <summary>
    /// Conversion details for a receipt (rate, currency, markup and converted amount), all stored
    /// as given.
    /// </summary>
    public class ForeignCurrencyInfo
    {       
        public decimal ExchangeRate { get; set; }
        public string Currency { get; set; }
        public decimal Markup { get; set; }
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// Adds the POSResponse result and ReceiptText to the shared output base.
    /// </summary>
    public class POSTransactionOutput : FPTransactionOutputBase
    {
        public POSResponse Result { get; set; }

        public string ReceiptText { get; set; }
    }
}
