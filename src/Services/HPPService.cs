/*
 * Sends JSON requests to a hosted payment page service and wraps each reply in an FPApiResponse
 * holding the raw request, raw response, status code and accumulated error text. The constructor
 * parses the config once, fixing the store and terminal ids and the base URL that every call
 * reuses. The two create methods send the same store, address and SCA fields, and only the first
 * adds the total. GetTransactionAsync maps the reply through GetTransactionData and FillData into
 * an HPPTransaction, and CancelTransaction only reports whether the call succeeded. None of the
 * four request methods throws for request or parse errors; exceptions become text in ErrorMessage.
 */
using ALVOVIA.FreedomPay.Domain;
using ALVOVIA.FreedomPay.Interfaces;
using ALVOVIA.FreedomPay.Internal;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ALVOVIA.FreedomPay.Services
{
    public class HPPService : IHPPService
    {
        /// <summary>
        /// Base URLs; the endpoint names in Methods are appended after a slash.
        /// </summary>
        private const string LIVE_URL = @"https://payments.freedompay.com/checkoutservice/checkoutservice.svc";
        private const string TEST_URL = @"https://payments.uat.freedompay.com/CheckoutService/CheckoutService.svc";
        /// <summary>
        /// FillData compares against the approve and reject values case-insensitively; any other
        /// decision maps to Error.
        /// </summary>
        private const string DECISION_APPROVE = "ACCEPT";
        private const string DECISION_REJECT = "REJECT";
        private const string DECISION_FAILURE = "FAILURE";
        private const string DECISION_ERROR = "ERROR";

        /// <summary>
        /// Endpoint path segments; each request posts to the base URL plus "/" plus one of these,
        /// such as ".../GetTransaction".
        /// </summary>
        private struct Methods
        {
            public const string CREATE_TRANSACTION = "CreateTransaction";
            public const string CREATE_VERIFICATION_TRANSACTION = "CreateVerificationTransaction";
            public const string GET_TRANSACTION = "GetTransaction";
            public const string CANCEL_TRANSACTION = "CancelTransaction";
        }

        /// <summary>
        /// Stays null when no config JSON is given. Every request method reads StoreId and
        /// TerminalId from it, so with no config each call throws inside its try and returns the
        /// exception text in ErrorMessage.
        /// </summary>
        private ConfigInfo _configInfo = null;
        /// <summary>
        /// Base service URL, fixed at construction and not changed afterwards.
        /// </summary>
        private string _url = "";
        public HPPService(string configJSON, bool isTestEnvironment)
        {
            if (!string.IsNullOrWhiteSpace(configJSON))
            {
                _configInfo = configJSON.ToJsonObject<ConfigInfo>();
                // A non-blank HPC store id replaces both top-level ids, so the HPC terminal id is
                // copied even when it is blank.
                if (!string.IsNullOrWhiteSpace(_configInfo.HPC?.StoreId))
                {
                    _configInfo.StoreId = _configInfo.HPC.StoreId;
                    _configInfo.TerminalId = _configInfo.HPC.TerminalId;
                }
            }
            // A non-blank HPPUrl in config overrides the test and live choice.
            if (string.IsNullOrWhiteSpace(_configInfo?.HPPUrl))
                _url = isTestEnvironment ? TEST_URL : LIVE_URL;
            else
                _url = _configInfo.HPPUrl;
        }

        /// <summary>
        /// Starts a payment-page transaction for input.Amount and returns the parsed reply, with
        /// the raw request and response kept for diagnostics.
        /// </summary>
        public async Task<FPApiResponse<HPPTransactionOutput>> CreateTransactionAsync(HPPTransactionInput input)
        {
            // ErrorMessage starts as an empty string, so it reads "" rather than null when the
            // failure happens before the helper result is copied.
            var output = new FPApiResponse<HPPTransactionOutput>() { ErrorMessage = "" };
            try
            {
                var requestInput = new Dictionary<string, object>();
                requestInput.Add("StoreId", _configInfo.StoreId);
                requestInput.Add("TerminalId", _configInfo.TerminalId);
                requestInput.Add("TransactionTotal", input.Amount);
                // MerchantReferenceCode is sent only when a reference is given; a blank id leaves
                // the key out entirely.
                if (!string.IsNullOrWhiteSpace(input.TransactionID))
                    requestInput.Add("MerchantReferenceCode", input.TransactionID);
                requestInput.Add("AddressRequired", "true");
                requestInput.Add("DCCenabled", "false");
                requestInput.Add("RequestToken", "true");

                // SCA fields go out as a list of Key/Value objects. A null BillingAddress makes
                // building this list throw, so no request is sent and the outer catch records the
                // exception.
                List<object> scaFields = new List<object>() {
                    new  {Key = "ChallengeIndicator", Value = "04"},
                    new  {Key = "AuthenticationIndicator", Value = "04"},
                    new  {Key = "BillingAddress1", Value = input.BillingAddress.Address1},
                    new  {Key = "BillingCity", Value = input.BillingAddress.City},
                    new  {Key = "BillingCountryCode", Value = input.BillingAddress.CountryCode},
                    new  {Key = "BillingFirstName", Value = input.FirstName},
                    new  {Key = "BillingLastName", Value = input.LastName},
                    new  {Key = "BillingPostalCode", Value = input.BillingAddress.PostalCode},
                    new  {Key = "MobilePhone", Value = input.MobilePhone}
                };
                if (!string.IsNullOrWhiteSpace(input.Email))
                    scaFields.Add(new { Key = "Email", Value = input.Email });

                requestInput.Add("Fields", scaFields);
                // The serialized request is stored before posting, so the caller sees exactly the
                // JSON that was sent even when the post fails.
                output.RawRequest = requestInput.ToJsonText();

                var url = $"{_url}/{Methods.CREATE_TRANSACTION}";
                var result = await HttpHelper.PostAsync(new HttpHelper.HttpInput()
                {
                    Url = url,
                    RequestData = output.RawRequest,
                    ContentType = HttpHelper.JSON_CONTENT_TYPE
                });
                output.ErrorMessage = result.ErrorMessage ?? "";
                output.RawResponse = result.RawResponse;
                output.StatusCode = result.StatusCode;
                // IsSuccess reflects only the helper's API status check. It stays true when the
                // body fails to parse; in that case Data is not set and the parse exception is
                // appended to ErrorMessage.
                if (result.IsApiStatus)
                {
                    output.IsSuccess = true;
                    try
                    {
                        output.Data = output.RawResponse.ToJsonObject<HPPTransactionOutput>();
                    }
                    catch (Exception ex)
                    {
                        output.ErrorMessage += ex.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                // Appends rather than replaces, keeping any helper error message already stored.
                output.ErrorMessage += e.ToString();
            }
            return output;
        }

        /// <summary>
        /// Same flow as CreateTransactionAsync, but it posts to the verification endpoint and sends
        /// no TransactionTotal.
        /// </summary>
        public async Task<FPApiResponse<HPPTransactionOutput>> CreateVerificationTransaction(HPPVerificationTransactionInput input)
        {
            var output = new FPApiResponse<HPPTransactionOutput>() { ErrorMessage = "" };
            try
            {
                var requestInput = new Dictionary<string, object>();
                requestInput.Add("StoreId", _configInfo.StoreId);
                requestInput.Add("TerminalId", _configInfo.TerminalId);
                if (!string.IsNullOrWhiteSpace(input.TransactionID))
                    requestInput.Add("MerchantReferenceCode", input.TransactionID);
                requestInput.Add("AddressRequired", "true");
                requestInput.Add("DCCenabled", "false");
                requestInput.Add("RequestToken", "true");

                List<object> scaFields = new List<object>() {
                    new  {Key = "ChallengeIndicator", Value = "04"},
                    new  {Key = "AuthenticationIndicator", Value = "04"},
                    new  {Key = "BillingAddress1", Value = input.BillingAddress.Address1},
                    new  {Key = "BillingCity", Value = input.BillingAddress.City},
                    new  {Key = "BillingCountryCode", Value = input.BillingAddress.CountryCode},
                    new  {Key = "BillingFirstName", Value = input.FirstName},
                    new  {Key = "BillingLastName", Value = input.LastName},
                    new  {Key = "BillingPostalCode", Value = input.BillingAddress.PostalCode},
                    new  {Key = "MobilePhone", Value = input.MobilePhone}
                };
                if (!string.IsNullOrWhiteSpace(input.Email))
                    scaFields.Add(new { Key = "Email", Value = input.Email });

                requestInput.Add("Fields", scaFields);
                output.RawRequest = requestInput.ToJsonText();

                var url = $"{_url}/{Methods.CREATE_VERIFICATION_TRANSACTION}";
                var result = await HttpHelper.PostAsync(new HttpHelper.HttpInput()
                {
                    Url = url,
                    RequestData = output.RawRequest,
                    ContentType = HttpHelper.JSON_CONTENT_TYPE
                });
                output.ErrorMessage = result.ErrorMessage ?? "";
                output.RawResponse = result.RawResponse;
                output.StatusCode = result.StatusCode;
                if (result.IsApiStatus)
                {
                    output.IsSuccess = true;
                    try
                    {
                        output.Data = output.RawResponse.ToJsonObject<HPPTransactionOutput>();
                    }
                    catch (Exception ex)
                    {
                        output.ErrorMessage += ex.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                output.ErrorMessage += e.ToString();
            }
            return output;
        }

        /// <summary>
        /// Looks up a transaction by id and maps the reply through GetTransactionData. An
        /// unparsable body gives Data null with IsSuccess still true, because GetResponseObject
        /// swallows the parse error.
        /// </summary>
        public async Task<FPApiResponse<HPPTransaction>> GetTransactionAsync(string transactionID)
        {
            var output = new FPApiResponse<HPPTransaction>() { ErrorMessage = "" };
            try
            {
                var requestInput = new Dictionary<string, object>();
                requestInput.Add("StoreId", _configInfo.StoreId);
                requestInput.Add("TerminalId", _configInfo.TerminalId);
                requestInput.Add("ID", transactionID);
                output.RawRequest = requestInput.ToJsonText();

                var url = $"{_url}/{Methods.GET_TRANSACTION}";
                var result = await HttpHelper.PostAsync(new HttpHelper.HttpInput()
                {
                    Url = url,
                    RequestData = output.RawRequest,
                    ContentType = HttpHelper.JSON_CONTENT_TYPE
                });
                output.ErrorMessage = result.ErrorMessage ?? "";
                output.RawResponse = result.RawResponse;
                output.StatusCode = result.StatusCode;
                if (result.IsApiStatus)
                {
                    output.IsSuccess = true;
                    try
                    {
                        output.Data = GetTransactionData(output.RawResponse);
                    }
                    catch (Exception ex)
                    {
                        output.ErrorMessage += ex.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                output.ErrorMessage += e.ToString();
            }
            return output;
        }

        /// <summary>
        /// Data becomes true only when the API status check passes; otherwise it keeps its default,
        /// and the reply body is never parsed.
        /// </summary>
        public async Task<FPApiResponse<bool>> CancelTransaction(string transactionID)
        {
            var output = new FPApiResponse<bool>() { ErrorMessage = "" };
            try
            {
                var requestInput = new Dictionary<string, object>();
                requestInput.Add("StoreId", _configInfo.StoreId);
                requestInput.Add("TerminalId", _configInfo.TerminalId);
                requestInput.Add("ID", transactionID);
                output.RawRequest = requestInput.ToJsonText();

                var url = $"{_url}/{Methods.CANCEL_TRANSACTION}";
                var result = await HttpHelper.PostAsync(new HttpHelper.HttpInput()
                {
                    Url = url,
                    RequestData = output.RawRequest,
                    ContentType = HttpHelper.JSON_CONTENT_TYPE
                });
                output.ErrorMessage = result.ErrorMessage ?? "";
                output.RawResponse = result.RawResponse;
                output.StatusCode = result.StatusCode;
                if (result.IsApiStatus)
                {
                    output.IsSuccess = true;
                    output.Data = true;
                }
            }
            catch (Exception e)
            {
                output.ErrorMessage += e.ToString();
            }
            return output;
        }


        /// <summary>
        /// Builds an HPPTransaction from the raw reply; returns null when the body cannot be
        /// deserialized.
        /// </summary>
        private HPPTransaction GetTransactionData(string rawResonse)
        {
            HPPTransaction output = null;
            var response = GetResponseObject(rawResonse);
            if (response != null)
            {
                output = new HPPTransaction();
                output.Result = response;
                output.ReasonCode = response.ReasonCode;
                // The auth response takes priority, and the capture response is used only when no
                // auth response with a Freeway part exists. When neither has one, the status
                // fields stay unset.
                if (response.AuthResponse != null && response.AuthResponse.FreewayResponse != null)
                    FillData(output, response.AuthResponse);
                else if (response.CaptureResponse != null && response.CaptureResponse.FreewayResponse != null)
                    FillData(output, response.CaptureResponse);

                if (response.TokenInformation != null)
                {
                    output.Token = response.TokenInformation.Token;
                }

                // Card is always created once parsing succeeds, even when the card fields are
                // empty.
                output.Card = new FPCardOutput();
                output.Card.MaskedCardNo = response.MaskedCardNumber;
                output.Card.CardholderName = response.NameOnCard;
                output.Card.IssuerName = response.CardIssuer;
                try
                {
                    // Two-digit years are read as 20xx (25 becomes 2025), while years above 2000
                    // are used as given. The expiry is the last day of the month: month 4 gives
                    // the first of month 5 minus one day, the 30th.
                    var year = 2000 + response.DynExpYear;
                    if (response.DynExpYear > 2000) year = response.DynExpYear;
                    // An invalid month such as 0 or 13 makes DateTime throw; the empty catch
                    // leaves ExpiryDate unset instead of failing the whole mapping.
                    output.Card.ExpiryDate = new DateTime(year, response.DynExpMonth, 1).AddMonths(1).AddDays(-1);
                }
                catch (Exception)
                {
                }
            }
            return output;
        }

        /// <summary>
        /// Sets the status fields from a capture or auth response; the Freeway decision, when
        /// present, overrides AuthorizationDecision.
        /// </summary>
        private void FillData(HPPTransaction output, HPPCaptureResponse response)
        {
            output.TransactionStatus = response.AuthorizationDecision;
            if (response.FreewayResponse != null)
            {
                output.TransactionStatus = response.FreewayResponse.Decision;
                output.GatewayTransactionID = response.FreewayResponse.FreewayRequestId;
                output.ApprovedAmount = response.FreewayResponse.Amount;
                output.ApprovalCode = response.FreewayResponse.AuthorizationCode;
            }

            // Comparisons ignore case: "accept" approves and "REJECT" declines. Anything else,
            // including null, FAILURE or ERROR, becomes Error with IsApproved left unset.
            if (string.Compare(output.TransactionStatus, DECISION_APPROVE, true) == 0)
            {
                output.IsApproved = true;
                output.Status = FPTransactionStatus.Approved;
            }
            else if (string.Compare(output.TransactionStatus, DECISION_REJECT, true) == 0)
                output.Status = FPTransactionStatus.Declined;
            else
                output.Status = FPTransactionStatus.Error;
        }

        /// <summary>
        /// Returns null instead of throwing when deserialization fails, and GetTransactionData
        /// treats that null as no data.
        /// </summary>
        private HPPTransactionInfo GetResponseObject(string rawResponse)
        {
            HPPTransactionInfo output = null;
            try
            {
                output = rawResponse.ToJsonObject<HPPTransactionInfo>();
            }
            catch (Exception)
            {
            }
            return output;
        }
    }
}
