/*
 * Builds SOAP requests for the Freeway payment gateway, posts them over HTTP and turns the XML
 * reply into an FWOutput. The operations cover keyed card sales, token sales, token and referenced
 * refunds, voids, day-end and timeout reversals. Each operation copies its input into a nested
 * Request model, takes store and terminal IDs from GetStoreConfig and passes the request to
 * ProcessDataAsync. ProcessDataAsync wraps the serialized XML in an envelope, posts it to the URL
 * fixed by the constructor, and parses the reply through GetResponseObject and GetTransactionData.
 * The nested models carry XmlSerializer attributes, DefaultValue markers and ShouldSerialize
 * methods that keep unset or None values out of the request. ConvertTo rebuilds a Request from
 * saved XML, and DoTimeoutReversalAsync can send it again with the reversal service switched on.
 */
using ALVOVIA.FreedomPay.Domain;
using ALVOVIA.FreedomPay.Extensions;
using ALVOVIA.FreedomPay.Interfaces;
using ALVOVIA.FreedomPay.Internal;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace ALVOVIA.FreedomPay.Services
{
    /// <summary>
    /// The only per-instance state is the parsed config and the endpoint URL, and the constructor
    /// fixes both. Each call builds a fresh Request, and the async operations catch their own
    /// exceptions and return the text in ErrorMessage instead of throwing.
    /// </summary>
    public class FreewayService : IFreewayService
    {
        /// <summary>
        /// GetTransactionData compares the reply's Decision to the accept and reject values,
        /// ignoring case. Any other value, including failure and error, maps to
        /// FPTransactionStatus.Error.
        /// </summary>
        const string DECISION_APPROVE = "ACCEPT";
        const string DECISION_REJECT = "REJECT";
        const string DECISION_FAILURE = "FAILURE";
        const string DECISION_ERROR = "ERROR";

        /// <summary>
        /// The constructor picks one of these by its isTest flag only when the config supplies no
        /// FreewayUrl of its own.
        /// </summary>
        const string LIVE_URL = "https://cs12.freedompay.us/Freeway/Service.asmx";
        const string TEST_URL = "https://cs.uat.freedompay.com/Freeway/Service.asmx";

        /// <summary>
        /// Read by every operation for the ESKey and by GetStoreConfig for the HPC and FCC
        /// sub-configs. While it is null, the first of those reads throws inside the calling
        /// method's try.
        /// </summary>
        private ConfigInfo _configInfo = null;
        /// <summary>
        /// Every request is posted here, and ProcessDataAsync also copies it into each response's
        /// Url.
        /// </summary>
        private string _url = "";

        /// <summary>
        /// Static, so a single list is shared by every FreewayService instance. Each entry pairs a
        /// string key with a CancellationTokenSource.
        /// </summary>
        static List<CancellationInfo> _cancellationList = new List<CancellationInfo>();

        /// <summary>
        /// An empty or blank configJSON leaves _configInfo null, so each later call fails inside
        /// its try and reports the exception in ErrorMessage. A non-blank FreewayUrl in config
        /// overrides the test and live choice.
        /// </summary>
        public FreewayService(string configJSON, bool isTest)
        {
            if (!string.IsNullOrWhiteSpace(configJSON))
            {
                _configInfo = configJSON.ToJsonObject<ConfigInfo>();
            }

            // The null-conditional makes a missing config count as a blank URL, so blank JSON
            // still falls back to the test or live endpoint.
            if (string.IsNullOrWhiteSpace(_configInfo?.FreewayUrl))
                _url = isTest ? TEST_URL : LIVE_URL;
            else
                _url = _configInfo.FreewayUrl;
        }

        /// <summary>
        /// Charges a keyed card in one request: auth and capture both run with the moto commerce
        /// indicator, and a token is requested as well when CreateToken is set. Store and terminal
        /// IDs always come from the Freeway store type, whatever the input says. On success the
        /// result is ProcessDataAsync's response. If building the request throws, the response
        /// carries the exception text and Data stays null.
        /// </summary>
        public async Task<FPApiResponse<FWOutput>> MakeMotoPaymentAsync(FWSaleInput input)
        {
            // Built up front so the catch block has an object to write the error into. On success,
            // ProcessDataAsync's response replaces it wholesale.
            FPApiResponse<FWOutput> output = new FPApiResponse<FWOutput>
            {
                Data = null
            };

            try
            {
                //request
                var config = GetStoreConfig(StoreTypes.Freeway);

                // The ESKey always comes from the top-level config, even when GetStoreConfig
                // picked an HPC or FCC sub-config for the store and terminal IDs.
                var posRequest = new FreewayService.Request();
                posRequest.StoreId = config.StoreId;
                posRequest.TerminalId = config.TerminalId;
                posRequest.ESKey = _configInfo.ESKey;
                posRequest.MerchantReferenceCode = input.TransactionID;

                posRequest.ClientMetadata = new FreewayService.ClientMetadataInfo();
                posRequest.ClientMetadata.SellingSystemName = input.SellingSystemName;
                posRequest.ClientMetadata.SellingSystemVersion = input.SellingSystemVersion;

                // A blank selling system name or version falls back to this library's assembly
                // name and file version. The middleware pair below uses the same fallback, so with
                // no input both pairs carry identical values.
                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingSystemName))
                    posRequest.ClientMetadata.SellingSystemName = GetClientApplication();
                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingSystemVersion))       
                    posRequest.ClientMetadata.SellingSystemVersion = GetClientApplicationVersion();

                posRequest.ClientMetadata.SellingMiddlewareName = input.MiddlewareName;
                posRequest.ClientMetadata.SellingMiddlewareVersion = input.MiddlewareVersion;

                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingMiddlewareName))
                    posRequest.ClientMetadata.SellingMiddlewareName = GetClientApplication();
                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingMiddlewareVersion))
                    posRequest.ClientMetadata.SellingMiddlewareVersion = GetClientApplicationVersion();

                posRequest.Card = new FreewayService.CardInfo();
                posRequest.Card.CardNo = input.Card.CardNo;
                // The expiry goes out as two-digit strings: an expiry in month 3 of 2027 becomes
                // "03" and "27".
                posRequest.Card.ExpirationMonth = input.Card.ExipryDate.ToString("MM");
                posRequest.Card.ExpirationYear = input.Card.ExipryDate.ToString("yy");
                posRequest.Card.CvNumber = input.Card.CvNumber;

                // Auth and capture are both flagged to run in the same request. Approval and
                // settlement therefore happen in one call, not in a later capture by
                // OrderRequestID.
                posRequest.AuthService = new FreewayService.AuthInfo(true);
                posRequest.AuthService.CommerceIndicator = CommerceIndicators.MailOrderOrTelephoneOrder;

                posRequest.CaptureService = new FreewayService.CaptureInfo(true);

                // Without CreateToken this property stays null, and no tokenCreateService element
                // is written.
                if (input.CreateToken)
                    posRequest.TokenCreateService = new FreewayService.TokenCreateServiceInfo(true);

                posRequest.Comments = input.Remarks;
                // The invoice header is created even when InvoiceNo is blank; MakeTokenSaleAsync
                // adds it only for a non-blank number.
                posRequest.InvoiceHeader = new FreewayService.InvoiceInfo();
                posRequest.InvoiceHeader.InvoiceNumber = input.InvoiceNo;

                // POSInfo's constructor fills in the keyed entry mode and the card-not-present
                // flag.
                posRequest.POS = new FreewayService.POSInfo();

                posRequest.PurchaseTotals = new FreewayService.PurchaseInfo();
                posRequest.PurchaseTotals.TaxAmount = input.TaxAmount;
                posRequest.PurchaseTotals.GrandTotalAmount = input.Amount;
                posRequest.PurchaseTotals.PurchaserCode = input.PurchaserID;

                // Hotel data and line items are alternatives here. With HotelData, the request has
                // a hotelData element and Items stays null. Without it, an items list is always
                // sent.
                if (input.HotelData != null)
                {
                    posRequest.HotelData = new HotelData();
                    // Whole days between check-in and check-out, truncated. Check-in at 14:00 on
                    // day 1 and check-out at 11:00 on day 4 is 2 days 21 hours, so 2 is sent. A
                    // check-out before check-in gives a negative count.
                    posRequest.HotelData.ExpectedDuration = input.HotelData.CheckoutOn.Subtract(input.HotelData.CheckinOn).Days;
                    posRequest.HotelData.CheckinDate = input.HotelData.CheckinOn;
                    posRequest.HotelData.CheckoutDate = input.HotelData.CheckoutOn;
                    posRequest.HotelData.RoomRate = input.HotelData.RoomRate;
                    // RoomTax is not set in this method, so its ShouldSerialize check keeps
                    // roomTax out of the XML.
                    posRequest.HotelData.NoShow = YesOrNo.No;
                    posRequest.HotelData.FolioNumber = input.HotelData.FolioNo;
                }
                else
                {
                    posRequest.Items = new List<ItemInfo>();
                    // The null-conditional makes a null Items list behave like an empty one, so it
                    // takes the single-line fallback below.
                    if(input.Items?.Count > 0)
                    {
                        foreach(var item in input.Items)
                        {
                            // Each input line is copied as is. The description fills both name and
                            // description, and the line amount fills both total and unit price,
                            // whatever the quantity.
                            posRequest.Items.Add(new ItemInfo()
                            {
                                ID = item.ID,
                                Description = item.Description,
                                Qty = item.Qty,
                                TaxAmount = item.TaxAmount,
                                Amount = item.Amount,
                                Name = item.Description,
                                UnitPrice = item.Amount,
                                SaleCode = SaleCodes.Sale
                            });
                        }
                    }
                    else
                    {
                        // With no lines given, one line is made up for the full amount, with
                        // quantity 1 and a fixed SKU and name. Its tax is the input tax if
                        // positive, otherwise 20% of the amount rounded to cents away from zero:
                        // 10.025 gives 2.005, which rounds to 2.01. PurchaseTotals still carries
                        // the input's own tax figure.
                        posRequest.Items.Add(new ItemInfo()
                        {
                            Amount = input.Amount,
                            Description = "Accommodation",
                            ID = "101",
                            Qty = 1,
                            TaxAmount = input.TaxAmount > 0 ? input.TaxAmount : Math.Round(input.Amount * 0.2m, 2, MidpointRounding.AwayFromZero),
                            Name = "Accommodation",
                            UnitPrice = input.Amount,
                            SaleCode = SaleCodes.Sale                           
                        });
                    }
                }

                // ProcessDataAsync has its own try, so transport and parse failures come back
                // inside its response rather than reaching the catch below.
                output = await ProcessDataAsync<FWOutput>(posRequest);
            }
            catch (Exception e)
            {
                // Exception text, stack trace included, goes into ErrorMessage; Data stays null.
                output.ErrorMessage = e.ToString();
            }

            //send response back
            return output;
        }

        /// <summary>
        /// Builds one request whose services depend on SaleType. Recurring, initial recurring,
        /// unscheduled, delayed-charge and no-show sales send auth and capture together.
        /// Installment sales send auth only. Capture drops auth and captures an earlier transaction
        /// named by GatewayTransactionID. Store IDs follow the original transaction's store type,
        /// the card is a stored token rather than a card number, and hotel data, when given, sets
        /// the industry data type.
        /// </summary>
        public async Task<FPApiResponse<FWOutput>> MakeTokenSaleAsync(FWTokenSaleInput input)
        {
            FPApiResponse<FWOutput> output = new FPApiResponse<FWOutput>
            {
                Data = null
            };

            try
            {
                // Store and terminal IDs follow the store type of the original transaction, so a
                // token created under one store is charged under the same one.
                var config = GetStoreConfig( input.OrginalStoreType );

                //request
                var posRequest = new FreewayService.Request();
                posRequest.StoreId = config.StoreId;
                posRequest.TerminalId = config.TerminalId;
                posRequest.ESKey = _configInfo.ESKey;
                posRequest.MerchantReferenceCode = input.TransactionID;

                posRequest.ClientMetadata = new FreewayService.ClientMetadataInfo();
                posRequest.ClientMetadata.SellingSystemName = input.SellingSystemName;
                posRequest.ClientMetadata.SellingSystemVersion = input.SellingSystemVersion;

                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingSystemName))
                    posRequest.ClientMetadata.SellingSystemName = GetClientApplication();
                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingSystemVersion))
                    posRequest.ClientMetadata.SellingSystemVersion = GetClientApplicationVersion();

                posRequest.ClientMetadata.SellingMiddlewareName = input.MiddlewareName;
                posRequest.ClientMetadata.SellingMiddlewareVersion = input.MiddlewareVersion;

                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingMiddlewareName))
                    posRequest.ClientMetadata.SellingMiddlewareName = GetClientApplication();
                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingMiddlewareVersion))
                    posRequest.ClientMetadata.SellingMiddlewareVersion = GetClientApplicationVersion();


                // Every token sale is sent as keyed entry with the card not present.
                posRequest.POS = new FreewayService.POSInfo();

                // Created for every sale type. The Capture branch nulls it again. A sale type
                // matched by no branch below sends it with run set and every other field unset.
                posRequest.AuthService = new FreewayService.AuthInfo(true);

                // Hotel whenever HotelData is present, otherwise None, which is then left out of
                // the XML. The auth service takes it in the recurring, unscheduled, delayed and
                // no-show branches, the capture service takes it in Capture, and installments do
                // not use it.
                IndustryDataTypes industryDataType = IndustryDataTypes.None;
                if (input.HotelData != null)
                    industryDataType = IndustryDataTypes.Hotel;

                // Initial and follow-on recurring sales build the same request.
                if (input.SaleType == TokenSaleTypes.InitialRecurring || input.SaleType == TokenSaleTypes.Recurring)
                {
                    posRequest.AuthService.IndustryDataType = industryDataType;
                    posRequest.AuthService.Recurring = YesOrNo.Yes;
                    posRequest.AuthService.CommerceIndicator = CommerceIndicators.Recurring;

                    // Card-on-file compliance data, when present, is forwarded with the indicator
                    // serialized as "U". Without it, both fields stay at their defaults and are
                    // omitted.
                    if (!string.IsNullOrWhiteSpace(input.CofComplianceData))
                    {
                        posRequest.AuthService.CofComplianceData = input.CofComplianceData;
                        posRequest.AuthService.CofIndicator = CofIndicators.Use;
                    }

                    posRequest.CaptureService = new FreewayService.CaptureInfo(true);

                    // A card element is built only when there is a name or a token; with neither,
                    // no card element is sent.
                    if (!string.IsNullOrWhiteSpace(input.NameOnCard) || !string.IsNullOrWhiteSpace(input.Token))
                    {
                        posRequest.Card = new FreewayService.CardInfo();

                        if (!string.IsNullOrWhiteSpace(input.NameOnCard))
                            posRequest.Card.NameOnCard = input.NameOnCard;

                        if (!string.IsNullOrWhiteSpace(input.Token))
                        {
                            posRequest.Card.CardNo = input.Token;
                            // CardType "token" marks the account number as a token. The check
                            // after the branches uses this marker to skip token creation.
                            posRequest.Card.CardType = "token";
                        }
                    }
                }
                else if (input.SaleType == TokenSaleTypes.Installment && input.Installment != null)
                {
                    // Reached only with Installment data present. An Installment sale with none
                    // matches no branch and keeps the bare auth service. Count and current number
                    // are sent as strings, and Recurring is Y.
                    posRequest.AuthService.Recurring = YesOrNo.Yes;
                    posRequest.AuthService.InstallmentCount = input.Installment.Total.ToString();
                    posRequest.AuthService.InstallmentNumber = input.Installment.No.ToString();

                    // The first instalment goes as moto with no card element set here. Later
                    // instalments go as recurring against the token. No capture service is
                    // attached in this branch.
                    if (input.Installment.No == 1)
                        posRequest.AuthService.CommerceIndicator = CommerceIndicators.MailOrderOrTelephoneOrder;
                    else
                    {
                        posRequest.AuthService.CommerceIndicator = CommerceIndicators.Recurring;

                        posRequest.Card = new FreewayService.CardInfo();
                        posRequest.Card.CardNo = input.Token;
                        posRequest.Card.CardType = "token";
                    }
                }
                else if (input.SaleType == TokenSaleTypes.Unscheduled)
                {
                    // Same as the recurring branch, but with the unscheduled commerce indicator
                    // and Recurring left at None, so that element is omitted.
                    posRequest.AuthService.IndustryDataType = industryDataType;
                    posRequest.AuthService.CommerceIndicator = CommerceIndicators.Unscheduled;

                    

                    if (!string.IsNullOrWhiteSpace(input.CofComplianceData))
                    {
                        posRequest.AuthService.CofComplianceData = input.CofComplianceData;
                        posRequest.AuthService.CofIndicator = CofIndicators.Use;
                    }

                    if (!string.IsNullOrWhiteSpace(input.NameOnCard) || !string.IsNullOrWhiteSpace(input.Token))
                    {
                        posRequest.Card = new FreewayService.CardInfo();

                        if (!string.IsNullOrWhiteSpace(input.NameOnCard))
                            posRequest.Card.NameOnCard = input.NameOnCard;

                        if (!string.IsNullOrWhiteSpace(input.Token))
                        {
                            posRequest.Card.CardNo = input.Token;
                            posRequest.Card.CardType = "token";
                        }
                    }

                    posRequest.CaptureService = new FreewayService.CaptureInfo(true);
                }
                else if (input.SaleType == TokenSaleTypes.Capture)
                {
                    // Nulling AuthService drops the ccAuthService element. The capture points at
                    // the earlier transaction through OrderRequestID, and the industry type moves
                    // onto the capture service.
                    posRequest.AuthService = null;

                    if (!string.IsNullOrWhiteSpace(input.NameOnCard))
                    {
                        posRequest.Card = new CardInfo();
                        posRequest.Card.NameOnCard = input.NameOnCard;
                    }

                    posRequest.OrderRequestID = input.GatewayTransactionID;

                    posRequest.CaptureService = new FreewayService.CaptureInfo(true);
                    posRequest.CaptureService.IndustryDataType = industryDataType;
                }
                else if (input.SaleType == TokenSaleTypes.DelayedCharge)
                {
                    // A delayed charge sends a link-type auth with the delayed indicator, tied to
                    // the earlier transaction by OrderRequestID and captured in the same request.
                    if (!string.IsNullOrWhiteSpace(input.NameOnCard))
                    {
                        posRequest.Card = new CardInfo();

                        if (!string.IsNullOrWhiteSpace(input.NameOnCard))
                            posRequest.Card.NameOnCard = input.NameOnCard;
                    }

                    posRequest.AuthService.IndustryDataType = industryDataType;
                    posRequest.AuthService.AuthType = AuthTypes.Link;
                    posRequest.AuthService.CommerceIndicator = CommerceIndicators.Delayed;

                    posRequest.OrderRequestID = input.GatewayTransactionID;

                    posRequest.CaptureService = new FreewayService.CaptureInfo(true);
                }
                else if (input.SaleType == TokenSaleTypes.NoShow)
                {
                    // A no-show sends a link-type auth with no commerce indicator and sets NoShow
                    // to Y in the hotel data further down.
                    if (!string.IsNullOrWhiteSpace(input.NameOnCard))
                    {
                        posRequest.Card = new CardInfo();

                        if (!string.IsNullOrWhiteSpace(input.NameOnCard))
                            posRequest.Card.NameOnCard = input.NameOnCard;
                    }

                    posRequest.AuthService.AuthType = AuthTypes.Link;
                    posRequest.AuthService.IndustryDataType = industryDataType;

                    posRequest.OrderRequestID = input.GatewayTransactionID;

                    posRequest.CaptureService = new FreewayService.CaptureInfo(true);
                }

                // A token is requested only when there is no card element or the card is not
                // already a token. The comparison ignores case, and a null CardType counts as not
                // a token, so a Capture that carries only a name on card still asks for a token
                // when CreateToken is set.
                if (posRequest.Card == null || string.Compare(posRequest.Card.CardType, "token", true) != 0)
                {
                    if (input.CreateToken)
                        posRequest.TokenCreateService = new FreewayService.TokenCreateServiceInfo(true);
                }

                posRequest.Comments = input.Remarks;

                // The invoice header is sent only for a non-blank invoice number.
                if (!string.IsNullOrWhiteSpace(input.InvoiceNo))
                {
                    posRequest.InvoiceHeader = new FreewayService.InvoiceInfo();
                    posRequest.InvoiceHeader.InvoiceNumber = input.InvoiceNo;
                }

                posRequest.PurchaseTotals = new FreewayService.PurchaseInfo();
                posRequest.PurchaseTotals.TaxAmount = input.TaxAmount;
                posRequest.PurchaseTotals.GrandTotalAmount = input.Amount;
                posRequest.PurchaseTotals.PurchaserCode = input.PurchaserID;

                // As in the moto sale, hotel data and items are alternatives. Here RoomTax is also
                // copied, and NoShow becomes Y only for the NoShow sale type.
                if (input.HotelData != null)
                {
                    posRequest.HotelData = new HotelData();
                    posRequest.HotelData.ExpectedDuration = input.HotelData.CheckoutOn.Subtract(input.HotelData.CheckinOn).Days;
                    posRequest.HotelData.CheckinDate = input.HotelData.CheckinOn;
                    posRequest.HotelData.CheckoutDate = input.HotelData.CheckoutOn;
                    posRequest.HotelData.RoomRate = input.HotelData.RoomRate;
                    posRequest.HotelData.RoomTax = input.HotelData.RoomTax;
                    posRequest.HotelData.FolioNumber = input.HotelData.FolioNo;
                    posRequest.HotelData.NoShow = (input.SaleType == TokenSaleTypes.NoShow) ? YesOrNo.Yes : YesOrNo.No;
                }
                else
                {
                    posRequest.Items = new List<ItemInfo>();
                    if (input.Items?.Count > 0)
                    {
                        foreach (var item in input.Items)
                        {
                            posRequest.Items.Add(new ItemInfo()
                            {
                                ID = item.ID,
                                Description = item.Description,
                                Qty = item.Qty,
                                TaxAmount = item.TaxAmount,
                                Amount = item.Amount,
                                Name = item.Description,
                                UnitPrice = item.Amount,
                                SaleCode = SaleCodes.Sale
                            });
                        }
                    }
                    else
                    {
                        // Same fallback line as the moto sale: an amount of 150 with no tax gives
                        // a line tax of 30.00.
                        posRequest.Items.Add(new ItemInfo()
                        {
                            Amount = input.Amount,
                            Description = "Accommodation",
                            ID = "101",
                            Qty = 1,
                            TaxAmount = input.TaxAmount > 0 ? input.TaxAmount : Math.Round(input.Amount * 0.2m, 2, MidpointRounding.AwayFromZero),
                            Name = "Accommodation",
                            UnitPrice = input.Amount,
                            SaleCode = SaleCodes.Sale
                        });
                    }
                }

                output = await ProcessDataAsync<FWOutput>(posRequest);
            }
            catch (Exception e)
            {
                output.ErrorMessage = e.ToString();
            }

            //send response back
            return output;
        }

        /// <summary>
        /// Refunds against a stored token through the credit service and references the original
        /// transaction by OrderRequestID. Items carry the Return sale code. Unlike the sales, hotel
        /// data and items are both sent when hotel data is given, and no invoice header or POS
        /// element is added.
        /// </summary>
        public async Task<FPApiResponse<FWOutput>> MakeTokenRefundAsync(FWTokenRefundInput input)
        {
            FPApiResponse<FWOutput> output = new FPApiResponse<FWOutput>
            {
                Data = null
            };

            try
            {
                var config = GetStoreConfig(input.OrginalStoreType);

                //request
                var posRequest = new FreewayService.Request();
                posRequest.StoreId = config.StoreId;
                posRequest.TerminalId = config.TerminalId;
                posRequest.ESKey = _configInfo.ESKey;
                posRequest.MerchantReferenceCode = input.TransactionID;

                posRequest.OrderRequestID = input.GatewayTransactionID;

                posRequest.ClientMetadata = new FreewayService.ClientMetadataInfo();
                posRequest.ClientMetadata.SellingSystemName = input.SellingSystemName;
                posRequest.ClientMetadata.SellingSystemVersion = input.SellingSystemVersion;

                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingSystemName))
                    posRequest.ClientMetadata.SellingSystemName = GetClientApplication();
                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingSystemVersion))
                    posRequest.ClientMetadata.SellingSystemVersion = GetClientApplicationVersion();

                posRequest.ClientMetadata.SellingMiddlewareName = input.MiddlewareName;
                posRequest.ClientMetadata.SellingMiddlewareVersion = input.MiddlewareVersion;

                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingMiddlewareName))
                    posRequest.ClientMetadata.SellingMiddlewareName = GetClientApplication();
                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingMiddlewareVersion))
                    posRequest.ClientMetadata.SellingMiddlewareVersion = GetClientApplicationVersion();


                // The card is always marked as a token, even when input.Token is blank.
                posRequest.Card = new FreewayService.CardInfo();
                posRequest.Card.CardType = "token";
                posRequest.Card.CardNo = input.Token;

                posRequest.CreditService = new FreewayService.CreditServiceInfo(true);

                posRequest.Comments = input.Remarks;

                posRequest.PurchaseTotals = new FreewayService.PurchaseInfo();
                posRequest.PurchaseTotals.TaxAmount = input.TaxAmount;
                posRequest.PurchaseTotals.GrandTotalAmount = input.Amount;
                posRequest.PurchaseTotals.PurchaserCode = input.PurchaserID;

                if (input.HotelData != null)
                {
                    posRequest.HotelData = new HotelData();
                    posRequest.HotelData.ExpectedDuration = input.HotelData.CheckoutOn.Subtract(input.HotelData.CheckinOn).Days;
                    posRequest.HotelData.CheckinDate = input.HotelData.CheckinOn;
                    posRequest.HotelData.CheckoutDate = input.HotelData.CheckoutOn;
                    posRequest.HotelData.RoomRate = input.HotelData.RoomRate;
                    posRequest.HotelData.NoShow = YesOrNo.No;
                    posRequest.HotelData.FolioNumber = input.HotelData.FolioNo;
                }

                // The items list is always sent here, whether or not hotel data was attached
                // above.
                posRequest.Items = new List<ItemInfo>();
                if (input.Items?.Count > 0)
                {
                    foreach (var item in input.Items)
                    {
                        posRequest.Items.Add(new ItemInfo()
                        {
                            ID = item.ID,
                            Description = item.Description,
                            Qty = item.Qty,
                            TaxAmount = item.TaxAmount,
                            Amount = item.Amount,
                            Name = item.Description,
                            UnitPrice = item.Amount,
                            SaleCode = SaleCodes.Return
                        });
                    }
                }
                else
                {
                    // Same fallback rule as the sales, with the Return sale code: an amount of 80
                    // and no tax gives a line tax of 16.00.
                    posRequest.Items.Add(new ItemInfo()
                    {
                        Amount = input.Amount,
                        Description = "Accommodation",
                        ID = "101",
                        Qty = 1,
                        TaxAmount = input.TaxAmount > 0 ? input.TaxAmount : Math.Round(input.Amount * 0.2m, 2, MidpointRounding.AwayFromZero),
                        Name = "Accommodation",
                        UnitPrice = input.Amount,
                        SaleCode = SaleCodes.Return
                    });
                }

                output = await ProcessDataAsync<FWOutput>(posRequest);
            }
            catch (Exception e)
            {
                output.ErrorMessage = e.ToString();
            }

            //send response back
            return output;
        }

        /// <summary>
        /// Refunds by reference to the original transaction's gateway ID, with no card, token or
        /// items. Only the charge amount and purchaser code are set in the totals, so TaxAmount
        /// stays null and taxTotal is left out by its ShouldSerialize check.
        /// </summary>
        public async Task<FPApiResponse<FWOutput>> MakeRefundAsync(FWRefundInput input)
        {
            FPApiResponse<FWOutput> output = new FPApiResponse<FWOutput>
            {
                Data = null
            };

            try
            {
                var config = GetStoreConfig(input.OrginalStoreType);

                //request
                var posRequest = new FreewayService.Request();
                posRequest.StoreId = config.StoreId;
                posRequest.TerminalId = config.TerminalId;
                posRequest.ESKey = _configInfo.ESKey;
                posRequest.MerchantReferenceCode = input.TransactionID;
                posRequest.OrderRequestID = input.GatewayTransactionID;

                posRequest.ClientMetadata = new FreewayService.ClientMetadataInfo();
                posRequest.ClientMetadata.SellingSystemName = input.SellingSystemName;
                posRequest.ClientMetadata.SellingSystemVersion = input.SellingSystemVersion;

                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingSystemName))
                    posRequest.ClientMetadata.SellingSystemName = GetClientApplication();
                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingSystemVersion))
                    posRequest.ClientMetadata.SellingSystemVersion = GetClientApplicationVersion();

                posRequest.ClientMetadata.SellingMiddlewareName = input.MiddlewareName;
                posRequest.ClientMetadata.SellingMiddlewareVersion = input.MiddlewareVersion;

                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingMiddlewareName))
                    posRequest.ClientMetadata.SellingMiddlewareName = GetClientApplication();
                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingMiddlewareVersion))
                    posRequest.ClientMetadata.SellingMiddlewareVersion = GetClientApplicationVersion();


                // The industry type depends only on FolioNo, whichever of the invoice or folio
                // elements is attached below.
                IndustryDataTypes industryDataType = IndustryDataTypes.None;
                if (!string.IsNullOrWhiteSpace(input.FolioNo))
                    industryDataType = IndustryDataTypes.Hotel;

                posRequest.CreditService = new FreewayService.CreditServiceInfo(true);
                posRequest.CreditService.IndustryDataType = industryDataType;

                posRequest.Comments = input.Remarks;

                // An invoice number takes precedence. The folio goes out as hotel data only when
                // there is no invoice number.
                if (!string.IsNullOrWhiteSpace(input.InvoiceNo))
                {
                    posRequest.InvoiceHeader = new FreewayService.InvoiceInfo();
                    posRequest.InvoiceHeader.InvoiceNumber = input.InvoiceNo;
                }
                else
                if (!string.IsNullOrWhiteSpace(input.FolioNo))
                {
                    posRequest.HotelData = new HotelData();
                    // Clearing the constructor's "daily" default leaves a hotelData element
                    // holding only the folio number. The other nullable fields, null dates and the
                    // None NoShow are all omitted.
                    posRequest.HotelData.RoomRateUnit = null;
                    posRequest.HotelData.FolioNumber = input.FolioNo;
                }

                posRequest.PurchaseTotals = new FreewayService.PurchaseInfo();
                posRequest.PurchaseTotals.GrandTotalAmount = input.Amount;
                posRequest.PurchaseTotals.PurchaserCode = input.PurchaserID;

                output = await ProcessDataAsync<FWOutput>(posRequest);
            }
            catch (Exception e)
            {
                output.ErrorMessage = e.ToString();
            }

            //send response back
            return output;
        }

        /// <summary>
        /// Voids the earlier transaction named by GatewayTransactionID. No amount, card or items
        /// are sent, and a non-blank folio number is attached as hotel data the same way
        /// MakeRefundAsync does.
        /// </summary>
        public async Task<FPApiResponse<FWOutput>> MakeVoidAsync(FWVoidInput input)
        {
            FPApiResponse<FWOutput> output = new FPApiResponse<FWOutput>
            {
                Data = null
            };

            try
            {
                var config = GetStoreConfig(input.OrginalStoreType);

                //request
                var posRequest = new FreewayService.Request();
                posRequest.StoreId = config.StoreId;
                posRequest.TerminalId = config.TerminalId;
                posRequest.ESKey = _configInfo.ESKey;
                posRequest.MerchantReferenceCode = input.TransactionID;
                posRequest.OrderRequestID = input.GatewayTransactionID;

                posRequest.ClientMetadata = new FreewayService.ClientMetadataInfo();
                posRequest.ClientMetadata.SellingSystemName = input.SellingSystemName;
                posRequest.ClientMetadata.SellingSystemVersion = input.SellingSystemVersion;

                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingSystemName))
                    posRequest.ClientMetadata.SellingSystemName = GetClientApplication();
                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingSystemVersion))
                    posRequest.ClientMetadata.SellingSystemVersion = GetClientApplicationVersion();

                posRequest.ClientMetadata.SellingMiddlewareName = input.MiddlewareName;
                posRequest.ClientMetadata.SellingMiddlewareVersion = input.MiddlewareVersion;

                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingMiddlewareName))
                    posRequest.ClientMetadata.SellingMiddlewareName = GetClientApplication();
                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingMiddlewareVersion))
                    posRequest.ClientMetadata.SellingMiddlewareVersion = GetClientApplicationVersion();

                posRequest.VoidService = new FreewayService.VoidServiceInfo(true);

                if (!string.IsNullOrWhiteSpace(input.FolioNo))
                {
                    posRequest.HotelData = new HotelData();
                    posRequest.HotelData.RoomRateUnit = null;
                    posRequest.HotelData.FolioNumber = input.FolioNo;
                }

                output = await ProcessDataAsync<FWOutput>(posRequest);
            }
            catch (Exception e)
            {
                output.ErrorMessage = e.ToString();
            }

            //send response back
            return output;
        }

        /// <summary>
        /// Runs the end-of-day service for the store selected by input.StoreType. It sends no
        /// merchant reference, order reference or amount, only identity, client metadata and the
        /// eodService flag.
        /// </summary>
        public async Task<FPApiResponse<FWOutput>> DoDayEndAsync(FWEODInput input)
        {
            FPApiResponse<FWOutput> output = new FPApiResponse<FWOutput>
            {
                Data = null
            };

            try
            {
                var config = GetStoreConfig(input.StoreType);

                //request
                var posRequest = new FreewayService.Request();
                posRequest.StoreId = config.StoreId;
                posRequest.TerminalId = config.TerminalId;
                posRequest.ESKey = _configInfo.ESKey;

                posRequest.ClientMetadata = new FreewayService.ClientMetadataInfo();
                posRequest.ClientMetadata.SellingSystemName = input.SellingSystemName;
                posRequest.ClientMetadata.SellingSystemVersion = input.SellingSystemVersion;

                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingSystemName))
                    posRequest.ClientMetadata.SellingSystemName = GetClientApplication();
                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingSystemVersion))
                    posRequest.ClientMetadata.SellingSystemVersion = GetClientApplicationVersion();

                posRequest.ClientMetadata.SellingMiddlewareName = input.MiddlewareName;
                posRequest.ClientMetadata.SellingMiddlewareVersion = input.MiddlewareVersion;

                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingMiddlewareName))
                    posRequest.ClientMetadata.SellingMiddlewareName = GetClientApplication();
                if (string.IsNullOrWhiteSpace(posRequest.ClientMetadata.SellingMiddlewareVersion))
                    posRequest.ClientMetadata.SellingMiddlewareVersion = GetClientApplicationVersion();

                posRequest.EodService = new EodServiceInfo(true);

                output = await ProcessDataAsync<FWOutput>(posRequest);
            }
            catch (Exception e)
            {
                output.ErrorMessage = e.ToString();
            }

            //send response back
            return output;
        }


        /// <summary>
        /// Sends a prebuilt request again, for example one rebuilt by ConvertTo, with the timeout
        /// reversal service switched on alongside whatever services it already carries. The
        /// caller's object is modified in place. A null request fails inside the try and comes back
        /// in ErrorMessage.
        /// </summary>
        public async Task<FPApiResponse<FWOutput>> DoTimeoutReversalAsync(FreewayService.Request posRequest)
        {
            FPApiResponse<FWOutput> output = new FPApiResponse<FWOutput>
            {
                Data = null
            };

            try
            {
                // An empty list would still be written as an empty Items element, while null drops
                // it. Only non-empty item lists are sent again.
                if (posRequest.Items != null && posRequest.Items.Count == 0)
                    posRequest.Items = null;

                posRequest.TORService = new TimeoutReversalServiceInfo(true);
                output = await ProcessDataAsync<FWOutput>(posRequest);
            }
            catch (Exception e)
            {
                output.ErrorMessage = e.ToString();
            }

            //send response back
            return output;
        }

        /// <summary>
        /// Rebuilds a Request from request XML that may be wrapped in an envelope. Any exception,
        /// including from blank or malformed text, is swallowed, and null is returned.
        /// </summary>
        public Request ConvertTo(string posXMLRequest)
        {
            Request posRequest = null;

            try
            {
                //remove envelope
                var xDoc = XDocument.Parse(posXMLRequest);
                // Matches on local name only, so the first element called request is found
                // whatever its namespace or nesting. If none is found, the whole text is
                // deserialized as given.
                var envelopeNode = xDoc.Descendants().FirstOrDefault(d => d.Name.LocalName == "request");

                if (envelopeNode != null)
                {
                    posXMLRequest = envelopeNode.ToString();
                }

                if (!string.IsNullOrWhiteSpace(posXMLRequest))
                {
                    // Removing the default namespace declaration lets the element names match the
                    // model's unqualified XmlRoot and XmlElement names. Only this exact attribute
                    // text is removed.
                    posXMLRequest = posXMLRequest.Replace("xmlns=\"http://freeway.freedompay.com/\"", "");

                    posRequest = posXMLRequest.ToXmlObject<Request>();
                }

            }
            catch (Exception)
            {

            }

            return posRequest;
        }

        /// <summary>
        /// GetExecutingAssembly returns the assembly holding this code, so the name is this
        /// library's, not the calling application's.
        /// </summary>
        private string GetClientApplication()
        {
            Assembly currentAssem = Assembly.GetExecutingAssembly();
            string version = FileVersionInfo.GetVersionInfo(currentAssem.Location).FileVersion;
            var applicationAssem = currentAssem.GetName().Name;

            return applicationAssem;
        }

        /// <summary>
        /// Reads the file version from the assembly file at its Location on disk.
        /// </summary>
        private string GetClientApplicationVersion()
        {
            Assembly currentAssem = Assembly.GetExecutingAssembly();
            string version = FileVersionInfo.GetVersionInfo(currentAssem.Location).FileVersion;

            return version;
        }

        /// <summary>
        /// Starts from the top-level config and switches to a sub-config only when that sub-config
        /// has a non-blank StoreId. Freeway, HPC and HPP use HPC, POS uses FCC, and other store
        /// types keep the top level. For example, POS with a blank FCC StoreId falls back to the
        /// top-level store and terminal. A null config throws here for the listed types and returns
        /// null for the rest.
        /// </summary>
        ConfigInfoBase GetStoreConfig(StoreTypes storeType)
        {
            ConfigInfoBase storeConfig = _configInfo;

            switch (storeType)
            {
                case StoreTypes.Freeway:
                case StoreTypes.HPC:
                case StoreTypes.HPP:
                    {
                        if (!string.IsNullOrWhiteSpace(_configInfo.HPC?.StoreId))
                            storeConfig = _configInfo.HPC;
                        break;
                    }
                case StoreTypes.POS:
                    {
                        if (!string.IsNullOrWhiteSpace(_configInfo.FCC?.StoreId))
                            storeConfig = _configInfo.FCC;
                        break;
                    }
            }

            return storeConfig;
        }

        /// <summary>
        /// Serializes the request, wraps it in an envelope, posts it and fills the response from
        /// the HTTP result. Failures are reported through ErrorMessage and StatusCode, not thrown.
        /// </summary>
        async Task<FPApiResponse<FWOutput>> ProcessDataAsync<T>(FreewayService.Request request) where T : FPTransactionOutputBase, new()
        {
            FPApiResponse<FWOutput> apiResponse = new FPApiResponse<FWOutput>
            {
                Data = null
            };

            try
            {
                // RawRequest and Url are set before posting, so the exact envelope stays on the
                // response even if the post throws.
                apiResponse.RawRequest = GetRequestXML(request.ToXmlString());
                apiResponse.Url = _url;
                                
                var response = await HttpHelper.PostAsync(new HttpHelper.HttpInput()
                {
                    Url = _url,
                    RequestData = apiResponse.RawRequest,
                    ContentType = HttpHelper.XML_CONTENT_TYPE
                });

                apiResponse.ErrorMessage = response.ErrorMessage;
                apiResponse.RawResponse = response.RawResponse;
                apiResponse.StatusCode = response.StatusCode;
                // IsTimeout is true only for HTTP 408; other status codes leave it false.
                apiResponse.IsTimeout = response.StatusCode == (int)HttpStatusCode.RequestTimeout;

                // Data is parsed only when the helper reports an API status. IsSuccess is set even
                // when the reply cannot be parsed and Data comes back null.
                if (response.IsApiStatus)
                {
                    apiResponse.IsSuccess = true;
                    apiResponse.Data = GetTransactionData(response.RawResponse);
                }
            }
            catch (Exception e)
            {
                apiResponse.ErrorMessage = e.ToString();
            }

            return apiResponse;
        }

        /// <summary>
        /// Maps the deserialized reply onto FWOutput. It returns null when the XML cannot be
        /// parsed, so callers must allow for null Data.
        /// </summary>
        FWOutput GetTransactionData(string responseXml)
        {
            FWOutput paymentOutput = null;

            var response = GetResponseObject(responseXml);
            if (response != null)
            {
                paymentOutput = new FWOutput();
                paymentOutput.Result = response;

                paymentOutput.TransactionStatus = response.Decision;
                paymentOutput.ReasonCode = response.ReasonCode;

                // Only ACCEPT, in any case, sets IsApproved. REJECT gives Declined, and every
                // other decision, blank included, gives Error.
                if (string.Compare(paymentOutput.TransactionStatus, DECISION_APPROVE, true) == 0)
                {
                    paymentOutput.IsApproved = true;
                    paymentOutput.Status = FPTransactionStatus.Approved;
                }
                else if (string.Compare(paymentOutput.TransactionStatus, DECISION_REJECT, true) == 0)
                    paymentOutput.Status = FPTransactionStatus.Declined;
                else
                    paymentOutput.Status = FPTransactionStatus.Error;

                // Amount and approval code come from the first reply present, in the order auth,
                // capture, credit. A sale that both authorizes and captures therefore reports the
                // auth reply's figures.
                if (response.AuthReply != null)
                {
                    paymentOutput.ApprovedAmount = response.AuthReply.Amount;
                    paymentOutput.ApprovalCode = response.AuthReply.AuthorizationCode;
                }
                else if (response.CaptureReply != null)
                {
                    paymentOutput.ApprovedAmount = response.CaptureReply.Amount; 
                    paymentOutput.ApprovalCode = response.CaptureReply.AuthorizationCode;
                }
                else if (response.CreditReply != null)
                {
                    paymentOutput.ApprovedAmount = response.CreditReply.Amount; 
                    paymentOutput.ApprovalCode = response.CreditReply.AuthorizationCode;
                }

                if (response.TokenInformation != null)
                {
                    paymentOutput.Token = response.TokenInformation.Token;
                }

                paymentOutput.GatewayTransactionID = response.RequestID;

                // Card details are filled only when the token information has a masked account
                // number, even though the token itself was copied above without that condition.
                if (response.TokenInformation != null && !string.IsNullOrWhiteSpace(response.TokenInformation.AccountNumberMasked))
                {
                    paymentOutput.Card = new FPCardOutput();
                    paymentOutput.Card.MaskedCardNo = response.TokenInformation.AccountNumberMasked;
                    paymentOutput.Card.CardType = response.TokenInformation.CardType;
                    paymentOutput.Card.IssuerName = response.TokenInformation.IssuerName;

                    if (response.TokenInformation.CardExpirationYear > 0)
                    {
                        try
                        {
                            // Gives the last day of the expiry month. Year 24 and month 2 build
                            // the 1st of February 2024, add a month and step back a day, giving
                            // the 29th of February. A month outside 1 to 12 throws, the exception
                            // is swallowed and ExpiryDate is left unset.
                            paymentOutput.Card.ExpiryDate = new DateTime(2000 + response.TokenInformation.CardExpirationYear, response.TokenInformation.CardExpirationMonth, 1).AddMonths(1).AddDays(-1);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            return paymentOutput;
        }

        /// <summary>
        /// Strips the envelope and deserializes the result element. Any exception, from malformed
        /// XML or an empty SubmitResponse, yields null.
        /// </summary>
        FWSubmitResult GetResponseObject(string responseXml)
        {
            FWSubmitResult response = null;

            try
            {
                //remvove the envelope, if any
                var xDoc = XDocument.Parse(responseXml);
                var envelopeNode = xDoc.Descendants().FirstOrDefault(d => d.Name.LocalName == "SubmitResponse");

                if (envelopeNode != null)
                {
                    // XDocument.Parse drops insignificant whitespace by default, so FirstNode is
                    // the first child element of SubmitResponse, which carries the result.
                    responseXml = envelopeNode.FirstNode.ToString();
                }

                //get the object
                if (!string.IsNullOrWhiteSpace(responseXml))
                {
                    // As in ConvertTo, removing the default namespace declaration lets the
                    // unqualified model names match.
                    responseXml = responseXml.Replace("xmlns=\"http://freeway.freedompay.com/\"", "");

                    response = responseXml.ToXmlObject<FWSubmitResult>();
                }

            }
            catch (Exception)
            {

            }

            return response;
        }

        /// <summary>
        /// The serialized request is pasted into the Submit element by string concatenation, with
        /// no escaping, so the text must already be well-formed XML.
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
        /// Pairs a string key with a CancellationTokenSource; entries of this shape fill the static
        /// list above.
        /// </summary>
        class CancellationInfo
        {
            public string Key { get; set; }
            public CancellationTokenSource Value { get; set; }
        }


        #region "XML Models"

        /// <summary>
        /// The gateway's request body. XmlSerializer writes elements in property declaration order
        /// and leaves out null reference properties, so each operation sends only the services and
        /// sections it sets.
        /// </summary>
        [XmlRoot("request")]
        [Serializable]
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
            /// Refers to an earlier gateway transaction; captures, refunds, voids and linked auths
            /// fill it from GatewayTransactionID.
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

            [XmlElement("voidService")]
            public VoidServiceInfo VoidService { get; set; }

            [XmlElement("eodService")]
            public EodServiceInfo EodService { get; set; }

            [XmlElement("torService")]
            public TimeoutReversalServiceInfo TORService { get; set; }

            [XmlElement("ccFollowupService")]
            public FollowupServiceInfo FollowupService { get; set; }

            /// <summary>
            /// With no XmlArray name, the wrapper element takes the property name, Items, and holds
            /// one item element per line.
            /// </summary>
            [XmlArrayItem("item")]
            public List<ItemInfo> Items { get; set; }
        }

        /// <summary>
        /// Hotel details for a transaction. The check-in and check-out dates are serialized through
        /// their string twins, and the nullable numbers are omitted when unset.
        /// </summary>
        [Serializable]
        public class HotelData
        {
            const string _dateStringFormat = "yyyy-MM-dd\\THH:mm:ss\\Z";

            /// <summary>
            /// XmlSerializer calls ShouldSerialize methods by name. Returning false for a null
            /// value keeps the element out, instead of writing a nil element.
            /// </summary>
            public bool ShouldSerializeRoomRate()
            {
                return RoomRate.HasValue;
            }

            public bool ShouldSerializeRoomTax()
            {
                return RoomTax.HasValue;
            }

            public bool ShouldSerializeExpectedDuration()
            {
                return ExpectedDuration.HasValue;
            }

            /// <summary>
            /// Every new instance carries the "daily" unit; callers that want no unit must set it
            /// back to null.
            /// </summary>
            public HotelData()
            {
                RoomRateUnit = "daily";
            }

            [XmlElement(ElementName = "expectedDuration")]
            public int? ExpectedDuration { get; set; }

            /// <summary>
            /// With DefaultValue None, the serializer skips the element unless NoShow is set to Y
            /// or N.
            /// </summary>
            [XmlElement(ElementName = "noShow", IsNullable = false)]
            [DefaultValue(YesOrNo.None)]
            public YesOrNo NoShow { get; set; }

            [XmlIgnore]
            public DateTime? CheckinDate { get; set; }

            /// <summary>
            /// The XML carries the date as a string built by toISOString. A null date gives a null
            /// string, so the element is omitted, and the setter parses the string back into
            /// CheckinDate.
            /// </summary>
            [XmlElement(ElementName = "checkinDate", IsNullable = false)]
            public string CheckinDateString
            {
                get { return CheckinDate?.toISOString(); }
                set { CheckinDate = ISOFormatExtensions.fromISOString(default(DateTime), value, false); }
            }

            [XmlIgnore]
            public DateTime? CheckoutDate { get; set; }

            /// <summary>
            /// Same string mapping as the check-in date, for CheckoutDate.
            /// </summary>
            [XmlElement(ElementName = "checkoutDate", IsNullable = false)]
            public string CheckoutDateString
            {
                get { return CheckoutDate?.toISOString(); }
                set { CheckoutDate = ISOFormatExtensions.fromISOString(default(DateTime), value, false); }
            }

            [XmlElement(ElementName = "roomRate")]
            public decimal? RoomRate { get; set; }

            [XmlElement(ElementName = "roomTax")]
            public decimal? RoomTax { get; set; }

            [XmlElement(ElementName = "roomRateUnit", IsNullable = false)]
            public string RoomRateUnit { get; set; } //optional

            [XmlElement("folioNumber", IsNullable = false)]
            public string FolioNumber { get; set; }
        }

        /// <summary>
        /// Card section. CardNo holds either a real card number, for the moto sale, or a stored
        /// token, when CardType is "token".
        /// </summary>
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

            [XmlElement("nameOnCard", IsNullable = false)]
            public string NameOnCard { get; set; }
        }

        /// <summary>
        /// Identifies the selling system and middleware. Every operation fills all four fields,
        /// falling back to this library's name and version.
        /// </summary>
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
        /// Requests a token for the card in the same transaction. The type is fixed at "6" by both
        /// constructors, because the bool overload chains to the parameterless one.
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
                Run = isRun;
            }


            [XmlAttribute("run")]
            public bool Run { get; set; }

            [XmlElement("type")]
            public string TokenType { get; set; }
        }

        /// <summary>
        /// Authorization section. Properties left at None, null or their defaults are skipped by
        /// the serializer, so only the fields a branch sets reach the gateway.
        /// </summary>
        [Serializable]
        public class AuthInfo
        {
            public AuthInfo()
            {
                CommerceIndicator = CommerceIndicators.None;
                CofIndicator = CofIndicators.None;
            }

            /// <summary>
            /// Does not chain to the parameterless constructor. CommerceIndicator and CofIndicator
            /// still start at None, because None is the first, zero-valued member of each enum.
            /// </summary>
            public AuthInfo(bool isRun)
            {
                Run = isRun;
            }

            [XmlAttribute("run")]
            public bool Run { get; set; }

            /// <summary>
            /// DefaultValue None makes the serializer omit the element until a real indicator is
            /// chosen.
            /// </summary>
            [XmlElement("commerceIndicator", IsNullable = false), DefaultValue(CommerceIndicators.None)]
            public CommerceIndicators CommerceIndicator { get; set; }

            //transType in pos v4
            [XmlElement("transType", IsNullable = false), DefaultValue(TransTypes.None)]
            public TransTypes TransType { get; set; }

            //auth type
            [XmlElement("authType", IsNullable = false), DefaultValue(AuthTypes.None)]
            public AuthTypes AuthType { get; set; }

            //industryDatatype in pos v4
            [XmlElement("industryDatatype", IsNullable = false), DefaultValue(IndustryDataTypes.None)]
            public IndustryDataTypes IndustryDataType { get; set; }

            [XmlElement("scaExemptions")]
            public string StrongCustomerAuthenticationExemptions { get; set; }

            /// <summary>
            /// With no name given, the element names for this and the two instalment fields are
            /// taken from the property names.
            /// </summary>
            [XmlElement(IsNullable = false), DefaultValue(YesOrNo.None)]
            public YesOrNo Recurring { get; set; }

            [XmlElement(IsNullable = false)]
            public string InstallmentCount { get; set; }

            [XmlElement(IsNullable = false)]
            public string InstallmentNumber { get; set; }

            [XmlElement(IsNullable = false, ElementName = "cofComplianceData")]
            public string CofComplianceData { get; set; }

            [XmlElement(IsNullable = false, ElementName = "cofIndicator"), DefaultValue(CofIndicators.None)]
            public CofIndicators CofIndicator { get; set; }
        }

        /// <summary>
        /// Credit (refund) section, used by both refund operations; the industry type is omitted
        /// while it is None.
        /// </summary>
        [Serializable]
        public class CreditServiceInfo
        {
            public CreditServiceInfo()
            {
            }

            public CreditServiceInfo(bool isRun)
            {
                Run = isRun;
            }

            [XmlAttribute("run")]
            public bool Run { get; set; }

            //industryDatatype in pos v4
            [XmlElement("industryDatatype", IsNullable = false), DefaultValue(IndustryDataTypes.None)]
            public IndustryDataTypes IndustryDataType { get; set; }
        }

        /// <summary>
        /// Void section. Only Run is set by the operations here, and null strings are left out of
        /// the XML.
        /// </summary>
        [Serializable]
        public class VoidServiceInfo
        {
            public VoidServiceInfo()
            {
            }

            public VoidServiceInfo(bool isRun)
            {
                Run = isRun;
            }

            [XmlAttribute("run")]
            public bool Run { get; set; }

            [XmlElement("reason", IsNullable = false)]
            public string Reason { get; set; }

            [XmlElement("offline", IsNullable = false)]
            public string Offline { get; set; }

            [XmlElement("offlineCode", IsNullable = false)]
            public string OfflineCode { get; set; }
        }

        /// <summary>
        /// Capture section. The Capture sale type also fills IndustryDataType, and every other
        /// caller leaves it at None so it is omitted.
        /// </summary>
        [Serializable]
        public class CaptureInfo
        {
            public CaptureInfo()
            {
            }

            public CaptureInfo(bool isRun)
            {
                Run = isRun;
            }

            [XmlAttribute("run")]
            public bool Run { get; set; }

            //industryDatatype in pos v4
            [XmlElement("industryDatatype", IsNullable = false), DefaultValue(IndustryDataTypes.None)]
            public IndustryDataTypes IndustryDataType { get; set; }
        }

        [Serializable]
        public class InvoiceInfo
        {
            [XmlElement("invoiceNumber")]
            public string InvoiceNumber { get; set; }
        }

        /// <summary>
        /// Point-of-sale details; the constructor defaults to keyed entry with the card not
        /// present, and every sale uses those defaults.
        /// </summary>
        [Serializable]
        public class POSInfo
        {
            public POSInfo()
            {
                EntryMode = "keyed";
                CardPresent = "N";
            }

            [XmlElement("entryMode")]
            public string EntryMode { get; set; }

            [XmlElement("cardPresent")]
            public string CardPresent { get; set; }
        }

        /// <summary>
        /// Purchase totals. chargeAmount is always written because it is not nullable, and taxTotal
        /// only when TaxAmount has a value.
        /// </summary>
        [Serializable]
        public class PurchaseInfo
        {
            public bool ShouldSerializeTaxAmount()
            {
                return TaxAmount.HasValue;
            }

            [XmlElement("taxTotal")]
            public decimal? TaxAmount { get; set; }

            [XmlElement("chargeAmount")]
            public decimal GrandTotalAmount { get; set; }

            [XmlElement("purchaserCode")]
            public string PurchaserCode { get; set; }
        }

        /// <summary>
        /// Timeout reversal section. DoTimeoutReversalAsync adds it to a prebuilt request with Run
        /// set.
        /// </summary>
        [Serializable]
        public class TimeoutReversalServiceInfo
        {
            public TimeoutReversalServiceInfo()
            {
            }

            public TimeoutReversalServiceInfo(bool isRun)
            {
                Run = isRun;
            }

            [XmlAttribute("run")]
            public bool Run { get; set; }
        }

        /// <summary>
        /// End-of-day section; only DoDayEndAsync sets it, with Run true.
        /// </summary>
        [Serializable]
        public class EodServiceInfo
        {
            public EodServiceInfo()
            {
            }

            public EodServiceInfo(bool isRun)
            {
                Run = isRun;
            }

            [XmlAttribute("run")]
            public bool Run { get; set; }
        }

        /// <summary>
        /// Follow-up section, serialized as ccFollowupService with a run attribute when set.
        /// </summary>
        [Serializable]
        public class FollowupServiceInfo
        {
            public FollowupServiceInfo()
            {
            }

            public FollowupServiceInfo(bool isRun)
            {
                Run = isRun;
            }

            [XmlAttribute("run")]
            public bool Run { get; set; }
        }

        /// <summary>
        /// One purchase line. Every field is a string or value type without ShouldSerialize, so
        /// zero quantities and amounts are still written.
        /// </summary>
        [Serializable]
        public class ItemInfo
        {
            [XmlElement("productSKU")]
            public string ID { get; set; }

            [XmlElement("productDescription")]
            public string Description { get; set; }

            [XmlElement("quantity")]
            public int Qty { get; set; }

            [XmlElement("totalAmount")]
            public decimal Amount { get; set; }

            [XmlElement("taxAmount")]
            public decimal TaxAmount { get; set; }

            [XmlElement("productName")]
            public string Name { get; set; }

            [XmlElement("unitPrice")]
            public decimal UnitPrice { get; set; }

            [XmlElement("saleCode")]
            public SaleCodes SaleCode { get; set; }
        }

        /// <summary>
        /// Auth type values, with their XML text shown. None is kept out of the request by the
        /// DefaultValue on AuthInfo.AuthType, so no empty authType element is sent.
        /// </summary>
        [Serializable]
        public enum AuthTypes
        {
            [XmlEnum(null)]
            None,           //''
            [XmlEnum("verbal")]
            Verbal,         //'verbal'
            [XmlEnum("forced")]
            Forced,         //'forced'
            [XmlEnum("adjustment")]
            Adjustment,     //'adjustment'
            [XmlEnum("link")]
            Link,           //'link'
            [XmlEnum("reauth")]
            Reauth,         //'reauth'
            [XmlEnum("offline")]
            Offline         //'offline'
        }

        /// <summary>
        /// Card-on-file indicator values, written as "S" or "U"; None is the default and is
        /// omitted.
        /// </summary>
        public enum CofIndicators
        {
            [XmlEnum(null)]
            None,
            [XmlEnum("S")]
            Stored,
            [XmlEnum("U")]
            Use,
        }

        /// <summary>
        /// Commerce indicator values and their XML text. None is the zero default and is omitted
        /// through DefaultValue on the properties.
        /// </summary>
        [Serializable]
        public enum CommerceIndicators
        {
            [XmlEnum(null)]
            None,               //''
            [XmlEnum("moto")]
            MailOrderOrTelephoneOrder,  // 'moto'
            [XmlEnum("reauthorize")]
            Reauthorize,        //'reauthorize'
            [XmlEnum("recurring")]
            Recurring,          //'recurring'
            [XmlEnum("internet")]
            Internet,           //'internet'
            [XmlEnum("retail")]
            Retail,             //'retail'
            [XmlEnum("loyaltyadj")]
            Loyaltyadj,         //'loyaltyadj'
            [XmlEnum("delayed")]
            Delayed,            //'delayed'
            [XmlEnum("unscheduled")]
            Unscheduled,         //'unscheduled'
        }

        /// <summary>
        /// Industry data type values. Hotel is the only one the operations here set, when hotel
        /// data or a folio number is present.
        /// </summary>
        [Serializable]
        public enum IndustryDataTypes
        {
            [XmlEnum(null)]
            None,           //''
            [XmlEnum("hotel")]
            Hotel,          //'hotel'
            [XmlEnum("autorental")]
            Autorental,     //'autorental'
            [XmlEnum("healthcare")]
            Healthcare,     //'healthcare'
            [XmlEnum("restaurant")]
            Restaurant      //'restaurant'
        }

        /// <summary>
        /// There is no None member, so saleCode is always written; the zero default is Sale,
        /// written as "S".
        /// </summary>
        [Serializable]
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
        /// Transaction type values for the auth section; None, the default, is omitted.
        /// </summary>
        [Serializable]
        public enum TransTypes
        {
            [XmlEnum(null)]
            None,           //''
            [XmlEnum("purchase")]
            Purchase,   //'purchase'
            [XmlEnum("verify")]
            Verify          //'verify'
        }

        /// <summary>
        /// Y/N flags for Recurring and NoShow. None, the zero default, keeps the element out of the
        /// XML.
        /// </summary>
        public enum YesOrNo
        {
            [XmlEnum(null)]
            None,   //''
            [XmlEnum("Y")]
            Yes,    //'Y'
            [XmlEnum("N")]
            No      //'N'
        }

        #endregion
    }
}
