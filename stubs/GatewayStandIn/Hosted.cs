// Stand-in for the hosted payment control (HPC) and the hosted payment page (HPP) services, with
// its own checkout page; not the real gateway.
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;

namespace GatewayStandIn
{
    public partial class StandIn
    {
        private readonly Dictionary<string, Dictionary<string, Txn>> _sessions = new Dictionary<string, Dictionary<string, Txn>>();
        private readonly Dictionary<string, CheckoutInfo> _checkouts = new Dictionary<string, CheckoutInfo>();

        /// <summary>
        /// Opens a session: the body is the control (a card form) and the headers carry the session
        /// key and workflow ID that later payments use.
        /// </summary>
        private Reply HpcInit(string body)
        {
            var request = JsonNode.Parse(body);
            if (string.IsNullOrWhiteSpace((string)request["StoreId"]) || string.IsNullOrWhiteSpace((string)request["TerminalId"]))
                return new Reply(400, "StoreId and TerminalId are required");

            var sessionKey = NewID();
            _sessions[sessionKey] = new Dictionary<string, Txn>();
            var reply = new Reply(200, $"<form id=\"hpc\" data-payment-type=\"{request["PaymentType"]}\"><input name=\"CardNumber\"/><button>Pay</button></form>", "text/html");
            reply.Headers["session-key"] = sessionKey;
            reply.Headers["X-Workflow-Id"] = NewID();
            return reply;
        }

        /// <summary>
        /// Payments of an open session (Bearer session key). The payment key stands for the card the
        /// control took: the stand-in's control hands back the card number itself. A stored token
        /// in TokenInformation is charged instead when given.
        /// </summary>
        private Reply HpcPayment(string path, string body, string authorization)
        {
            var sessionKey = authorization?.StartsWith("Bearer ") == true ? authorization.Substring(7) : null;
            if (sessionKey == null || !_sessions.TryGetValue(sessionKey, out var payments))
                return new Reply(401);

            var request = JsonNode.Parse(body);
            var posSyncId = (string)request["PosSyncId"];
            if (path.EndsWith("/reverse") || path.EndsWith("/acknowledge"))
            {
                if (path.EndsWith("/reverse") && payments.TryGetValue(posSyncId ?? "", out var reversed)) reversed.Voided = true;
                return new Reply(204);
            }

            var message = request["RequestMessage"];
            var reference = (string)message?["merchantReferenceCode"];
            Card card;
            var token = (string)request["TokenInformation"]?["Token"];
            var paymentKey = (string)request["PaymentKey"];
            if (!string.IsNullOrWhiteSpace(token))
            {
                card = FindToken(token);
                if (card == null) return Reply.Json(HpcReply("REJECT", "431", NewID(), null));
            }
            else if (string.IsNullOrWhiteSpace(paymentKey))
                return Reply.Json(HpcReply("REJECT", "101", NewID(), null));
            else if (!IsValidCardNumber(paymentKey))
                return Reply.Json(HpcReply("REJECT", "231", NewID(), null));
            else
                card = new Card { Number = paymentKey, Name = (string)message?["card"]?["cardholderName"] };

            var amount = decimal.Parse(message?["purchaseTotals"]?["grandTotalAmount"]?.ToString() ?? "0", CultureInfo.InvariantCulture);
            var txn = Record(card, amount, reference);
            txn.AuthorizedOnly = message?["ccCaptureService"] == null;
            payments[posSyncId ?? txn.ID] = txn;

            var tokenInformation = message?["tokenCreateService"] == null ? null : new JsonObject
            {
                ["token"] = IssueToken(card),
                ["accountNumberMasked"] = card.Masked,
                ["cardType"] = "credit",
                ["brand"] = card.Brand
            };
            return Reply.Json(HpcReply("ACCEPT", "100", txn.ID, new JsonObject { ["authorizationCode"] = txn.ApprovalCode, ["amount"] = amount }, tokenInformation));
        }

        private static string HpcReply(string decision, string reasonCode, string requestID, JsonObject authReply, JsonObject tokenInformation = null)
        {
            return new JsonObject
            {
                ["FreewayResponse"] = new JsonObject
                {
                    ["decision"] = decision,
                    ["reasonCode"] = reasonCode,
                    ["requestID"] = requestID,
                    ["ccAuthReply"] = authReply,
                    ["tokenInformation"] = tokenInformation
                }
            }.ToJsonString();
        }

        /// <summary>
        /// The checkout service: create (with or without an amount), get, cancel.
        /// </summary>
        private Reply Checkout(string method, string body)
        {
            var request = JsonNode.Parse(body);
            if (string.IsNullOrWhiteSpace((string)request["StoreId"]) || string.IsNullOrWhiteSpace((string)request["TerminalId"]))
                return new Reply(400, "StoreId and TerminalId are required");

            if (method == "createtransaction" || method == "createverificationtransaction")
            {
                var checkout = new CheckoutInfo
                {
                    ID = NewID(),
                    Amount = request["TransactionTotal"] == null ? 0 : (decimal)request["TransactionTotal"],
                    Reference = (string)request["MerchantReferenceCode"],
                    RequestToken = (string)request["RequestToken"] == "true"
                };
                _checkouts[checkout.ID] = checkout;
                return Reply.Json(new JsonObject { ["CheckoutUrl"] = Prefix + "checkout/" + checkout.ID, ["TransactionId"] = checkout.ID }.ToJsonString());
            }

            if (!_checkouts.TryGetValue((string)request["ID"] ?? "", out var found))
                return new Reply(404);
            if (method == "canceltransaction")
            {
                if (found.Payment != null) return new Reply(409, "The transaction is already paid");
                found.Cancelled = true;
                return new Reply(200);
            }
            if (method != "gettransaction")
                return new Reply(404);

            var reply = new JsonObject { ["MerchantReferenceCode"] = found.Reference };
            if (found.Payment != null)
            {
                var card = found.Payment.Card;
                reply["ReasonCode"] = found.ReasonCode;
                reply["AuthResponse"] = new JsonObject
                {
                    ["FreewayResponse"] = new JsonObject
                    {
                        ["Decision"] = found.ReasonCode == "100" ? "ACCEPT" : "REJECT",
                        ["FreewayRequestId"] = found.Payment.ID,
                        ["Amount"] = found.ReasonCode == "100" ? found.Amount : 0,
                        ["AuthorizationCode"] = found.ReasonCode == "100" ? found.Payment.ApprovalCode : null
                    }
                };
                reply["TokenInformation"] = found.Token == null ? null : new JsonObject { ["Token"] = found.Token };
                reply["MaskedCardNumber"] = card.Number.Length >= 10 ? card.Masked : card.Number;
                reply["NameOnCard"] = card.Name;
                reply["CardIssuer"] = card.Brand;
                reply["DynExpMonth"] = card.ExpiryMonth;
                reply["DynExpYear"] = card.ExpiryYear;
            }
            return Reply.Json(reply.ToJsonString());
        }

        /// <summary>
        /// The page a CheckoutUrl points at: GET shows the card form, POST takes it as the
        /// customer's browser sends it (form fields CardNumber, ExpirationMonth, ExpirationYear,
        /// NameOnCard) and records the payment.
        /// </summary>
        private Reply CheckoutPage(string id, string httpMethod, string body)
        {
            if (!_checkouts.TryGetValue(id, out var checkout))
                return new Reply(404);
            if (checkout.Cancelled || checkout.Payment != null)
                return new Reply(409, "This checkout is closed");
            if (httpMethod != "POST")
                return new Reply(200, $"<form method=\"post\"><p>Amount {checkout.Amount:F2}</p><input name=\"CardNumber\"/><input name=\"ExpirationMonth\"/><input name=\"ExpirationYear\"/><input name=\"NameOnCard\"/><button>Pay</button></form>", "text/html");

            var form = body.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
                .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "");
            form.TryGetValue("CardNumber", out var number);
            form.TryGetValue("ExpirationMonth", out var month);
            form.TryGetValue("ExpirationYear", out var year);
            form.TryGetValue("NameOnCard", out var name);
            if (string.IsNullOrWhiteSpace(number))
                return new Reply(400, "CardNumber is required");

            var card = new Card { Number = number, ExpiryMonth = int.Parse(month ?? "0"), ExpiryYear = int.Parse(year ?? "0"), Name = name };
            // Only the Luhn check decides the outcome. The expiry fields are parsed but never
            // checked, and any amount is approved, whereas a real payment is authorized or
            // declined by the card issuer.
            checkout.ReasonCode = IsValidCardNumber(number) ? "100" : "231";
            checkout.Payment = Record(card, checkout.Amount, checkout.Reference);
            checkout.Payment.Voided = checkout.ReasonCode != "100";
            if (checkout.ReasonCode == "100" && checkout.RequestToken) checkout.Token = IssueToken(card);
            return new Reply(200, checkout.ReasonCode == "100" ? "<p>Payment approved</p>" : "<p>Payment declined</p>", "text/html");
        }

        private class CheckoutInfo
        {
            public string ID { get; set; }
            public decimal Amount { get; set; }
            public string Reference { get; set; }
            public bool RequestToken { get; set; }
            public bool Cancelled { get; set; }
            public string ReasonCode { get; set; }
            public string Token { get; set; }
            public Txn Payment { get; set; }
        }
    }
}
