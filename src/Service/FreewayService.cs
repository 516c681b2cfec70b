/*
 * Builds card payment requests for a remote SOAP payment service, posts them over HTTP and turns
 * the XML reply into an FWOutput. Each public operation (mail or phone order sale, token sale,
 * token refund, void) fills a Request from the stored store and terminal credentials plus the
 * caller's input. It then hands the Request to ProcessDataAsync, which serializes it, wraps it in
 * a SOAP envelope, posts it and parses the reply through GetResponseObject and GetTransactionData.
 * Which nested service elements are set on the Request decides what the gateway runs, because null
 * elements are left out of the XML. Errors come back as ErrorMessage text on the response, since
 * every public method and ProcessDataAsync catch exceptions.
 */
using ALVOVIA.FreedomPay.Domain;
using ALVOVIA.FreedomPay.Interfaces;
using ALVOVIA.FreedomPay.Internal;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace ALVOVIA.FreedomPay.Service
{
    /// <summary>
    /// Each instance holds one configuration and one endpoint; instances share only the static
    /// cancellation list.
    /// </summary>
    public class FreewayService : IFreewayService
    {
        /// <summary>
        /// Compared case-insensitively with the reply's decision in GetTransactionData; only the
        /// accept and reject values are tested, so every other decision, including failure and
        /// error, maps to Error.
        /// </summary>
        const string DECISION_APPROVE = "ACCEPT";
        const string DECISION_REJECT = "REJECT";
        const string DECISION_FAILURE = "FAILURE";
        const string DECISION_ERROR = "ERROR";

        /// <summary>
        /// One of these two endpoints is picked once by the constructor and used for every post
        /// made by the instance.
        /// </summary>
        const string LIVE_URL = "https://cs12.freedompay.us/Freeway/Service.asmx";
        const string TEST_URL = "https://cs.uat.freedompay.com/Freeway/Service.asmx";


        /// <summary>
        /// Stays null when the constructor received blank JSON; each request builder then throws on
        /// reading StoreId, catches it and reports the exception text through ErrorMessage.
        /// </summary>
        ConfigInfo _configInfo = null;
        string _url = "";


        /// <summary>
        /// configJSON is turned into ConfigInfo through the ToJsonObject extension; empty or
        /// whitespace input leaves the config null instead of failing here.
        /// </summary>
        public FreewayService(string configJSON, bool isTest)
        {
            if (!string.IsNullOrWhiteSpace(configJSON))
                _configInfo = configJSON.ToJsonObject<ConfigInfo>();

            // isTest selects the test endpoint; false selects the live one.
            _url = isTest ? TEST_URL : LIVE_URL;
        }


        /// <summary>
        /// Sends one request that both authorizes and captures a keyed card amount, marked as a
        /// mail or telephone order. The expiry date is split into two-digit month and year, so a
        /// date in March 2027 becomes "03" and "27". When CreateToken is set, token creation runs
        /// in the same request so the reply can carry a reusable token, which GetTransactionData
        /// copies into FWOutput.Token.
        /// </summary>
        public async Task<FPApiResponse<FWOutput>> MakeMotoPaymentAsync(FWSaleInput input)
        {
            // Created before the try block so the catch block can attach the error to a response
            // whose Data is null.
            FPApiResponse<FWOutput> output = new FPApiResponse<FWOutput>() { Data = null };

            try
            {
                Request posRequest = new Request();
                posRequest.StoreId = _configInfo.StoreId;
                posRequest.TerminalId = _configInfo.TerminalId;
                posRequest.ESKey = _configInfo.ESKey;
                // The merchant reference code also keys the cancellation entry that
                // ProcessDataAsync registers for this request.
                posRequest.MerchantReferenceCode = input.TransactionID;

                posRequest.ClientMetadata = new ClientMetadataInfo() { SellingSystemName = input.SellingSystemName, SellingSystemVersion = input.SellingSystemVersion };
                // A blank selling system name or version falls back to the simple name or file
                // version of the assembly containing this class.
                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingSystemName))
                    posRequest.ClientMetadata.SellingSystemName = GetClientApplication();

                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingSystemVersion))
                    posRequest.ClientMetadata.SellingSystemVersion = GetClientApplicationVersion();

                // Middleware name and version are copied after the fallback so they always equal
                // the final selling system values.
                posRequest.ClientMetadata.SellingMiddlewareName = posRequest.ClientMetadata.SellingSystemName;
                posRequest.ClientMetadata.SellingMiddlewareVersion = posRequest.ClientMetadata.SellingSystemVersion;


                posRequest.Card = new CardInfo()
                {
                    CardNo = input.Card.CardNo,
                    ExpirationMonth = input.Card.ExipryDate.ToString("MM"),
                    ExpirationYear = input.Card.ExipryDate.ToString("yy"),
                    CvNumber = input.Card.CvNumber
                };

                ///Intialize auth service
                posRequest.AuthService = new AuthInfo(isRun: true);
                posRequest.AuthService.CommerceIndicator = CommerceIndicators.MailOrderOrTelephoneOrder;

                ///Intialize capture service
                posRequest.CaptureService = new CaptureInfo(isRun: true);

                ///Initialize token service
                if (input.CreateToken)
                    posRequest.TokenCreateService = new TokenCreateServiceInfo(isRun: true);


                posRequest.Comments = input.Remarks;
                posRequest.InvoiceHeader = new InvoiceInfo() { InvoiceNumber = input.InvoiceNo };


                // POSInfo's constructor sets the entry mode to "keyed"; of the four builders, only
                // this one sends a pos element.
                posRequest.POS = new POSInfo();

                // Tax is always sent as zero, so GrandTotalAmount carries the whole amount from
                // the input.
                posRequest.PurchaseTotals = new PurchaseInfo()
                {
                    TaxAmount = 0,
                    GrandTotalAmount = input.Amount
                };


                // ProcessDataAsync catches its own errors, so its response, including any
                // ErrorMessage and StatusCode, is returned as is.
                output = await ProcessDataAsync<FWOutput>(posRequest);
            }
            catch (Exception ex)
            {
                output.ErrorMessage = ex.ToString();
            }
            return output;
        }

        /// <summary>
        /// Charges a stored token, and TypeOfCharge decides the shape of the request. Unscheduled
        /// sends the token as the card number with card type "token" and runs authorization only.
        /// Delayed and Noshow send no card and instead link the authorization to an earlier gateway
        /// request through orderRequestID, adding a capture; Noshow also marks the hotel industry
        /// and sends stay data. Any other charge type sends an authorization with no card and
        /// default indicators.
        /// </summary>
        public async Task<FPApiResponse<FWOutput>> MakeTokenSaleAsync(FWTokenSaleInput input)
        {
            FPApiResponse<FWOutput> output = new FPApiResponse<FWOutput>() { Data = null };

            try
            {
                Request posRequest = new Request();
                posRequest.StoreId = _configInfo.StoreId;
                posRequest.TerminalId = _configInfo.TerminalId;
                posRequest.ESKey = _configInfo.ESKey;
                posRequest.MerchantReferenceCode = input.TransactionID;

                posRequest.ClientMetadata = new ClientMetadataInfo() { SellingSystemName = input.SellingSystemName, SellingSystemVersion = input.SellingSystemVersion };
                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingSystemName))
                    posRequest.ClientMetadata.SellingSystemName = GetClientApplication();

                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingSystemVersion))
                    posRequest.ClientMetadata.SellingSystemVersion = GetClientApplicationVersion();

                posRequest.ClientMetadata.SellingMiddlewareName = posRequest.ClientMetadata.SellingSystemName;
                posRequest.ClientMetadata.SellingMiddlewareVersion = posRequest.ClientMetadata.SellingSystemVersion;


                ///Intialize auth service
                posRequest.AuthService = new AuthInfo(isRun: true);
                if (input.TypeOfCharge == FMTypeOfCharges.Unscheduled)
                {
                    // No capture service is added in this branch, so the request runs
                    // authorization alone.
                    posRequest.AuthService.CommerceIndicator = CommerceIndicators.Unscheduled;

                    //Card info
                    posRequest.Card = new CardInfo()
                    {
                        CardType = "token",
                        CardNo = input.Token,
                    };
                }
                else if (input.TypeOfCharge == FMTypeOfCharges.Delayed)
                {
                    // The link auth type ties this authorization to the earlier request named by
                    // OrderRequestID.
                    posRequest.AuthService.AuthType = AuthTypes.Link;
                    posRequest.AuthService.CommerceIndicator = CommerceIndicators.Delayed;
                    posRequest.OrderRequestID = input.GatewayTransactionID;

                    ///Intialize capture service
                    posRequest.CaptureService = new CaptureInfo(isRun: true);
                }
                else if (input.TypeOfCharge == FMTypeOfCharges.Noshow)
                {
                    posRequest.AuthService.AuthType = AuthTypes.Link;
                    // Noshow leaves CommerceIndicator at None, which matches its DefaultValue and
                    // is therefore omitted from the XML; the hotel industry type goes with the
                    // hotelData element built below.
                    posRequest.AuthService.IndustryDataType = IndustryDataTypes.Hotel;
                    posRequest.OrderRequestID = input.GatewayTransactionID;

                    ///Intialize capture service
                    posRequest.CaptureService = new CaptureInfo(isRun: true);

                    ///Intialize hotel info
                    posRequest.HotelData = new HotelData()
                    {
                        ExpectedDuration = input.NoShowInfo.ExpectedDuration,
                        CheckinDate = input.NoShowInfo.CheckinDate,
                        CheckoutDate = input.NoShowInfo.CheckoutDate,
                        RoomRate = input.NoShowInfo.RoomRate
                    };
                }

                posRequest.Comments = input.Remarks;
                // Comments and invoice number are sent for every charge type.
                posRequest.InvoiceHeader = new InvoiceInfo() { InvoiceNumber = input.InvoiceNo };

                posRequest.PurchaseTotals = new PurchaseInfo()
                {
                    TaxAmount = 0,
                    GrandTotalAmount = input.Amount
                };

                output = await ProcessDataAsync<FWOutput>(posRequest);
            }
            catch (Exception ex)
            {
                output.ErrorMessage = ex.ToString();
            }
            return output;
        }

        /// <summary>
        /// Refunds an amount to a stored token by running only the credit service; the token
        /// travels as the card number with card type "token", and requestID carries the gateway
        /// transaction ID supplied by the caller.
        /// </summary>
        public async Task<FPApiResponse<FWOutput>> MakeTokenRefundAsync(FWTokenRefundInput input)
        {
            FPApiResponse<FWOutput> output = new FPApiResponse<FWOutput>() { Data = null };

            try
            {
                Request posRequest = new Request();
                posRequest.StoreId = _configInfo.StoreId;
                posRequest.TerminalId = _configInfo.TerminalId;
                posRequest.ESKey = _configInfo.ESKey;
                posRequest.MerchantReferenceCode = input.TransactionID;
                // requestID points the credit at an earlier gateway transaction.
                posRequest.RequestId = input.GatewayTransactionID;

                posRequest.ClientMetadata = new ClientMetadataInfo() { SellingSystemName = input.SellingSystemName, SellingSystemVersion = input.SellingSystemVersion };
                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingSystemName))
                    posRequest.ClientMetadata.SellingSystemName = GetClientApplication();

                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingSystemVersion))
                    posRequest.ClientMetadata.SellingSystemVersion = GetClientApplicationVersion();

                posRequest.ClientMetadata.SellingMiddlewareName = posRequest.ClientMetadata.SellingSystemName;
                posRequest.ClientMetadata.SellingMiddlewareVersion = posRequest.ClientMetadata.SellingSystemVersion;


                ///Card info
                posRequest.Card = new CardInfo()
                {
                    CardType = "token",
                    CardNo = input.Token,
                };

                ///Intialize credit service
                posRequest.CreditService = new CreditServiceInfo(isRun: true);


                posRequest.Comments = input.Remarks;
                posRequest.InvoiceHeader = new InvoiceInfo() { InvoiceNumber = input.InvoiceNo };

                posRequest.PurchaseTotals = new PurchaseInfo()
                {
                    TaxAmount = 0,
                    GrandTotalAmount = input.Amount
                };


                output = await ProcessDataAsync<FWOutput>(posRequest);
            }
            catch (Exception ex)
            {
                output.ErrorMessage = ex.ToString();
            }
            return output;
        }


        /// <summary>
        /// Voids the earlier gateway transaction named by GatewayTransactionID through requestID;
        /// no card element is sent, though the amount still goes out in purchaseTotals.
        /// </summary>
        public async Task<FPApiResponse<FWOutput>> MakeVoidAsync(FWVoidInput input)
        {
            FPApiResponse<FWOutput> output = new FPApiResponse<FWOutput>() { Data = null };

            try
            {
                Request posRequest = new Request();
                posRequest.StoreId = _configInfo.StoreId;
                posRequest.TerminalId = _configInfo.TerminalId;
                posRequest.ESKey = _configInfo.ESKey;
                posRequest.MerchantReferenceCode = input.TransactionID;
                posRequest.RequestId = input.GatewayTransactionID;

                posRequest.ClientMetadata = new ClientMetadataInfo() { SellingSystemName = input.SellingSystemName, SellingSystemVersion = input.SellingSystemVersion };
                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingSystemName))
                    posRequest.ClientMetadata.SellingSystemName = GetClientApplication();

                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingSystemVersion))
                    posRequest.ClientMetadata.SellingSystemVersion = GetClientApplicationVersion();

                posRequest.ClientMetadata.SellingMiddlewareName = posRequest.ClientMetadata.SellingSystemName;
                posRequest.ClientMetadata.SellingMiddlewareVersion = posRequest.ClientMetadata.SellingSystemVersion;

                ///Intialize void service
                posRequest.VoidService = new VoidServiceInfo(isRun: true);


                posRequest.Comments = input.Remarks;
                posRequest.InvoiceHeader = new InvoiceInfo() { InvoiceNumber = input.InvoiceNo };

                posRequest.PurchaseTotals = new PurchaseInfo()
                {
                    TaxAmount = 0,
                    GrandTotalAmount = input.Amount
                };


                output = await ProcessDataAsync<FWOutput>(posRequest);
            }
            catch (Exception ex)
            {
                output.ErrorMessage = ex.ToString();
            }
            return output;
        }

        /// <summary>
        /// Returns the simple name of the assembly that contains this code; used when the caller
        /// gives no selling system name.
        /// </summary>
        string GetClientApplication()
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string version = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;

            return (assembly.GetName().Name);
        }

        /// <summary>
        /// Returns the file version read from that assembly's file at Assembly.Location; used when
        /// the caller gives no selling system version.
        /// </summary>
        string GetClientApplicationVersion()
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string version = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;

            return version;
        }

        /// <summary>
        /// The envelope text and URL are stored on the response before posting so they are present
        /// even if the post fails. IsSuccess is set and Data parsed only when HttpHelper reports
        /// IsApiStatus; otherwise the response carries the helper's error message, raw body and
        /// status code with Data null.
        /// </summary>
        private async Task<FPApiResponse<FWOutput>> ProcessDataAsync<T>(Request request) where T : FPTransactionOutputBase, new()
        {
            var output = new FPApiResponse<FWOutput>() { Data = null };

            CancellationInfo cancelInfo = null;
            try
            {
                output.RawRequest = GetRequestXML(request.ToXmlString());
                output.Url = _url;


                // Registers a fresh CancellationTokenSource under the merchant reference code
                // before posting. The list is static and shared by every instance, hence the lock;
                // entries with equal keys can coexist because it is a plain list.
                lock (_cancellationList) _cancellationList.Add(cancelInfo = new CancellationInfo() { Key = request.MerchantReferenceCode, Value = new CancellationTokenSource() });
                // The token passed here comes from the registered entry, so cancelling that source
                // aborts this post.
                var result = await HttpHelper.PostAsync(new HttpHelper.HttpInput() { Url = _url, RequestData = output.RawRequest, ContentType = "text/xml" }, cancelInfo.Value.Token);
                output.ErrorMessage = result.ErrorMessage;
                output.RawResponse = result.RawResponse;
                output.StatusCode = result.StatusCode;
                if (result.IsApiStatus)
                {
                    output.IsSuccess = true;
                    // Data can still be null here, with IsSuccess true, when the reply body cannot
                    // be parsed into a result.
                    output.Data = GetTransactionData(result.RawResponse);
                }
            }
            catch (Exception ex)
            {
                output.ErrorMessage = ex.ToString();
            }
            finally
            {
                // The entry is removed whether the post succeeded, failed or threw; if
                // serialization threw before registration, cancelInfo is still null and nothing is
                // removed.
                if (cancelInfo != null)
                    lock (_cancellationList) _cancellationList.Remove(cancelInfo);
            }

            return output;
        }


        /// <summary>
        /// Maps the parsed reply onto FWOutput and returns null when the XML could not be turned
        /// into FWSubmitResult.
        /// </summary>
        private FWOutput GetTransactionData(string responseXml)
        {
            FWOutput output = null;

            var result = GetResponseObject(responseXml);
            if (result != null)
            {
                output = new FWOutput();
                output.Result = result;

                output.TransactionStatus = result.Decision;
                // Both "accept" and "ACCEPT" count as approval. Only this value sets IsApproved;
                // REJECT gives Declined, and any other decision, including null, gives Error.
                if (string.Compare(output.TransactionStatus, DECISION_APPROVE, true) == 0)
                {
                    output.IsApproved = true;
                    output.Status = FPTransactionStatus.Approved;
                }
                else if (string.Compare(output.TransactionStatus, DECISION_REJECT, true) == 0)
                    output.Status = FPTransactionStatus.Declined;
                else
                    output.Status = FPTransactionStatus.Error;

                // Amount and approval code come from the first reply section present, checked in
                // the order auth, capture, credit, so a reply with both auth and capture uses the
                // auth values; with none present both keep their defaults.
                if (result.AuthReply != null)
                {
                    output.ApprovedAmount = result.AuthReply.Amount;
                    output.ApprovalCode = result.AuthReply.AuthorizationCode;
                }
                else if (result.CaptureReply != null)
                {
                    output.ApprovedAmount = result.CaptureReply.Amount;
                    output.ApprovalCode = result.CaptureReply.AuthorizationCode;
                }
                else if (result.CreditReply != null)
                {
                    output.ApprovedAmount = result.CreditReply.Amount;
                    output.ApprovalCode = result.CreditReply.AuthorizationCode;
                }

                if (result.TokenInformation != null)
                {

                    output.Token = result.TokenInformation.Token;
                }

                // The reply's RequestID becomes GatewayTransactionID, the kind of value that the
                // refund, void and linked token-sale builders in this class send as requestID or
                // orderRequestID.
                output.GatewayTransactionID = result.RequestID;

                //Card info
                if (result.TokenInformation != null && !string.IsNullOrWhiteSpace(result.TokenInformation.AccountNumberMasked))
                {
                    output.Card = new FPCardOutput();
                    output.Card.MaskedCardNo = result.TokenInformation.AccountNumberMasked;
                    output.Card.CardType = result.TokenInformation.CardType;
                    output.Card.IssuerName = result.TokenInformation.IssuerName;

                    // An expiration year of zero is taken as no expiry returned, and ExpiryDate
                    // stays unset.
                    if (result.TokenInformation.CardExpirationYear > 0)
                    {
                        try
                        {
                            int month = result.TokenInformation.CardExpirationMonth;
                            int year = 2000 + result.TokenInformation.CardExpirationYear;
                            // Gives the last day of the expiry month: month 2 and year 24 give
                            // 2024-02-01, plus one month is 2024-03-01, minus one day is
                            // 2024-02-29. A month outside 1 to 12 makes the DateTime constructor
                            // throw; the empty catch leaves ExpiryDate unset.
                            output.Card.ExpiryDate = new DateTime(year, month, 1).AddMonths(1).AddDays(-1);
                        }
                        catch (Exception) { }
                    }
                }
            }

            return output;

        }

        /// <summary>
        /// Extracts the result payload from the SOAP reply and deserializes it, returning null on
        /// any parse or deserialization failure.
        /// </summary>
        private FWSubmitResult GetResponseObject(string responseXml)
        {
            FWSubmitResult output = null;
            try
            {
                XDocument document = XDocument.Parse(responseXml);

                // Matches by local name, so the namespace on SubmitResponse does not matter, and
                // its first child's markup becomes the text to deserialize. Without such an
                // element the whole reply is deserialized as is; if the element has no child,
                // FirstNode is null and the resulting exception yields null.
                XElement submitResponse = document.Descendants().FirstOrDefault(d => d.Name.LocalName == "SubmitResponse");
                if (submitResponse != null)
                    responseXml = submitResponse.FirstNode.ToString();

                if (!string.IsNullOrWhiteSpace(responseXml))
                {
                    // Strips the default namespace declaration as plain text so the fragment
                    // deserializes without that namespace; only this exact spelling is removed.
                    responseXml = responseXml
                                    .Replace(@"xmlns=""http://freeway.freedompay.com/""", "");

                    output = responseXml.ToXmlObject<FWSubmitResult>();
                }
            }
            catch (Exception)
            {

            }

            return output;
        }


        /// <summary>
        /// Places the serialized request inside a Submit element in the gateway namespace within a
        /// SOAP 1.1 envelope body. The text is concatenated without escaping, so it must already be
        /// a well-formed element.
        /// </summary>
        string GetRequestXML(string xml)
        {
            return @"<soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/""
                    xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
                        <soap:Body>
                            <Submit xmlns=""http://freeway.freedompay.com/"">
                               " + xml + @"
                            </Submit>
                        </soap:Body>
                    </soap:Envelope>";
        }


        /// <summary>
        /// Static, so it is shared by all instances and guarded by locking on the list itself.
        /// </summary>
        private static List<CancellationInfo> _cancellationList = new List<CancellationInfo>();

        private class CancellationInfo
        {
            public string Key { get; set; }

            public CancellationTokenSource Value { get; set; }
        }



        #region Class - Request
        /// <summary>
        /// Root of the serialized request. Null members produce no element, so each builder chooses
        /// which services run by which service properties it sets.
        /// </summary>
        [Serializable]
        [XmlRoot("request")]
        public class Request
        {
            [XmlElement("storeId")]
            public string StoreId { get; set; }

            [XmlElement("terminalId")]
            public string TerminalId { get; set; }

            [XmlElement("esKey")]
            public string ESKey { get; set; }

            [XmlElement("merchantReferenceCode")]
            public string MerchantReferenceCode { get; set; }

            /// <summary>
            /// Set only by the delayed and no-show token sales.
            /// </summary>
            [XmlElement("orderRequestID", IsNullable = false)]
            public string OrderRequestID { get; set; }

            [XmlElement("requestID", IsNullable = false)]
            public string RequestId { get; set; }

            [XmlElement("card")]
            public CardInfo Card { get; set; }

            [XmlElement("ccAuthService")]
            public AuthInfo AuthService { get; set; }

            [XmlElement("ccCreditService")]
            public CreditServiceInfo CreditService { get; set; }

            [XmlElement("ccCaptureService")]
            public CaptureInfo CaptureService { get; set; }

            [XmlElement("tokenCreateService")]
            public TokenCreateServiceInfo TokenCreateService { get; set; }

            [XmlElement("clientMetadata")]
            public ClientMetadataInfo ClientMetadata { get; set; }

            [XmlElement("comments", IsNullable = false)]
            public string Comments { get; set; }

            [XmlElement("invoiceHeader", IsNullable = false)]
            public InvoiceInfo InvoiceHeader { get; set; }

            [XmlElement("pos", IsNullable = false)]
            public POSInfo POS { get; set; }

            [XmlElement("purchaseTotals", IsNullable = false)]
            public PurchaseInfo PurchaseTotals { get; set; }

            [XmlElement("hotelData", IsNullable = false)]
            public HotelData HotelData { get; set; }

            [XmlElement("ccVoidService")]
            public VoidServiceInfo VoidService { get; set; }
        }




        /// <summary>
        /// Stay data sent with no-show token sales; the constructor fixes noShow to "true" and the
        /// room rate unit to daily.
        /// </summary>
        [Serializable]
        public class HotelData
        {
            const string _dateStringFormat = @"yyyy-MM-dd";

            public HotelData()
            {
                NoShow = "true";
                RoomRateUnit = "daily";
            }


            [XmlElement(ElementName = "expectedDuration")]
            public int ExpectedDuration { get; set; }

            [XmlElement(ElementName = "noShow")]
            public string NoShow { get; set; }

            /// <summary>
            /// Kept out of the XML; CheckinDateString carries it as yyyy-MM-dd, so 5 May 2024 is
            /// written as "2024-05-05". Assigning the string parses it with the invariant culture
            /// and throws on any other layout.
            /// </summary>
            [XmlIgnore]
            public DateTime CheckinDate { get; set; }

            [XmlElement(ElementName = "checkinDate", IsNullable = false)]
            public string CheckinDateString
            {
                get { return this.CheckinDate.ToString(_dateStringFormat); }
                set { this.CheckinDate = DateTime.ParseExact(value, _dateStringFormat, CultureInfo.InvariantCulture); }
            }

            /// <summary>
            /// Handled the same way as CheckinDate, through CheckoutDateString.
            /// </summary>
            [XmlIgnore]
            public DateTime CheckoutDate { get; set; }

            [XmlElement(ElementName = "checkoutDate", IsNullable = false)]
            public string CheckoutDateString
            {
                get { return this.CheckoutDate.ToString(_dateStringFormat); }
                set { this.CheckoutDate = DateTime.ParseExact(value, _dateStringFormat, CultureInfo.InvariantCulture); }
            }

            [XmlElement(ElementName = "roomRate")]
            public decimal RoomRate { get; set; }

            [XmlElement(ElementName = "roomRateUnit")]
            public string RoomRateUnit { get; set; }
        }



        [Serializable]
        public class CardInfo
        {
            [XmlElement("cardType", IsNullable = false)]
            public string CardType { get; set; }

            [XmlElement("accountNumber")]
            public string CardNo { get; set; }

            [XmlElement("expirationMonth", IsNullable = false)]
            public string ExpirationMonth { get; set; }

            [XmlElement("expirationYear", IsNullable = false)]
            public string ExpirationYear { get; set; }

            [XmlElement("cvNumber", IsNullable = false)]
            public string CvNumber { get; set; }
        }


        [Serializable]
        public class ClientMetadataInfo
        {
            [XmlElement("sellingSystemName", IsNullable = false)]
            public string SellingSystemName { get; set; }

            [XmlElement("sellingSystemVersion")]
            public string SellingSystemVersion { get; set; }

            [XmlElement("sellingMiddlewareName", IsNullable = false)]
            public string SellingMiddlewareName { get; set; }

            [XmlElement("sellingMiddlewareVersion", IsNullable = false)]
            public string SellingMiddlewareVersion { get; set; }
        }

        /// <summary>
        /// The parameterless constructor sets TokenType, and the bool constructor chains to it so
        /// the type is kept when run is set.
        /// </summary>
        [Serializable]
        public class TokenCreateServiceInfo
        {

            public TokenCreateServiceInfo()
            {
                TokenType = "6";
            }

            public TokenCreateServiceInfo(bool isRun) : this()
            {
                this.Run = isRun;
            }


            /// <summary>
            /// Written as the run attribute of the service element; every builder here passes true.
            /// </summary>
            [XmlAttribute("run")]
            public bool Run { get; set; }

            [XmlElement("type")]
            public string TokenType { get; set; }

        }

        [Serializable]
        public class AuthInfo
        {
            public AuthInfo()
            {
                CommerceIndicator = CommerceIndicators.None;
            }

            /// <summary>
            /// Does not chain to the parameterless constructor, yet CommerceIndicator still starts
            /// at None because None is the enum's first, zero value.
            /// </summary>
            public AuthInfo(bool isRun)
            {
                this.Run = isRun;
            }

            [XmlAttribute("run")]
            public bool Run { get; set; }

            /// <summary>
            /// DefaultValue makes XmlSerializer omit the element while the value equals None, so
            /// indicators, transaction types, auth types and industry types left unset are not
            /// sent.
            /// </summary>
            [XmlElement("commerceIndicator", IsNullable = false)]
            [DefaultValue(CommerceIndicators.None)]
            public CommerceIndicators CommerceIndicator { get; set; }

            [XmlElement("transType", IsNullable = false)]
            [DefaultValue(TransTypes.None)]
            public TransTypes TransType { get; set; }

            [XmlElement("authType", IsNullable = false)]
            [DefaultValue(AuthTypes.None)]
            public AuthTypes AuthType { get; set; }

            [XmlElement("industryDataType", IsNullable = false)]
            [DefaultValue(IndustryDataTypes.None)]
            public IndustryDataTypes IndustryDataType { get; set; }

            [XmlElement("scaExemptions")]
            public string StrongCustomerAuthenticationExemptions { get; set; }
        }

        [Serializable]
        public class CreditServiceInfo
        {
            public CreditServiceInfo()
            {
            }

            public CreditServiceInfo(bool isRun)
            {
                this.Run = isRun;
            }

            [XmlAttribute("run")]
            public bool Run { get; set; }

            [XmlElement("industryDataType", IsNullable = false)]
            [DefaultValue(IndustryDataTypes.None)]
            public IndustryDataTypes IndustryDatatype { get; set; }
        }

        [Serializable]
        public class VoidServiceInfo
        {
            public VoidServiceInfo()
            {
            }
            public VoidServiceInfo(bool isRun)
            {
                this.Run = isRun;
            }

            [XmlAttribute("run")]
            public bool Run { get; set; }

            [XmlElement("reason", IsNullable = false)]
            public string Reason { get; set; }
        }

        [Serializable]
        public class CaptureInfo
        {
            public CaptureInfo()
            {
            }
            public CaptureInfo(bool isRun)
            {
                this.Run = isRun;
            }

            [XmlAttribute("run")]
            public bool Run { get; set; }

        }


        [Serializable]
        public class InvoiceInfo
        {
            [XmlElement("invoiceNumber")]
            public string InvoiceNumber { get; set; }
        }


        /// <summary>
        /// Entry mode is always "keyed" unless changed after construction.
        /// </summary>
        [Serializable]
        public class POSInfo
        {
            public POSInfo()
            {
                EntryMode = "keyed";
            }

            [XmlElement("entryMode")]
            public string EntryMode { get; set; }
        }


        /// <summary>
        /// Both amounts are always written, even when zero.
        /// </summary>
        [Serializable]
        public class PurchaseInfo
        {
            [XmlElement("taxAmount")]
            public decimal TaxAmount { get; set; }

            [XmlElement("grandTotalAmount")]
            public decimal GrandTotalAmount { get; set; }
        }



        /// <summary>
        /// XmlEnum names give the lowercase wire values; None has no name of its own, but
        /// DefaultValue on the properties that use these enums keeps it from being written.
        /// </summary>
        [Serializable]
        public enum AuthTypes
        {
            [XmlEnum]
            None,
            [XmlEnum("verbal")]
            Verbal,
            [XmlEnum("forced")]
            Forced,
            [XmlEnum("adjustment")]
            Adjustment,
            [XmlEnum("link")]
            Link,
            [XmlEnum("reauth")]
            Reauth,
            [XmlEnum("offline")]
            Offline,
        }

        [Serializable]
        public enum IndustryDataTypes
        {
            [XmlEnum]
            None,
            [XmlEnum("hotel")]
            Hotel,
            [XmlEnum("autorental")]
            Autorental,
            [XmlEnum("healthcare")]
            Healthcare,
            [XmlEnum("restaurant")]
            Restaurant,
        }

        /// <summary>
        /// Of these values, the builders here set moto, unscheduled and delayed.
        /// </summary>
        [Serializable]
        public enum CommerceIndicators
        {
            [XmlEnum]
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
            [XmlEnum("delayed")]
            Delayed,
            [XmlEnum("unscheduled")]
            Unscheduled,
        }

        [Serializable]
        public enum TransTypes
        {
            [XmlEnum]
            None,
            [XmlEnum("purchase")]
            Purchase,
            [XmlEnum("verify")]
            Verify
        }
        #endregion
    }
}
