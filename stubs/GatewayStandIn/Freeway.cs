// Stand-in for the Freeway SOAP service (POST /Freeway/Service.asmx); not the real gateway.
using System.Globalization;
using System.Xml.Linq;

namespace GatewayStandIn
{
    public partial class StandIn
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Fw = "http://freeway.freedompay.com/";

        /// <summary>
        /// Answers one Submit. Services are read from their run attributes; a linked request
        /// (orderRequestID) must name an earlier request that was not voided, a keyed card must
        /// pass the Luhn check and a token must be one this stand-in issued.
        /// </summary>
        private string Freeway(string body)
        {
            var request = XDocument.Parse(body).Descendants().First(e => e.Name.LocalName == "request");
            XElement Child(XElement parent, string name) => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
            string Text(XElement parent, string name) => Child(parent, name)?.Value;
            bool Runs(string service) => Child(request, service)?.Attribute("run")?.Value == "true";

            var reference = Text(request, "merchantReferenceCode");
            var amount = decimal.Parse(Text(Child(request, "purchaseTotals"), "chargeAmount") ?? "0", CultureInfo.InvariantCulture);

            if (Runs("eodService"))
            {
                foreach (var settled in _transactions.Values.Where(t => !t.Voided && !t.Offline)) settled.Settled = true;
                return FreewayReply("ACCEPT", "100", NewID(), reference);
            }
            if (Runs("torService"))
            {
                foreach (var reversed in _transactions.Values.Where(t => t.Reference == reference)) reversed.Voided = true;
                return FreewayReply("ACCEPT", "100", NewID(), reference);
            }

            var original = Find(Text(request, "orderRequestID"));
            if (!string.IsNullOrWhiteSpace(Text(request, "orderRequestID")) && original == null)
                return FreewayReply("REJECT", "241", NewID(), reference);
            if (original != null && original.Voided)
                return FreewayReply("REJECT", "247", NewID(), reference);

            if (Runs("voidService"))
            {
                if (original == null) return FreewayReply("REJECT", "101", NewID(), reference);
                original.Voided = true;
                return FreewayReply("ACCEPT", "100", NewID(), reference);
            }

            var cardElement = Child(request, "card");
            var card = original?.Card;
            var number = Text(cardElement, "accountNumber");
            if (string.Compare(Text(cardElement, "cardType"), "token", true) == 0)
            {
                card = FindToken(number);
                if (card == null) return FreewayReply("REJECT", "431", NewID(), reference);
            }
            else if (!string.IsNullOrWhiteSpace(number))
            {
                if (!IsValidCardNumber(number)) return FreewayReply("REJECT", "231", NewID(), reference);
                card = new Card
                {
                    Number = number,
                    ExpiryMonth = int.Parse(Text(cardElement, "expirationMonth") ?? "0"),
                    ExpiryYear = int.Parse(Text(cardElement, "expirationYear") ?? "0"),
                    Name = Text(cardElement, "nameOnCard")
                };
            }
            if (card == null) return FreewayReply("REJECT", "101", NewID(), reference);

            bool captureOnly = Runs("ccCaptureService") && !Runs("ccAuthService");
            if (captureOnly)
            {
                if (original == null) return FreewayReply("REJECT", "101", NewID(), reference);
                if (!original.AuthorizedOnly) return FreewayReply("REJECT", "238", NewID(), reference);
                original.AuthorizedOnly = false;
            }

            var txn = Record(card, amount, reference);
            txn.AuthorizedOnly = Runs("ccAuthService") && !Runs("ccCaptureService");

            var replies = new List<XElement>();
            foreach (var service in new[] { "ccAuth", "ccCapture", "ccCredit" })
            {
                if (Runs(service + "Service"))
                    replies.Add(new XElement(Fw + (service + "Reply"), new XElement(Fw + "authorizationCode", txn.ApprovalCode), new XElement(Fw + "amount", amount.ToString(CultureInfo.InvariantCulture))));
            }
            if (Runs("tokenCreateService"))
            {
                replies.Add(new XElement(Fw + "tokenInformation",
                    new XElement(Fw + "token", IssueToken(card)),
                    new XElement(Fw + "accountNumberMasked", card.Masked),
                    new XElement(Fw + "cardExpirationMonth", card.ExpiryMonth),
                    new XElement(Fw + "cardExpirationYear", card.ExpiryYear % 100),
                    new XElement(Fw + "cardType", "credit"),
                    new XElement(Fw + "brand", card.Brand)));
            }
            return FreewayReply("ACCEPT", "100", txn.ID, reference, replies.ToArray());
        }

        private static string FreewayReply(string decision, string reasonCode, string requestID, string reference, params XElement[] replies)
        {
            var result = new XElement(Fw + "SubmitResult",
                new XElement(Fw + "decision", decision),
                new XElement(Fw + "reasonCode", reasonCode),
                new XElement(Fw + "requestID", requestID),
                new XElement(Fw + "merchantReferenceCode", reference ?? ""),
                replies);
            return new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XElement(Soap + "Body", new XElement(Fw + "SubmitResponse", result)))).ToString();
        }
    }
}
