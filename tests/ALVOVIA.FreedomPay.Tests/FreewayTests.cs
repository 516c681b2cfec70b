/*
 * Drives the Freeway service end to end against the in-process StandIn gateway that Gateway
 * starts. Each test checks both the parsed reply in Data and the XML that was sent, kept in
 * RawRequest. Most tests first run a MOTO sale through MotoSale and then pass its Token or
 * GatewayTransactionID to a follow-up call such as a token sale, capture, refund, void or
 * reversal, so the order of calls inside a test matters. The last three tests use a TestListener
 * or an unused port to get replies the gateway does not give. xUnit builds a new instance per
 * test, so each test gets its own gateway on a fresh port, which Dispose stops.
 */
using ALVOVIA.FreedomPay.Domain;
using ALVOVIA.FreedomPay.Interfaces;
using ALVOVIA.FreedomPay.Services;
using Xunit;

namespace ALVOVIA.FreedomPay.Tests
{
    public class FreewayTests : IDisposable
    {
        /// <summary>
        /// Started in the field initializer, so the gateway is already listening when the
        /// constructor builds the service from its Config.
        /// </summary>
        private readonly Gateway _gateway = new Gateway();
        private readonly IFreewayService _freeway;

        public FreewayTests()
        {
            // Config() with no HPC store id yields JSON with StoreId 1500000001 and an empty HPC
            // section; the DayEnd test looks for that store id in the request.
            _freeway = new FreewayService(_gateway.Config(), true);
        }

        /// <summary>
        /// Stops this test's gateway and frees its port once the test has run.
        /// </summary>
        public void Dispose() => _gateway.Dispose();

        /// <summary>
        /// Builds a sale with a fixed tax of 10, a fixed expiry and CVV, and CreateToken set, so
        /// every sale it makes should return a token. The reference becomes TransactionID, and
        /// later steps reuse it as the merchant reference.
        /// </summary>
        private Task<FPApiResponse<FWOutput>> MotoSale(string reference, decimal amount, string cardNo = "4111111111111111", FWHotelInfo hotel = null)
        {
            return _freeway.MakeMotoPaymentAsync(new FWSaleInput
            {
                TransactionID = reference,
                Amount = amount,
                TaxAmount = 10m,
                CreateToken = true,
                HotelData = hotel,
                Card = new FPCardInput { CardNo = cardNo, ExipryDate = new DateTime(2030, 2, 1), CvNumber = "123" }
            });
        }

        [Fact]
        public async Task MotoSale_WithToken_ReturnsTokenCardAndExpiry()
        {
            var sale = await MotoSale("F-100", 60.25m);

            Assert.True(sale.IsSuccess);
            Assert.Equal(FPTransactionStatus.Approved, sale.Data.Status);
            // The approved amount should equal the requested 60.25, with no tax added on top.
            Assert.Equal(60.25m, sale.Data.ApprovedAmount);
            Assert.False(string.IsNullOrWhiteSpace(sale.Data.GatewayTransactionID));
            Assert.StartsWith("T", sale.Data.Token);
            // The masked number keeps the first six and last four of the 16 digits and puts six X
            // characters between them.
            Assert.Equal("411111XXXXXX1111", sale.Data.Card.MaskedCardNo);
            Assert.Equal("Visa", sale.Data.Card.IssuerName);
            // The expiry is given as the first of a month and comes back as the last day of that
            // same month.
            Assert.Equal(new DateTime(2030, 2, 28), sale.Data.Card.ExpiryDate);
            Assert.Contains("<commerceIndicator>moto</commerceIndicator>", sale.RawRequest);
            Assert.Contains("<tokenCreateService run=\"true\">", sale.RawRequest);
        }

        [Fact]
        public async Task MotoSale_WithHotelData_SendsStayInsteadOfItems()
        {
            var hotel = new FWHotelInfo { CheckinOn = new DateTime(2026, 12, 1, 14, 0, 0), CheckoutOn = new DateTime(2026, 12, 4, 11, 0, 0), RoomRate = 90m, FolioNo = "FOLIO-7" };
            // 270 is three nights at the room rate of 90, and the approved amount should equal it.
            var sale = await MotoSale("F-101", 270m, hotel: hotel);

            Assert.Equal(FPTransactionStatus.Approved, sale.Data.Status);
            Assert.Equal(270m, sale.Data.ApprovedAmount);
            // The check-in and check-out clock times appear unchanged with a Z suffix, so no
            // time-zone shift is expected.
            Assert.Contains("<checkinDate>2026-12-01T14:00:00Z</checkinDate>", sale.RawRequest);
            Assert.Contains("<checkoutDate>2026-12-04T11:00:00Z</checkoutDate>", sale.RawRequest);
            // From check-in at 14:00 on the 1st to check-out at 11:00 on the 4th is 2 days 21
            // hours; the expected duration of 2 is the number of whole days in that span.
            Assert.Contains("<expectedDuration>2</expectedDuration>", sale.RawRequest);
            Assert.Contains("<folioNumber>FOLIO-7</folioNumber>", sale.RawRequest);
            // With hotel data the request carries the stay fields and no item list.
            Assert.DoesNotContain("<Items>", sale.RawRequest);
        }

        [Theory]
        [InlineData(TokenSaleTypes.Recurring, "recurring")]
        [InlineData(TokenSaleTypes.Unscheduled, "unscheduled")]
        public async Task TokenSale_ChargesTheStoredToken(TokenSaleTypes saleType, string commerceIndicator)
        {
            var sale = await MotoSale("F-110", 20m);
            // The token from the first sale is the only card data here; no GatewayTransactionID is
            // set.
            var tokenSale = await _freeway.MakeTokenSaleAsync(new FWTokenSaleInput(StoreTypes.Freeway)
            {
                TransactionID = "F-111",
                Amount = 35m,
                SaleType = saleType,
                Token = sale.Data.Token
            });

            Assert.Equal(FPTransactionStatus.Approved, tokenSale.Data.Status);
            Assert.Equal(35m, tokenSale.Data.ApprovedAmount);
            // Each sale gets its own gateway id, so the token sale must not reuse the first sale's
            // id.
            Assert.NotEqual(sale.Data.GatewayTransactionID, tokenSale.Data.GatewayTransactionID);
            // The token goes in the account number field, and the sale type picks the commerce
            // indicator given in InlineData.
            Assert.Contains($"<accountNumber>{sale.Data.Token}</accountNumber>", tokenSale.RawRequest);
            Assert.Contains($"<commerceIndicator>{commerceIndicator}</commerceIndicator>", tokenSale.RawRequest);
            // A capture service with run set means the token sale both authorizes and captures in
            // one request.
            Assert.Contains("<ccCaptureService run=\"true\"", tokenSale.RawRequest);
        }

        [Theory]
        [InlineData(TokenSaleTypes.DelayedCharge, "<commerceIndicator>delayed</commerceIndicator>")]
        [InlineData(TokenSaleTypes.NoShow, "<noShow>Y</noShow>")]
        public async Task TokenSale_LinkedToAnEarlierSale(TokenSaleTypes saleType, string marker)
        {
            var sale = await MotoSale("F-120", 100m);
            // Only the no-show case sends hotel data; the delayed charge passes null.
            var hotel = saleType == TokenSaleTypes.NoShow ? new FWHotelInfo { CheckinOn = new DateTime(2026, 12, 1), CheckoutOn = new DateTime(2026, 12, 2), RoomRate = 100m, FolioNo = "F9" } : null;
            // Linked sales name the earlier sale by its GatewayTransactionID and carry no token.
            var linked = await _freeway.MakeTokenSaleAsync(new FWTokenSaleInput(StoreTypes.Freeway)
            {
                TransactionID = "F-121",
                Amount = 100m,
                SaleType = saleType,
                GatewayTransactionID = sale.Data.GatewayTransactionID,
                HotelData = hotel
            });

            Assert.Equal(FPTransactionStatus.Approved, linked.Data.Status);
            Assert.Equal(100m, linked.Data.ApprovedAmount);
            Assert.Contains($"<orderRequestID>{sale.Data.GatewayTransactionID}</orderRequestID>", linked.RawRequest);
            // Both linked types share the link auth type and differ only by the marker from
            // InlineData.
            Assert.Contains("<authType>link</authType>", linked.RawRequest);
            Assert.Contains(marker, linked.RawRequest);
        }

        [Fact]
        public async Task TokenSale_InstallmentsThenCaptureOfTheLaterAuth()
        {
            var sale = await MotoSale("F-130", 10m);
            // Local builder for instalment number no of 3, each for 50 against the same token;
            // TransactionID becomes F-131, F-132 and so on.
            FWTokenSaleInput Installment(int no) => new FWTokenSaleInput(StoreTypes.Freeway)
            {
                TransactionID = "F-13" + no,
                Amount = 50m,
                SaleType = TokenSaleTypes.Installment,
                Installment = new InstallmentInfo { Total = 3, No = no },
                Token = sale.Data.Token
            };

            // The first instalment carries no card, as its branch says; the gateway asks for one.
            var first = await _freeway.MakeTokenSaleAsync(Installment(1));
            Assert.Contains("<commerceIndicator>moto</commerceIndicator>", first.RawRequest);
            Assert.Contains("<InstallmentNumber>1</InstallmentNumber>", first.RawRequest);
            Assert.DoesNotContain("<card>", first.RawRequest);
            // The test expects this decline with reason 101 and carries on with the second
            // instalment regardless.
            Assert.Equal(FPTransactionStatus.Declined, first.Data.Status);
            Assert.Equal("101", first.Data.ReasonCode);

            var second = await _freeway.MakeTokenSaleAsync(Installment(2));
            Assert.Equal(FPTransactionStatus.Approved, second.Data.Status);
            Assert.Contains("<InstallmentCount>3</InstallmentCount>", second.RawRequest);
            // With no capture service, the second instalment is an authorization only, which the
            // Capture call below settles.
            Assert.DoesNotContain("ccCaptureService", second.RawRequest);

            // The capture points at the second instalment's gateway id and needs no token.
            var capture = await _freeway.MakeTokenSaleAsync(new FWTokenSaleInput(StoreTypes.Freeway)
            {
                TransactionID = "F-139",
                Amount = 50m,
                SaleType = TokenSaleTypes.Capture,
                GatewayTransactionID = second.Data.GatewayTransactionID
            });
            Assert.Equal(FPTransactionStatus.Approved, capture.Data.Status);
            Assert.Equal(50m, capture.Data.ApprovedAmount);
            // The capture request must not authorize again; it only refers to the earlier
            // authorization.
            Assert.DoesNotContain("ccAuthService", capture.RawRequest);
            Assert.Contains($"<orderRequestID>{second.Data.GatewayTransactionID}</orderRequestID>", capture.RawRequest);
        }

        [Fact]
        public async Task TokenRefund_CreditsTheToken()
        {
            var sale = await MotoSale("F-140", 80m);
            // A partial credit of 30 against the 80 sale, sent with both the token and the sale's
            // gateway id.
            var refund = await _freeway.MakeTokenRefundAsync(new FWTokenRefundInput(StoreTypes.Freeway)
            {
                TransactionID = "F-141",
                Amount = 30m,
                Token = sale.Data.Token,
                GatewayTransactionID = sale.Data.GatewayTransactionID
            });

            Assert.Equal(FPTransactionStatus.Approved, refund.Data.Status);
            Assert.Equal(30m, refund.Data.ApprovedAmount);
            Assert.Contains("<ccCreditService run=\"true\"", refund.RawRequest);
            // The card type is sent as token, because the credit goes to the stored token and not
            // to a card number.
            Assert.Contains("<cardType>token</cardType>", refund.RawRequest);
        }

        [Theory]
        [InlineData("INV-9", null, "<invoiceNumber>INV-9</invoiceNumber>")]
        [InlineData(null, "FOLIO-9", "<folioNumber>FOLIO-9</folioNumber>")]
        public async Task Refund_ByInvoiceOrFolio(string invoiceNo, string folioNo, string marker)
        {
            var sale = await MotoSale("F-150", 80m);
            // Exactly one of InvoiceNo and FolioNo is set in each case, and the marker checks that
            // the one set is sent.
            var refund = await _freeway.MakeRefundAsync(new FWRefundInput(StoreTypes.Freeway)
            {
                TransactionID = "F-151",
                Amount = 80m,
                InvoiceNo = invoiceNo,
                FolioNo = folioNo,
                GatewayTransactionID = sale.Data.GatewayTransactionID
            });

            Assert.Equal(FPTransactionStatus.Approved, refund.Data.Status);
            Assert.Equal(80m, refund.Data.ApprovedAmount);
            Assert.Contains(marker, refund.RawRequest);
            // Unlike the sales, a refund is expected to send no tax total.
            Assert.DoesNotContain("taxTotal", refund.RawRequest);
        }

        [Fact]
        public async Task Void_CancelsTheSaleSoALaterRefundIsRefused()
        {
            var sale = await MotoSale("F-160", 45m);
            // The void reuses the sale's TransactionID F-160; only the gateway id links it to the
            // sale.
            var voided = await _freeway.MakeVoidAsync(new FWVoidInput(StoreTypes.Freeway) { TransactionID = "F-160", GatewayTransactionID = sale.Data.GatewayTransactionID });
            var refund = await _freeway.MakeRefundAsync(new FWRefundInput(StoreTypes.Freeway) { TransactionID = "F-161", Amount = 45m, GatewayTransactionID = sale.Data.GatewayTransactionID });

            Assert.Equal(FPTransactionStatus.Approved, voided.Data.Status);
            Assert.Contains("<voidService run=\"true\"", voided.RawRequest);
            Assert.Equal(FPTransactionStatus.Declined, refund.Data.Status);
            // The refund of a voided sale is refused with reason 247, the same code the reversal
            // test expects for a void after reversal.
            Assert.Equal("247", refund.Data.ReasonCode);
        }

        [Fact]
        public async Task DayEnd_SendsTheEndOfDayService()
        {
            var eod = await _freeway.DoDayEndAsync(new FWEODInput(StoreTypes.Freeway));

            Assert.Equal(FPTransactionStatus.Approved, eod.Data.Status);
            Assert.Contains("<eodService run=\"true\"", eod.RawRequest);
            // The store id comes from the JSON built by Gateway.Config.
            Assert.Contains("<storeId>1500000001</storeId>", eod.RawRequest);
        }

        [Fact]
        public async Task TimeoutReversal_ResendsTheEarlierRequestWithTheReversalService()
        {
            var hotel = new FWHotelInfo { CheckinOn = new DateTime(2026, 12, 1, 14, 0, 0), CheckoutOn = new DateTime(2026, 12, 2, 11, 0, 0), RoomRate = 75m, FolioNo = "F7" };
            var sale = await MotoSale("F-170", 75m, hotel: hotel);
            // ConvertTo parses the sent XML back into a request object, and the asserts check that
            // reference, total and check-in survive the round trip.
            var request = _freeway.ConvertTo(sale.RawRequest);
            Assert.Equal("F-170", request.MerchantReferenceCode);
            Assert.Equal(75m, request.PurchaseTotals.GrandTotalAmount);
            Assert.Equal(hotel.CheckinOn, request.HotelData.CheckinDate);

            // The reversal resends that parsed request, now carrying the reversal service; the
            // void below then shows the sale is no longer open.
            var reversal = await _freeway.DoTimeoutReversalAsync(request);
            var voided = await _freeway.MakeVoidAsync(new FWVoidInput(StoreTypes.Freeway) { TransactionID = "F-170", GatewayTransactionID = sale.Data.GatewayTransactionID });

            Assert.Equal(FPTransactionStatus.Approved, reversal.Data.Status);
            Assert.Contains("<torService run=\"true\"", reversal.RawRequest);
            Assert.Contains("<merchantReferenceCode>F-170</merchantReferenceCode>", reversal.RawRequest);
            Assert.Equal("247", voided.Data.ReasonCode);
        }

        [Fact]
        public async Task DeclinedCard_IsDeclinedWithTheGatewaysReason()
        {
            var sale = await MotoSale("F-180", 10m, cardNo: "4111111111111112");

            // IsSuccess reflects the exchange with the gateway, not its decision, so a decline
            // still counts as a success, with no card data.
            Assert.True(sale.IsSuccess);
            Assert.False(sale.Data.IsApproved);
            Assert.Equal(FPTransactionStatus.Declined, sale.Data.Status);
            Assert.Equal("231", sale.Data.ReasonCode);
            Assert.Null(sale.Data.Card);
        }

        [Fact]
        public async Task OtherDecision_IsAnError()
        {
            // A well-formed reply whose decision is neither an approval nor a decline.
            const string reply = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><SubmitResponse xmlns=\"http://freeway.freedompay.com/\"><SubmitResult><decision>FAILURE</decision><reasonCode>150</reasonCode></SubmitResult></SubmitResponse></soap:Body></soap:Envelope>";
            using var listener = new TestListener((200, reply));
            // The service is built on the listener's URL, so the gateway from the field is not
            // involved; the GatewayTransactionID is arbitrary.
            var sale = await new FreewayService(Gateway.ConfigFor(listener.BaseUrl), true).MakeVoidAsync(new FWVoidInput(StoreTypes.Freeway) { GatewayTransactionID = "X" });

            Assert.Equal(FPTransactionStatus.Error, sale.Data.Status);
            // The reason code is kept even when the status is Error.
            Assert.Equal("150", sale.Data.ReasonCode);
        }

        [Fact]
        public async Task UnparsableReply_IsSuccessWithNoData()
        {
            using var listener = new TestListener((200, "<html>maintenance</html>"));
            var sale = await new FreewayService(Gateway.ConfigFor(listener.BaseUrl), true).MakeVoidAsync(new FWVoidInput(StoreTypes.Freeway) { GatewayTransactionID = "X" });

            // A 200 reply that does not parse still counts as success; only Data is missing, and
            // the body stays in RawResponse.
            Assert.True(sale.IsSuccess);
            Assert.Null(sale.Data);
            Assert.Equal("<html>maintenance</html>", sale.RawResponse);
        }

        [Fact]
        public async Task UnreachableGateway_IsNotASuccess()
        {
            // FreePort returns a port that nothing then listens on, so the connection is refused.
            var config = Gateway.ConfigFor($"http://127.0.0.1:{Gateway.FreePort()}");
            var sale = await new FreewayService(config, true).DoDayEndAsync(new FWEODInput(StoreTypes.Freeway));

            Assert.False(sale.IsSuccess);
            Assert.Null(sale.Data);
            // The error message is expected to report the retry count.
            Assert.Contains("RetryCount : 1", sale.ErrorMessage);
        }
    }
}
