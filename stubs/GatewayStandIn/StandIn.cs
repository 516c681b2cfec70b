// Stand-in for the FreedomPay gateway (Freeway SOAP, HPC and HPP JSON) and the card terminal, so
// that the library's tests and example run on this machine. It is not the real service: it answers
// in the shapes the library parses and computes each reply from the request it gets.
using System.Net;
using System.Text;

namespace GatewayStandIn
{
    /// <summary>
    /// One HttpListener on a loopback prefix that plays the gateway and the terminal. Tokens and
    /// request IDs it issues are remembered, so later calls can refer to them.
    /// </summary>
    public partial class StandIn : IDisposable
    {
        /// <summary>
        /// The card the terminal "reads" when a request carries no card.
        /// </summary>
        public const string TerminalTestCard = "4111111111111111";
        public const string TerminalTestExpiry = "1230";

        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        /// <summary>
        /// Tokens and transactions live only in these in-memory dictionaries, so they are lost when
        /// the process stops, unlike tokens stored by a real gateway.
        /// </summary>
        private readonly Dictionary<string, Card> _tokens = new Dictionary<string, Card>();
        private readonly Dictionary<string, Txn> _transactions = new Dictionary<string, Txn>();

        public StandIn(string prefix)
        {
            Prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
            _listener.Prefixes.Add(Prefix);
        }

        public string Prefix { get; private set; }

        public void Start()
        {
            _listener.Start();
            Task.Run(ListenAsync);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => HandleAsync(context));
            }
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = await reader.ReadToEndAsync();

                var path = context.Request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
                Reply reply;
                lock (_lock)
                {
                    if (path == "")
                        reply = Reply.Xml(Terminal(body));
                    else if (path == "/freeway/service.asmx")
                        reply = Reply.Xml(Freeway(body));
                    else if (path.StartsWith("/api/v1.5/controls/init"))
                        reply = HpcInit(body);
                    else if (path.StartsWith("/api/v1.5/payments"))
                        reply = HpcPayment(path, body, context.Request.Headers["Authorization"]);
                    else if (path.StartsWith("/checkoutservice/checkoutservice.svc/"))
                        reply = Checkout(path.Substring("/checkoutservice/checkoutservice.svc/".Length), body);
                    else if (path.StartsWith("/checkout/"))
                        reply = CheckoutPage(path.Substring("/checkout/".Length), context.Request.HttpMethod, body);
                    else
                        reply = new Reply(404);
                }

                response.StatusCode = reply.Status;
                foreach (var header in reply.Headers)
                    response.Headers[header.Key] = header.Value;
                if (reply.Body != null)
                {
                    response.ContentType = reply.ContentType;
                    var bytes = Encoding.UTF8.GetBytes(reply.Body);
                    await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                }
            }
            catch (Exception e)
            {
                response.StatusCode = 400;
                var bytes = Encoding.UTF8.GetBytes(e.Message);
                await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            }
            finally
            {
                response.Close();
            }
        }

        private Txn Record(Card card, decimal amount, string reference)
        {
            // The approval code is a random six-digit number from 100000 to 999998, because Next
            // excludes its upper bound. A real gateway instead relays the code from the issuer's
            // authorization.
            var txn = new Txn { ID = NewID(), Card = card, Amount = amount, Reference = reference, ApprovalCode = Random.Shared.Next(100000, 999999).ToString() };
            _transactions[txn.ID] = txn;
            return txn;
        }

        private Txn Find(string requestID)
        {
            if (string.IsNullOrWhiteSpace(requestID)) return null;
            _transactions.TryGetValue(requestID, out Txn txn);
            return txn;
        }

        private Card FindToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            _tokens.TryGetValue(token, out Card card);
            return card;
        }

        private string IssueToken(Card card)
        {
            var token = "T" + NewID().Substring(0, 15);
            _tokens[token] = card;
            return token;
        }

        private static string NewID()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Luhn check of a card number: digits only, every second digit from the right doubled.
        /// </summary>
        public static bool IsValidCardNumber(string number)
        {
            if (string.IsNullOrWhiteSpace(number) || number.Length < 12 || !number.All(char.IsDigit)) return false;
            int sum = 0;
            for (int i = 0; i < number.Length; i++)
            {
                int digit = number[number.Length - 1 - i] - '0';
                if (i % 2 == 1)
                {
                    digit *= 2;
                    if (digit > 9) digit -= 9;
                }
                sum += digit;
            }
            return sum % 10 == 0;
        }

        public class Card
        {
            public string Number { get; set; }
            public int ExpiryMonth { get; set; }
            public int ExpiryYear { get; set; }
            public string Name { get; set; }

            public string Masked => Number.Substring(0, 6) + new string('X', Number.Length - 10) + Number.Substring(Number.Length - 4);

            /// <summary>
            /// The brand comes from the first digit alone, so every number starting with 3 is
            /// called Amex, while real issuer identification uses longer prefixes.
            /// </summary>
            public string Brand => Number[0] == '4' ? "Visa" : Number[0] == '5' ? "Mastercard" : Number[0] == '3' ? "Amex" : "Other";
        }

        public class Txn
        {
            public string ID { get; set; }
            public Card Card { get; set; }
            public decimal Amount { get; set; }
            public string Reference { get; set; }
            public string ApprovalCode { get; set; }
            public bool AuthorizedOnly { get; set; }
            public bool Voided { get; set; }
            public bool Offline { get; set; }
            public bool Settled { get; set; }
        }

        private class Reply
        {
            public Reply(int status, string body = null, string contentType = "text/plain")
            {
                Status = status;
                Body = body;
                ContentType = contentType;
            }

            public static Reply Xml(string body) => new Reply(200, body, "text/xml");
            public static Reply Json(string body) => new Reply(200, body, "application/json");

            public int Status { get; }
            public string Body { get; }
            public string ContentType { get; }
            public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();
        }
    }
}
