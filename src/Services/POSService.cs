using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Globalization;
using System.Xml.Serialization;
using System.Xml.Linq;
using ALVOVIA.FreedomPay.Domain;
using ALVOVIA.FreedomPay.Internal;
using ALVOVIA.FreedomPay.Interfaces;
using ALVOVIA.FreedomPay.Extensions;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Diagnostics;

namespace ALVOVIA.FreedomPay.Services
{
    /// <summary>
    /// Each instance carries one config, lane and device address, all set in the constructor and
    /// only read afterwards, so an instance talks to exactly one terminal setup; use separate
    /// instances for different lanes or devices.
    /// </summary>
    public class POSService : IPOSService
    {
        /// <summary>
        /// Compared case-insensitively against POSResponse.Decision in GetTransactionData, so "a"
        /// counts as approval just as "A" does.
        /// </summary>
        private const string DECISION_APPROVE = "A";
        /// <summary>
        /// A Decision equal to this maps to Declined; any value that is neither this nor the
        /// approval code, a missing one included, maps to Error.
        /// </summary>
        private const string DECISION_REJECT = "R";
        /// <summary>
        /// The initializer value never survives: the constructor always assigns laneID, whose
        /// default is 0, and request builders add LaneId only when it is above zero, so an instance
        /// made without a lane sends none.
        /// </summary>
        private int _laneID = 1;
        private string _ipAddress = "127.0.0.1:1011";        
        /// <summary>
        /// Stays null when no config JSON is given; every builder that reads StoreId then throws
        /// NullReferenceException inside its try block, so the caller gets an ErrorMessage and no
        /// request is sent.
        /// </summary>
        private ConfigInfo _configInfo = null;
        /// <summary>
        /// A blank pedIpAddress keeps the loopback default instead of clearing the address, while
        /// laneID is taken as given, negative values included, and suppresses LaneId unless it is
        /// positive.
        /// </summary>
        public POSService(string configJSON, int laneID=0, string pedIpAddress="127.0.0.1:1011")
        {
            if (!string.IsNullOrWhiteSpace(configJSON))
            {
                // ToJsonObject is not wrapped in a try, so any exception it raises for malformed
                // JSON escapes the constructor.
                _configInfo = configJSON.ToJsonObject<ConfigInfo>();
                // When an FCC section carries a StoreId, both identifiers are taken from it and
                // override the top-level values, even if FCC.TerminalId is blank; the
                // null-conditional keeps a missing FCC section from throwing.
                if (!string.IsNullOrWhiteSpace(_configInfo.FCC?.StoreId))
                {
                    _configInfo.StoreId = _configInfo.FCC.StoreId;
                    _configInfo.TerminalId = _configInfo.FCC.TerminalId;
                }
            }

            _laneID = laneID;
            if (!string.IsNullOrWhiteSpace(pedIpAddress)) _ipAddress = pedIpAddress;
        }

        /// <summary>
        /// Renders each requested copy independently from the same ReceiptInfo; a copy that is not
        /// requested is left unset on the output, so callers must check for it before printing.
        /// </summary>
        public HTMLReceiptOutput GetHtmlReceipt(ReceiptInfo receiptInfo, ReceiptTypes receiptType)
        {
            HTMLReceiptOutput output = new HTMLReceiptOutput();
            if (receiptType == ReceiptTypes.CustomerCopy || receiptType == ReceiptTypes.Both)
                output.CustomerCopy = GetHtmlReceipt(receiptInfo, false);
            if (receiptType == ReceiptTypes.MerchantCopy || receiptType == ReceiptTypes.Both)
                output.MerchantCopy = GetHtmlReceipt(receiptInfo, true);
            return output;
        }
        /// <summary>
        /// Parses the raw XML reply and copies what a receipt needs onto the caller's ReceiptInfo.
        /// TransactionType, TransactionOn, merchant name, address and copy texts are not touched
        /// and must be set by the caller before GetHtmlReceipt. When the XML yields no object, the
        /// ReceiptInfo is left unchanged.
        /// </summary>
        public void FillReceiptInfo(string posResponse, ReceiptInfo receiptInfo)
        {
            var responseModel = posResponse.ToXmlObject<POSResponse>();
            if (responseModel != null)
            {
                // Receipt text lines serve as the fallback source for the EMV values below
                // whenever the structured response element is blank.
                var dataList = new List<string>();
                if (!string.IsNullOrWhiteSpace(responseModel.ReceiptText))
                    dataList = responseModel.ReceiptText.Split(new string[] { Environment.NewLine, "\n" } , StringSplitOptions.RemoveEmptyEntries).ToList();
                dataList = dataList ?? new List<string>();

                // Upper-cases the card type and appends " CARD", so "credit" becomes "CREDIT
                // CARD"; a missing type yields just " CARD" because the null-conditional result
                // concatenates as an empty string.
                receiptInfo.CardType = responseModel.CardType?.ToUpper() + " CARD";
                receiptInfo.CardBrand = responseModel.IssuerName;
                receiptInfo.NameOnCard = responseModel.NameOnCard;
                // The response Message is copied as ApproveText whatever the outcome of the
                // transaction.
                receiptInfo.ApproveText = responseModel.Message;
                // Approval is marked when either ReasonCode or ErrorCode equals "100" or "3021" as
                // an exact string; no branch sets false, so a ReasonCode of "200" leaves whatever
                // value the ReceiptInfo already held.
                if (responseModel.ReasonCode == "100" || responseModel.ErrorCode == "100")
                {
                    receiptInfo.IsApproved = true;
                }
                else if (responseModel.ReasonCode == "3021" || responseModel.ErrorCode == "3021")
                {
                    receiptInfo.IsApproved = true;
                }
                // Two codes become "Chip" with a contact or contactless qualifier, "fswipe"
                // becomes "Fallback Swiped", and any other value, such as "keyed", passes through
                // unchanged with EntryModeType untouched; all comparisons ignore case.
                receiptInfo.EntryMode = responseModel.EntryMode;
                if (string.Compare(receiptInfo.EntryMode, "icc", true) == 0)
                {
                    receiptInfo.EntryMode = "Chip";
                    receiptInfo.EntryModeType = "Contact";
                }
                else if (string.Compare(receiptInfo.EntryMode, "ricc", true) == 0)
                {
                    receiptInfo.EntryMode = "Chip";
                    receiptInfo.EntryModeType = "Contactless";
                }
                else if (string.Compare(receiptInfo.EntryMode, "fswipe", true) == 0) receiptInfo.EntryMode = "Fallback Swiped";

                // Keeps the last four characters and left-pads with '*' back to the original
                // length, so a 16-character "XXXXXXXXXXXX1234" becomes "************1234". The
                // value must have at least four characters, since Substring otherwise gets a
                // negative start and throws out of this method.
                if (!string.IsNullOrWhiteSpace(responseModel.MaskedCardNumber))
                {
                    receiptInfo.CardNo = responseModel.MaskedCardNumber.Substring(responseModel.MaskedCardNumber.Length - 4);
                    receiptInfo.CardNo = receiptInfo.CardNo.PadLeft(responseModel.MaskedCardNumber.Length, '*');
                }
                // The merchant reference code is what appears on the receipt as the invoice number
                // after "REC#".
                receiptInfo.InvoiceNo = responseModel.MerchantReferenceCode;
                receiptInfo.ApprovalCode = responseModel.ApprovalCode;

                // Each EMV value from here down to CVM follows one rule: use the structured
                // response element, and only when it is null or whitespace look up the labelled
                // receipt line, which may still give null.
                receiptInfo.AID = responseModel.Tag9F06;
                if (string.IsNullOrWhiteSpace(receiptInfo.AID))
                    receiptInfo.AID = GetReceiptData(dataList, "aid:");

                receiptInfo.AIDName = responseModel.Tag50;
                if (string.IsNullOrWhiteSpace(receiptInfo.AIDName))
                    receiptInfo.AIDName = GetReceiptData(dataList, "app label:");

                receiptInfo.AC = responseModel.Tag9F26;
                if (string.IsNullOrWhiteSpace(receiptInfo.AC))
                    receiptInfo.AC = GetReceiptData(dataList, "ac:");

                // Only ReasonCode is checked here, case-insensitively: "100" gives "Issuer", and
                // everything else gives "Card", including a null code or an approval that came
                // through ErrorCode "100" or code "3021".
                if (string.Compare(responseModel.ReasonCode, "100", true) == 0)
                    receiptInfo.AuthorizationMode = "Issuer";
                else receiptInfo.AuthorizationMode = "Card";

                receiptInfo.TVR = responseModel.emvTVR;
                if (string.IsNullOrWhiteSpace(receiptInfo.TVR))
                    receiptInfo.TVR = GetReceiptData(dataList, "tvr:");

                receiptInfo.IAD = responseModel.emvIAD;
                if (string.IsNullOrWhiteSpace(receiptInfo.IAD))
                    receiptInfo.IAD = GetReceiptData(dataList, "iad:");

                receiptInfo.TSI = responseModel.emvTSI;
                if (string.IsNullOrWhiteSpace(receiptInfo.TSI))
                    receiptInfo.TSI = GetReceiptData(dataList, "tsi:");

                receiptInfo.ARC = responseModel.emvARC;
                if (string.IsNullOrWhiteSpace(receiptInfo.ARC))
                    receiptInfo.ARC = GetReceiptData(dataList, "arc:");

                receiptInfo.CVM = responseModel.CVMMethod;
                if (string.IsNullOrWhiteSpace(receiptInfo.CVM))
                    receiptInfo.CVM = GetReceiptData(dataList, "cvm:");

                // ApprovedAmount is a non-nullable decimal, so a reply without that element shows
                // 0.00 on the receipt.
                receiptInfo.Amount = responseModel.ApprovedAmount;
                // Currency and symbol are fixed to pounds sterling here and are not read from the
                // reply.
                receiptInfo.Currency = "GBP";
                receiptInfo.CurrencySymbol = "£";
                // Each flag is true only for the text "true" in any letter case; a missing
                // element, "1" or "Y" all give false.
                receiptInfo.PINVerified = string.Compare(responseModel.PinVerified, "true", true) == 0;
                receiptInfo.SignatureRequired = string.Compare(responseModel.SignatureRequired, "true", true) == 0;
                receiptInfo.DeviceVerified = string.Compare(responseModel.DeviceVerified, "true", true) == 0;

                // A foreign-currency block is built only when ForeignAmount is non-blank, and
                // GetHtmlReceipt prints exchange details only when this object exists.
                if (!string.IsNullOrWhiteSpace(responseModel.ForeignAmount))
                {
                    receiptInfo.ForeignCurrency = new ForeignCurrencyInfo();
                    // Convert.ToDecimal parses with the current culture and returns 0 for a null
                    // string, so a missing rate or scale shows as zero; non-numeric text throws
                    // FormatException, which this method does not catch.
                    receiptInfo.ForeignCurrency.Amount = Convert.ToDecimal(responseModel.ForeignAmount);
                    receiptInfo.ForeignCurrency.Currency = responseModel.ForeignCurrencyAlpha;
                    // The markup shown on the receipt comes from ForeignCurrencyScale; a value of
                    // zero or less is not printed.
                    receiptInfo.ForeignCurrency.Markup = Convert.ToDecimal(responseModel.ForeignCurrencyScale);
                    receiptInfo.ForeignCurrency.ExchangeRate = Convert.ToDecimal(responseModel.ExchangeRate);
                }
            }
        }
        /// <summary>
        /// Finds the first line whose lower-cased text starts with the lower-cased label and
        /// returns the rest of that line trimmed: with "app label:", the line "App Label:  Debit "
        /// gives "Debit". Returns null when no line matches, and an empty string when the line
        /// holds only the label.
        /// </summary>
        private string GetReceiptData(List<string> dataList, string name)
        {
            name = name.ToLower();
            // ToLower uses the current culture on both sides, and FirstOrDefault means a label
            // repeated on several lines yields only its first occurrence.
            string output = dataList.FirstOrDefault(d => d.ToLower().StartsWith(name));
            if (!string.IsNullOrWhiteSpace(output))
            {
                output = output.Substring(name.Length).Trim();
            }
            return output;
        }
        /// <summary>
        /// Switches the device between offline and online mode. The request carries only
        /// identification fields and no lane, and is sent without automatic cancel and with a
        /// timeout of 0 passed to HttpHelper.
        /// </summary>
        public async Task<FPApiResponse<POSTransactionOutput>> ChangeOfflineStatusAsync(POSChangeOfflineStatusInput input)
        {
            FPApiResponse<POSTransactionOutput> output = new FPApiResponse<POSTransactionOutput>() { Data = null };
            try
            {
                POSRequest posRequest = new POSRequest();
                if (input.Offline)
                    posRequest.RequestType = POSRequestTypes.GoOffline;
                else posRequest.RequestType = POSRequestTypes.GoOnline;
                // Fallback identity: Item1 is this assembly's name and Item2 its file version.
                // Each of the four fields is replaced on its own, so a caller giving only
                // SellingSystemName still gets the assembly name as middleware name.
                var env = GetClientEnvironment();
                posRequest.SellingSystemName = input.SellingSystemName;
                posRequest.SellingSystemVersion = input.SellingSystemVersion;
                posRequest.SellingSystemMiddlewareName = input.MiddlewareName;
                posRequest.SellingSystemMiddlewareVersion = input.MiddlewareVersion;
                
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemName))
                    posRequest.SellingSystemName = env.Item1;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemVersion))
                    posRequest.SellingSystemVersion = env.Item2;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemMiddlewareName))
                    posRequest.SellingSystemMiddlewareName = env.Item1;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemMiddlewareVersion))
                    posRequest.SellingSystemMiddlewareVersion = env.Item2;
                // Throws NullReferenceException when the instance was built without config; the
                // catch below turns that into ErrorMessage.
                posRequest.StoreId = _configInfo.StoreId;
                posRequest.TerminalId = _configInfo.TerminalId;
                // With false, a timed-out mode switch is reported through IsTimeout but never
                // cancelled automatically.
                output = await ProcessDataAsync(posRequest, false);
            }
            catch (Exception e)
            {
                // The full exception text, stack trace included, is returned in ErrorMessage while
                // Data stays null.
                output.ErrorMessage = e.ToString();
            }
            return output;
        }
        /// <summary>
        /// Asks the device for the replay status of a transaction processed offline, identified by
        /// the gateway transaction ID sent as RequestId.
        /// </summary>
        public async Task<FPApiResponse<POSTransactionOutput>> GetOfflineTransactionStatusAsync(POSOfflineStatusInput input)
        {
            FPApiResponse<POSTransactionOutput> output = new FPApiResponse<POSTransactionOutput>() { Data = null };
            try
            {
                POSRequest posRequest = new POSRequest();
                posRequest.RequestType = POSRequestTypes.GetReplayStatus;
                var env = GetClientEnvironment();
                posRequest.SellingSystemName = input.SellingSystemName;
                posRequest.SellingSystemVersion = input.SellingSystemVersion;
                posRequest.SellingSystemMiddlewareName = input.MiddlewareName;
                posRequest.SellingSystemMiddlewareVersion = input.MiddlewareVersion;
                
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemName))
                    posRequest.SellingSystemName = env.Item1;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemVersion))
                    posRequest.SellingSystemVersion = env.Item2;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemMiddlewareName))
                    posRequest.SellingSystemMiddlewareName = env.Item1;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemMiddlewareVersion))
                    posRequest.SellingSystemMiddlewareVersion = env.Item2;
                posRequest.StoreId = _configInfo.StoreId;
                posRequest.TerminalId = _configInfo.TerminalId;
                // A null GatewayTransactionID is simply left out of the XML, because null strings
                // marked IsNullable = false are not written.
                posRequest.RequestId = input.GatewayTransactionID;
                output = await ProcessDataAsync(posRequest, false);
            }
            catch (Exception e)
            {
                output.ErrorMessage = e.ToString();
            }
            return output;
        }
        /// <summary>
        /// Requests end-of-day settlement for the configured store and terminal, with no lane and
        /// no automatic cancel.
        /// </summary>
        public async Task<FPApiResponse<POSTransactionOutput>> EndOfDayAsync(POSEndOfDayInput input)
        {
            FPApiResponse<POSTransactionOutput> output = new FPApiResponse<POSTransactionOutput>() { Data = null };
            try
            {
                POSRequest posRequest = new POSRequest();
                posRequest.RequestType = POSRequestTypes.EodSettlement;
                var env = GetClientEnvironment();
                posRequest.SellingSystemName = input.SellingSystemName;
                posRequest.SellingSystemVersion = input.SellingSystemVersion;
                posRequest.SellingSystemMiddlewareName = input.MiddlewareName;
                posRequest.SellingSystemMiddlewareVersion = input.MiddlewareVersion;
                
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemName))
                    posRequest.SellingSystemName = env.Item1;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemVersion))
                    posRequest.SellingSystemVersion = env.Item2;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemMiddlewareName))
                    posRequest.SellingSystemMiddlewareName = env.Item1;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemMiddlewareVersion))
                    posRequest.SellingSystemMiddlewareVersion = env.Item2;

                posRequest.StoreId = _configInfo.StoreId;
                posRequest.TerminalId = _configInfo.TerminalId;
                // MerchantReferenceCode is sent only for a non-blank TransactionID; otherwise the
                // element is omitted entirely rather than sent empty.
                if (!string.IsNullOrWhiteSpace(input.TransactionID)) posRequest.MerchantReferenceCode = input.TransactionID;
                output = await ProcessDataAsync(posRequest, false);
            }
            catch (Exception e)
            {
                output.ErrorMessage = e.ToString();
            }
            return output;
        }
        /// <summary>
        /// Voids an earlier transaction, identified by the merchant reference, the gateway ID sent
        /// as RequestId, and the amount.
        /// </summary>
        public async Task<FPApiResponse<POSTransactionOutput>> VoidTransactionAsync(POSVoidInput input)
        {
            FPApiResponse<POSTransactionOutput> output = new FPApiResponse<POSTransactionOutput>() { Data = null };
            try
            {
                POSRequest posRequest = new POSRequest();
                posRequest.RequestType = POSRequestTypes.Void;
                var env = GetClientEnvironment();
                posRequest.SellingSystemName = input.SellingSystemName;
                posRequest.SellingSystemVersion = input.SellingSystemVersion;
                posRequest.SellingSystemMiddlewareName = input.MiddlewareName;
                posRequest.SellingSystemMiddlewareVersion = input.MiddlewareVersion;
                
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemName))
                    posRequest.SellingSystemName = env.Item1;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemVersion))
                    posRequest.SellingSystemVersion = env.Item2;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemMiddlewareName))
                    posRequest.SellingSystemMiddlewareName = env.Item1;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemMiddlewareVersion))
                    posRequest.SellingSystemMiddlewareVersion = env.Item2;

                posRequest.StoreId = _configInfo.StoreId;
                posRequest.TerminalId = _configInfo.TerminalId;
                // InvoiceNumber is added only for a non-blank value, so a whitespace-only invoice
                // number never reaches the device.
                if (!string.IsNullOrWhiteSpace(input.InvoiceNo))
                    posRequest.InvoiceNumber = input.InvoiceNo;
                posRequest.MerchantReferenceCode = input.TransactionID;
                posRequest.RequestId = input.GatewayTransactionID;
                // The void carries the input amount only; no items, tax or card data are attached.
                posRequest.ChargeAmount = input.Amount;                
                output = await ProcessDataAsync(posRequest, false);
            }
            catch (Exception e)
            {
                output.ErrorMessage = e.ToString();
            }
            return output;
        }
        /// <summary>
        /// Translates a pre-authorization into a POSAuthInput and delegates to AuthorizationAsync,
        /// whose result is returned as is.
        /// </summary>
        public async Task<FPApiResponse<POSTransactionOutput>> PreauthorizationAsync(POSPreauthInput input)
        {
            FPApiResponse<POSTransactionOutput> output = new FPApiResponse<POSTransactionOutput>() { Data = null };
            try
            {
                // Only the listed properties are copied; TaxAmount, AutoTimeoutCancel and Timeout
                // are not, so AuthorizationAsync sees their default values.
                POSAuthInput pInput = new POSAuthInput()
                {
                    Amount = input.Amount,
                    SellingSystemName = input.SellingSystemName,
                    MiddlewareName = input.MiddlewareName,
                    MiddlewareVersion = input.MiddlewareVersion,
                    TransactionID = input.TransactionID,
                    InvoiceNo = input.InvoiceNo,
                    AllowPartialAmount = input.AllowPartialAmount,
                    UseDCC = input.UseDCC,
                    Token = input.Token,
                    CardNo = input.CardNo,
                    CvvNo = input.CvvNo,
                    NameOnCard = input.NameOnCard,
                    CreateToken = input.CreateToken,
                    EnableAVS = input.EnableAVS,
                    BillToPostalCode = input.BillToPostalCode,
                    DynamicExpirationToken = input.DynamicExpirationToken,
                    ExipryDate = input.ExipryDate,
                    GatewayTransactionID = input.GatewayTransactionID,
                    SellingSystemVersion = input.SellingSystemVersion,
                    Items=input.Items,
                    FloorLimit=input.FloorLimit,
                    HotelData=input.HotelData
                };
                // Maps each of the six pre-auth types to the transaction type of the same name;
                // any other value leaves TransactionType at its default.
                switch (input.TransactionType)
                {
                    case PreAuthTransactionTypes.CardPresent: pInput.TransactionType = TransactionTypes.CardPresent; break;
                    case PreAuthTransactionTypes.Keyed: pInput.TransactionType = TransactionTypes.Keyed; break;
                    case PreAuthTransactionTypes.ForcedKey: pInput.TransactionType = TransactionTypes.ForcedKey; break;
                    case PreAuthTransactionTypes.Moto: pInput.TransactionType = TransactionTypes.Moto; break;
                    case PreAuthTransactionTypes.CardNotPresent: pInput.TransactionType = TransactionTypes.CardNotPresent; break;
                    case PreAuthTransactionTypes.Token: pInput.TransactionType = TransactionTypes.Token; break;
                }
                // AuthorizationAsync turns its own exceptions into ErrorMessage, so this catch
                // handles failures before the call, such as a null input.
                output = await AuthorizationAsync(pInput);
            }
            catch (Exception e)
            {
                output.ErrorMessage = e.ToString();
            }
            return output;
        }
        /// <summary>
        /// Top-up is an Auth of type GatewayTransactionID, so it carries the earlier
        /// GatewayTransactionID as RequestId. AutoTimeoutCancel and Timeout are not copied over, so
        /// their defaults apply.
        /// </summary>
        public async Task<FPApiResponse<POSTransactionOutput>> PreauthorizationTopupAsync(POSPreauthTopupInput input)
        {
            // Delegates to AuthorizationAsync with type GatewayTransactionID; card, token and flag
            // inputs are not copied, so the top-up carries only amount, references, items, floor
            // limit and hotel data.
            FPApiResponse<POSTransactionOutput> output = new FPApiResponse<POSTransactionOutput>() { Data = null };
            try
            {
                POSAuthInput pInput = new POSAuthInput()
                {
                    Amount = input.Amount,
                    SellingSystemName = input.SellingSystemName,
                    MiddlewareName = input.MiddlewareName,
                    MiddlewareVersion = input.MiddlewareVersion,
                    TransactionID = input.TransactionID,
                    InvoiceNo = input.InvoiceNo,                    
                    TransactionType = TransactionTypes.GatewayTransactionID,
                    GatewayTransactionID = input.GatewayTransactionID,
                    SellingSystemVersion = input.SellingSystemVersion,
                    Items=input.Items,
                    FloorLimit=input.FloorLimit,
                    HotelData=input.HotelData
                };
                output = await AuthorizationAsync(pInput);
            }
            catch (Exception e)
            {
                output.ErrorMessage = e.ToString();
            }
            return output;
        }
        /// <summary>
        /// Completes a pre-authorization as a capture against its GatewayTransactionID through
        /// CaptureAsync; AutoTimeoutCancel and Timeout are not copied, so their defaults apply.
        /// </summary>
        public async Task<FPApiResponse<POSTransactionOutput>> PreauthorizationSaleAsync(POSPreauthSaleInput input)
        {
            FPApiResponse<POSTransactionOutput> output = new FPApiResponse<POSTransactionOutput>() { Data = null };
            try
            {
                POSCaptureInput pInput = new POSCaptureInput()
                {
                    Amount = input.Amount,
                    TaxAmount = input.TaxAmount,
                    SellingSystemName = input.SellingSystemName,
                    SellingSystemVersion = input.SellingSystemVersion,
                    MiddlewareName = input.MiddlewareName,
                    MiddlewareVersion = input.MiddlewareVersion,
                    TransactionID = input.TransactionID,
                    InvoiceNo = input.InvoiceNo,                    
                    GatewayTransactionID = input.GatewayTransactionID,
                    HotelData=input.HotelData,
                    Items=input.Items,
                    FloorLimit=input.FloorLimit
                };
                output = await CaptureAsync(pInput);
            }
            catch (Exception e)
            {
                output.ErrorMessage = e.ToString();
            }
            return output;
        }
        /// <summary>
        /// Builds a Sale request. Card data comes from the input only for card-not-present and
        /// token sales; the other types carry no card number and set only an entry mode or commerce
        /// indicator.
        /// </summary>
        public async Task<FPApiResponse<POSTransactionOutput>> SaleAsync(POSSaleInput input)
        {
            FPApiResponse<POSTransactionOutput> output = new FPApiResponse<POSTransactionOutput>() { Data = null };
            try
            {
                POSRequest posRequest = new POSRequest();
                var env = GetClientEnvironment();
                posRequest.SellingSystemName = input.SellingSystemName;
                posRequest.SellingSystemVersion = input.SellingSystemVersion;
                posRequest.SellingSystemMiddlewareName = input.MiddlewareName;
                posRequest.SellingSystemMiddlewareVersion = input.MiddlewareVersion;
                // Blank names and versions fall back to this assembly's name and file version, as
                // in every builder.
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemName))
                    posRequest.SellingSystemName = env.Item1;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemVersion))
                    posRequest.SellingSystemVersion = env.Item2;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemMiddlewareName))
                    posRequest.SellingSystemMiddlewareName = env.Item1;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemMiddlewareVersion))
                    posRequest.SellingSystemMiddlewareVersion = env.Item2;

                posRequest.RequestType = POSRequestTypes.Sale;
                posRequest.ChargeAmount = input.Amount;
                posRequest.TaxAmount = input.TaxAmount;                
                posRequest.StoreId = _configInfo.StoreId;
                posRequest.TerminalId = _configInfo.TerminalId;
                // The lane is sent only for a positive lane ID, and the token branch below clears
                // it again.
                if (_laneID > 0) posRequest.LaneId = _laneID;
                // FloorLimit is sent only when above zero; ShouldSerializeFloorLimit keeps the
                // null value out of the XML.
                if (input.FloorLimit > 0) posRequest.FloorLimit = input.FloorLimit;

                posRequest.MerchantReferenceCode = input.TransactionID;
                posRequest.InvoiceNumber = input.InvoiceNo;
                // Sets token type "6", the same value every token path in this class uses; dynamic
                // expiry is sent only together with token creation, never on its own.
                if (input.CreateToken)
                {
                    posRequest.TokenType = "6";
                    if (input.DynamicExpirationToken) posRequest.TokenDynExp = "true";
                }
                // These flags default to None, which matches their DefaultValue and is therefore
                // omitted; only Yes is ever assigned here.
                if (input.EnableAVS) posRequest.EnableAVS = YesOrNo.Yes;
                if (!string.IsNullOrWhiteSpace(input.BillToPostalCode)) posRequest.BillTo_PostalCode = input.BillToPostalCode;                
                if (input.AllowPartialAmount) posRequest.AllowPartial = YesOrNo.Yes;
                if (input.UseDCC) posRequest.UseDCC = YesOrNo.Yes;
                // Only InitialRecurring changes anything: it forces token type "6" and Recurring
                // even when CreateToken is false, while other non-normal sale types add nothing.
                if (input.SaleType != SaleTypes.Normal)
                {
                    if (input.SaleType == SaleTypes.InitialRecurring)
                    {
                        posRequest.TokenType = "6";
                        posRequest.Recurring = "true";
                    }
                }

                // Card-not-present sales need an expiry date: ExipryDate.Value throws
                // InvalidOperationException when it is null, which the catch reports before
                // anything is sent. The format is month then two-digit year, so September 2027
                // becomes "0927".
                if (input.TransactionType == SaleTransactionTypes.CardNotPresent)
                {
                    posRequest.CardNumber = input.CardNo;
                    posRequest.ExpiryDate = input.ExipryDate.Value.ToString("MMyy");
                    if (!string.IsNullOrWhiteSpace(input.CvvNo))
                        posRequest.CvNumber = input.CvvNo;
                    if (!string.IsNullOrWhiteSpace(input.NameOnCard))
                        posRequest.NameOnCard = input.NameOnCard;
                }
                else if (input.TransactionType == SaleTransactionTypes.Keyed)
                {
                    // Keyed sets EntryMode, while ForcedKey below sets ForcedEntryMode instead, a
                    // separate request element.
                    posRequest.EntryMode = "keyed";
                }
                else if (input.TransactionType == SaleTransactionTypes.ForcedKey)
                {
                    posRequest.ForcedEntryMode = "keyed";
                }
                else if (input.TransactionType == SaleTransactionTypes.Moto)
                {
                    // Mail or telephone order sales carry no card data here, only the commerce
                    // indicator.
                    posRequest.CommerceIndicator = CommerceIndicators.MailOrderOrTelephoneOrder;
                }
                else if (input.TransactionType == SaleTransactionTypes.Token)
                {
                    // Token sales drop the lane set above and send the token as the card number
                    // with card type "token"; the expiry is optional here, unlike in the
                    // card-not-present branch.
                    posRequest.LaneId = null;
                    posRequest.CardType = "token";
                    posRequest.CardNumber = input.Token;
                    if (input.ExipryDate.HasValue) posRequest.ExpiryDate = input.ExipryDate.Value.ToString("MMyy");
                }

                // With hotel data, tax and invoice number are cleared so they are omitted from the
                // XML, the hotel elements are added, and no item list is built.
                if (input.HotelData != null)
                {
                    posRequest.TaxAmount = null;
                    posRequest.InvoiceNumber = null;
                    SetHotelInfo(posRequest, input.HotelData);
                }
                else
                {
                    // Re-assigns the invoice number set above; the item list is created even when
                    // input has no items, so an Items element is always written on this path.
                    posRequest.InvoiceNumber = input.InvoiceNo;
                    posRequest.Items = new List<POSItem>();
                    // Every item is sent with the whole input Amount as both unit price and total,
                    // so with Amount 50 and two items each item shows 50; only quantity, SKU,
                    // description and tax differ per item.
                    if (input.Items?.Count > 0)
                    {
                        foreach (FPItem item in input.Items)
                        {
                            posRequest.Items.Add(new POSItem()
                            {
                                TaxStatus = TaxStatusList.Included,
                                ProductSKU = item.ID,
                                ProductDescription = item.Description,
                                ProductName = item.Description,
                                Quantity = item.Qty,
                                TaxAmount=item.TaxAmount,                                
                                TotalAmount = input.Amount,
                                UnitPrice = input.Amount,
                                SaleCode = SaleCodes.Sale
                            });
                        }
                    }
                    else
                    {
                        // Without items a single placeholder line is sent: SKU "101", named
                        // "Accommodation", quantity 1, no tax, priced at the full amount.
                        posRequest.Items.Add(new POSItem()
                        {
                            TaxStatus = TaxStatusList.Included,
                            ProductSKU = "101",
                            ProductDescription = "Accommodation",
                            ProductName = "Accommodation",
                            Quantity = 1,
                            TaxAmount=0,
                            TotalAmount = input.Amount,
                            UnitPrice = input.Amount,
                            SaleCode = SaleCodes.Sale
                        });
                    }
                }                
                // Passes the caller's timeout and auto-cancel choice through; on a 408 or one of
                // the listed error codes with AutoTimeoutCancel set, the result also carries
                // CancelData.
                output = await ProcessDataAsync(posRequest, input.AutoTimeoutCancel, input.Timeout);
                // Supplements the returned card with what the caller sent: Card exists only when
                // the reply had a masked number, and its ExpiryDate stays DateTime.MinValue when
                // the reply had no expiry or it failed to parse, in which case the input expiry is
                // used.
                if (output.Data != null && !string.IsNullOrWhiteSpace(input.CardNo))
                {
                    if (output.Data.Card != null)
                    {
                        if (string.IsNullOrWhiteSpace(output.Data.Card.MaskedCardNo))
                            output.Data.Card.MaskedCardNo = GetMaskedCardNo(input.CardNo, 4, 4, '*');
                        if (output.Data.Card.ExpiryDate == DateTime.MinValue)
                        {
                            if (input.ExipryDate.HasValue) output.Data.Card.ExpiryDate = input.ExipryDate.Value;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                output.ErrorMessage = e.ToString();
            }
            return output;
        }
        /// <summary>
        /// Builds a Sale that always asks for token type "6" and always sends the gateway ID as
        /// RequestId, with no lane ever added. SaleType decides whether the stored token is charged
        /// and which commerce indicator is sent.
        /// </summary>
        public async Task<FPApiResponse<POSTransactionOutput>> TokenSaleAsync(TokenSaleInput input)
        {
            FPApiResponse<POSTransactionOutput> output = new FPApiResponse<POSTransactionOutput>() { Data = null };
            try
            {
                POSRequest posRequest = new POSRequest();
                var env = GetClientEnvironment();
                posRequest.SellingSystemName = input.SellingSystemName;
                posRequest.SellingSystemVersion = input.SellingSystemVersion;
                posRequest.SellingSystemMiddlewareName = input.MiddlewareName;
                posRequest.SellingSystemMiddlewareVersion = input.MiddlewareVersion;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemName))
                    posRequest.SellingSystemName = env.Item1;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemVersion))
                    posRequest.SellingSystemVersion = env.Item2;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemMiddlewareName))
                    posRequest.SellingSystemMiddlewareName = env.Item1;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemMiddlewareVersion))
                    posRequest.SellingSystemMiddlewareVersion = env.Item2;
                posRequest.RequestType = POSRequestTypes.Sale;
                posRequest.TokenType = "6";
                posRequest.ChargeAmount = input.Amount;
                posRequest.TaxAmount = input.TaxAmount;
                if (input.FloorLimit > 0) posRequest.FloorLimit = input.FloorLimit;
                posRequest.StoreId = _configInfo.StoreId;
                posRequest.TerminalId = _configInfo.TerminalId;
                posRequest.MerchantReferenceCode = input.TransactionID;
                posRequest.InvoiceNumber = input.InvoiceNo;
                posRequest.RequestId = input.GatewayTransactionID;

                if (input.SaleType == TokenSaleTypes.Normal)
                {

                }
                else
                {
                    // InitialRecurring only marks the sale as recurring, without a token card;
                    // Recurring also sends the stored token as card number with an optional
                    // expiry.
                    if (input.SaleType == TokenSaleTypes.InitialRecurring || input.SaleType == TokenSaleTypes.Recurring)
                    {
                        posRequest.Recurring = "true";
                        if (input.SaleType == TokenSaleTypes.Recurring)
                        {
                            posRequest.CardType = "token";
                            posRequest.CardNumber = input.Token;
                            if (input.ExipryDate.HasValue) posRequest.ExpiryDate = input.ExipryDate.Value.ToString("MMyy");
                        }
                    }
                    else if (input.SaleType == TokenSaleTypes.Installment && input.Installment != null)
                    {
                        posRequest.Recurring = "true";
                        posRequest.InstallmentCount = input.Installment.Total.ToString();
                        posRequest.InstallmentNumber = input.Installment.No.ToString();
                        // The first installment is flagged as a mail or telephone order without a
                        // token card; every later one is flagged recurring and charges the stored
                        // token.
                        if (input.Installment.No == 1)
                            posRequest.CommerceIndicator = CommerceIndicators.MailOrderOrTelephoneOrder;
                        else
                        {
                            posRequest.CommerceIndicator = CommerceIndicators.Recurring;
                            posRequest.CardType = "token";
                            posRequest.CardNumber = input.Token;
                            if (input.ExipryDate.HasValue) posRequest.ExpiryDate = input.ExipryDate.Value.ToString("MMyy");
                        }
                    }
                    else if(input.SaleType==TokenSaleTypes.Unscheduled)
                    {
                        posRequest.CommerceIndicator = CommerceIndicators.Unscheduled;
                        posRequest.CardType = "token";
                        posRequest.CardNumber = input.Token;
                        if (input.ExipryDate.HasValue) posRequest.ExpiryDate = input.ExipryDate.Value.ToString("MMyy");
                    }
                    else if (input.SaleType == TokenSaleTypes.DelayedCharge)
                    {
                        posRequest.CommerceIndicator = CommerceIndicators.DelayedCharges;
                    }
                    else if(input.SaleType==TokenSaleTypes.NoShow)
                    {
                        posRequest.CommerceIndicator = CommerceIndicators.NoShow;
                    }
                }

                // Same hotel and item handling as SaleAsync: hotel data suppresses tax and invoice
                // and adds hotel elements; otherwise each item carries the full Amount, with the
                // "Accommodation" placeholder when no items are given.
                if (input.HotelData != null)
                {
                    posRequest.TaxAmount = null;
                    posRequest.InvoiceNumber = null;
                    SetHotelInfo(posRequest, input.HotelData);
                }
                else
                {
                    posRequest.InvoiceNumber = input.InvoiceNo;
                    posRequest.Items = new List<POSItem>();
                    if (input.Items?.Count > 0)
                    {
                        foreach (FPItem item in input.Items)
                        {
                            posRequest.Items.Add(new POSItem()
                            {
                                TaxStatus = TaxStatusList.Included,
                                ProductSKU = item.ID,
                                ProductDescription = item.Description,
                                ProductName = item.Description,
                                Quantity = item.Qty,
                                TaxAmount = item.TaxAmount,
                                TotalAmount = input.Amount,
                                UnitPrice = input.Amount,
                                SaleCode = SaleCodes.Sale
                            });
                        }
                    }
                    else
                    {
                        posRequest.Items.Add(new POSItem()
                        {
                            TaxStatus = TaxStatusList.Included,
                            ProductSKU = "101",
                            ProductDescription = "Accommodation",
                            ProductName = "Accommodation",
                            Quantity = 1,
                            TaxAmount = 0,
                            TotalAmount = input.Amount,
                            UnitPrice = input.Amount,
                            SaleCode = SaleCodes.Sale
                        });
                    }
                }
                output = await ProcessDataAsync(posRequest, input.AutoTimeoutCancel, input.Timeout);
            }
            catch (Exception e)
            {
                output.ErrorMessage = e.ToString();
            }
            return output;
        }
        /// <summary>
        /// Builds a Refund. TaxAmount is never set, and the card source follows TransactionType as
        /// in SaleAsync, with two extra cases: a refund referenced by gateway ID and a token
        /// refund.
        /// </summary>
        public async Task<FPApiResponse<POSTransactionOutput>> RefundAsync(POSRefundInput input)
        {
            FPApiResponse<POSTransactionOutput> output = new FPApiResponse<POSTransactionOutput>() { Data = null };
            try
            {
                POSRequest posRequest = new POSRequest();
                var env = GetClientEnvironment();
                posRequest.SellingSystemName = input.SellingSystemName;
                posRequest.SellingSystemVersion = input.SellingSystemVersion;
                posRequest.SellingSystemMiddlewareName = input.MiddlewareName;
                posRequest.SellingSystemMiddlewareVersion = input.MiddlewareVersion;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemName))
                    posRequest.SellingSystemName = env.Item1;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemVersion))
                    posRequest.SellingSystemVersion = env.Item2;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemMiddlewareName))
                    posRequest.SellingSystemMiddlewareName = env.Item1;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemMiddlewareVersion))
                    posRequest.SellingSystemMiddlewareVersion = env.Item2;
                
                posRequest.RequestType = POSRequestTypes.Refund;
                posRequest.ChargeAmount = input.Amount;
                if (input.FloorLimit > 0) posRequest.FloorLimit = input.FloorLimit;
                posRequest.StoreId = _configInfo.StoreId;
                posRequest.TerminalId = _configInfo.TerminalId;
                // The lane is added for a positive lane ID and removed again below for gateway-ID
                // and token refunds.
                if (_laneID > 0) posRequest.LaneId = _laneID;

                posRequest.MerchantReferenceCode = input.TransactionID;
                posRequest.InvoiceNumber = input.InvoiceNo;
                if (input.CreateToken)
                {
                    posRequest.TokenType = "6";
                    if (input.DynamicExpirationToken) posRequest.TokenDynExp = "true";
                }                
                if (input.AllowPartialAmount) posRequest.AllowPartial = YesOrNo.Yes;
                if (input.EnableAVS) posRequest.EnableAVS = YesOrNo.Yes;
                if (!string.IsNullOrWhiteSpace(input.BillToPostalCode)) posRequest.BillTo_PostalCode = input.BillToPostalCode;
                if (input.UseDCC) posRequest.UseDCC = YesOrNo.Yes;

                // For card-not-present refunds the expiry is optional, unlike in SaleAsync, so a
                // missing date does not stop the request.
                if (input.TransactionType == TransactionTypes.CardNotPresent)
                {
                    posRequest.CardNumber = input.CardNo;
                    if (input.ExipryDate.HasValue) posRequest.ExpiryDate = input.ExipryDate.Value.ToString("MMyy");
                    if (!string.IsNullOrWhiteSpace(input.CvvNo))
                        posRequest.CvNumber = input.CvvNo;
                    if (!string.IsNullOrWhiteSpace(input.NameOnCard))
                        posRequest.NameOnCard = input.NameOnCard;
                }
                else if (input.TransactionType == TransactionTypes.Keyed)
                {
                    posRequest.EntryMode = "keyed";
                }
                else if (input.TransactionType == TransactionTypes.ForcedKey)
                {
                    posRequest.ForcedEntryMode = "keyed";
                }
                else if (input.TransactionType == TransactionTypes.Moto)
                {
                    posRequest.CommerceIndicator = CommerceIndicators.MailOrderOrTelephoneOrder;
                }
                else if (input.TransactionType == TransactionTypes.GatewayTransactionID)
                {
                    posRequest.LaneId = null;
                    posRequest.RequestId = input.GatewayTransactionID;
                }
                else if (input.TransactionType == TransactionTypes.Token)
                {
                    posRequest.LaneId = null;
                    posRequest.CardType = "token";
                    posRequest.CardNumber = input.Token;
                }
                output = await ProcessDataAsync(posRequest, input.AutoTimeoutCancel, input.Timeout);
            }
            catch (Exception e)
            {
                output.ErrorMessage = e.ToString();
            }
            return output;
        }
        /// <summary>
        /// Refunds to a stored token, always with card type "token", the gateway ID as RequestId
        /// and no lane; tax, items and every flag except AllowPartial are not sent.
        /// </summary>
        public async Task<FPApiResponse<POSTransactionOutput>> TokenRefundAsync(POSTokenRefundInput input)
        {
            FPApiResponse<POSTransactionOutput> output = new FPApiResponse<POSTransactionOutput>() { Data = null };
            try
            {
                POSRequest posRequest = new POSRequest();
                var env = GetClientEnvironment();
                posRequest.SellingSystemName = input.SellingSystemName;
                posRequest.SellingSystemVersion = input.SellingSystemVersion;
                posRequest.SellingSystemMiddlewareName = input.MiddlewareName;
                posRequest.SellingSystemMiddlewareVersion = input.MiddlewareVersion;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemName))
                    posRequest.SellingSystemName = env.Item1;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemVersion))
                    posRequest.SellingSystemVersion = env.Item2;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemMiddlewareName))
                    posRequest.SellingSystemMiddlewareName = env.Item1;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemMiddlewareVersion))
                    posRequest.SellingSystemMiddlewareVersion = env.Item2;

                posRequest.RequestType = POSRequestTypes.Refund;
                posRequest.ChargeAmount = input.Amount;
                if (input.FloorLimit > 0) posRequest.FloorLimit = input.FloorLimit;
                posRequest.StoreId = _configInfo.StoreId;
                posRequest.TerminalId = _configInfo.TerminalId;

                posRequest.MerchantReferenceCode = input.TransactionID;
                posRequest.RequestId = input.GatewayTransactionID;
                posRequest.InvoiceNumber = input.InvoiceNo;
                posRequest.CardType = "token";
                posRequest.CardNumber = input.Token;
                if (input.ExipryDate.HasValue) posRequest.ExpiryDate = input.ExipryDate.Value.ToString("MMyy");
                if (input.AllowPartialAmount) posRequest.AllowPartial = YesOrNo.Yes;                
                output = await ProcessDataAsync(posRequest, input.AutoTimeoutCancel, input.Timeout);
            }
            catch (Exception e)
            {
                output.ErrorMessage = e.ToString();
            }
            return output;
        }

        /// <summary>
        /// Builds an Auth request, used directly and by PreauthorizationAsync and
        /// PreauthorizationTopupAsync. TransactionType decides the card source, then hotel data or
        /// items are added as in SaleAsync.
        /// </summary>
        public async Task<FPApiResponse<POSTransactionOutput>> AuthorizationAsync(POSAuthInput input)
        {
            FPApiResponse<POSTransactionOutput> output = new FPApiResponse<POSTransactionOutput>() { Data = null };
            try
            {
                POSRequest posRequest = new POSRequest();
                var env = GetClientEnvironment();
                posRequest.SellingSystemName = input.SellingSystemName;
                posRequest.SellingSystemVersion = input.SellingSystemVersion;
                posRequest.SellingSystemMiddlewareName = input.MiddlewareName;
                posRequest.SellingSystemMiddlewareVersion = input.MiddlewareVersion;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemName))
                    posRequest.SellingSystemName = env.Item1;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemVersion))
                    posRequest.SellingSystemVersion = env.Item2;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemMiddlewareName))
                    posRequest.SellingSystemMiddlewareName = env.Item1;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemMiddlewareVersion))
                    posRequest.SellingSystemMiddlewareVersion = env.Item2;
                                
                posRequest.RequestType = POSRequestTypes.Authorization;
                posRequest.ChargeAmount = input.Amount;
                posRequest.TaxAmount = input.TaxAmount;
                if (input.FloorLimit > 0) posRequest.FloorLimit = input.FloorLimit;
                posRequest.StoreId = _configInfo.StoreId;
                posRequest.TerminalId = _configInfo.TerminalId;
                // Unlike SaleAsync, no branch here clears the lane, so token and gateway-ID
                // authorizations also carry it when the lane ID is positive.
                if (_laneID > 0) posRequest.LaneId = _laneID;

                // InvoiceNumber is not set at this point; it is added only on the non-hotel path
                // further down.
                posRequest.MerchantReferenceCode = input.TransactionID;
                if (input.CreateToken)
                {
                    posRequest.TokenType = "6";
                    if (input.DynamicExpirationToken) posRequest.TokenDynExp = "true";
                }

                if (input.TransactionType == TransactionTypes.CardNotPresent)
                {
                    posRequest.CardNumber = input.CardNo;
                    if (input.ExipryDate.HasValue) posRequest.ExpiryDate = input.ExipryDate.Value.ToString("MMyy");
                    if (!string.IsNullOrWhiteSpace(input.CvvNo))
                        posRequest.CvNumber = input.CvvNo;
                    if (!string.IsNullOrWhiteSpace(input.NameOnCard))
                        posRequest.NameOnCard = input.NameOnCard;
                }
                else if (input.TransactionType == TransactionTypes.Keyed)
                {
                    posRequest.EntryMode = "keyed";
                }
                else if (input.TransactionType == TransactionTypes.ForcedKey)
                {
                    posRequest.ForcedEntryMode = "keyed";
                }
                else if (input.TransactionType == TransactionTypes.Moto)
                {
                    posRequest.CommerceIndicator = CommerceIndicators.MailOrderOrTelephoneOrder;
                }
                else if (input.TransactionType == TransactionTypes.GatewayTransactionID)
                {
                    posRequest.RequestId = input.GatewayTransactionID;
                }
                else if (input.TransactionType == TransactionTypes.Token)
                {
                    posRequest.TokenType = "6";
                    posRequest.CardType = "token";
                    posRequest.CardNumber = input.Token;
                    if (input.ExipryDate.HasValue) posRequest.ExpiryDate = input.ExipryDate.Value.ToString("MMyy");
                }
                if (input.AllowPartialAmount) posRequest.AllowPartial = YesOrNo.Yes;
                if (input.UseDCC) posRequest.UseDCC = YesOrNo.Yes;
                if (input.EnableAVS) posRequest.EnableAVS = YesOrNo.Yes;
                if (!string.IsNullOrWhiteSpace(input.BillToPostalCode)) posRequest.BillTo_PostalCode = input.BillToPostalCode;

                // Hotel data suppresses tax and invoice, adds the hotel elements and skips items;
                // otherwise invoice number and items are built, each item at the full Amount.
                if (input.HotelData != null)
                {
                    posRequest.TaxAmount = null;
                    posRequest.InvoiceNumber = null;
                    SetHotelInfo(posRequest, input.HotelData);
                }
                else
                {
                    posRequest.InvoiceNumber = input.InvoiceNo;
                    posRequest.Items = new List<POSItem>();
                    if (input.Items?.Count > 0)
                    {
                        foreach (FPItem item in input.Items)
                        {
                            posRequest.Items.Add(new POSItem()
                            {
                                TaxStatus = TaxStatusList.Included,
                                ProductSKU = item.ID,
                                ProductDescription = item.Description,
                                ProductName = item.Description,
                                Quantity = item.Qty,
                                TaxAmount = item.TaxAmount,
                                TotalAmount = input.Amount,
                                UnitPrice = input.Amount,
                                SaleCode = SaleCodes.Sale
                            });
                        }
                    }
                    else
                    {
                        posRequest.Items.Add(new POSItem()
                        {
                            TaxStatus = TaxStatusList.Included,
                            ProductSKU = "101",
                            ProductDescription = "Accommodation",
                            ProductName = "Accommodation",
                            Quantity = 1,
                            TaxAmount = 0,
                            TotalAmount = input.Amount,
                            UnitPrice = input.Amount,
                            SaleCode = SaleCodes.Sale
                        });
                    }
                }
                output = await ProcessDataAsync(posRequest, input.AutoTimeoutCancel, input.Timeout);
            }
            catch (Exception e)
            {
                output.ErrorMessage = e.ToString();
            }
            return output;
        }
        /// <summary>
        /// Builds a Capture against the earlier authorization whose gateway ID is sent as
        /// RequestId; no lane, card or flags are sent, only amounts, references and either hotel
        /// data or items.
        /// </summary>
        public async Task<FPApiResponse<POSTransactionOutput>> CaptureAsync(POSCaptureInput input)
        {
            FPApiResponse<POSTransactionOutput> output = new FPApiResponse<POSTransactionOutput>() { Data = null };
            try
            {
                POSRequest posRequest = new POSRequest();
                var env = GetClientEnvironment();
                posRequest.SellingSystemName = input.SellingSystemName;
                posRequest.SellingSystemVersion = input.SellingSystemVersion;
                posRequest.SellingSystemMiddlewareName = input.MiddlewareName;
                posRequest.SellingSystemMiddlewareVersion = input.MiddlewareVersion;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemName))
                    posRequest.SellingSystemName = env.Item1;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemVersion))
                    posRequest.SellingSystemVersion = env.Item2;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemMiddlewareName))
                    posRequest.SellingSystemMiddlewareName = env.Item1;
                if (string.IsNullOrWhiteSpace(posRequest.SellingSystemMiddlewareVersion))
                    posRequest.SellingSystemMiddlewareVersion = env.Item2;

                posRequest.RequestType = POSRequestTypes.Capture;
                posRequest.ChargeAmount = input.Amount;
                posRequest.TaxAmount = input.TaxAmount;
                if (input.FloorLimit > 0) posRequest.FloorLimit = input.FloorLimit;
                posRequest.StoreId = _configInfo.StoreId;
                posRequest.TerminalId = _configInfo.TerminalId;

                posRequest.MerchantReferenceCode = input.TransactionID;
                posRequest.RequestId = input.GatewayTransactionID;

                if (input.HotelData != null)
                {
                    posRequest.TaxAmount = null;
                    posRequest.InvoiceNumber = null;
                    SetHotelInfo(posRequest, input.HotelData);
                }
                else
                {
                    posRequest.InvoiceNumber = input.InvoiceNo;
                    posRequest.Items = new List<POSItem>();
                    if (input.Items?.Count > 0)
                    {
                        foreach (FPItem item in input.Items)
                        {
                            posRequest.Items.Add(new POSItem()
                            {
                                TaxStatus = TaxStatusList.Included,
                                ProductSKU = item.ID,
                                ProductDescription = item.Description,
                                ProductName = item.Description,
                                Quantity = item.Qty,
                                TaxAmount = item.TaxAmount,
                                TotalAmount = input.Amount,
                                UnitPrice = input.Amount,
                                SaleCode = SaleCodes.Sale
                            });
                        }
                    }
                    else
                    {
                        posRequest.Items.Add(new POSItem()
                        {
                            TaxStatus = TaxStatusList.Included,
                            ProductSKU = "101",
                            ProductDescription = "Accommodation",
                            ProductName = "Accommodation",
                            Quantity = 1,
                            TaxAmount = 0,
                            TotalAmount = input.Amount,
                            UnitPrice = input.Amount,
                            SaleCode = SaleCodes.Sale
                        });
                    }
                }
                output = await ProcessDataAsync(posRequest, input.AutoTimeoutCancel, input.Timeout);
            }
            catch (Exception e)
            {
                output.ErrorMessage = e.ToString();
            }
            return output;
        }
        /// <summary>
        /// Turns any request into its Cancel twin: every field is resent unchanged except
        /// RequestType.
        /// </summary>
        public async Task<FPApiResponse<POSTransactionOutput>> CancelPOSRequestAsync(POSRequest request)
        {
            FPApiResponse<POSTransactionOutput> output = new FPApiResponse<POSTransactionOutput>() { Data = null };
            try
            {
                // The JSON round trip makes a separate copy, so the caller's request keeps its
                // original type; only what the JSON serializer writes and reads back survives into
                // the copy.
                POSRequest cancelRequest = request.ToJsonText().ToJsonObject<POSRequest>();
                cancelRequest.RequestType = POSRequestTypes.Cancel;
                // Sent with autoTimeoutCancel false and the default timeout, so a cancel that
                // itself times out is not followed by another cancel and no recursion can occur.
                output = await ProcessDataAsync(cancelRequest, false);
            }
            catch (Exception e)
            {
                output.ErrorMessage = e.ToString();
            }
            return output;
        }
        /// <summary>
        /// Keeps the first prelen and last postlen characters and fills the middle with maskChar:
        /// "1234567890123456" with 4 and 4 gives "1234********3456". A number shorter than prelen +
        /// postlen comes back unmasked, and one of exactly that length comes back with no mask
        /// characters.
        /// </summary>
        private string GetMaskedCardNo(string cardNo, int prelen, int postlen, char maskChar='*')
        {
            if (cardNo.Length < prelen + postlen) return cardNo;
            StringBuilder sb = new StringBuilder(cardNo.Length);
            if (prelen > 0) sb.Append(cardNo.Substring(0, prelen));
            sb.Append(maskChar, cardNo.Length - (prelen + postlen));
            if (postlen > 0) sb.Append(cardNo.Substring(cardNo.Length - postlen, postlen));
            return sb.ToString();
        }
        /// <summary>
        /// Builds the receipt as XHTML with LINQ to XML, so text values are escaped as content
        /// rather than read as markup. The two copies differ in the EMV lines shown, the
        /// verification wording and the footer text.
        /// </summary>
        private string GetHtmlReceipt(ReceiptInfo receiptInfo, bool isMerchantCopy)
        {
            string output = "";
            XElement body = new XElement("body");
            XElement font = new XElement("font", new XAttribute("style", "line-height:100%;"));
            body.Add(font);

            // The logo path is placed into an img src attribute as given; nothing is loaded here.
            if (!string.IsNullOrWhiteSpace(receiptInfo.LogoPath))
                font.Add(new XElement("p", new XAttribute("style", "text-align:center"), new XElement("img", new XAttribute("src", receiptInfo.LogoPath))));
            // The merchant name is always added; a null name gives an empty centred div.
            font.Add(new XElement("div", new XAttribute("style", "text-align:center"), receiptInfo.MerchantName));
            if (!string.IsNullOrWhiteSpace(receiptInfo.Address1))
                font.Add(new XElement("div", new XAttribute("style", "text-align:center"), receiptInfo.Address1));
            if (!string.IsNullOrWhiteSpace(receiptInfo.Address2))
                font.Add(new XElement("div", new XAttribute("style", "text-align:center"), receiptInfo.Address2));
            font.Add(new XElement("br"));

            font.Add(new XElement("div", new XAttribute("style", "text-align:center;"), new XElement("b", receiptInfo.CardType)));
            // Any transaction type other than Authorization or Refund is labelled "Sale".
            string transactionType = "Sale";
            if (receiptInfo.TransactionType == ReceiptInfo.TransactionTypes.Authorization) transactionType = "Authorization";
            else if (receiptInfo.TransactionType == ReceiptInfo.TransactionTypes.Refund) transactionType = "Refund";
            font.Add(new XElement("div", new XAttribute("style", "text-align:center"), new XElement("b", transactionType)));            
            font.Add(new XElement("br"));
            if (!string.IsNullOrWhiteSpace(receiptInfo.CardBrand))
                font.Add(new XElement("div", new XAttribute("style", "text-align:left"), receiptInfo.CardBrand));
            // Entry mode is shown alone, or as "Chip - Contactless" style text when
            // FillReceiptInfo set a type.
            if (!string.IsNullOrWhiteSpace(receiptInfo.EntryMode))
            {
                if (string.IsNullOrWhiteSpace(receiptInfo.EntryModeType))
                    font.Add(new XElement("div", new XAttribute("style", "text-align:left"), receiptInfo.EntryMode ?? ""));
                else
                    font.Add(new XElement("div", new XAttribute("style", "text-align:left"), receiptInfo.EntryMode + " - " + receiptInfo.EntryModeType));
            }
            if (!string.IsNullOrWhiteSpace(receiptInfo.CardNo))
                font.Add(new XElement("div", new XAttribute("style", "text-align:left"), receiptInfo.CardNo));
            // The timestamp is always printed, month first with a 12-hour clock and AM/PM marker,
            // formatted with the current culture.
            font.Add(new XElement("div", new XAttribute("style", "text-align:left"), "Date & Time: " + receiptInfo.TransactionOn.ToString("MM/dd/yyyy hh:mmtt")));
            // Invoice and approval lines use IsNullOrEmpty, so a whitespace-only value is still
            // printed, unlike the other checks here.
            if (!string.IsNullOrEmpty(receiptInfo.InvoiceNo))
                font.Add(new XElement("div", new XAttribute("style", "text-align:left"), "REC#: " + receiptInfo.InvoiceNo));
            if (!string.IsNullOrEmpty(receiptInfo.ApprovalCode))
                font.Add(new XElement("div", new XAttribute("style", "text-align:left"), "AP CODE: " + receiptInfo.ApprovalCode));
            // The merchant copy shows a short EMV set (AID, AID name, AC, mode, ARC) followed by a
            // break; the customer copy below puts mode first and adds TVR, IAD, TSI and CVM.
            if (isMerchantCopy)
            {

                if (!string.IsNullOrWhiteSpace(receiptInfo.AID))
                    font.Add(new XElement("div", new XAttribute("style", "text-align:left"), "AID: " + receiptInfo.AID));
                if (!string.IsNullOrWhiteSpace(receiptInfo.AIDName))
                    font.Add(new XElement("div", new XAttribute("style", "text-align:left"), "AID Name: " + receiptInfo.AIDName));
                if (!string.IsNullOrWhiteSpace(receiptInfo.AC))
                    font.Add(new XElement("div", new XAttribute("style", "text-align:left"), "AC: " + receiptInfo.AC));
                if (!string.IsNullOrWhiteSpace(receiptInfo.AuthorizationMode))
                    font.Add(new XElement("div", new XAttribute("style", "text-align:left"), "Mode: " + receiptInfo.AuthorizationMode));
                if (!string.IsNullOrWhiteSpace(receiptInfo.ARC))
                    font.Add(new XElement("div", new XAttribute("style", "text-align:left"), "ARC: " + receiptInfo.ARC));
                font.Add(new XElement("br"));
            }
            else
            {
                
                if (!string.IsNullOrWhiteSpace(receiptInfo.AuthorizationMode))
                    font.Add(new XElement("div", new XAttribute("style", "text-align:left"), "Mode: " + receiptInfo.AuthorizationMode));
                if (!string.IsNullOrWhiteSpace(receiptInfo.AID))
                    font.Add(new XElement("div", new XAttribute("style", "text-align:left"), "AID: " + receiptInfo.AID));
                if (!string.IsNullOrWhiteSpace(receiptInfo.AIDName))
                    font.Add(new XElement("div", new XAttribute("style", "text-align:left"), "AID Name: " + receiptInfo.AIDName));
                if (!string.IsNullOrWhiteSpace(receiptInfo.TVR))
                    font.Add(new XElement("div", new XAttribute("style", "text-align:left"), "TVR: " + receiptInfo.TVR));
                if (!string.IsNullOrWhiteSpace(receiptInfo.IAD))
                    font.Add(new XElement("div", new XAttribute("style", "text-align:left"), "IAD: " + receiptInfo.IAD));
                if (!string.IsNullOrWhiteSpace(receiptInfo.TSI))
                    font.Add(new XElement("div", new XAttribute("style", "text-align:left"), "TSI: " + receiptInfo.TSI));
                if (!string.IsNullOrWhiteSpace(receiptInfo.ARC))
                    font.Add(new XElement("div", new XAttribute("style", "text-align:left"), "ARC: " + receiptInfo.ARC));
                if (!string.IsNullOrWhiteSpace(receiptInfo.AC))
                    font.Add(new XElement("div", new XAttribute("style", "text-align:left"), "AC: " + receiptInfo.AC));
                if (!string.IsNullOrWhiteSpace(receiptInfo.CVM))
                    font.Add(new XElement("div", new XAttribute("style", "text-align:left"), "CVM: " + receiptInfo.CVM));
            }
            // The description comes from PurchaseRemarks, which FillReceiptInfo does not set.
            if (!string.IsNullOrWhiteSpace(receiptInfo.PurchaseRemarks))
                font.Add(new XElement("div", new XAttribute("style", "text-align:left"), "Description: " + receiptInfo.PurchaseRemarks));
            font.Add(new XElement("br"));            
            // Amounts, currency lines and verification appear only when IsApproved; otherwise the
            // body shows just "Transaction Declined".
            if (receiptInfo.IsApproved)
            {
                // The closing cardholder request depends on type: Sale asks for a debit, Refund
                // for a credit, and Authorization or any other type for an authorisation; amounts
                // use two decimals, so 12.5 prints as "12.50".
                string purchaseText = "";
                if (receiptInfo.TransactionType == ReceiptInfo.TransactionTypes.Sale)
                {
                    purchaseText = "Please debit my account for " + receiptInfo.CurrencySymbol + " " + receiptInfo.Amount.ToString("F2");
                }
                else if (receiptInfo.TransactionType == ReceiptInfo.TransactionTypes.Refund)
                {
                    purchaseText = "Please credit my account with " + receiptInfo.CurrencySymbol + " " + receiptInfo.Amount.ToString("F2");
                }
                else
                {
                    purchaseText = "Please authorise my account for " + receiptInfo.CurrencySymbol + " " + receiptInfo.Amount.ToString("F2");
                }
                // With the currency fields FillReceiptInfo sets and Amount 12.5, this prints
                // "Total: GBP £ 12.50".
                font.Add(new XElement("div", new XAttribute("style", "text-align:left"), new XElement("b", $"Total: {receiptInfo.Currency} {receiptInfo.CurrencySymbol} {receiptInfo.Amount.ToString("F2")}")));
                // Exchange details go in a smaller font between dashed lines: rate to four
                // decimals, markup to two with a percent sign only when positive, and the final
                // foreign amount to four decimals; a rate of 1.1 in EUR prints "1 GBP = 1.1000
                // EUR".
                if (receiptInfo.ForeignCurrency != null)
                {
                    font.Add(new XElement("div", new XAttribute("style", "text-align:center"), "-----------------------------------------------"));
                    XElement rateFont = new XElement("font", new XAttribute("style", "line-height:100%;font-size:10px;"));
                    font.Add(rateFont);
                    rateFont.Add(new XElement("div", new XAttribute("style", "text-align:left"), $"Exchange Rate: 1 {receiptInfo.Currency} = {receiptInfo.ForeignCurrency.ExchangeRate.ToString("F4")} {receiptInfo.ForeignCurrency.Currency}"));
                    if (receiptInfo.ForeignCurrency.Markup > 0)
                        rateFont.Add(new XElement("div", new XAttribute("style", "text-align:left"), "Mark Up: " + receiptInfo.ForeignCurrency.Markup.ToString("F2") + "%"));
                    rateFont.Add(new XElement("div", new XAttribute("style", "text-align:left"), "FINAL AMOUNT: " + receiptInfo.ForeignCurrency.Currency + " " + receiptInfo.ForeignCurrency.Amount.ToString("F4")));
                    font.Add(new XElement("div", new XAttribute("style", "text-align:center"), "-----------------------------------------------"));
                }
                font.Add(new XElement("br"));

                // PIN plus signature gives a signature line on the merchant copy and a
                // PIN-and-signature notice on the customer copy; PIN alone prints a notice on the
                // merchant copy only; signature alone gives a signature line or "SIGNATURE
                // VERIFIED"; neither prints nothing.
                if (receiptInfo.PINVerified && receiptInfo.SignatureRequired)
                {
                    if (isMerchantCopy)
                        font.Add(new XElement("div", new XAttribute("style", "text-align:left"), "Signature: _______________________"));
                    else font.Add(new XElement("div", new XAttribute("style", "text-align:center"), new XElement("b", "VERIFIED BY PIN AND SIGNATURE")));
                }
                else if (receiptInfo.PINVerified)
                {
                    if (isMerchantCopy)
                    {
                        font.Add(new XElement("div", new XAttribute("style", "text-align:center"), new XElement("b", "VERIFIED BY PIN")));
                    }
                }
                else if (receiptInfo.SignatureRequired)
                {
                    if (isMerchantCopy)
                        font.Add(new XElement("div", new XAttribute("style", "text-align:left"), "Signature: _______________________"));
                    else font.Add(new XElement("div", new XAttribute("style", "text-align:center"), new XElement("b", $"SIGNATURE VERIFIED")));
                }

                // The cardholder name is printed under the verification block when present.
                if (!string.IsNullOrWhiteSpace(receiptInfo.NameOnCard))
                    font.Add(new XElement("div", new XAttribute("style", "text-align:center"), new XElement("b", receiptInfo.NameOnCard)));
                font.Add(new XElement("br"));
                font.Add(new XElement("div", new XAttribute("style", "text-align:center"), purchaseText));
            }
            else
            {
                font.Add(new XElement("div", new XAttribute("style", "text-align:center"), new XElement("b", "Transaction Declined")));
            }

            font.Add(new XElement("div", new XAttribute("style", "text-align:center"), "-----------------------------------------------"));
            
            // The VAT number and the copy-specific footer texts are printed whether or not the
            // transaction was approved.
            if (!string.IsNullOrWhiteSpace(receiptInfo.VATNo))
                font.Add(new XElement("div", new XAttribute("style", "text-align:center"), "VAT No: " + receiptInfo.VATNo));
            // Merchant copies end with MerchantCopyText; customer copies with CustomerCopyText
            // followed by CustomerLegendText, each as its own div even when null.
            if (isMerchantCopy)
            {
                font.Add(new XElement("div", new XAttribute("style", "text-align:center"), receiptInfo.MerchantCopyText));
            }
            else
            {
                font.Add(new XElement("div", new XAttribute("style", "text-align:center"), receiptInfo.CustomerCopyText));
                font.Add(new XElement("div", new XAttribute("style", "text-align:center"), receiptInfo.CustomerLegendText));                
            }

            // The final document wraps font in a fresh html and body; XDocument.ToString writes
            // indented markup without an XML declaration.
            XDocument d = new XDocument();
            d.Add(new XElement("html", new XElement("body", font)));

            output = d.ToString();
            return output;
        }
        /// <summary>
        /// Adds the hotel elements to a request; a null hotelData leaves the request unchanged,
        /// though every caller here checks for null first. Dates use the fixed "yyyy-MM-dd"
        /// pattern, while room rate and tax use their default ToString output.
        /// </summary>
        private void SetHotelInfo(POSRequest request, HotelDataInfo hotelData)
        {
            if (hotelData != null)
            {
                string dateFormat = "yyyy-MM-dd";
                // The industry type is fixed to "hotel" whenever hotel data is applied.
                request.IndustryType = "hotel";
                request.FolioNumber = hotelData.FolioNo;
                request.CheckInDate = hotelData.CheckinOn.ToString(dateFormat);
                request.CheckOutDate = hotelData.CheckoutOn.ToString(dateFormat);
                request.RoomRate = hotelData.RoomRate.ToString();
                request.RoomTax = hotelData.RoomTax.ToString();
            }
        }
        /// <summary>
        /// Sends one request and reports the exchange. IsSuccess only means HttpHelper reported an
        /// API-level response and the body was handled; approval is in Data.IsApproved and
        /// Data.Status. After a 408, or a parsed reply with error code 3029, 3033, 3034 or 3137, a
        /// Cancel copy is sent when autoTimeoutCancel is true and its result stored in CancelData.
        /// </summary>
        private async Task<FPApiResponse<POSTransactionOutput>> ProcessDataAsync(POSRequest request, bool autoTimeoutCancel, int timeout = 0)
        {
            FPApiResponse<POSTransactionOutput> output = new FPApiResponse<POSTransactionOutput>() { Data = null };
            try
            {
                // The serialized XML and URL are recorded before sending, so a caller can inspect
                // them even when the post fails.
                output.RawRequest = request.ToXmlString();
                // GetUrl may resolve a host name through DNS; a lookup failure throws and is
                // reported through ErrorMessage by the catch below.
                output.Url = GetUrl();
                var result = await HttpHelper.PostAsync(new HttpHelper.HttpInput()
                {
                    Url = output.Url,
                    RequestData = output.RawRequest,
                    ContentType = HttpHelper.XML_CONTENT_TYPE,
                    Timeout = timeout
                });
                // HttpHelper's error text, raw body and status code are copied whatever the
                // outcome.
                output.ErrorMessage = result.ErrorMessage;
                output.RawResponse = result.RawResponse;
                output.StatusCode = result.StatusCode;
                // Only status 408 counts as a timeout; on a timeout the body is not parsed and
                // Data stays null.
                output.IsTimeout = result.StatusCode == 408;
                if (output.IsTimeout)
                {
                    if (autoTimeoutCancel)
                        output.CancelData = await CancelPOSRequestAsync(request);
                }
                else
                {
                    // When IsApiStatus is false and the status is not 408, IsSuccess stays false
                    // and Data null, leaving ErrorMessage and StatusCode to explain the failure.
                    if (result.IsApiStatus)
                    {
                        output.IsSuccess = true;
                        // Data can still be null when the body is empty or not valid response XML,
                        // even though IsSuccess is true.
                        output.Data = GetTransactionData(result.RawResponse);
                        // The inner if binds to this one, so a cancel needs both a listed error
                        // code and autoTimeoutCancel; the cancel is built from the original
                        // request, not from the reply.
                        if (output.Data != null &&
                            (output.Data.ErrorCode == "3029" ||
                            output.Data.ErrorCode == "3033" ||
                            output.Data.ErrorCode == "3034" ||
                            output.Data.ErrorCode == "3137"))
                            if (autoTimeoutCancel)
                            output.CancelData = await CancelPOSRequestAsync(request);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions from serialization, URL building or the post end up here and replace
                // any ErrorMessage set above.
                output.ErrorMessage = e.ToString();
            }

            return output;
        }
        /// <summary>
        /// Converts the raw reply into a POSTransactionOutput, returning null when the XML is empty
        /// or cannot be parsed. The parsed response is kept whole in Result for callers that need
        /// elements not copied here.
        /// </summary>
        private POSTransactionOutput GetTransactionData(string responseXml)
        {
            POSTransactionOutput output = null;
            POSResponse response = GetResponseObject(responseXml);
            if (response != null)
            {
                output = new POSTransactionOutput();
                output.Result = response;
                output.TransactionStatus = response.Decision;
                output.ReasonCode = response.ReasonCode;
                output.ErrorCode = response.ErrorCode;
                // Decision "A" in any case means approved, "R" declined, and anything else, a
                // missing decision included, an error; IsApproved is set only in the first case.
                if (string.Compare(output.TransactionStatus, DECISION_APPROVE, true) == 0)
                {
                    output.IsApproved = true;
                    output.Status = FPTransactionStatus.Approved;
                }
                else if (string.Compare(output.TransactionStatus, DECISION_REJECT, true) == 0)
                    output.Status = FPTransactionStatus.Declined;
                else output.Status = FPTransactionStatus.Error;
                output.ApprovedAmount = response.ApprovedAmount;
                output.ApprovalCode = response.ApprovalCode;
                // Message falls back to the error code when the reply carries no message text.
                output.Message = response.ErrorCode;
                if (!string.IsNullOrWhiteSpace(response.Message))
                {
                    output.Message = response.Message;
                }
                output.GatewayTransactionID = response.RequestID;
                output.ReceiptText = response.ReceiptText;
                output.Token = response.Token;
                // Card details are filled only when a masked number is present, so a reply that
                // returns just a token leaves Card null and the token only on output.Token.
                if (!string.IsNullOrWhiteSpace(response.MaskedCardNumber))
                {
                    output.Card = new FPCardOutput();
                    output.Card.Token = response.Token;
                    output.Card.MaskedCardNo = response.MaskedCardNumber;
                    output.Card.CardType = response.CardType;
                    // Brand is preferred as issuer name, with IssuerName as the fallback.
                    output.Card.IssuerName = response.Brand;
                    if (string.IsNullOrWhiteSpace(output.Card.IssuerName))
                        output.Card.IssuerName = response.IssuerName;
                    // ExpiryDate is read as MMyy in the 2000s and stored as the last day of that
                    // month: "0928" gives month 9, year 2028, and the first of the next month
                    // minus one day lands on the 30th. A value too short or non-numeric throws
                    // inside the try and leaves ExpiryDate at its default, which SaleAsync treats
                    // as missing.
                    if (!string.IsNullOrWhiteSpace(response.ExpiryDate))
                    {
                        try
                        {
                            int expMonth = Convert.ToInt32(response.ExpiryDate.Substring(0, 2));
                            int expYear = 2000 + Convert.ToInt32(response.ExpiryDate.Substring(2));
                            output.Card.ExpiryDate = new DateTime(expYear, expMonth, 1).AddMonths(1).AddDays(-1);
                        }
                        catch (Exception) { }
                    }
                }
            }
            return output;
        }
        /// <summary>
        /// Swallows parse failures and returns null, so callers see an unparseable reply the same
        /// way as an empty one.
        /// </summary>
        private POSResponse GetResponseObject(string responseXml)
        {
            POSResponse output = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(responseXml))
                {
                    output = responseXml.ToXmlObject<POSResponse>();
                }
            }
            catch (Exception) { }
            return output;
        }
        /// <summary>
        /// Rebuilds the URL from the parsed end point, so a host name is replaced by its resolved
        /// address, an IPv6 one in brackets. With no port given, the port is 80.
        /// </summary>
        private string GetUrl()
        {
            // The endpoint's address and port form the whole URL; requests are posted to the root
            // path with no further segment.
            IPEndPoint endPoint = ParseEndPoint();
            return "http://" + endPoint.ToString();
        }
        private IPEndPoint ParseEndPoint()
        {
            Uri uri = new Uri("http://" + _ipAddress + "/", UriKind.Absolute);
            string host = uri.Host;
            if (!IPAddress.TryParse(host, out IPAddress address))
                address = Dns.GetHostEntry(host).AddressList[0];
            int port = uri.Port;
            return new IPEndPoint(address, port);
        }
        /// <summary>
        /// GetExecutingAssembly returns the assembly containing this code, so the fallback identity
        /// names this library and its file version, not the calling application.
        /// </summary>
        private (string, string) GetClientEnvironment()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var fileVersion = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
            return (assembly.GetName().Name, fileVersion);
        }

        /// <summary>
        /// Request body serialized to XML by ToXmlString. XmlSerializer calls each ShouldSerializeX
        /// method to decide whether to write X, so null nullable values are omitted; null strings
        /// marked IsNullable = false are omitted as well, and enum members equal to their
        /// DefaultValue are skipped.
        /// </summary>
        public class POSRequest
        {
            private string _clientEnvironment;
            public bool ShouldSerializeLaneId() { return LaneId.HasValue; }
            public bool ShouldSerializeTaxAmount() { return TaxAmount.HasValue; }
            public bool ShouldSerializeChargeAmount() { return ChargeAmount.HasValue; }
            public bool ShouldSerializeFloorLimit() { return FloorLimit.HasValue; }

            [XmlElement]
            public int? LaneId { get; set; }
            [XmlElement]
            public POSRequestTypes RequestType { get; set; }
            [XmlElement]
            public decimal? ChargeAmount { get; set; }
            [XmlElement]
            public decimal? TaxAmount { get; set; }
            [XmlElement]
            public decimal? FloorLimit { get; set; }
            [XmlElement(IsNullable = false)]
            public string CustomerCode { get; set; }
            [XmlElement(IsNullable = false)]
            public string SellingSystemName { get; set; }
            [XmlElement(IsNullable = false)]
            public string SellingSystemVersion { get; set; }
            [XmlElement(IsNullable = false)]
            public string SellingSystemMiddlewareName { get; set; }
            [XmlElement(IsNullable = false)]
            public string SellingSystemMiddlewareVersion { get; set; }
            [XmlElement(IsNullable = false)]
            public string ClientEnvironment
            {
                get { return SellingSystemMiddlewareName + " " + SellingSystemMiddlewareVersion; }
                set { _clientEnvironment = value; }
            }
            [XmlElement(IsNullable = false)]
            public string StoreId { get; set; }
            [XmlElement(IsNullable = false)]
            public string TerminalId { get; set; }
            [XmlElement(IsNullable = false)]
            public string WorkstationId { get; set; }
            [XmlElement(IsNullable = false)]
            public string MerchantReferenceCode { get; set; }
            [XmlElement(IsNullable = false)]
            public string RequestId { get; set; }
            [XmlElement(IsNullable = false)]
            public string InvoiceNumber { get; set; }
            /// <summary>
            /// Serialized as an Items wrapper with one Item element per entry; a null list is
            /// omitted, while an empty list writes an empty wrapper.
            /// </summary>
            [XmlArrayItem(ElementName = "Item")]
            [XmlArray(IsNullable = false)]
            public List<POSItem> Items { get; set; }
            [XmlElement(IsNullable = false)]
            public string CardNumber { get; set; }
            [XmlElement(IsNullable = false)]
            public string ExpiryDate { get; set; }
            [XmlElement(IsNullable = false)]
            public string CvNumber { get; set; }
            [XmlElement(IsNullable = false)]
            public string NameOnCard { get; set; }
            [XmlElement(IsNullable = false)]
            public string ForcedEntryMode { get; set; }
            [XmlElement(IsNullable = false)]
            public string EntryMode { get; set; }
            [XmlElement(IsNullable = false)]
            public string TokenType { get; set; }
            /// <summary>
            /// None equals the DefaultValue and is therefore not written; the request builders only
            /// ever assign Yes.
            /// </summary>
            [DefaultValue(YesOrNo.None)]
            [XmlElement(IsNullable = false)]
            public YesOrNo AllowPartial { get; set; }
            [XmlElement(IsNullable = false)]
            public string CardType { get; set; }
            [DefaultValue(YesOrNo.None)]
            [XmlElement(IsNullable = false)]
            public YesOrNo UseDCC { get; set; }
            [XmlElement(IsNullable = false)]
            public string TokenDynExp { get; set; }
            [DefaultValue(YesOrNo.None)]
            [XmlElement(IsNullable = false)]
            public YesOrNo EnableAVS { get; set; }
            [XmlElement(IsNullable = false)]
            public string BillTo_PostalCode { get; set; }
            [XmlElement(IsNullable = false)]
            public string Recurring { get; set; }
            /// <summary>
            /// Serialized with the XmlEnum names of CommerceIndicators; None matches the
            /// DefaultValue and is left out.
            /// </summary>
            [XmlElement("CommerceIndicator", IsNullable = false)]
            [DefaultValue(CommerceIndicators.None)]
            public CommerceIndicators CommerceIndicator { get; set; }
            [XmlElement(IsNullable = false)]
            public string InstallmentCount { get; set; }
            [XmlElement(IsNullable = false)]
            public string InstallmentNumber { get; set; }
            /// <summary>
            /// Hotel elements are written only when SetHotelInfo fills them, under names prefixed
            /// "Hotel_".
            /// </summary>
            [XmlElement("IndustryType", IsNullable = false)]
            public string IndustryType { get; set; }
            [XmlElement("Hotel_FolioNumber", IsNullable = false)]
            public string FolioNumber { get; set; }
            [XmlElement("Hotel_CheckInDate", IsNullable = false)]
            public string CheckInDate { get; set; }
            [XmlElement("Hotel_CheckOutDate", IsNullable = false)]
            public string CheckOutDate { get; set; }
            [XmlElement("Hotel_RoomRate", IsNullable = false)]
            public string RoomRate { get; set; }
            [XmlElement("Hotel_RoomTax", IsNullable = false)]
            public string RoomTax { get; set; }
        }

        /// <summary>
        /// One line item, written with lower-camel element names in a dedicated XML namespace; the
        /// StringLength limits are data annotations that XmlSerializer does not enforce, and each
        /// ShouldSerialize method drops its nullable value when null.
        /// </summary>
        public class POSItem
        {
            public bool ShouldSerializeTaxAmount() { return TaxAmount.HasValue; }
            public bool ShouldSerializeUnitPrice() { return UnitPrice.HasValue; }
            public bool ShouldSerializeQuantity() { return Quantity.HasValue; }
            public bool ShouldSerializeTotalAmount() { return TotalAmount.HasValue; }
            public bool ShouldSerializeSaleCode() { return SaleCode.HasValue; }

            [XmlElement(ElementName = "taxIncludedFlag", Namespace = "http://freeway.freedompay.com/")]
            [StringLength(15)]
            public TaxStatusList TaxStatus { get; set; }
            [XmlElement(ElementName = "productCode", Namespace = "http://freeway.freedompay.com/")]
            [StringLength(15)]
            public string ProductCode { get; set; }
            [XmlElement(ElementName = "productUPC", Namespace = "http://freeway.freedompay.com/", IsNullable = false)]
            [StringLength(14)]
            public string ProductUPC { get; set; }
            [XmlElement(ElementName = "productSKU", Namespace = "http://freeway.freedompay.com/", IsNullable = false)]
            [StringLength(30)]
            public string ProductSKU { get; set; }
            [XmlElement(ElementName = "productName", Namespace = "http://freeway.freedompay.com/", IsNullable = false)]
            public string ProductName { get; set; }
            [XmlElement(ElementName = "productDescription", Namespace = "http://freeway.freedompay.com/", IsNullable = false)]
            public string ProductDescription { get; set; }
            [XmlElement(ElementName = "commodityCode", Namespace = "http://freeway.freedompay.com/", IsNullable = false)]
            public string CommodityCode { get; set; }
            [XmlElement(ElementName = "unitPrice", Namespace = "http://freeway.freedompay.com/")]
            public decimal? UnitPrice { get; set; }
            [XmlElement(ElementName = "quantity", Namespace = "http://freeway.freedompay.com/")]
            public int? Quantity { get; set; }
            [XmlElement(ElementName = "totalAmount", Namespace = "http://freeway.freedompay.com/")]
            public decimal? TotalAmount { get; set; }
            [XmlElement(ElementName = "taxAmount", Namespace = "http://freeway.freedompay.com/")]
            public decimal? TaxAmount { get; set; }
            [XmlElement(ElementName = "unitOfMeasure", Namespace = "http://freeway.freedompay.com/", IsNullable = false)]
            [StringLength(3)]
            public string UnitOfMeasure { get; set; }
            [XmlElement(ElementName = "saleCode", Namespace = "http://freeway.freedompay.com/")]
            public SaleCodes? SaleCode { get; set; }
        }

        /// <summary>
        /// Reply parsed from XML rooted at POSResponse. Missing elements leave strings null, while
        /// ApprovedAmount is a plain decimal and stays 0 when absent; element names map onto
        /// properties as declared, such as TransactionId onto TransactionID.
        /// </summary>
        [Serializable]
        [XmlRoot(ElementName = "POSResponse")]
        public class POSResponse
        {
            public bool ShouldSerializeLaneId() { return LaneId.HasValue; }
            public bool ShouldSerializeCashBackAmount() { return CashBackAmount.HasValue; }

            [XmlElement]
            public int? LaneId { get; set; }
            [XmlElement(ElementName = "RequestGuid", IsNullable = false)]
            public string RequestGuid { get; set; }
            [XmlElement(ElementName = "TransactionId", IsNullable = false)]
            public string TransactionID { get; set; }
            [XmlElement(ElementName = "RequestId", IsNullable = false)]
            public string RequestID { get; set; }
            [XmlElement(IsNullable = false, ElementName = "ApprovedAmount")]
            public decimal ApprovedAmount { get; set; }
            [XmlElement(IsNullable = false)]
            public string ApprovalCode { get; set; }
            [XmlElement(IsNullable = false)]
            public string Token { get; set; }
            [XmlElement(IsNullable = false)]
            public string MaskedCardNumber { get; set; }
            [XmlElement(IsNullable = false)]
            public string NameOnCard { get; set; }
            [XmlElement(IsNullable = false)]
            public string CardType { get; set; }
            [XmlElement(IsNullable = false)]
            public string IssuerName { get; set; }
            [XmlElement(IsNullable = false)]
            public string ExpiryDate { get; set; }
            [XmlElement(IsNullable = false)]
            public string MerchantReferenceCode { get; set; }
            [XmlElement(IsNullable = false)]
            public string EntryMode { get; set; }
            [XmlElement(IsNullable = false)]
            public string ChipData { get; set; }
            [XmlElement(IsNullable = false)]
            public string ReceiptText { get; set; }
            [XmlElement(IsNullable = false)]
            public string PinVerified { get; set; }
            [XmlElement(IsNullable = false)]
            public string DeviceVerified { get; set; }
            [XmlElement(IsNullable = false)]
            public string SignatureRequired { get; set; }
            [XmlElement]
            public decimal? CashBackAmount { get; set; }
            [XmlElement(IsNullable = false)]
            public string Decision { get; set; }
            [XmlElement(IsNullable = false)]
            public string ReasonCode { get; set; }
            [XmlElement(IsNullable = false)]
            public string ErrorCode { get; set; }
            [XmlElement(IsNullable = false)]
            public string Message { get; set; }
            [XmlElement(IsNullable = false)]
            public string Brand { get; set; }
            [XmlElement(IsNullable = false)]
            public string ExchangeRate { get; set; }
            [XmlElement(IsNullable = false)]
            public string ForeignCurrencyAlpha { get; set; }
            [XmlElement(IsNullable = false)]
            public string ForeignCurrencyScale { get; set; }
            [XmlElement(IsNullable = false)]
            public string ForeignCurrency { get; set; }
            [XmlElement(IsNullable = false)]
            public string ForeignAmount { get; set; }
            [XmlElement(IsNullable = false)]
            public string Margin { get; set; }
            [XmlElement(IsNullable = false)]
            public string DCCAccepted { get; set; }
            [XmlElement(IsNullable = false)]
            public string DCCDisclaimer { get; set; }
            [XmlElement(IsNullable = false)]
            public string EmvTagData { get; set; }
            [XmlElement(IsNullable = false)]
            public string EmvEnabled { get; set; }
            [XmlElement(IsNullable = false)]
            public string emvAID { get; set; }
            [XmlElement(IsNullable = false)]
            public string emvTVR { get; set; }
            [XmlElement(IsNullable = false)]
            public string emvIAD { get; set; }
            [XmlElement(IsNullable = false)]
            public string emvTSI { get; set; }
            [XmlElement(IsNullable = false)]
            public string emvARC { get; set; }
            /// <summary>
            /// Source of the AID name on receipts, ahead of the "app label:" receipt line.
            /// </summary>
            [XmlElement(IsNullable = false)]
            public string Tag50 { get; set; }
            [XmlElement(IsNullable = false)]
            public string Tag5F2A { get; set; }
            [XmlElement(IsNullable = false)]
            public string Tag5F34 { get; set; }
            [XmlElement(IsNullable = false)]
            public string Tag82 { get; set; }
            [XmlElement(IsNullable = false)]
            public string Tag95 { get; set; }
            [XmlElement(IsNullable = false)]
            public string Tag9A { get; set; }
            [XmlElement(IsNullable = false)]
            public string Tag9C { get; set; }
            [XmlElement(IsNullable = false)]
            public string Tag9F02 { get; set; }
            [XmlElement(IsNullable = false)]
            public string Tag9F03 { get; set; }
            [XmlElement(IsNullable = false)]
            public string Tag9F07 { get; set; }
            [XmlElement(IsNullable = false)]
            public string Tag9F0D { get; set; }
            [XmlElement(IsNullable = false)]
            public string Tag9F0E { get; set; }
            [XmlElement(IsNullable = false)]
            public string Tag9F0F { get; set; }
            [XmlElement(IsNullable = false)]
            public string Tag9F10 { get; set; }
            [XmlElement(IsNullable = false)]
            public string Tag9F12 { get; set; }
            [XmlElement(IsNullable = false)]
            public string Tag9F1A { get; set; }
            /// <summary>
            /// Source of the AC value on receipts, ahead of the "ac:" receipt line.
            /// </summary>
            [XmlElement(IsNullable = false)]
            public string Tag9F26 { get; set; }
            [XmlElement(IsNullable = false)]
            public string Tag9F27 { get; set; }
            [XmlElement(IsNullable = false)]
            public string Tag9F34 { get; set; }
            [XmlElement(IsNullable = false)]
            public string Tag9F36 { get; set; }
            [XmlElement(IsNullable = false)]
            public string Tag9F37 { get; set; }
            [XmlElement(IsNullable = false)]
            public string CVMMethod { get; set; }
            /// <summary>
            /// FillReceiptInfo takes the AID from this element, not from emvAID, before falling
            /// back to the "aid:" receipt line.
            /// </summary>
            [XmlElement(IsNullable = false)]
            public string Tag9F06 { get; set; }
        }

        /// <summary>
        /// Hotel data for XML with dates exposed as nullable DateTime values and mapped to and from
        /// strings by the CheckinDateString and CheckoutDateString wrappers.
        /// </summary>
        [Serializable]
        public class POSHotelData
        {
            /// <summary>
            /// Pattern used only when reading: literal T and Z around a 24-hour time, parsed with
            /// the invariant culture.
            /// </summary>
            private const string _dateStringFormat = @"yyyy-MM-dd\THH:mm:ss\Z";
            public bool ShouldSerializeRoomRate() { return RoomRate.HasValue; }
            public bool ShouldSerializeRoomTax() { return RoomTax.HasValue; }
            public bool ShouldSerializeExpectedDuration() { return ExpectedDuration.HasValue; }

            /// <summary>
            /// RoomRateUnit starts as "daily", so it is written unless changed.
            /// </summary>
            public POSHotelData()
            {
                RoomRateUnit = "daily";
            }
            [XmlElement(ElementName = "expectedDuration")]
            public int? ExpectedDuration { get; set; }
            [XmlIgnore]
            public DateTime? CheckinDate { get; set; }
            [XmlElement(ElementName = "checkinDate", IsNullable = false)]
            public string CheckinDateString
            {
                // Writing uses toISOString while reading uses ParseExact with the pattern above,
                // so a value with fractional seconds or an offset fails to parse; a null date is
                // omitted from the XML.
                get { return CheckinDate.HasValue ? ISOFormatExtensions.toISOString(CheckinDate.Value, false) : null; }
                // ParseExact throws on a null, empty or mismatched string, so deserializing such
                // an element fails.
                set { CheckinDate = DateTime.ParseExact(value, _dateStringFormat, CultureInfo.InvariantCulture); }
            }
            [XmlIgnore]
            public DateTime? CheckoutDate { get; set; }
            [XmlElement(ElementName = "checkoutDate", IsNullable = false)]
            public string CheckoutDateString
            {
                get { return CheckoutDate.HasValue ? ISOFormatExtensions.toISOString(CheckoutDate.Value, false) : null; }
                set { CheckoutDate = DateTime.ParseExact(value, _dateStringFormat, CultureInfo.InvariantCulture); }
            }
            [XmlElement(ElementName = "roomRate")]
            public decimal? RoomRate { get; set; }
            [XmlElement(ElementName = "roomTax")]
            public decimal? RoomTax { get; set; }
            [XmlElement(ElementName = "roomRateUnit", IsNullable = false)]
            public string RoomRateUnit { get; set; }
            [XmlElement("folioNumber", IsNullable = false)]
            public string FolioNumber { get; set; }
        }

        /// <summary>
        /// Values written for the CommerceIndicator element; the names are used verbatim, including
        /// the mixed-case "DelayedCharges" and "NoShow".
        /// </summary>
        [Serializable]
        public enum CommerceIndicators
        {
            [XmlEnum(null)]
            None,
            [XmlEnum("moto")]
            MailOrderOrTelephoneOrder,
            [XmlEnum("reauthorize")]
            Reauthorize,
            [XmlEnum("recurring")]
            Recurring,
            [XmlEnum("internet")]
            Internet,
            [XmlEnum("retail")]
            Retail,
            [XmlEnum("loyaltyadj")]
            Loyaltyadj,
            [XmlEnum("DelayedCharges")]
            DelayedCharges,
            [XmlEnum("unscheduled")]
            Unscheduled,
            [XmlEnum("NoShow")]
            NoShow
        }
        /// <summary>
        /// XML values for RequestType; Authorization is written as "Auth" and the others under
        /// their own names.
        /// </summary>
        public enum POSRequestTypes
        {
            [XmlEnum("Auth")]
            Authorization,
            [XmlEnum("Capture")]
            Capture,
            [XmlEnum("Sale")]
            Sale,
            [XmlEnum("Refund")]
            Refund,
            [XmlEnum("Void")]
            Void,
            [XmlEnum("Cancel")]
            Cancel,
            [XmlEnum("RefreshToken")]
            RefreshToken,
            [XmlEnum("EodSettlement")]
            EodSettlement,
            [XmlEnum("GetReplayStatus")]
            GetReplayStatus,
            [XmlEnum("GoOffline")]
            GoOffline,
            [XmlEnum("GoOnline")]
            GoOnline,
            [XmlEnum("DelayedCharges")]
            DelayedCharges
        }
        /// <summary>
        /// Item sale codes; every item built in this class uses Sale, written as "S".
        /// </summary>
        public enum SaleCodes
        {
            [XmlEnum("S")]
            Sale,
            [XmlEnum("R")]
            Return,
            [XmlEnum("L")]
            LeaseOrRental
        }
        /// <summary>
        /// Every item built in this class is marked Included, written as "Y".
        /// </summary>
        public enum TaxStatusList
        {
            [XmlEnum("Y")]
            Included,
            [XmlEnum("N")]
            NotIncluded
        }
        /// <summary>
        /// Three-state flag: None is omitted through DefaultValue, while Yes and No are written as
        /// "Y" and "N".
        /// </summary>
        public enum YesOrNo
        {
            [XmlEnum(null)]
            None,
            [XmlEnum("Y")]
            Yes,
            [XmlEnum("N")]
            No
        }
    }
}
