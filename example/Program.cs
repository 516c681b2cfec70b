/*
 * Builds one JSON configuration string from the base address and passes it to all four services.
 * The POS service also gets the address's host and port. Each call is awaited in turn and its
 * result printed. The HPP part depends on order: create the transaction, post card fields to its
 * CheckoutUrl as a customer's browser would, then read the transaction back.
 */
using ALVOVIA.FreedomPay.Domain;
using ALVOVIA.FreedomPay.Services;

// Runs one job of each service against the gateway stand-in and prints what came back.
// Argument: the stand-in's address, e.g. http://127.0.0.1:5080/
var baseUrl = (args.Length > 0 ? args[0] : "http://127.0.0.1:5080/").TrimEnd('/');
// In this interpolated verbatim string, doubled braces give literal braces and doubled quotes give
// quotes. The trailing slash trimmed above keeps each joined URL free of a double slash.
var config = $@"{{""StoreId"":""1500000001"",""TerminalId"":""2500000001"",""ESKey"":""ES1"",
    ""FreewayUrl"":""{baseUrl}/Freeway/Service.asmx"",""HPCUrl"":""{baseUrl}"",
    ""HPPUrl"":""{baseUrl}/CheckoutService/CheckoutService.svc""}}";

// The null-conditional reads let a result with null Data print empty fields instead of throwing.
void Print(string job, FPTransactionOutputBase data) =>
    Console.WriteLine($"{job}: {data?.Status} {data?.ApprovedAmount:F2} id={data?.GatewayTransactionID} token={data?.Token} card={data?.Card?.MaskedCardNo}");

var freeway = new FreewayService(config, true);
var moto = await freeway.MakeMotoPaymentAsync(new FWSaleInput
{
    TransactionID = "EX-1001",
    Amount = 125.50m,
    TaxAmount = 20.92m,
    CreateToken = true,
    Card = new FPCardInput { CardNo = "4111111111111111", ExipryDate = new DateTime(2030, 12, 1), CvNumber = "123" }
});
Print("Freeway MOTO sale", moto.Data);

var hpc = new HPCService(config, true);
var init = await hpc.InitAsync(new HPCInitInput
{
    Amount = 80m,
    PaymentType = HPCPaymentTypes.Card,
    RequestType = HPCRequestTypes.CardPayment,
    Currency = new CurrencyInfo { AlphabeticCode = "GBP", NumericCode = "826" },
    TransactionID = "EX-1002"
});
Console.WriteLine($"HPC init: success={init.IsSuccess} session={init.Data.SessionKey} workflow={init.Data.ContextID} posSyncId={init.Data.PosSyncId}");

var hpp = new HPPService(config, true);
var created = await hpp.CreateTransactionAsync(new HPPTransactionInput
{
    TransactionID = "EX-1003",
    Amount = 240m,
    FirstName = "Ada",
    LastName = "Lovelace",
    Email = "ada@example.com",
    MobilePhone = "07700900000",
    BillingAddress = new FPAddressInfo { Address1 = "1 Main Street", City = "London", CountryCode = "GB", PostalCode = "SW1A 1AA" }
});
Console.WriteLine($"HPP create: checkout={created.Data?.CheckoutUrl}");
using (var browser = new HttpClient())
{
    // Posts the fields the checkout page reads. This has to happen before the GetTransactionAsync
    // call below, so that the transaction has a payment to report.
    await browser.PostAsync(created.Data.CheckoutUrl, new FormUrlEncodedContent(new Dictionary<string, string>
    {
        ["CardNumber"] = "5555555555554444", ["ExpirationMonth"] = "08", ["ExpirationYear"] = "29", ["NameOnCard"] = "Ada Lovelace"
    }));
}
var paid = await hpp.GetTransactionAsync(created.Data.TransactionId);
Print("HPP get", paid.Data);

// Authority gives host and port only, without scheme or path.
var pos = new POSService(config, 1, new Uri(baseUrl).Authority);
var sale = await pos.SaleAsync(new POSSaleInput { TransactionID = "EX-1004", InvoiceNo = "INV-1004", Amount = 42.10m });
Print("POS sale", sale.Data);
var receipt = new ReceiptInfo { MerchantName = "Sample Hotel", TransactionOn = DateTime.Now, TransactionType = ReceiptInfo.TransactionTypes.Sale };
pos.FillReceiptInfo(sale.RawResponse, receipt);
var html = pos.GetHtmlReceipt(receipt, ReceiptTypes.Both);
Console.WriteLine(html.CustomerCopy);
Console.WriteLine(html.MerchantCopy);
