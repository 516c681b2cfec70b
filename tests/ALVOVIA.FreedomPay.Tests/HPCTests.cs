/*
 * Tests the HPC service. Init opens a session on the gateway, and Submit sends a payment for that
 * session, taking card details from the attribute list a hosted control would report. Most tests
 * reach the StandIn gateway through InitAndSubmit, which always inits as a card payment and then
 * submits with the request type under test. Tests that need their own reply, no reply, or a check
 * of request paths build the service on a TestListener instead. The last two theories check the
 * 3-D Secure results directly, with no network.
 */
using ALVOVIA.FreedomPay.Domain;
using ALVOVIA.FreedomPay.Interfaces;
using ALVOVIA.FreedomPay.Services;
using Xunit;

namespace ALVOVIA.FreedomPay.Tests
{
    public class HPCTests : IDisposable
    {
        /// <summary>
        /// A canned approval in the JSON shape the service parses, used where a TestListener
        /// answers instead of the gateway.
        /// </summary>
        private const string ApprovedReply = "{\"FreewayResponse\":{\"decision\":\"ACCEPT\",\"reasonCode\":\"100\",\"requestID\":\"R1\",\"ccAuthReply\":{\"authorizationCode\":\"123456\",\"amount\":12.5}}}";
        private readonly Gateway _gateway = new Gateway();
        private readonly IHPCService _hpc;

        public HPCTests()
        {
            _hpc = new HPCService(_gateway.Config(), true);
        }

        public void Dispose() => _gateway.Dispose();

        /// <summary>
        /// Every init uses the same amount, reference, currency and token details; only the payment
        /// and request types vary.
        /// </summary>
        private static HPCInitInput InitInput(HPCPaymentTypes paymentType, HPCRequestTypes requestType) => new HPCInitInput
        {
            Amount = 12.5m,
            PaymentType = paymentType,
            RequestType = requestType,
            Currency = new CurrencyInfo { AlphabeticCode = "GBP", NumericCode = "826" },
            TransactionID = "H-1",
            InvoiceNo = "INV-1",
            TokenInformation = new TokenInformation { Token = "T1", ExpiryOn = new DateTime(2029, 8, 31) }
        };

        /// <summary>
        /// Starts from the three card attributes the submit reads its card data from and appends
        /// any extra key/value pairs. The session key and PosSyncId come from the init reply, which
        /// may be built by hand.
        /// </summary>
        private static HPCSubmitInput SubmitInput(FPApiResponse<HPCInitOutput> init, HPCRequestTypes requestType, params (string Key, object Value)[] attributes)
        {
            var list = new List<FreedomPaymentAttibute>
            {
                new FreedomPaymentAttibute { Key = "MaskedCardNumber", Value = "411111XXXXXX1111" },
                new FreedomPaymentAttibute { Key = "CardIssuer", Value = "Visa" },
                new FreedomPaymentAttibute { Key = "ExpirationDate", Value = "07/27" }
            };
            list.AddRange(attributes.Select(a => new FreedomPaymentAttibute { Key = a.Key, Value = a.Value }));
            return new HPCSubmitInput
            {
                SessionKey = init.Data.SessionKey,
                PosSyncId = init.Data.PosSyncId,
                AttemptNo = 1,
                PaymentKey = "4111111111111111",
                PaymentType = HPCPaymentTypes.Card,
                RequestType = requestType,
                Amount = 12.5m,
                TransactionID = "H-1",
                PaymentAttributes = list
            };
        }

        private async Task<HPCSubmitResponse> InitAndSubmit(HPCRequestTypes requestType, Action<HPCSubmitInput> change = null, params (string, object)[] attributes)
        {
            // The init always uses the card type; requestType only affects the submit.
            var init = await _hpc.InitAsync(InitInput(HPCPaymentTypes.Card, HPCRequestTypes.CardPayment));
            var input = SubmitInput(init, requestType, attributes);
            // change runs after the input is built and before it is sent, so tests can clear or
            // add fields.
            change?.Invoke(input);
            return await _hpc.SubmitAsync(input);
        }

        [Theory]
        [InlineData(HPCPaymentTypes.Card, HPCRequestTypes.CardPayment, "/api/v1.5/controls/init")]
        [InlineData(HPCPaymentTypes.CardOnFile, HPCRequestTypes.TokenPayment, "/api/v1.5/controls/init")]
        [InlineData(HPCPaymentTypes.GiftCard, HPCRequestTypes.GiftCardPayment, "/api/v1.5/controls/init")]
        [InlineData(HPCPaymentTypes.PrivateLabelCard, HPCRequestTypes.PrivateLabelCardPayment, "/api/v1.5/controls/init")]
        [InlineData(HPCPaymentTypes.GooglePay, HPCRequestTypes.GooglePayPayment, "/api/v1.5/controls/init/google")]
        [InlineData(HPCPaymentTypes.ApplePay, HPCRequestTypes.ApplePayPayment, "/api/v1.5/controls/init/apple")]
        [InlineData(HPCPaymentTypes.PayPal, HPCRequestTypes.PayPalPayment, "/api/v1.5/controls/init/paypal")]
        [InlineData(HPCPaymentTypes.PayByBank, HPCRequestTypes.PayByBankPayment, "/api/v1.5/controls/init/paybybank")]
        public async Task Init_OpensASessionForEachPaymentFamily(HPCPaymentTypes paymentType, HPCRequestTypes requestType, string path)
        {
            var init = await _hpc.InitAsync(InitInput(paymentType, requestType));

            Assert.True(init.IsSuccess, init.ErrorMessage);
            // Wallet and bank payment types add their own suffix to the init path, while the other
            // types share the plain one.
            Assert.Equal(_gateway.BaseUrl + path, init.Url);
            Assert.Contains($"\"PaymentType\":\"{paymentType}\"", init.RawRequest);
            Assert.False(string.IsNullOrWhiteSpace(init.Data.SessionKey));
            Assert.False(string.IsNullOrWhiteSpace(init.Data.ContextID));
            Assert.Contains("<form", init.Data.HtmlFrameControl);
            // PosSyncId joins, with semicolons, a Z-suffixed timestamp, the StoreId and TerminalId
            // from the config, and a 36-character GUID.
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ;1500000001;2500000001;[0-9a-f-]{36}$", init.Data.PosSyncId);
            Assert.Equal(_gateway.BaseUrl, _hpc.BaseUrl);
            Assert.Equal("v1.5", _hpc.Version);
        }

        [Fact]
        public async Task Submit_ApprovedPaymentTakesTheCardFromTheControlsAttributes()
        {
            var payment = await InitAndSubmit(HPCRequestTypes.CardPayment);

            Assert.True(payment.IsSuccess, payment.ErrorMessage);
            Assert.Equal(FPTransactionStatus.Approved, payment.Data.Status);
            Assert.Equal(12.5m, payment.Data.ApprovedAmount);
            Assert.False(string.IsNullOrWhiteSpace(payment.Data.GatewayTransactionID));
            Assert.Equal("411111XXXXXX1111", payment.Data.Card.MaskedCardNo);
            Assert.Equal("Visa", payment.Data.Card.IssuerName);
            // The ExpirationDate attribute is month/year and comes back as the last day of that
            // month.
            Assert.Equal(new DateTime(2027, 7, 31), payment.Data.Card.ExpiryDate);
            // The amount of 12.5 is sent as a string with two decimals.
            Assert.Contains("\"grandTotalAmount\":\"12.50\"", payment.RawRequest);
        }

        [Fact]
        public async Task Submit_TokenizationThenPaymentWithTheToken()
        {
            var tokenized = await InitAndSubmit(HPCRequestTypes.CardPaymentTokenization);
            Assert.Equal(FPTransactionStatus.Approved, tokenized.Data.Status);
            Assert.Contains("\"tokenCreateService\"", tokenized.RawRequest);
            // Tokenization sends the token service with indicator S; the token payment below sends
            // U and no token service.
            Assert.Contains("\"cofIndicator\":\"S\"", tokenized.RawRequest);
            Assert.StartsWith("T", tokenized.Data.Token);
            Assert.Equal(new DateTime(2027, 7, 31), tokenized.Data.Card.ExpiryDate);

            var byToken = await InitAndSubmit(HPCRequestTypes.TokenPayment, input =>
            {
                // The token payment drops the card number and supplies the token from the first
                // submit instead.
                input.PaymentKey = null;
                input.TokenInformation = new TokenInformation { Token = tokenized.Data.Token, ExpiryOn = new DateTime(2027, 7, 31) };
            });
            Assert.Equal(FPTransactionStatus.Approved, byToken.Data.Status);
            Assert.Contains("\"cofIndicator\":\"U\"", byToken.RawRequest);
            Assert.DoesNotContain("tokenCreateService", byToken.RawRequest);
        }

        [Fact]
        public async Task Submit_WithDccDecisionSendsTheConversion()
        {
            var payment = await InitAndSubmit(HPCRequestTypes.CardPayment, null,
                ("DccDecision", "{\"Decision\":\"Y\"}"),
                ("DccRateResponse", "{\"rate\":\"1.1700\",\"convertedAmount\":\"14.63\",\"convertedCurrencyCode\":\"EUR\"}"));

            Assert.Equal(FPTransactionStatus.Approved, payment.Data.Status);
            // dccService carries the first six digits of the PaymentKey and the local 12.50; dcc
            // carries the rate, converted amount and currency taken from DccRateResponse.
            Assert.Contains("\"dccService\":{\"run\":true,\"bin\":\"411111\",\"foreignAmount\":\"12.50\"}", payment.RawRequest);
            Assert.Contains("\"dcc\":{\"enabled\":\"Y\",\"rate\":\"1.1700\",\"foreignAmount\":\"14.63\",\"foreignCurrency\":\"EUR\"}", payment.RawRequest);
        }

        [Theory]
        [InlineData("{\"CmpiLookup\":{\"EciFlag\":\"05\",\"PAResStatus\":\"Y\"}}", true, false)]
        [InlineData("{\"CmpiLookup\":{\"EciFlag\":\"07\",\"PAResStatus\":\"N\",\"Enrolled\":\"Y\"}}", false, false)]
        [InlineData("{\"Payment\":{\"ExtendedData\":{}}}", false, true)]
        public async Task Submit_ChecksThe3DSecureResultFirst(string threeDSData, bool sent, bool retry)
        {
            // With 3-D Secure on, the ThreeDSData attribute is checked before anything is sent. A
            // valid result lets the payment go, an invalid one stops it, and data with no ECI asks
            // for a retry.
            var payment = await InitAndSubmit(HPCRequestTypes.CardPayment, input => input.ThreeDSecureEnabled = true, ("ThreeDSData", threeDSData));

            Assert.True(payment.IsSuccess);
            // A null RawRequest means no payment request went out.
            Assert.Equal(sent, payment.RawRequest != null);
            Assert.Equal(sent, payment.Data?.Status == FPTransactionStatus.Approved);
            Assert.Equal(retry, payment.RetryPayment);
        }

        [Theory]
        [InlineData(true, new[] { "/api/v1.5/payments", "/api/v1.5/payments/acknowledge" })]
        [InlineData(false, new[] { "/api/v1.5/payments" })]
        public async Task Submit_AcknowledgesAnApprovedPaymentOnlyWhenAsked(bool auto, string[] paths)
        {
            // The first reply approves the payment, and the 204 answers the acknowledge if one is
            // sent.
            using var listener = new TestListener((200, ApprovedReply), (204, ""));
            // A hand-built init reply is enough, since the listener does not check the session.
            var input = SubmitInput(new FPApiResponse<HPCInitOutput> { Data = new HPCInitOutput { SessionKey = "S1", PosSyncId = "P1" } }, HPCRequestTypes.CardPayment);
            input.AutoSumbitOrReversal = auto;
            var payment = await new HPCService(Gateway.ConfigFor(listener.BaseUrl), true).SubmitAsync(input);

            Assert.Equal(FPTransactionStatus.Approved, payment.Data.Status);
            Assert.Equal(paths, listener.Requests.Select(r => r.Path).ToArray());
            // The acknowledge body carries the PosSyncId, and so does the payment body when no
            // acknowledge follows.
            Assert.Contains("\"PosSyncId\":\"P1\"", listener.Requests.Last().Body);
        }

        [Fact]
        public async Task Submit_ThatTimesOutSendsTheReversal()
        {
            // Status 0 makes the listener hold the payment request without replying; the second
            // reply answers the reversal.
            using var listener = new TestListener((0, null), (204, ""));
            var input = SubmitInput(new FPApiResponse<HPCInitOutput> { Data = new HPCInitOutput { SessionKey = "S1", PosSyncId = "P2" } }, HPCRequestTypes.CardPayment);
            input.Timeout = 1;
            var payment = await new HPCService(Gateway.ConfigFor(listener.BaseUrl), true).SubmitAsync(input);

            Assert.True(payment.IsTimeout);
            Assert.False(payment.IsSuccess);
            Assert.Equal(new[] { "/api/v1.5/payments", "/api/v1.5/payments/reverse" }, listener.Requests.Select(r => r.Path).ToArray());
            // The reversal body holds only the attempt number and the PosSyncId.
            Assert.Equal("{\"AttemptNum\":1,\"PosSyncId\":\"P2\"}", listener.Requests[1].Body);
        }

        [Fact]
        public async Task ReversalAndAcknowledge_AreAcceptedForAnOpenSessionOnly()
        {
            var init = await _hpc.InitAsync(InitInput(HPCPaymentTypes.Card, HPCRequestTypes.CardPayment));

            var reversal = await _hpc.SubmitReversalRequest(init.Data.PosSyncId, init.Data.SessionKey, 1);
            var acknowledge = await _hpc.SubmitAcknowledgeRequest(init.Data.PosSyncId, init.Data.SessionKey, 1);
            // Same PosSyncId but an unknown session key, which the gateway answers with 401.
            var unknown = await _hpc.SubmitAcknowledgeRequest(init.Data.PosSyncId, "no-such-session", 1);

            Assert.True(reversal.IsSuccess);
            // The reversal is answered 204 with no body and still counts as a success.
            Assert.Equal(204, reversal.StatusCode);
            Assert.True(acknowledge.IsSuccess);
            Assert.Equal($"{{\"AttemptNum\":1,\"PosSyncId\":\"{init.Data.PosSyncId}\"}}", acknowledge.RawRequest);
            Assert.False(unknown.IsSuccess);
            Assert.Equal(401, unknown.StatusCode);
        }

        [Fact]
        public async Task Init_ReplyWithoutBothHeadersIsNotASuccess()
        {
            // The listener sends a body containing a form but sets no headers, so the session
            // values are missing.
            using var listener = new TestListener((200, "<form></form>"));
            var init = await new HPCService(Gateway.ConfigFor(listener.BaseUrl), true).InitAsync(InitInput(HPCPaymentTypes.Card, HPCRequestTypes.CardPayment));

            Assert.False(init.IsSuccess);
            // Data is still filled in, only with its session fields null.
            Assert.Null(init.Data.SessionKey);
            Assert.Null(init.Data.PosSyncId);
        }

        [Theory]
        [InlineData("05", "Y", null, false, true)]
        [InlineData("02", "y", null, false, true)]
        [InlineData("06", "A", null, false, true)]
        [InlineData("01", "A", null, false, true)]
        [InlineData("5", "Y", null, false, true)]
        [InlineData("05", "A", null, false, false)]
        [InlineData("07", "N", "Y", false, false)]
        [InlineData("07", "N", "Y", true, true)]
        [InlineData("00", "", "U", true, true)]
        [InlineData("00", "", "N", true, false)]
        [InlineData("7", "U", null, true, false)]
        [InlineData(" ", "Y", null, true, false)]
        public void Frictionless_IsValid(string eci, string status, string enrolled, bool medium, bool valid)
        {
            // The rows show the expected rules. Status letters match in any case, and an ECI of 5
            // is read like 05. 05 and 02 go with Y, while 06 and 01 go with A. Medium accepts 07/N
            // with Enrolled Y and 00 with Enrolled U, which are refused otherwise.
            var info = new Frictionless3DSAuthenticateInfo { CmpiLookup = new Frictionless3DSCmpiLookup { EciFlag = eci, PAResStatus = status, Enrolled = enrolled } };

            Assert.Equal(valid, info.IsValid(medium));
            // ContainsData is true exactly when the ECI is non-blank, whatever the status.
            Assert.Equal(!string.IsNullOrWhiteSpace(eci), info.ContainsData());
        }

        [Theory]
        [InlineData("05", "Y", true)]
        [InlineData("6", "A", true)]
        [InlineData("06", "Y", false)]
        [InlineData("07", "U", false)]
        [InlineData("", "Y", false)]
        public void StepUp_IsValidHasNoMediumRiskAllowance(string eci, string status, bool valid)
        {
            // Even with medium passed as true, 06/Y and 07/U are refused, so step-up results get
            // no medium allowance; 6 is read like 06.
            var info = new StepUp3DSAuthenticateInfo { Payment = new StepUp3DSPayment { ExtendedData = new StepUp3DSExtended { ECIFlag = eci, PAResStatus = status } } };

            Assert.Equal(valid, info.IsValid(true));
            Assert.Equal(!string.IsNullOrWhiteSpace(eci), info.ContainsData());
        }
    }
}
