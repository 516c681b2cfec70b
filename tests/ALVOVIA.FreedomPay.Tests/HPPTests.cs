/*
 * Exercises the hosted-payment-page service against a Gateway built for each test. The usual flow
 * creates a transaction, pays its checkout page by posting a card form with a plain HttpClient,
 * then reads the outcome back through GetTransactionAsync. xUnit builds a new class instance for
 * each test, so every test gets a fresh Gateway and an HPPService made from its Config, and
 * Dispose releases both afterwards. Inside a test the order matters: the CheckoutUrl and
 * TransactionId come from the create call, and paying or cancelling must follow it. Tests that
 * need a hand-made reply build their own service against a TestListener instead.
 */
using ALVOVIA.FreedomPay.Domain;
using ALVOVIA.FreedomPay.Services;
using Xunit;

namespace ALVOVIA.FreedomPay.Tests
{
    public class HPPTests : IDisposable
    {
        private readonly Gateway _gateway = new Gateway();
        private readonly HPPService _hpp;

        public HPPTests()
        {
            _hpp = new HPPService(_gateway.Config(), true);
        }

        public void Dispose() => _gateway.Dispose();

        /// <summary>
        /// Fills the shared customer fields on any HPP input and returns the same instance, so it
        /// can wrap an object initializer inline. Later assertions look for these values in
        /// RawRequest, such as reference "P-1" and postal code "SW1A 1AA".
        /// </summary>
        private static T Guest<T>(T input) where T : HPPTransactionInputBase
        {
            input.TransactionID = "P-1";
            input.FirstName = "Ada";
            input.LastName = "Lovelace";
            input.Email = "ada@example.com";
            input.MobilePhone = "07700900000";
            input.BillingAddress = new FPAddressInfo { Address1 = "1 Main Street", City = "London", CountryCode = "GB", PostalCode = "SW1A 1AA" };
            return input;
        }

        /// <summary>
        /// Acts as the shopper submitting the card form: it posts CardNumber, a fixed month "08",
        /// the year and the name to the checkout URL. It returns the response without checking its
        /// status, so each caller decides what to expect; the cancel test expects 409. The year
        /// defaults to two digits, and the theory also passes "2029".
        /// </summary>
        private static async Task<HttpResponseMessage> PayOnCheckoutPage(string checkoutUrl, string cardNo, string year = "29")
        {
            using var browser = new HttpClient();
            return await browser.PostAsync(checkoutUrl, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["CardNumber"] = cardNo, ["ExpirationMonth"] = "08", ["ExpirationYear"] = year, ["NameOnCard"] = "Ada Lovelace"
            }));
        }

        [Fact]
        public async Task CreateTransaction_ReturnsTheCheckoutPage()
        {
            // The amount of 240 must appear as TransactionTotal:240 in the JSON request. The
            // checkout URL must be the gateway base URL plus "/checkout/" plus the returned
            // TransactionId.
            var created = await _hpp.CreateTransactionAsync(Guest(new HPPTransactionInput { Amount = 240m }));

            Assert.True(created.IsSuccess, created.ErrorMessage);
            Assert.Equal($"{_gateway.BaseUrl}/checkout/{created.Data.TransactionId}", created.Data.CheckoutUrl);
            Assert.Contains("\"TransactionTotal\":240", created.RawRequest);
            Assert.Contains("\"MerchantReferenceCode\":\"P-1\"", created.RawRequest);
            // The billing postal code is expected as an entry in a Key/Value list rather than as a
            // named property.
            Assert.Contains("{\"Key\":\"BillingPostalCode\",\"Value\":\"SW1A 1AA\"}", created.RawRequest);
        }

        [Fact]
        public async Task CreateVerificationTransaction_SendsNoAmountAndUsesTheHpcStore()
        {
            // A verification uses its own config with an hpcStoreId. Its request must carry that
            // store id next to terminal "2600000009" and must have no TransactionTotal at all.
            var hpp = new HPPService(_gateway.Config(hpcStoreId: "1600000005"), true);
            var created = await hpp.CreateVerificationTransaction(Guest(new HPPVerificationTransactionInput()));

            Assert.True(created.IsSuccess, created.ErrorMessage);
            Assert.StartsWith($"{_gateway.BaseUrl}/checkout/", created.Data.CheckoutUrl);
            Assert.DoesNotContain("TransactionTotal", created.RawRequest);
            Assert.Contains("\"StoreId\":\"1600000005\",\"TerminalId\":\"2600000009\"", created.RawRequest);
        }

        [Theory]
        [InlineData("29")]
        [InlineData("2029")]
        public async Task GetTransaction_ReportsThePaymentMadeOnTheCheckoutPage(string expiryYear)
        {
            var created = await _hpp.CreateTransactionAsync(Guest(new HPPTransactionInput { Amount = 240m }));
            // Reading the transaction before payment shows it exists but is unpaid: it is not
            // approved and has no gateway transaction id yet.
            var before = await _hpp.GetTransactionAsync(created.Data.TransactionId);
            Assert.False(before.Data.IsApproved);
            Assert.Null(before.Data.GatewayTransactionID);

            (await PayOnCheckoutPage(created.Data.CheckoutUrl, "5555555555554444", expiryYear)).EnsureSuccessStatusCode();
            var paid = await _hpp.GetTransactionAsync(created.Data.TransactionId);

            Assert.Equal(FPTransactionStatus.Approved, paid.Data.Status);
            Assert.Equal(240m, paid.Data.ApprovedAmount);
            Assert.Matches(@"^\d{6}$", paid.Data.ApprovalCode);
            Assert.False(string.IsNullOrWhiteSpace(paid.Data.GatewayTransactionID));
            Assert.StartsWith("T", paid.Data.Token);
            Assert.Equal("555555XXXXXX4444", paid.Data.Card.MaskedCardNo);
            Assert.Equal("Ada Lovelace", paid.Data.Card.CardholderName);
            Assert.Equal("Mastercard", paid.Data.Card.IssuerName);
            // Month "08" with year "29" or "2029" must both give the last day of that month, 31
            // August 2029.
            Assert.Equal(new DateTime(2029, 8, 31), paid.Data.Card.ExpiryDate);
            // Result is serialized once with Newtonsoft and once with System.Text.Json, so
            // PaymentType and MaskedCardNumber must come out under those names with either
            // serializer.
            Assert.Contains("\"PaymentType\":\"Card\"", Newtonsoft.Json.JsonConvert.SerializeObject(paid.Data.Result));
            Assert.Contains("\"MaskedCardNumber\":\"555555XXXXXX4444\"", System.Text.Json.JsonSerializer.Serialize(paid.Data.Result));
        }

        [Fact]
        public async Task GetTransaction_DeclinedCardIsDeclined()
        {
            var created = await _hpp.CreateTransactionAsync(Guest(new HPPTransactionInput { Amount = 20m }));
            // The checkout response is not checked here; only the status read back afterwards
            // matters. A card ending in 4445 must come back declined with reason "231".
            await PayOnCheckoutPage(created.Data.CheckoutUrl, "5555555555554445");
            var declined = await _hpp.GetTransactionAsync(created.Data.TransactionId);

            Assert.Equal(FPTransactionStatus.Declined, declined.Data.Status);
            Assert.False(declined.Data.IsApproved);
            Assert.Equal("231", declined.Data.ReasonCode);
        }

        [Fact]
        public async Task CancelTransaction_ClosesTheCheckoutPage()
        {
            var created = await _hpp.CreateTransactionAsync(Guest(new HPPTransactionInput { Amount = 20m }));
            // The cancel comes before any payment, so the later checkout post must be refused with
            // HTTP 409.
            var cancelled = await _hpp.CancelTransaction(created.Data.TransactionId);
            var page = await PayOnCheckoutPage(created.Data.CheckoutUrl, "5555555555554444");

            Assert.True(cancelled.IsSuccess);
            Assert.True(cancelled.Data);
            // The cancel body must match exactly: the default store and terminal from Config, then
            // the ID, in that property order.
            Assert.Equal($"{{\"StoreId\":\"1500000001\",\"TerminalId\":\"2500000001\",\"ID\":\"{created.Data.TransactionId}\"}}", cancelled.RawRequest);
            Assert.Equal(409, (int)page.StatusCode);
        }

        [Fact]
        public async Task CreateTransaction_WithoutBillingAddressSendsNothing()
        {
            var input = Guest(new HPPTransactionInput { Amount = 20m });
            // Without a billing address the create fails before any request is built. RawRequest
            // stays null, and the error text names NullReferenceException, so the failure is
            // reported in the result and not thrown.
            input.BillingAddress = null;
            var created = await _hpp.CreateTransactionAsync(input);

            Assert.False(created.IsSuccess);
            Assert.Null(created.RawRequest);
            Assert.Contains("NullReferenceException", created.ErrorMessage);
        }

        [Theory]
        [InlineData(true, FPTransactionStatus.Approved, 10)]
        [InlineData(false, FPTransactionStatus.Declined, 5)]
        public async Task GetTransaction_PrefersTheAuthResponseOverTheCapture(bool withAuth, FPTransactionStatus status, decimal amount)
        {
            // Builds a GetTransaction reply by hand. With withAuth, an accepted AuthResponse of 10
            // comes before a rejected CaptureResponse of 5; without it only the capture is
            // present. The expected results show which part is read: Approved with 10 when the
            // auth exists, Declined with 5 otherwise.
            var auth = withAuth ? "\"AuthResponse\":{\"FreewayResponse\":{\"Decision\":\"ACCEPT\",\"Amount\":10,\"FreewayRequestId\":\"A1\"}}," : "";
            var reply = "{" + auth + "\"CaptureResponse\":{\"FreewayResponse\":{\"Decision\":\"REJECT\",\"Amount\":5,\"FreewayRequestId\":\"C1\"}}}";
            // The listener is given one status and body for its reply and records the requests it
            // receives, so the path can be checked below.
            using var listener = new TestListener((200, reply));
            var hpp = new HPPService(Gateway.ConfigFor(listener.BaseUrl), true);
            var found = await hpp.GetTransactionAsync("X1");

            Assert.Equal(status, found.Data.Status);
            Assert.Equal(amount, found.Data.ApprovedAmount);
            // The service must post to this checkout-service path under the configured base URL.
            Assert.Equal("/CheckoutService/CheckoutService.svc/GetTransaction", listener.Requests[0].Path);
        }
    }
}
