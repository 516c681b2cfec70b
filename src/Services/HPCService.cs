/*
 * Builds and sends the JSON requests for a hosted payment control: InitAsync turns an HPCInitInput
 * into a control configuration, posts it to an init endpoint picked by request type, and returns
 * the HTML body plus the session key and workflow id read from the response headers, with a fresh
 * PosSyncId. SubmitAsync turns the attributes the control reports back into a payment request
 * nested under RequestMessage, posts it with the session key as authentication, maps the reply
 * into HPCCompleteOutput and, when asked, follows up with an acknowledge or reversal call. Both
 * depend on the _configInfo parsed in the constructor for keys, store and terminal ids and an
 * optional base URL, and on _isTestEnvironment for the default host and timeout. SubmitAsync and
 * the follow-up calls take their session key, PosSyncId and attempt number from their inputs, the
 * same kinds of values InitAsync reads and generates.
 */
using ALVOVIA.FreedomPay.Domain;
using ALVOVIA.FreedomPay.Extensions;
using ALVOVIA.FreedomPay.Interfaces;
using ALVOVIA.FreedomPay.Internal;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.Threading.Tasks;
using System.Linq;

namespace ALVOVIA.FreedomPay.Services
{
    /// <summary>
    /// Represents Hosted Payments Control service v1.5
    /// </summary>
    public class HPCService : IHPCService
    {
        /// <summary>
        /// Fallback API version, returned by Version only when the configuration leaves HPCVersion
        /// blank.
        /// </summary>
        private const string VERSION = "v1.5";

        /// <summary>
        /// Default host for the test environment, used by GetBaseUrl when the configuration has no
        /// HPCUrl.
        /// </summary>
        private const string TEST_BASE_URL = "https://hpc.uat.freedompay.com";
        /// <summary>
        /// Default host for the live environment, used under the same condition as the test host.
        /// </summary>
        private const string LIVE_BASE_URL = "https://hpc.freedompay.com";
        /// <summary>
        /// Decision text that GetTransactionData compares case-insensitively to mark a transaction
        /// approved.
        /// </summary>
        private const string DECISION_APPROVE = "ACCEPT";
        /// <summary>
        /// Decision text mapped to Declined; any decision other than this and the approve value,
        /// including the failure and error values, becomes Error.
        /// </summary>
        private const string DECISION_REJECT = "REJECT";
        private const string DECISION_FAILURE = "FAILURE";
        private const string DECISION_ERROR = "ERROR";
        /// <summary>
        /// Sent as the PayPal Intent in InitAsync, and also decides in SubmitAsync whether a
        /// capture service is requested for PayPal.
        /// </summary>
        private const string PAYPAL_INTENT = "Capture";
        /// <summary>
        /// Sent as WorkflowType in InitAsync; IsVerifyAuth reads it, so changing it also changes
        /// the transType used for PayPal submits.
        /// </summary>
        private const string WORK_FLOW_TYPE = "Standard";
        private const string AUTH_WORK_FLOW_TYPE = "VerifyAuth";

        /// <summary>
        /// Default used by GetTimeout only when the caller passes a timeout of 0; the test value is
        /// the same.
        /// </summary>
        private const int LIVE_TIME_OUT = 60;
        private const int TEST_TIME_OUT = 60;

        /// <summary>
        /// Static, so one list is shared by every HPCService instance in the process.
        /// </summary>
        private static List<CancellationInfo> _cancellationList = new List<CancellationInfo>();
        /// <summary>
        /// Configured HPCVersion when it is non-blank, otherwise the VERSION constant; reads
        /// _configInfo, so it needs a parsed configuration.
        /// </summary>
        public string Version
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_configInfo.HPCVersion)) return VERSION;
                else return _configInfo.HPCVersion;
            }
        }
        /// <summary>
        /// Same value the request URLs start with: the configured HPCUrl, or the test or live
        /// default host.
        /// </summary>
        public string BaseUrl
        {
            get
            {
                return GetBaseUrl();
            }
        }
        /// <summary>
        /// The culture into which JavaScript control will be configured, example en-US, ja
        /// </summary>
        private string _cultureCode = "en-US";
        /// <summary>
        /// Stays null when the constructor gets a blank configuration string, and every member that
        /// reads it then throws.
        /// </summary>
        private ConfigInfo _configInfo = null;
        /// <summary>
        /// Defaults to the test environment; the constructor always overwrites it with its
        /// argument.
        /// </summary>
        private bool _isTestEnvironment = true;

        /// <summary>
        /// The configuration JSON must be non-blank for the service to work, since ESKey, store,
        /// terminal and URL values are all read from it later.
        /// </summary>
        public HPCService(string configJSON, bool isTestEnvironment)
        {
            if (!string.IsNullOrWhiteSpace(configJSON))
            {
                _configInfo = configJSON.ToJsonObject<ConfigInfo>();
                // When the nested HPC section has a store id, both store and terminal ids are
                // taken from it, replacing the top-level values; the terminal id is copied even if
                // it is blank there.
                if (!string.IsNullOrWhiteSpace(_configInfo.HPC?.StoreId))
                {
                    _configInfo.StoreId = _configInfo.HPC.StoreId;
                    _configInfo.TerminalId = _configInfo.HPC.TerminalId;
                }
            }

            _isTestEnvironment = isTestEnvironment;
        }
        /// <summary>
        /// Create the Freedom Payment session for HPC
        /// Javascript url https://hpc.uat.freedompay.com/api/v1.5/cdn/hpc_min.js
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<FPApiResponse<HPCInitOutput>> InitAsync(HPCInitInput input)
        {
            // Data is created up front so header values can be written into it; on failure the
            // caller still gets an output with ErrorMessage set.
            var output = new FPApiResponse<HPCInitOutput>() { Data = new HPCInitOutput() };
            try
            {
                // A zero-amount tokenization is flagged as an authorization on the caller's own
                // input object; SubmitAsync applies the same rule.
                if (input.RequestType == HPCRequestTypes.Tokenization && input.Amount == 0) input.IsAuthorization = true;
                var requestInput = new Dictionary<string, object>();
                requestInput.Add("CardIconDisplayType", "Dynamic");
                // The legal text block is always disabled; only its text type varies, picked by
                // GetLegalTextType from the payment type.
                requestInput.Add("Legal", new { Enabled = false, TextType = GetLegalTextType(input.PaymentType) });
                // The control's own button is enabled only for integrated mode.
                requestInput.Add("Button", new { Enabled = input.IsIntegrated });
                requestInput.Add("CultureCode", _cultureCode);
                requestInput.Add("EsKey", _configInfo.ESKey);
                requestInput.Add("StoreId", _configInfo.StoreId);
                requestInput.Add("TerminalId", _configInfo.TerminalId);
                requestInput.Add("ValidationMessageType", "Feedback");
                requestInput.Add("WorkflowType", WORK_FLOW_TYPE);
                // Sends the enum member name as text, for example "GooglePay"; Enum.GetName
                // returns null for a value that is not a defined member.
                requestInput.Add("PaymentType", Enum.GetName(typeof(HPCPaymentTypes), input.PaymentType));

                // Dynamic currency conversion is requested only for non-tokenization requests with
                // the flag set; the block is omitted entirely otherwise.
                if (input.RequestType != HPCRequestTypes.Tokenization && input.EnableDynamicCurrency)
                    requestInput.Add("Dcc", new { Enabled = input.EnableDynamicCurrency });

                // Google Pay takes the numeric currency code, while the PayPal and PayByBank
                // branches below send the alphabetic code.
                if (input.PaymentType == HPCPaymentTypes.GooglePay)
                {
                    requestInput.Add("BillingAddress", new { Format = "Full", PhoneNumberRequired = true, EmailAddressRequired = true });
                    requestInput.Add("ButtonColor", "Black");
                    requestInput.Add("CurrencyCode", input.Currency.NumericCode);
                    requestInput.Add("IsEmailRequired", true);
                    requestInput.Add("ButtonType", "Raw");
                    // GetAmount gives the raw decimal when 3-D Secure is on, otherwise a
                    // two-decimal string, for example 12.5 becomes "12.50", or "0.00" for
                    // tokenization.
                    requestInput.Add("TotalPrice", GetAmount(input.RequestType, input.Amount, input.ThreeDSecureEnabled));
                }
                else if (input.PaymentType == HPCPaymentTypes.ApplePay)
                {
                    // Apple Pay takes its button styling as a CSS string in the Styles field.
                    requestInput.Add("AutoFinalizePayment", true);

                    requestInput.Add("TotalPrice", GetAmount(input.RequestType, input.Amount, input.ThreeDSecureEnabled));
                    requestInput.Add("ButtonType", "Plain");
                    requestInput.Add("ButtonColor", "black");
                    requestInput.Add("Styles", ".fp-apple-pay-button{height:50px; width: 200px; border-radius:0 !important;}");
                }
                else if (input.PaymentType == HPCPaymentTypes.PayPal)
                {
                    requestInput.Add("CurrencyCode", input.Currency.AlphabeticCode);
                    requestInput.Add("Intent", PAYPAL_INTENT);
                    requestInput.Add("InvoiceNumber", input.InvoiceNo);
                    requestInput.Add("TotalPrice", GetAmount(input.RequestType, input.Amount, input.ThreeDSecureEnabled));
                }
                else if (input.PaymentType == HPCPaymentTypes.PayByBank)
                {
                    // The transaction id is sent as both OrderId and TransactionId.
                    requestInput.Add("OrderId", input.TransactionID);
                    requestInput.Add("TransactionId", input.TransactionID);
                    requestInput.Add("CurrencyCode", input.Currency.AlphabeticCode);
                    requestInput.Add("InvoiceNumber", input.InvoiceNo);
                    requestInput.Add("TotalPrice", GetAmount(input.RequestType, input.Amount, input.ThreeDSecureEnabled));
                }
                else
                {
                    // This branch serves every payment type not handled above, such as Card,
                    // CardOnFile, GiftCard and PrivateLabelCard, and configures the card entry
                    // fields.
                    requestInput.Add("Styles", "input{color:black;}");
                    // GetButtonType returns null for request types other than GooglePayPayment and
                    // Tokenization.
                    requestInput.Add("ButtonType", GetButtonType(input.RequestType));
                    requestInput.Add("CardNumber", new { InputType = "Default", OutputType = "Default", ValidationType = "EnterCardNumber" });
                    // Gift cards accept an expiry only if present; validation types come from
                    // GetExpirationDateValidationType and GetSecurityCodeValidationType.
                    requestInput.Add("ExpirationDate", new { InputType = input.PaymentType == HPCPaymentTypes.GiftCard ? "IfPresent" : "Default", OutputType = "Default", ValidationType = GetExpirationDateValidationType(input.PaymentType) });
                    requestInput.Add("PostalCode", new { InputType = "Default", ValidationType = "EnterPostalCode" });
                    requestInput.Add("SecurityCode", new { InputType = input.PaymentType == HPCPaymentTypes.GiftCard ? "IfPresent" : "Default", OutputType = "Default", DisplayType = "Cvc", ValidationType = GetSecurityCodeValidationType(input.PaymentType) });

                    // Consumer authentication and order details are sent only for Card and
                    // CardOnFile; gift and private-label cards skip them.
                    if (input.PaymentType == HPCPaymentTypes.Card || input.PaymentType == HPCPaymentTypes.CardOnFile)
                    {
                        if (input.PaymentType == HPCPaymentTypes.PayPal)
                        {
                            requestInput.Add("PayPal", new
                            {
                                CurrencyCode = input.Currency.AlphabeticCode,
                                IsVault = (input.RequestType == HPCRequestTypes.Tokenization),
                                Intent = PAYPAL_INTENT,
                                InvoiceNumber = input.InvoiceNo,
                                TotalPrice = GetAmount(input.RequestType, input.Amount, input.ThreeDSecureEnabled)
                            });
                        }
                        // CardOnFile requires TokenInformation on the input; a null value throws
                        // here and ends in the outer catch, which sets ErrorMessage.
                        if (input.PaymentType == HPCPaymentTypes.CardOnFile)
                        {
                            requestInput.Add("TokenInformation", new
                            {
                                Token = input.TokenInformation.Token,
                                Month = input.TokenInformation.ExpiryOn.Month,
                                Year = input.TokenInformation.ExpiryOn.Year
                            });
                        }

                        // Strong customer authentication fields sent with ConsumerAuthentication;
                        // each key is added once, so Add cannot hit a duplicate.
                        var scaFields = new Dictionary<string, string>();
                        if (input.RequestType == HPCRequestTypes.CardPaymentTokenization || input.RequestType == HPCRequestTypes.Tokenization)
                        {
                            // Indicators are added only for tokenization request types with 3-D
                            // Secure on; the second one additionally needs the CardOnFile flag.
                            if (input.ThreeDSecureEnabled)
                            {
                                scaFields.Add("ChallengeIndicator", "04");
                                if (input.CardOnFile)
                                    scaFields.Add("AuthenticationIndicator", "04");
                            }
                        }
                        // Billing name, email and phone are added whatever their values, including
                        // null or empty.
                        scaFields.Add("BillingFirstName", input.FirstName);
                        scaFields.Add("BillingLastName", input.LastName);
                        scaFields.Add("Email", input.Email);
                        scaFields.Add("MobilePhone", input.MobilePhone);

                        // Address fields are added only when a billing address object exists.
                        if (input.BillingAddress != null)
                        {
                            scaFields.Add("BillingAddress1", input.BillingAddress.Address1);
                            scaFields.Add("BillingCity", input.BillingAddress.City);
                            scaFields.Add("BillingCountryCode", input.BillingAddress.CountryCode);
                            scaFields.Add("BillingPostalCode", input.BillingAddress.PostalCode);
                        }
                        // Activate mirrors ThreeDSecureEnabled, and the fields are sent even when
                        // it is false.
                        requestInput.Add("ConsumerAuthentication", new
                        {
                            Activate = input.ThreeDSecureEnabled,
                            ReturnPayload = true,
                            Fields = scaFields
                        });

                        // The order total uses the same GetAmount rule as TotalPrice, and the
                        // numeric currency code.
                        requestInput.Add("OrderDetails", new
                        {
                            Total = GetAmount(input.RequestType, input.Amount, input.ThreeDSecureEnabled),
                            OrderId = input.TransactionID,
                            Description = input.Remarks,
                            CurrencyCode = input.Currency.NumericCode
                        });
                    }

                    // Fraud checking is added for every type handled by this branch, with an empty
                    // user agent string.
                    if (input.FraudCheckEnabled)
                    {
                        requestInput.Add("FraudCheck", new
                        {
                            Enabled = input.FraudCheckEnabled,
                            FieldConfiguration = new
                            {
                                UserAgentString = ""
                            }
                        });
                    }
                }
                // The serialized request is kept on the output even if the call later fails.
                output.RawRequest = requestInput.ToJsonText();

                // The path depends on request type: wallet and PayByBank requests get their own
                // init suffix, others use the base init path.
                var url = GetInitUrl(input.RequestType);
                output.Url = url;

                // The init call sends no authentication header and no explicit timeout, unlike
                // SubmitAsync.
                var result = await HttpHelper.PostAsync(new HttpHelper.HttpInput()
                {
                    Url = url,
                    RequestData = output.RawRequest,
                    ContentType = HttpHelper.JSON_CONTENT_TYPE,
                });

                // Defaulted to an empty string so the inner catch below can append to it.
                output.ErrorMessage = result.ErrorMessage ?? "";
                output.RawResponse = result.RawResponse;

                // The body and headers are read only when HttpHelper reports an API status;
                // otherwise only ErrorMessage and RawResponse are set.
                if (result.IsApiStatus)
                {
                    try
                    {
                        // The whole response body is returned as the control's HTML.
                        output.Data.HtmlFrameControl = result.RawResponse;
                        if (result.Headers != null)
                        {
                            foreach (var hdr in result.Headers)
                            {
                                // Header names match case-insensitively; if a header repeats, the
                                // last value wins.
                                if (string.Compare(hdr.Key, "session-key", true) == 0)
                                    output.Data.SessionKey = hdr.Value;
                                else if (string.Compare(hdr.Key, "X-Workflow-Id", true) == 0)
                                    output.Data.ContextID = hdr.Value;
                            }
                        }

                        // Success needs a non-blank body, session key and workflow id; any one
                        // missing leaves IsSuccess false even on an API status.
                        output.IsSuccess = !string.IsNullOrWhiteSpace(result.RawResponse) && !string.IsNullOrWhiteSpace(output.Data.SessionKey) && !string.IsNullOrWhiteSpace(output.Data.ContextID);
                        // A PosSyncId is generated only for a successful init.
                        if (output.IsSuccess)
                            output.Data.PosSyncId = GetPosSyncId();
                    }
                    catch (Exception ex)
                    {
                        // Appended so any HttpHelper error message already stored is kept.
                        output.ErrorMessage += ex.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                // Replaces any earlier message with the full exception text.
                output.ErrorMessage = e.ToString();
            }
            return output;
        }
        /// <summary>
        /// Submit the payment of the Freedom Payment session for HPC
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<HPCSubmitResponse> SubmitAsync(HPCSubmitInput input)
        {
            // Data stays null unless a transaction reply is parsed, including on the early 3-D
            // Secure return.
            var output = new HPCSubmitResponse() { Data = null };
            try
            {
                // GetPaymentAttribute always returns an object, so Attibutes is always set and the
                // later property reads do not see null.
                var paymentAttribute = GetPaymentAttribute(input.PaymentAttributes);
                output.Attibutes = paymentAttribute?.ToJsonText();

                // 3-D Secure data is checked only when both 3-D Secure and validation are on.
                if (input.ThreeDSecureEnabled && input.Validate3ds)
                {
                    if (paymentAttribute.ThreeDSData == null || !paymentAttribute.ThreeDSData.IsValid(input.Medium3DSRisk))
                    {
                        // RetryPayment is set only when the 3-D Secure data is missing or holds no
                        // data; present but invalid data returns without it.
                        if (paymentAttribute.ThreeDSData == null || !paymentAttribute.ThreeDSData.ContainsData())
                            output.RetryPayment = true;

                        // This early return reports IsSuccess true with Data null and no request
                        // sent; the attributes JSON is carried in ErrorMessage, so callers must
                        // look at Data and RetryPayment rather than IsSuccess alone.
                        output.ErrorMessage = input.PaymentAttributes?.ToJsonText();
                        output.IsSuccess = true;
                        return output;
                    }
                }

                var requestInput = new Dictionary<string, object>();
                requestInput.Add("PaymentKey", input.PaymentKey);

                // A stored token turns off tokenization, so no tokenCreateService is added later
                // for this request.
                var canTokenize = true;
                if (!string.IsNullOrWhiteSpace(input.TokenInformation?.Token))
                {
                    canTokenize = false;
                    requestInput.Add("TokenInformation", new
                    {
                        TokenType = "6",
                        Token = input.TokenInformation.Token,
                        Month = input.TokenInformation.ExpiryOn.Month,
                        Year = input.TokenInformation.ExpiryOn.Year
                    });
                }

                var isZAVA = false;
                // A zero-amount tokenization is treated as an authorization: FillCommonInfo then
                // skips the capture service, and hotel data shrinks to the folio number.
                if (input.RequestType == HPCRequestTypes.Tokenization && input.Amount == 0)
                {
                    input.IsAuthorization = true;
                    isZAVA = true;
                }

                // The attempt number and PosSyncId sent here are the same values the acknowledge
                // and reversal calls send.
                requestInput.Add("PosSyncAttemptNum", input.AttemptNo);
                requestInput.Add("PosSyncId", input.PosSyncId);

                // Message body with camel-case keys, added under RequestMessage at the end.
                var rqstInput = new Dictionary<string, object>();
                if (!string.IsNullOrWhiteSpace(input.TransactionID)) rqstInput.Add("merchantReferenceCode", input.TransactionID);
                if (!string.IsNullOrWhiteSpace(input.NameOnCard)) 
                {
                    rqstInput.Add("card", new
                    {
                        cardholderName = input.NameOnCard
                    });
                }

                if (input.HotelData != null)
                {
                    if (isZAVA)
                    {
                        rqstInput.Add("hotelData", new
                        {
                            folioNumber = input.HotelData.FolioNo
                        });
                    }
                    else
                    {
                        // lengthOfStay takes whole days of the time difference: check-in at 14:00
                        // and checkout at 11:00 two days later is 1 day 21 hours, so Days is 1.
                        rqstInput.Add("hotelData", new
                        {
                            lengthOfStay = input.HotelData.CheckoutOn.Subtract(input.HotelData.CheckinOn).Days,
                            checkInDate = input.HotelData.CheckinOn.toISOString(false),
                            checkOutDate = input.HotelData.CheckoutOn.toISOString(false),
                            roomRate = input.HotelData.RoomRate,
                            roomTax = input.HotelData.RoomTax,
                            folioNumber = input.HotelData.FolioNo,
                        });
                    }
                }
                if (input.Items?.Count > 0)
                {
                    var itemList = new List<object>();
                    foreach (var item in input.Items)
                    {
                        // Description fills both product name and SKU, and Amount fills both unit
                        // price and total amount, whatever the quantity.
                        itemList.Add(new
                        {
                            id = item.ID,
                            productName = item.Description,
                            quantity = item.Qty,
                            taxAmount = item.TaxAmount, 
                            unitPrice = item.Amount,
                            productSKU = item.Description,
                            totalAmount = item.Amount,
                            productCode = "S"
                        });
                    }
                    rqstInput.Add("items", itemList);
                }
                if (!string.IsNullOrWhiteSpace(input.InvoiceNo)) rqstInput.Add("invoiceHeader", new { invoiceNumber = input.InvoiceNo });

                // The result depends only on WORK_FLOW_TYPE; with "Standard" IsVerifyAuth returns
                // false and authTransType is empty.
                var isVerifyAuth = IsVerifyAuth(input.IsAuthorization);
                var authTransType = (isVerifyAuth && input.PaymentType != HPCPaymentTypes.PayPal) ? "verify" : "";

                // Direct payment request types with a non-PayPal payment type; any combination
                // matching no branch sends only the fields added above.
                if (input.PaymentType != HPCPaymentTypes.PayPal && (input.RequestType == HPCRequestTypes.CardPayment || input.RequestType == HPCRequestTypes.PrivateLabelCardPayment || input.RequestType == HPCRequestTypes.GiftCardPayment || input.RequestType == HPCRequestTypes.RewardCardPayment || input.RequestType == HPCRequestTypes.TokenPayment || input.RequestType == HPCRequestTypes.GooglePayPayment || input.RequestType == HPCRequestTypes.ApplePayPayment || input.RequestType == HPCRequestTypes.PayByBankPayment))
                {
                    // Adds the auth, capture, token and DCC services; must run before this branch
                    // adds anything else that could collide with those keys.
                    FillCommonInfo(input, paymentAttribute, rqstInput, canTokenize, isZAVA);

                    // Blank client metadata is filled on the caller's input with this library's
                    // assembly name and file version.
                    if (string.IsNullOrWhiteSpace(input.SellingSystemName))
                        input.SellingSystemName = GetClientApplication();

                    if (string.IsNullOrWhiteSpace(input.SellingSystemVersion))
                        input.SellingSystemVersion = GetClientApplicationVersion();

                    if (string.IsNullOrWhiteSpace(input.SellingMiddlewareName))
                        input.SellingMiddlewareName = GetClientApplication();

                    if (string.IsNullOrWhiteSpace(input.SellingMiddlewareVersion))
                        input.SellingMiddlewareVersion = GetClientApplicationVersion();

                    rqstInput.Add("clientMetadata", new
                    {
                        sellingSystemName = input.SellingSystemName,
                        sellingSystemVersion = input.SellingSystemVersion,
                        sellingMiddlewareName = input.SellingMiddlewareName,
                        sellingMiddlewareVersion = input.SellingMiddlewareVersion
                    });

                    rqstInput.Add("esKey", _configInfo.ESKey);

                    FillPurchaseTotal(input, rqstInput);

                    rqstInput.Add("storeId", _configInfo.StoreId);
                    rqstInput.Add("terminalId", _configInfo.TerminalId);

                    if (input.FraudCheckEnabled)
                    {
                        // Fraud check value uses the same GetAmount rule as the totals;
                        // currencyCode is sent empty.
                        rqstInput.Add("fraudCheckService", new { run = "true", currencyCode = "", ipRoutingMethod = "A", shipFrom = "A", sendAVSInfo = "internet", value = GetAmount(input.RequestType, input.Amount, input.ThreeDSecureEnabled), remoteChannelCode = "Website" });
                    }
                }
                else if (input.PaymentType == HPCPaymentTypes.PayPal)
                {
                    // PayPal skips FillCommonInfo and builds its own auth service, with transType
                    // "verify" only in verify-auth workflows.
                    rqstInput.Add("ccAuthService", new { run = "true", transType = authTransType });
                    var paypalIntent = 0;
                    // Capture is requested when the intent is "capture" in any case or the number
                    // 2; with the "Capture" constant it is always added.
                    if (string.Compare(PAYPAL_INTENT, "capture", true) == 0 || (int.TryParse(PAYPAL_INTENT, out paypalIntent) && paypalIntent == 2))
                        rqstInput.Add("ccCaptureService", new { run = "true" });

                    if (string.IsNullOrWhiteSpace(input.SellingSystemName))
                        input.SellingSystemName = GetClientApplication();

                    if (string.IsNullOrWhiteSpace(input.SellingSystemVersion))
                        input.SellingSystemVersion = GetClientApplicationVersion();

                    if (string.IsNullOrWhiteSpace(input.SellingMiddlewareName))
                        input.SellingMiddlewareName = GetClientApplication();

                    if (string.IsNullOrWhiteSpace(input.SellingMiddlewareVersion))
                        input.SellingMiddlewareVersion = GetClientApplicationVersion();
                    
                    rqstInput.Add("clientMetadata", new
                    {
                        sellingSystemName = input.SellingSystemName,
                        sellingSystemVersion = input.SellingSystemVersion,
                        sellingMiddlewareName = input.SellingMiddlewareName,
                        sellingMiddlewareVersion = input.SellingMiddlewareVersion
                    });

                    rqstInput.Add("esKey", _configInfo.ESKey);

                    FillPurchaseTotal(input, rqstInput);

                    rqstInput.Add("storeId", _configInfo.StoreId);
                    rqstInput.Add("terminalId", _configInfo.TerminalId);
                }
                else if (input.RequestType == HPCRequestTypes.CardPaymentTokenization)
                {
                    // Tokenization request types add a token service after the common info.
                    FillCommonInfo(input, paymentAttribute, rqstInput, canTokenize, isZAVA);

                    if (string.IsNullOrWhiteSpace(input.SellingSystemName))
                        input.SellingSystemName = GetClientApplication();

                    if (string.IsNullOrWhiteSpace(input.SellingSystemVersion))
                        input.SellingSystemVersion = GetClientApplicationVersion();

                    if (string.IsNullOrWhiteSpace(input.SellingMiddlewareName))
                        input.SellingMiddlewareName = GetClientApplication();

                    if (string.IsNullOrWhiteSpace(input.SellingMiddlewareVersion))
                        input.SellingMiddlewareVersion = GetClientApplicationVersion();

                    rqstInput.Add("clientMetadata", new 
                    {
                        sellingSystemName = input.SellingSystemName,
                        sellingSystemVersion = input.SellingSystemVersion,
                        sellingMiddlewareName = input.SellingMiddlewareName,
                        sellingMiddlewareVersion = input.SellingMiddlewareVersion
                    });

                    FillPurchaseTotal(input, rqstInput);

                    rqstInput.Add("esKey", _configInfo.ESKey);
                    rqstInput.Add("storeId", _configInfo.StoreId);
                    rqstInput.Add("terminalId", _configInfo.TerminalId);
                    // ContainsKey stops a second tokenCreateService when FillCommonInfo already
                    // added one for an initial recurring payment; Add would throw on the duplicate
                    // key.
                    if (canTokenize && !rqstInput.ContainsKey("tokenCreateService")) rqstInput.Add("tokenCreateService", new { run = "true", tokenType = "6" });
                }
                else if (input.RequestType == HPCRequestTypes.Tokenization)
                {
                    FillCommonInfo(input, paymentAttribute, rqstInput, canTokenize, isZAVA);

                    if (string.IsNullOrWhiteSpace(input.SellingSystemName))
                        input.SellingSystemName = GetClientApplication();

                    if (string.IsNullOrWhiteSpace(input.SellingSystemVersion))
                        input.SellingSystemVersion = GetClientApplicationVersion();

                    if (string.IsNullOrWhiteSpace(input.SellingMiddlewareName))
                        input.SellingMiddlewareName = GetClientApplication();

                    if (string.IsNullOrWhiteSpace(input.SellingMiddlewareVersion))
                        input.SellingMiddlewareVersion = GetClientApplicationVersion();

                    rqstInput.Add("clientMetadata", new
                    {
                        sellingSystemName = input.SellingSystemName,
                        sellingSystemVersion = input.SellingSystemVersion,
                        sellingMiddlewareName = input.SellingMiddlewareName,
                        sellingMiddlewareVersion = input.SellingMiddlewareVersion
                    });

                    FillPurchaseTotal(input, rqstInput);

                    rqstInput.Add("esKey", _configInfo.ESKey);
                    rqstInput.Add("storeId", _configInfo.StoreId);
                    rqstInput.Add("terminalId", _configInfo.TerminalId);

                    // Same guard against a duplicate tokenCreateService as the card payment
                    // tokenization branch.
                    if (canTokenize && !rqstInput.ContainsKey("tokenCreateService")) rqstInput.Add("tokenCreateService", new { run = "true", tokenType = "6" });
                }
                requestInput.Add("RequestMessage", rqstInput);

                output.RawRequest = requestInput.ToJsonText();

                var url = GetPaymentUrl();
                output.Url = url;

                // Unlike init, this call authenticates with the session key and uses GetTimeout,
                // which turns 0 into the 60 default.
                var result = await HttpHelper.PostAsync(new HttpHelper.HttpInput()
                {
                    Url = url,
                    RequestData = output.RawRequest,
                    ContentType = HttpHelper.JSON_CONTENT_TYPE,
                    Authenication = new HttpHelper.AuthenicationHeader(input.SessionKey, true),
                    Timeout = GetTimeout(input.Timeout),
                });

                // Copied as is and may be null, unlike InitAsync which defaults it to empty.
                output.ErrorMessage = result.ErrorMessage;
                output.RawResponse = result.RawResponse;
                output.StatusCode = result.StatusCode;
                // A 408 status is treated as a timeout, which decides whether a reversal is sent
                // below.
                output.IsTimeout = result.StatusCode == 408;

                if (result.IsApiStatus)
                {
                    // IsSuccess here means the call returned an API status, not that the payment
                    // was approved; approval is in Data.IsApproved.
                    output.IsSuccess = true;
                    // Null when the body does not parse or has no FreewayResponse, in which case
                    // no card details or follow-up call happen.
                    output.Data = GetTransactionData(result.RawResponse);
                    if (output.Data != null)
                    {
                        // Card details from the control's attributes fill gaps left by the gateway
                        // reply.
                        var card = new FPCardOutput();
                        card.MaskedCardNo = paymentAttribute.MaskedCardNumber;
                        card.IssuerName = paymentAttribute.CardIssuer;
                        card.ExpiryDate = paymentAttribute.ExpirationDate;

                        // When the reply already has a card, only blank number and issuer are
                        // filled, but any parsed expiry date overwrites the reply's.
                        if (output.Data.Card == null) output.Data.Card = card;
                        else
                        {
                            if (string.IsNullOrWhiteSpace(output.Data.Card.MaskedCardNo)) output.Data.Card.MaskedCardNo = paymentAttribute.MaskedCardNumber;
                            if (string.IsNullOrWhiteSpace(output.Data.Card.IssuerName)) output.Data.Card.IssuerName = paymentAttribute.CardIssuer;
                            if (paymentAttribute.ExpirationDate != DateTime.MinValue) output.Data.Card.ExpiryDate = paymentAttribute.ExpirationDate;
                        }

                        if (output.Data.IsApproved)
                        {
                            // An approved payment is acknowledged only when automatic submit or
                            // reversal is on; the acknowledge reply is kept raw.
                            if (input.AutoSumbitOrReversal)
                            {
                                var submitResult = await SubmitAcknowledgeRequest(input.PosSyncId, input.SessionKey, input.AttemptNo);
                                output.SubmitOrReversalRawResponse = submitResult?.RawResponse;
                            }                            
                        }
                        else
                        {
                            // Reason codes "216" and "217" flag Invoke3ds, but only when 3-D
                            // Secure was not already on.
                            if (!input.ThreeDSecureEnabled && (output.Data.ReasonCode == "216" || output.Data.ReasonCode == "217"))
                            {
                                output.Data.Invoke3ds = true;
                            }
                        }
                    }
                }
                else
                {
                    // Only a 408 timeout triggers the automatic reversal; other failures send
                    // nothing further.
                    if (output.IsTimeout && input.AutoSumbitOrReversal)
                    {
                        var submitResult = await SubmitReversalRequest(input.PosSyncId, input.SessionKey, input.AttemptNo);
                        output.SubmitOrReversalRawResponse = submitResult?.RawResponse;
                    }
                }
            }
            catch (Exception e)
            {
                // Replaces ErrorMessage with the exception text; fields already set on output are
                // kept.
                output.ErrorMessage = e.ToString();
            }
            return output;
        }

        /// <summary>
        /// Posts the attempt number and PosSyncId to the reversal endpoint with the session key; it
        /// has no catch, so exceptions reach the caller, which in SubmitAsync is the outer catch.
        /// </summary>
        public async Task<FPApiResponse> SubmitReversalRequest(string posSyncId, string sessionKey, int attemptNo)
        {
            var output = new FPApiResponse();

            var rawRequest = new { AttemptNum = attemptNo, PosSyncId = posSyncId }.ToJsonText();
            output.RawRequest = rawRequest;
            var url = GetPaymentReversalUrl();
            var result = await HttpHelper.PostAsync(new HttpHelper.HttpInput()
            {
                Url = url,
                RequestData = rawRequest,
                ContentType = HttpHelper.JSON_CONTENT_TYPE,
                Authenication = new HttpHelper.AuthenicationHeader(sessionKey, true)
            });
            output.RawResponse = result.RawResponse;
            output.StatusCode = result.StatusCode;

            // Success needs both an API status and exactly 204; other success codes leave
            // IsSuccess false.
            if (result != null && result.IsApiStatus && result.StatusCode == 204)
            {
                output.IsSuccess = true;
            }
            return output;
        }
        /// <summary>
        /// Same shape as the reversal call but posts to the acknowledge endpoint, and success
        /// likewise requires a 204 status.
        /// </summary>
        public async Task<FPApiResponse> SubmitAcknowledgeRequest(string posSyncId, string sessionKey, int attemptNo)
        {
            var output = new FPApiResponse();

            var rawRequest = new { AttemptNum = attemptNo, PosSyncId = posSyncId }.ToJsonText();
            output.RawRequest = rawRequest;
            var url = GetAcknowledgeUrl();
            var result = await HttpHelper.PostAsync(new HttpHelper.HttpInput()
            {
                Url = url,
                RequestData = rawRequest,
                ContentType = HttpHelper.JSON_CONTENT_TYPE,
                Authenication = new HttpHelper.AuthenicationHeader(sessionKey, true)
            });
            output.RawResponse = result.RawResponse;
            output.StatusCode = result.StatusCode;

            if (result != null && result.IsApiStatus && result.StatusCode == 204)
            {
                output.IsSuccess = true;
            }
            return output;
        }
        /// <summary>
        /// With no Purchase the grand total comes from GetAmount; otherwise Gross is sent, plus
        /// taxAmount only when TaxTotal is above zero, so Gross 100 with TaxTotal 0 sends just the
        /// grand total.
        /// </summary>
        private void FillPurchaseTotal(HPCSubmitInput input, Dictionary<string, object> rqstInput)
        {
            if (input.Purchase == null) rqstInput.Add("purchaseTotals", new { grandTotalAmount = GetAmount(input.RequestType, input.Amount, input.ThreeDSecureEnabled) });
            else
            {
                if (input.Purchase.TaxTotal > 0) rqstInput.Add("purchaseTotals", new { grandTotalAmount = input.Purchase.Gross, taxAmount = input.Purchase.TaxTotal });
                else rqstInput.Add("purchaseTotals", new { grandTotalAmount = input.Purchase.Gross });
            }
        }

        /// <summary>
        /// Adds the auth service, an optional capture and token service, and DCC blocks into the
        /// message; SubmitAsync calls it at most once per request, so these keys are not yet
        /// present.
        /// </summary>
        private void FillCommonInfo(HPCSubmitInput input, PaymentAttributeInfo paymentAttribute, Dictionary<string, object> rqstInput, bool canTokenize, bool isZAVA)
        {
            // Authorizations skip capture; the auth service itself always runs.
            var run = input.IsAuthorization ? "false" : "true";
            var transType = "";
            // Only plain Tokenization gets the "verify" transType here.
            if (input.RequestType == HPCRequestTypes.Tokenization) transType = "verify";
            // At most one exemption code is sent, chosen by GetSCAExemptionValue.
            var scaExemptions = GetSCAExemptionValue(input.SCAExemption);
            var ccAuthService = new Dictionary<string, string>();
            ccAuthService.Add("run", "true");
            if (!string.IsNullOrWhiteSpace(transType)) ccAuthService.Add("transType", transType);
            if (!string.IsNullOrWhiteSpace(scaExemptions)) ccAuthService.Add("scaExemptions", scaExemptions);
            if (input.InitialRecurring) ccAuthService.Add("recurring", "Y");
            if (input.EnableAVS) ccAuthService.Add("enableAVS", "Y");
            ccAuthService.Add("commerceIndicator", "internet");
            // A stored token gives cofIndicator "U"; without one, tokenization request types give
            // "S", and other types send no indicator.
            if (input.TokenInformation != null && !string.IsNullOrWhiteSpace(input.TokenInformation.Token)) ccAuthService.Add("cofIndicator", "U");
            else if (input.RequestType == HPCRequestTypes.Tokenization || input.RequestType == HPCRequestTypes.CardPaymentTokenization) ccAuthService.Add("cofIndicator", "S");
            // Hotel industry data is declared only for full hotel data, not for the zero-amount
            // folio-only case.
            if (input.HotelData != null && !isZAVA) ccAuthService.Add("industryDatatype", "hotel");
            rqstInput.Add("ccAuthService", ccAuthService);

            if (run == "true")
            {
                if (input.HotelData != null && !isZAVA) rqstInput.Add("ccCaptureService", new { run = run, industryDatatype = "hotel" });
                else rqstInput.Add("ccCaptureService", new { run = run });
            }

            // A token is created here only for an initial recurring payment without a stored
            // token; the tokenization branches check for this key before adding their own.
            if (canTokenize && input.InitialRecurring)
                rqstInput.Add("tokenCreateService", new { run = "true", tokenType = "6" });

            var amount = GetAmount(input.RequestType, input.Amount, input.ThreeDSecureEnabled);

            // DCC blocks are added only when the control's decision is "Y" in any case; the rate
            // fields then come from DccRateResponse.
            if (paymentAttribute != null && string.Compare(paymentAttribute.DccDecision?.Decision, "Y", true) == 0)
            {
                // bin is the first six characters of the masked card number, and foreignAmount
                // uses the same GetAmount value as the totals.
                rqstInput.Add("dccService", new { run = true, bin = paymentAttribute.Bin, foreignAmount = amount });
                rqstInput.Add("dcc", new { enabled = "Y", rate = paymentAttribute.DccRateResponse.rate, foreignAmount = paymentAttribute.DccRateResponse.convertedAmount, foreignCurrency = paymentAttribute.DccRateResponse.convertedCurrencyCode });
            }
        }


        /// <summary>
        /// Checks flags in a fixed order and returns only the first match, so LowValue combined
        /// with TrustedMerchant gives "L"; no flags give an empty string, which FillCommonInfo
        /// leaves out.
        /// </summary>
        private string GetSCAExemptionValue(SCAExemptions scaExemption)
        {
            var value = "";
            if (scaExemption.HasFlag(SCAExemptions.LowValue)) value += "L";
            else if (scaExemption.HasFlag(SCAExemptions.TransactionRiskAnalysis)) value += "R";
            else if (scaExemption.HasFlag(SCAExemptions.TrustedMerchant)) value += "T";
            else if (scaExemption.HasFlag(SCAExemptions.SecureCorporatePayment)) value += "S";
            else if (scaExemption.HasFlag(SCAExemptions.DelegatedAuthentication)) value += "D";

            return value;
        }

        /// <summary>
        /// Always returns an object; a null list leaves every field null and ExpirationDate at
        /// DateTime.MinValue.
        /// </summary>
        private PaymentAttributeInfo GetPaymentAttribute(List<FreedomPaymentAttibute> paymentAttibutes)
        {
            var output = new PaymentAttributeInfo();
            if (paymentAttibutes != null)
            {
                output.CardIssuer = GetAttributeText(paymentAttibutes, "CardIssuer");
                output.MaskedCardNumber = GetAttributeText(paymentAttibutes, "MaskedCardNumber");
                output.SetExpirationDate(GetAttributeText(paymentAttibutes, "ExpirationDate"));
                output.PostalCode = GetAttributeText(paymentAttibutes, "PostalCode");
                output.DccDecision = GetAttribute<DccDecisionInfo>(paymentAttibutes, "DccDecision");
                output.DccRateResponse = GetAttribute<DccRateResponseInfo>(paymentAttibutes, "DccRateResponse");
                var threeDSData = GetAttributeText(paymentAttibutes, "ThreeDSData");
                if (!string.IsNullOrWhiteSpace(threeDSData))
                {
                    // Text containing "cmpilookup" in any case is read as frictionless 3-D Secure
                    // data, anything else as step-up data.
                    if (threeDSData.Contains("cmpilookup", StringComparison.OrdinalIgnoreCase))
                        output.ThreeDSData = threeDSData.ToJsonObject<Frictionless3DSAuthenticateInfo>();
                    else output.ThreeDSData = threeDSData.ToJsonObject<StepUp3DSAuthenticateInfo>();
                }
            }
            return output;
        }

        /// <summary>
        /// Takes the first attribute whose key matches exactly; strings are cast directly, other
        /// types are deserialized from the value's text, and any failure yields default(T).
        /// </summary>
        private T GetAttribute<T>(List<FreedomPaymentAttibute> paymentAttibutes, string key)
        {
            var output = default(T);
            try
            {
                var field = paymentAttibutes.FirstOrDefault(x => x.Key == key);
                if (field != null && field.Value != null)
                {
                    if (typeof(T) == typeof(string)) output = (T)field.Value;
                    else output = field.Value.ToString().ToJsonObject<T>();
                }
            }
            catch (Exception) { }

            return output;
        }

        /// <summary>
        /// Returns the first matching value's text, or null when the key is absent, the value is
        /// null or the lookup throws, for example on a null list.
        /// </summary>
        private string GetAttributeText(List<FreedomPaymentAttibute> paymentAttibutes, string key)
        {
            try
            {
                var field = paymentAttibutes.FirstOrDefault(x => x.Key == key);
                if (field != null && field.Value != null)
                {
                    return field.Value.ToString();
                }
            }
            catch (Exception) { }

            return null;
        }

        /// <summary>
        /// Only 0 is replaced by the environment default of 60; any other value, negative ones
        /// included, is passed through.
        /// </summary>
        private int GetTimeout(int timeout)
        {
            if (timeout == 0) return _isTestEnvironment ? TEST_TIME_OUT : LIVE_TIME_OUT;
            else return timeout;
        }

        /// <summary>
        /// Joins the current UTC time, store id, terminal id and a new GUID with semicolons, so
        /// each call gives a different id.
        /// </summary>
        private string GetPosSyncId()
        {
            return $"{DateTime.UtcNow.toISOString(false)};{_configInfo.StoreId};{_configInfo.TerminalId};{Guid.NewGuid().ToString()}";
        }

        /// <summary>
        /// "Buy" for Google Pay requests, "Save" for Tokenization, null for all others.
        /// </summary>
        private string GetButtonType(HPCRequestTypes requestType)
        {
            if (requestType == HPCRequestTypes.GooglePayPayment) return "Buy";
            else if (requestType == HPCRequestTypes.Tokenization) return "Save";
            else return null;
        }

        /// <summary>
        /// Refund transaction does not require amount when request made to Freedom Payment server
        /// Authorization is used for ZAVA process and hence the amount = 0.00
        /// </summary>
        /// <param name="requestType"></param>
        /// <param name="amount"></param>
        /// <param name="isThreeDSecureEnabled"></param>
        /// <returns></returns>
        private object GetAmount(HPCRequestTypes requestType, decimal amount, bool isThreeDSecureEnabled)
        {
            // With 3-D Secure the amount goes out as a number; otherwise as text, which for
            // tokenization is "0.00" whatever the amount.
            if (isThreeDSecureEnabled) return amount;
            // F2 rounds to two places using the current culture, so 12.5 gives "12.50" under en-US
            // but "12,50" under a culture with a comma separator.
            return requestType == HPCRequestTypes.Tokenization ? "0.00" : amount.ToString("F2");
        }

        /// <summary>
        /// Returns null when the body does not parse or lacks FreewayResponse; otherwise maps
        /// decision, amounts, token and card details.
        /// </summary>
        private HPCCompleteOutput GetTransactionData(string rawResponse)
        {
            HPCCompleteOutput output = null;

            var result = GetResponseObject(rawResponse);
            if (result != null && result.FreewayResponse != null)
            {
                output = new HPCCompleteOutput();
                output.Result = result;
                var responseInfo = result.FreewayResponse;

                output.ReasonCode = responseInfo.ReasonCode;
                output.TransactionStatus = responseInfo.Decision;

                if (string.Compare(output.TransactionStatus, DECISION_APPROVE, true) == 0)
                {
                    output.IsApproved = true;
                    output.Status = FPTransactionStatus.Approved;
                }
                else if (string.Compare(output.TransactionStatus, DECISION_REJECT, true) == 0) output.Status = FPTransactionStatus.Declined;
                else output.Status = FPTransactionStatus.Error;

                // Amount and approval code come from the first reply present, checked in the order
                // auth, capture, credit.
                if (responseInfo.AuthReply != null)
                {
                    output.ApprovedAmount = responseInfo.AuthReply.Amount;
                    output.ApprovalCode = responseInfo.AuthReply.AuthorizationCode;
                }
                else if (responseInfo.CaptureReply != null)
                {
                    output.ApprovedAmount = responseInfo.CaptureReply.Amount;
                    output.ApprovalCode = responseInfo.CaptureReply.AuthorizationCode;
                }
                else if (responseInfo.CreditReply != null)
                {
                    output.ApprovedAmount = responseInfo.CreditReply.Amount;
                    output.ApprovalCode = responseInfo.CreditReply.AuthorizationCode;
                }
                if (responseInfo.TokenInformation != null)
                {
                    output.Token = responseInfo.TokenInformation.Token;
                }


                output.GatewayTransactionID = responseInfo.RequestID;
                // A card is built only when the reply's token information carries a masked account
                // number.
                if (responseInfo.TokenInformation != null && !string.IsNullOrWhiteSpace(responseInfo.TokenInformation.AccountNumberMasked))
                {
                    output.Card = new FPCardOutput();
                    output.Card.MaskedCardNo = responseInfo.TokenInformation.AccountNumberMasked;
                    output.Card.CardType = responseInfo.TokenInformation.CardType;
                    output.Card.IssuerName = responseInfo.TokenInformation.IssuerName;
                    if (responseInfo.TokenInformation.CardExpirationYear > 0)
                    {
                        try
                        {
                            var month = responseInfo.TokenInformation.CardExpirationMonth;
                            // The two-digit year is offset by 2000, and the first of the month
                            // plus one month minus one day gives the month's last day, so month 4
                            // gives day 30; an invalid month throws and leaves the expiry unset.
                            var year = 2000 + responseInfo.TokenInformation.CardExpirationYear;
                            output.Card.ExpiryDate = new DateTime(year, month, 1).AddMonths(1).AddDays(-1);
                        }
                        catch (Exception) { }
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Returns null instead of throwing when the body is not valid JSON for HPCCompleteResult.
        /// </summary>
        private HPCCompleteResult GetResponseObject(string rawResponse)
        {
            HPCCompleteResult output = null;
            try
            {
                output = rawResponse.ToJsonObject<HPCCompleteResult>();
            }
            catch (Exception) { }
            return output;
        }
        /// <summary>
        /// Wallet, PayPal and PayByBank types get the third-party checkbox text type; every other
        /// type gets the standard one.
        /// </summary>
        private string GetLegalTextType(HPCPaymentTypes paymentType)
        {
            if (paymentType == HPCPaymentTypes.ApplePay || paymentType == HPCPaymentTypes.GooglePay || paymentType == HPCPaymentTypes.PayPal || paymentType == HPCPaymentTypes.PayByBank) return "DynamicThirdPartyWithCheckbox";
            else return "DynamicWithCheckbox";
        }

        /// <summary>
        /// When the (Standard) workflow type is used, the Init call can be used to provide the authorization amount the same way that it can with the account verification workflow type.
        /// </summary>
        /// <param name="isAuthorization"></param>
        /// <returns></returns>
        private bool IsVerifyAuth(bool isAuthorization)
        {
            var mode = WORK_FLOW_TYPE.ToLower();
            var workflowType = 0;

            if (mode == "verifyauth" || (int.TryParse(mode, out workflowType) && workflowType == 2)) 
                return true;
            return false;
        }

        /// <summary>
        /// Gift cards make the security code optional, private-label cards explicitly optional, all
        /// others required.
        /// </summary>
        private string GetSecurityCodeValidationType(HPCPaymentTypes paymentType)
        {
            if (paymentType == HPCPaymentTypes.GiftCard) return "Optional";
            else if (paymentType == HPCPaymentTypes.PrivateLabelCard) return "OptionalExplicit";
            else return "Required";
        }

        /// <summary>
        /// Gift cards make the expiry optional, private-label cards do not apply it, all others
        /// require it.
        /// </summary>
        private string GetExpirationDateValidationType(HPCPaymentTypes paymentType)
        {
            if (paymentType == HPCPaymentTypes.GiftCard) return "Optional";
            else if (paymentType == HPCPaymentTypes.PrivateLabelCard) return "NotApplicable";
            else return "Required";
        }

        /// <summary>
        /// Google Pay, Apple Pay, PayPal and PayByBank request types append their own suffix; all
        /// others use the plain init path.
        /// </summary>
        private string GetInitUrl(HPCRequestTypes requestType)
        {
            var output = $"{GetBaseUrl()}/api/v1.5/controls/init";

            if (requestType == HPCRequestTypes.GooglePayPayment) output += "/google";
            else if (requestType == HPCRequestTypes.ApplePayPayment) output += "/apple";
            else if (requestType == HPCRequestTypes.PayPalPayment) output += "/paypal";
            else if (requestType == HPCRequestTypes.PayByBankPayment) output += "/paybybank";

            return output;
        }
        private string GetAcknowledgeUrl() => $"{GetBaseUrl()}/api/v1.5/payments/acknowledge";
        private string GetPaymentUrl()
        {
            return $"{GetBaseUrl()}/api/v1.5/payments";
        }
        private string GetPaymentReversalUrl() => $"{GetBaseUrl()}/api/v1.5/payments/reverse";
        private string GetJavascriptUrl() => $"{GetBaseUrl()}/api/v1.5/cdn/hpc_min.js";

        /// <summary>
        /// The configured HPCUrl wins over the environment default when non-blank; needs a parsed
        /// configuration.
        /// </summary>
        private string GetBaseUrl()
        {
            if (string.IsNullOrWhiteSpace(_configInfo.HPCUrl))
                return _isTestEnvironment ? TEST_BASE_URL : LIVE_BASE_URL;
            else return _configInfo.HPCUrl;
        }

        /// <summary>
        /// Returns the name of the assembly holding this code, not of the host application; the
        /// file version it reads is not returned.
        /// </summary>
        private string GetClientApplication()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
            return assembly.GetName().Name;
        }

        /// <summary>
        /// Returns the file version of the assembly holding this code, read from its file on disk.
        /// </summary>
        private string GetClientApplicationVersion()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
            return fileVersion;
        }

        /// <summary>
        /// Pairs a key with a CancellationTokenSource; instances are kept in the static list shared
        /// by all service instances.
        /// </summary>
        private class CancellationInfo
        {
            public string Key { get; set; }

            public CancellationTokenSource Value { get; set; }

        }

        /// <summary>
        /// Card, DCC and 3-D Secure details parsed from the control's attribute list by
        /// GetPaymentAttribute.
        /// </summary>
        private class PaymentAttributeInfo
        {
            public PaymentAttributeInfo()
            {
                // DateTime.MinValue marks "no expiry parsed"; SubmitAsync checks for it before
                // overwriting the reply's expiry date.
                ExpirationDate = DateTime.MinValue;
            }
            public string CardIssuer { get; set; }

            public string MaskedCardNumber { get; set; }
            /// <summary>
            /// The first six characters of the masked card number, sent as the DCC bin; null when
            /// no masked number was given.
            /// </summary>
            public string Bin
            {
                get
                {
                    return MaskedCardNumber?.Substring(0, 6);
                }
            }
            public DateTime ExpirationDate { get; private set; }

            public string PostalCode { get; set; }

            public DccDecisionInfo DccDecision { get; set; }
            public DccRateResponseInfo DccRateResponse { get; set; }

            public ThreeDSAuthenticateInfo ThreeDSData { get; set; }
            /// <summary>
            /// Expects "month/two-digit year": "4/27" gives month 4 and year 2027, then the month's
            /// last day, the 30th; blank, malformed or single-part input leaves the date unchanged.
            /// </summary>
            public void SetExpirationDate(string expirationDate)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(expirationDate))
                    {
                        var array = expirationDate.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                        if (array.Length > 1)
                        {
                            var dt = new DateTime(2000 + Convert.ToInt32(array[1]), Convert.ToInt32(array[0]), 1);
                            dt = dt.AddMonths(1);

                            ExpirationDate = dt.AddDays(-1);
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Plain string holder for DCC values.
        /// </summary>
        private class DCCInfo
        {
            public string Bin { get; set; }

            public string Enabled { get; set; }

            public string ExchangeRate { get; set; }

            public string ForeignAmount { get; set; }

            public string ForeignCurrency { get; set; }
        }

        /// <summary>
        /// Deserialized from the "DccDecision" attribute; only Decision is read, and "Y" turns on
        /// the DCC blocks.
        /// </summary>
        private class DccDecisionInfo
        {
            public string Decision { get; set; }

            public string ForeignAmount { get; set; }
        }

        /// <summary>
        /// Deserialized from the "DccRateResponse" attribute; FillCommonInfo copies rate,
        /// convertedAmount and convertedCurrencyCode into the dcc block.
        /// </summary>
        private class DccRateResponseInfo
        {
            public bool eligible { get; set; }

            public string convertedAmount { get; set; }

            public string convertedCurrencyCode { get; set; }

            public string margin { get; set; }

            public string originalAmount { get; set; }

            public string originalCurrencyCode { get; set; }

            public string rate { get; set; }

            public string rateSource { get; set; }
        }
    }


}
