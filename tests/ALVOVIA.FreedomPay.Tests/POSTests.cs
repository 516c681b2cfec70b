/*
 * Drives the point-of-sale service through its request types: sale variants, auth and capture,
 * preauth with top-up and completion, refunds, voids, cancel, end of day, offline mode and
 * receipts. The terminal is the per-test Gateway's Address, on lane 3. Each test checks the parsed
 * outcome in Data and the XML the service sent in RawRequest. Chained tests pass the
 * GatewayTransactionID or Token from one call into the next, so call order inside a test matters.
 * The Gateway is fresh for each test instance, so a voided sale or offline mode does not carry
 * over between tests. Tests of decision mapping, timeouts, retries and auto-cancel point a
 * one-lane service at a TestListener that replies with queued status/body pairs and records each
 * request.
 */
using ALVOVIA.FreedomPay.Domain;
using ALVOVIA.FreedomPay.Interfaces;
using ALVOVIA.FreedomPay.Services;
using Xunit;

namespace ALVOVIA.FreedomPay.Tests
{
    public class POSTests : IDisposable
    {
        private readonly Gateway _gateway = new Gateway();
        private readonly IPOSService _pos;

        public POSTests()
        {
            // Lane 3 shows up as <LaneId>3</LaneId> in card-present requests; the terminal is
            // reached at the Gateway's Address.
            _pos = new POSService(_gateway.Config(), 3, _gateway.Address);
        }

        public void Dispose() => _gateway.Dispose();

        /// <summary>
        /// Builds a sale with the given reference, invoice "INV-" plus that reference, and the
        /// amount. The optional callback changes the input before it is sent, for example to switch
        /// the transaction type or ask for a token.
        /// </summary>
        private Task<FPApiResponse<POSTransactionOutput>> Sale(string reference, decimal amount, Action<POSSaleInput> change = null)
        {
            var input = new POSSaleInput { TransactionID = reference, InvoiceNo = "INV-" + reference, Amount = amount };
            change?.Invoke(input);
            return _pos.SaleAsync(input);
        }

        private static IPOSService TerminalAt(TestListener listener) => new POSService(Gateway.ConfigFor(listener.BaseUrl), 1, $"127.0.0.1:{listener.Port}");

        /// <summary>
        /// A minimal terminal XML reply with a fixed RequestId "R1" and ApprovedAmount 9.99; only
        /// the decision, reason and error codes change per test. "R1" is what Decision_MapsToStatus
        /// expects back as GatewayTransactionID.
        /// </summary>
        private static string Response(string decision, string reasonCode, string errorCode = "") =>
            $"<POSResponse><RequestId>R1</RequestId><Decision>{decision}</Decision><ReasonCode>{reasonCode}</ReasonCode><ErrorCode>{errorCode}</ErrorCode><ApprovedAmount>9.99</ApprovedAmount></POSResponse>";

        [Fact]
        public async Task Sale_CardPresentReadsTheCardAtTheTerminal()
        {
            // CreateToken must add TokenType 6 to the request and return a token that starts with
            // "T".
            var sale = await Sale("S-1", 42.10m, input => input.CreateToken = true);

            Assert.True(sale.IsSuccess, sale.ErrorMessage);
            Assert.Equal(FPTransactionStatus.Approved, sale.Data.Status);
            Assert.Equal(42.10m, sale.Data.ApprovedAmount);
            Assert.False(string.IsNullOrWhiteSpace(sale.Data.GatewayTransactionID));
            Assert.StartsWith("T", sale.Data.Token);
            Assert.Equal("411111XXXXXX1111", sale.Data.Card.MaskedCardNo);
            // The expiry is expected as the last day of its month, 31 December 2030 here, and the
            // receipt text must include the card's AID line.
            Assert.Equal(new DateTime(2030, 12, 31), sale.Data.Card.ExpiryDate);
            Assert.Contains("AID: A0000000031010", sale.Data.ReceiptText);
            Assert.Contains("<LaneId>3</LaneId>", sale.RawRequest);
            Assert.Contains("<RequestType>Sale</RequestType>", sale.RawRequest);
            Assert.Contains("<TokenType>6</TokenType>", sale.RawRequest);
        }

        [Fact]
        public async Task Sale_KeyedCardNotPresentAndToken()
        {
            // These three sales run in order: a keyed sale, a card-not-present sale that asks for
            // a token, then a token sale that reuses the second sale's token. The last one depends
            // on the second having succeeded.
            var keyed = await Sale("S-2", 10m, input => input.TransactionType = SaleTransactionTypes.Keyed);
            var notPresent = await Sale("S-3", 11m, input =>
            {
                input.TransactionType = SaleTransactionTypes.CardNotPresent;
                input.CardNo = "5555555555554444";
                input.ExipryDate = new DateTime(2029, 8, 1);
                input.CreateToken = true;
            });
            var byToken = await Sale("S-4", 12m, input =>
            {
                input.TransactionType = SaleTransactionTypes.Token;
                input.Token = notPresent.Data.Token;
            });

            Assert.Contains("<EntryMode>keyed</EntryMode>", keyed.RawRequest);
            Assert.Equal("keyed", keyed.Data.Result.EntryMode);
            Assert.Equal(FPTransactionStatus.Approved, notPresent.Data.Status);
            Assert.Contains("<CardNumber>5555555555554444</CardNumber>", notPresent.RawRequest);
            // ExipryDate 1 August 2029 must be sent as MMyy, "0829", and read back as 31 August
            // 2029.
            Assert.Contains("<ExpiryDate>0829</ExpiryDate>", notPresent.RawRequest);
            Assert.Equal(new DateTime(2029, 8, 31), notPresent.Data.Card.ExpiryDate);
            Assert.Equal(FPTransactionStatus.Approved, byToken.Data.Status);
            Assert.Equal(12m, byToken.Data.ApprovedAmount);
            Assert.Equal("555555XXXXXX4444", byToken.Data.Card.MaskedCardNo);
            Assert.Contains("<CardType>token</CardType>", byToken.RawRequest);
            // The token sale returns the masked number of the card behind the token. Unlike
            // card-present sales, it carries no LaneId.
            Assert.DoesNotContain("<LaneId>", byToken.RawRequest);
        }

        [Fact]
        public async Task AuthorizationThenCapture()
        {
            var auth = await _pos.AuthorizationAsync(new POSAuthInput { TransactionID = "S-10", Amount = 70m });
            // Captures 65 of a 70 authorization. The capture points at the auth by putting its
            // GatewayTransactionID in RequestId, and its approved amount is the 65 captured.
            var capture = await _pos.CaptureAsync(new POSCaptureInput { TransactionID = "S-10", Amount = 65m, GatewayTransactionID = auth.Data.GatewayTransactionID });

            Assert.Equal(FPTransactionStatus.Approved, auth.Data.Status);
            Assert.Contains("<RequestType>Auth</RequestType>", auth.RawRequest);
            Assert.Equal(FPTransactionStatus.Approved, capture.Data.Status);
            Assert.Equal(65m, capture.Data.ApprovedAmount);
            Assert.Contains("<RequestType>Capture</RequestType>", capture.RawRequest);
            Assert.Contains($"<RequestId>{auth.Data.GatewayTransactionID}</RequestId>", capture.RawRequest);
        }

        [Fact]
        public async Task Preauthorization_TopupThenCompletion()
        {
            var preauth = await _pos.PreauthorizationAsync(new POSPreauthInput { TransactionID = "S-20", Amount = 100m });
            // The top-up is sent as another Auth that points at the preauth's id and keeps that
            // same GatewayTransactionID. The completion then captures 150, which is the 100
            // preauth plus the 50 top-up.
            var topup = await _pos.PreauthorizationTopupAsync(new POSPreauthTopupInput { TransactionID = "S-20", Amount = 50m, GatewayTransactionID = preauth.Data.GatewayTransactionID });
            var completion = await _pos.PreauthorizationSaleAsync(new POSPreauthSaleInput { TransactionID = "S-20", Amount = 150m, GatewayTransactionID = preauth.Data.GatewayTransactionID });

            Assert.Equal(FPTransactionStatus.Approved, preauth.Data.Status);
            Assert.Equal(100m, preauth.Data.ApprovedAmount);
            Assert.Equal(FPTransactionStatus.Approved, topup.Data.Status);
            Assert.Equal(50m, topup.Data.ApprovedAmount);
            Assert.Contains("<RequestType>Auth</RequestType>", topup.RawRequest);
            Assert.Contains($"<RequestId>{preauth.Data.GatewayTransactionID}</RequestId>", topup.RawRequest);
            Assert.Equal(preauth.Data.GatewayTransactionID, topup.Data.GatewayTransactionID);
            Assert.Equal(FPTransactionStatus.Approved, completion.Data.Status);
            Assert.Equal(150m, completion.Data.ApprovedAmount);
            Assert.Contains("<RequestType>Capture</RequestType>", completion.RawRequest);
            Assert.Contains($"<RequestId>{preauth.Data.GatewayTransactionID}</RequestId>", completion.RawRequest);
        }

        [Fact]
        public async Task Refund_OfAnEarlierSale()
        {
            var sale = await Sale("S-30", 25m);
            // Refunds by gateway transaction id. RequestId carries the sale's id, the card's
            // masked number comes back from that sale, and no LaneId is sent.
            var refund = await _pos.RefundAsync(new POSRefundInput { TransactionID = "S-31", Amount = 25m, TransactionType = TransactionTypes.GatewayTransactionID, GatewayTransactionID = sale.Data.GatewayTransactionID });

            Assert.Equal(FPTransactionStatus.Approved, refund.Data.Status);
            Assert.Equal(25m, refund.Data.ApprovedAmount);
            Assert.Equal("411111XXXXXX1111", refund.Data.Card.MaskedCardNo);
            Assert.Contains("<RequestType>Refund</RequestType>", refund.RawRequest);
            Assert.Contains($"<RequestId>{sale.Data.GatewayTransactionID}</RequestId>", refund.RawRequest);
            Assert.DoesNotContain("<LaneId>", refund.RawRequest);
        }

        [Fact]
        public async Task TokenSaleAndTokenRefund()
        {
            var first = await _pos.TokenSaleAsync(new TokenSaleInput { TransactionID = "S-40", Amount = 30m });
            // A recurring sale on a stored token: the token goes into CardNumber, expiry 1
            // December 2030 is sent as "1230", and Recurring is true.
            var recurring = await _pos.TokenSaleAsync(new TokenSaleInput { TransactionID = "S-41", Amount = 30m, SaleType = TokenSaleTypes.Recurring, Token = first.Data.Token, ExipryDate = new DateTime(2030, 12, 1) });
            // A partial refund of 15 against the same token, sent as a Refund with CardType token.
            var refund = await _pos.TokenRefundAsync(new POSTokenRefundInput { TransactionID = "S-42", Amount = 15m, Token = first.Data.Token });

            Assert.Equal(FPTransactionStatus.Approved, first.Data.Status);
            Assert.StartsWith("T", first.Data.Token);
            Assert.Equal(FPTransactionStatus.Approved, recurring.Data.Status);
            Assert.Contains("<Recurring>true</Recurring>", recurring.RawRequest);
            Assert.Contains($"<CardNumber>{first.Data.Token}</CardNumber>", recurring.RawRequest);
            Assert.Contains("<ExpiryDate>1230</ExpiryDate>", recurring.RawRequest);
            Assert.Equal(FPTransactionStatus.Approved, refund.Data.Status);
            Assert.Equal(15m, refund.Data.ApprovedAmount);
            Assert.Contains("<RequestType>Refund</RequestType>", refund.RawRequest);
            Assert.Contains("<CardType>token</CardType>", refund.RawRequest);
        }

        [Fact]
        public async Task Void_OnlyOnce()
        {
            var sale = await Sale("S-50", 19m);
            var voided = await _pos.VoidTransactionAsync(new POSVoidInput { TransactionID = "S-50", Amount = 19m, GatewayTransactionID = sale.Data.GatewayTransactionID });
            // Voiding the same sale twice: the first void is approved for 19, and the second must
            // be declined with reason "247".
            var again = await _pos.VoidTransactionAsync(new POSVoidInput { TransactionID = "S-50", Amount = 19m, GatewayTransactionID = sale.Data.GatewayTransactionID });

            Assert.Equal(FPTransactionStatus.Approved, voided.Data.Status);
            Assert.Equal(19m, voided.Data.ApprovedAmount);
            Assert.Contains("<RequestType>Void</RequestType>", voided.RawRequest);
            Assert.Equal(FPTransactionStatus.Declined, again.Data.Status);
            Assert.Equal("247", again.Data.ReasonCode);
        }

        [Fact]
        public async Task Cancel_TheRequestWithTheSameReference()
        {
            await Sale("S-60", 5m);
            // The cancel names the earlier request by its MerchantReferenceCode and type, plus the
            // store and terminal, rather than by a gateway id.
            var cancel = await _pos.CancelPOSRequestAsync(new POSService.POSRequest { RequestType = POSService.POSRequestTypes.Sale, MerchantReferenceCode = "S-60", StoreId = "1500000001", TerminalId = "2500000001" });

            Assert.Equal(FPTransactionStatus.Approved, cancel.Data.Status);
            Assert.Equal("Cancelled", cancel.Data.Message);
            Assert.Contains("<RequestType>Cancel</RequestType>", cancel.RawRequest);
            Assert.Contains("<MerchantReferenceCode>S-60</MerchantReferenceCode>", cancel.RawRequest);
        }

        [Fact]
        public async Task EndOfDay_SettlesTheDaysTransactions()
        {
            await Sale("S-70", 5m);
            await Sale("S-71", 6m);
            // Two sales come first, so the end-of-day message must count them: "2 transactions
            // settled".
            var eod = await _pos.EndOfDayAsync(new POSEndOfDayInput { TransactionID = "EOD-1" });

            Assert.Equal(FPTransactionStatus.Approved, eod.Data.Status);
            Assert.Equal("2 transactions settled", eod.Data.Message);
            Assert.Contains("<RequestType>EodSettlement</RequestType>", eod.RawRequest);
        }

        [Fact]
        public async Task Offline_SaleIsAcceptedAndReplayedWhenBackOnline()
        {
            // Offline sequence: go offline, then the sale is approved with reason "3021", which
            // the error-code table below describes as "Offline Accept". Its replay status reads
            // "Pending" until the service goes back online, then "Replayed".
            var offline = await _pos.ChangeOfflineStatusAsync(new POSChangeOfflineStatusInput { Offline = true });
            var sale = await Sale("S-80", 8m);
            var pending = await _pos.GetOfflineTransactionStatusAsync(new POSOfflineStatusInput { GatewayTransactionID = sale.Data.GatewayTransactionID });
            var online = await _pos.ChangeOfflineStatusAsync(new POSChangeOfflineStatusInput { Offline = false });
            var replayed = await _pos.GetOfflineTransactionStatusAsync(new POSOfflineStatusInput { GatewayTransactionID = sale.Data.GatewayTransactionID });

            Assert.Contains("<RequestType>GoOffline</RequestType>", offline.RawRequest);
            Assert.Equal(FPTransactionStatus.Approved, sale.Data.Status);
            Assert.Equal("3021", sale.Data.ReasonCode);
            Assert.Equal("Pending", pending.Data.Message);
            Assert.Contains("<RequestType>GetReplayStatus</RequestType>", pending.RawRequest);
            Assert.Contains("<RequestType>GoOnline</RequestType>", online.RawRequest);
            Assert.Equal("Replayed", replayed.Data.Message);
        }

        [Fact]
        public async Task Receipt_FromTheSaleResponse()
        {
            var sale = await Sale("S-90", 42.10m);
            var receipt = new ReceiptInfo { MerchantName = "Sample Hotel", TransactionOn = new DateTime(2026, 12, 13, 14, 5, 0) };
            // FillReceiptInfo parses the raw terminal XML into the receipt, and GetHtmlReceipt
            // renders it. Both fills both copies; CustomerCopy leaves MerchantCopy null and gives
            // the same customer text.
            _pos.FillReceiptInfo(sale.RawResponse, receipt);
            var both = _pos.GetHtmlReceipt(receipt, ReceiptTypes.Both);
            var customerOnly = _pos.GetHtmlReceipt(receipt, ReceiptTypes.CustomerCopy);

            Assert.Contains("Chip - Contact", both.CustomerCopy);
            Assert.Contains("************1111", both.CustomerCopy);
            Assert.Contains("REC#: S-90", both.CustomerCopy);
            Assert.Contains($"AP CODE: {sale.Data.ApprovalCode}", both.CustomerCopy);
            Assert.Contains("Total: GBP £ 42.10", both.CustomerCopy);
            Assert.Contains("Customer Copy", both.CustomerCopy);
            Assert.Contains("TVR: 0000000000", both.CustomerCopy);
            Assert.Contains("VERIFIED BY PIN", both.MerchantCopy);
            Assert.Contains("Merchant Copy", both.MerchantCopy);
            // The TVR line appears only on the customer copy, while the merchant copy carries the
            // PIN verification line.
            Assert.DoesNotContain("TVR:", both.MerchantCopy);
            Assert.Equal(both.CustomerCopy, customerOnly.CustomerCopy);
            Assert.Null(customerOnly.MerchantCopy);
        }

        [Theory]
        [InlineData("icc", "100", "Chip - Contact", "Mode: Issuer", "Please authorise my account")]
        [InlineData("ricc", "3021", "Chip - Contactless", "Mode: Card", "Please authorise my account")]
        [InlineData("fswipe", "204", "Fallback Swiped", "Mode: Card", "Transaction Declined")]
        public void Receipt_EntryModeAndApproval(string entryMode, string reasonCode, string entryText, string modeText, string outcome)
        {
            // Hand-built reply; the masked number 541333XXXXXX0011 must become twelve asterisks
            // plus the last four digits.
            var response = $"<POSResponse><Decision>A</Decision><ReasonCode>{reasonCode}</ReasonCode><EntryMode>{entryMode}</EntryMode><MaskedCardNumber>541333XXXXXX0011</MaskedCardNumber><ApprovedAmount>5</ApprovedAmount></POSResponse>";
            var receipt = new ReceiptInfo();
            _pos.FillReceiptInfo(response, receipt);
            var html = _pos.GetHtmlReceipt(receipt, ReceiptTypes.CustomerCopy).CustomerCopy;

            Assert.Equal("************0011", receipt.CardNo);
            Assert.Contains(entryText, html);
            Assert.Contains(modeText, html);
            // From the data rows: icc with 100 gives "Chip - Contact" and "Mode: Issuer". ricc
            // with 3021 gives "Chip - Contactless" and "Mode: Card". fswipe with 204 gives
            // "Fallback Swiped" and "Transaction Declined", even though Decision is "A".
            Assert.Contains(outcome, html);
        }

        [Theory]
        [InlineData("A", FPTransactionStatus.Approved)]
        [InlineData("r", FPTransactionStatus.Declined)]
        [InlineData("X", FPTransactionStatus.Error)]
        public async Task Decision_MapsToStatus(string decision, FPTransactionStatus status)
        {
            // The decision letter is mapped to a status. "A" means Approved, lowercase "r" means
            // Declined (so matching ignores case), and anything else such as "X" means Error.
            // IsApproved is true only for Approved.
            using var listener = new TestListener((200, Response(decision, "100")));
            var sale = await TerminalAt(listener).SaleAsync(new POSSaleInput { Amount = 9.99m });

            Assert.Equal(status, sale.Data.Status);
            Assert.Equal(status == FPTransactionStatus.Approved, sale.Data.IsApproved);
            Assert.Equal("R1", sale.Data.GatewayTransactionID);
        }

        [Fact]
        public async Task DeclinedKeyedCard_IsDeclined()
        {
            var sale = await Sale("S-95", 10m, input =>
            {
                input.TransactionType = SaleTransactionTypes.CardNotPresent;
                // A keyed card ending in 1112 must be declined with reason "231".
                input.CardNo = "4111111111111112";
                input.ExipryDate = new DateTime(2029, 1, 1);
            });

            Assert.Equal(FPTransactionStatus.Declined, sale.Data.Status);
            Assert.Equal("231", sale.Data.ReasonCode);
        }

        [Theory]
        [InlineData(0, true, new[] { "Sale", "Cancel" })]
        [InlineData(200, true, new[] { "Sale", "Cancel" })]
        [InlineData(0, false, new[] { "Sale" })]
        public async Task AutoCancel_OnTimeoutOrTerminalError(int status, bool autoCancel, string[] requestTypes)
        {
            // The listener queues a rejection with error 3034 first, then an approval. A status of
            // 0 must end as a timeout. With AutoTimeoutCancel, a Cancel follows after both the
            // timeout and the 200/3034 rejection, and the queued approval becomes CancelData.
            // Without it, only the Sale is sent and CancelData stays null.
            using var listener = new TestListener((status, Response("R", "3034", "3034")), (200, Response("A", "100")));
            var sale = await TerminalAt(listener).SaleAsync(new POSSaleInput { TransactionID = "S-99", Amount = 9.99m, Timeout = 1, AutoTimeoutCancel = autoCancel });

            Assert.Equal(status == 0, sale.IsTimeout);
            // Reads the RequestType element from each recorded body, in the order the requests
            // arrived.
            Assert.Equal(requestTypes, listener.Requests.Select(r => System.Xml.Linq.XElement.Parse(r.Body).Element("RequestType").Value).ToArray());
            Assert.Equal(autoCancel, sale.CancelData != null);
            if (autoCancel) Assert.Equal(FPTransactionStatus.Approved, sale.CancelData.Data.Status);
        }

        [Fact]
        public async Task FailingStatus_IsNotSentAgain()
        {
            // A 500 reply is not retried: only one request is recorded although an approval is
            // queued. The result keeps status 500, and the error message reports "RetryCount : 1".
            using var listener = new TestListener((500, "busy"), (200, Response("A", "100")));
            var sale = await TerminalAt(listener).SaleAsync(new POSSaleInput { Amount = 1m });

            Assert.False(sale.IsSuccess);
            Assert.Equal(500, sale.StatusCode);
            Assert.Single(listener.Requests);
            Assert.Contains("RetryCount : 1", sale.ErrorMessage);
        }

        [Theory]
        [InlineData("127.0.0.1", "http://127.0.0.1:80")]
        [InlineData("[::1]:1011", "http://[::1]:1011")]
        public async Task TerminalAddress_WithoutPortOrIPv6(string address, string url)
        {
            // An address without a port must default to port 80, and a bracketed IPv6 address
            // keeps its port. The error text must not name UriFormatException.
            var sale = await new POSService(_gateway.Config(), 1, address).SaleAsync(new POSSaleInput { Amount = 1m });

            Assert.Equal(url, sale.Url);
            Assert.DoesNotContain("UriFormatException", sale.ErrorMessage);
        }

        [Fact]
        public void ErrorCodes_GetReason()
        {
            Assert.Equal("Insufficient funds", FreewayErrorCodes.GetReason(204).Description);
            // GetReason takes an int or a string. The string is trimmed and returns the same
            // instance as the int lookup, and a blank or unknown code gives null.
            Assert.Same(FreewayErrorCodes.GetReason(204), FreewayErrorCodes.GetReason(" 204 "));
            Assert.Null(FreewayErrorCodes.GetReason(" "));
            Assert.Null(FreewayErrorCodes.GetReason(999));
            Assert.Equal("Offline Accept", FreewayErrorCodes.GetReason("3021").Description);
            Assert.Equal("Check Ach Selection Required", FreewayErrorCodes.GetReason(5102).Description);
        }
    }
}
