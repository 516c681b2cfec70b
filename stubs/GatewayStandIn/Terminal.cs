// Stand-in for the card terminal (POST / with a POSRequest); not a real device.
using System.Globalization;
using System.Xml.Linq;

namespace GatewayStandIn
{
    public partial class StandIn
    {
        private bool _offline;

        /// <summary>
        /// Answers one POSRequest. A request with no card and no reference is paid with the test
        /// card the terminal "reads" (chip); a keyed card must pass the Luhn check; RequestId must
        /// name an earlier request that was not voided. While offline, payments are accepted with
        /// reason 3021 and replayed when the terminal goes online.
        /// </summary>
        private string Terminal(string body)
        {
            var request = XDocument.Parse(body).Root;
            string Text(string name) => request.Element(name)?.Value;
            var requestType = Text("RequestType");
            var reference = Text("MerchantReferenceCode");
            var amount = decimal.Parse(Text("ChargeAmount") ?? "0", CultureInfo.InvariantCulture);
            var original = Find(Text("RequestId"));
            if (!string.IsNullOrWhiteSpace(Text("RequestId")) && original == null)
                return TerminalReply("R", "3005", reference);

            switch (requestType)
            {
                case "GoOffline":
                case "GoOnline":
                    _offline = requestType == "GoOffline";
                    if (!_offline)
                        foreach (var replayed in _transactions.Values) replayed.Offline = false;
                    return TerminalReply("A", "100", reference, message: _offline ? "Offline" : "Online");
                case "GetReplayStatus":
                    if (original == null) return TerminalReply("R", "3005", reference);
                    return TerminalReply("A", "100", reference, original, message: original.Offline ? "Pending" : "Replayed");
                case "EodSettlement":
                    var unsettled = _transactions.Values.Where(t => !t.Settled && !t.Voided && !t.Offline).ToList();
                    unsettled.ForEach(t => t.Settled = true);
                    return TerminalReply("A", "100", reference, message: $"{unsettled.Count} transactions settled");
                case "Cancel":
                    var cancelled = _transactions.Values.LastOrDefault(t => t.Reference == reference && !t.Voided);
                    if (cancelled == null) return TerminalReply("R", "3018", reference);
                    cancelled.Voided = true;
                    return TerminalReply("A", "100", reference, cancelled, message: "Cancelled");
                case "Void":
                case "Capture":
                    if (original == null) return TerminalReply("R", "3005", reference);
                    if (original.Voided) return TerminalReply("R", "247", reference);
                    if (requestType == "Void")
                        original.Voided = true;
                    else if (!original.AuthorizedOnly)
                        return TerminalReply("R", "238", reference);
                    original.AuthorizedOnly = false;
                    return TerminalReply("A", "100", reference, original, requestType == "Void" ? original.Amount : amount);
                case "Auth":
                case "Sale":
                case "Refund":
                    break;
                default:
                    return TerminalReply("R", "3010", reference);
            }

            if (original != null && original.Voided)
                return TerminalReply("R", "247", reference);
            var entryMode = "keyed";
            var card = original?.Card;
            var number = Text("CardNumber");
            if (Text("CardType") == "token")
            {
                card = FindToken(number);
                if (card == null) return TerminalReply("R", "431", reference);
            }
            else if (!string.IsNullOrWhiteSpace(number))
            {
                if (!IsValidCardNumber(number)) return TerminalReply("R", "231", reference);
                var expiry = Text("ExpiryDate") ?? "";
                card = new Card { Number = number, Name = Text("NameOnCard") };
                if (expiry.Length == 4)
                {
                    card.ExpiryMonth = int.Parse(expiry.Substring(0, 2));
                    card.ExpiryYear = int.Parse(expiry.Substring(2));
                }
            }
            else if (card == null)
            {
                card = new Card { Number = TerminalTestCard, ExpiryMonth = int.Parse(TerminalTestExpiry.Substring(0, 2)), ExpiryYear = int.Parse(TerminalTestExpiry.Substring(2)) };
                if (Text("EntryMode") != "keyed" && Text("ForcedEntryMode") != "keyed") entryMode = "icc";
            }

            // A top-up (an Auth with RequestId) raises the original hold.
            if (requestType == "Auth" && original != null)
            {
                original.Amount += amount;
                return TerminalReply("A", "100", reference, original, amount);
            }

            var txn = Record(card, amount, reference);
            txn.AuthorizedOnly = requestType == "Auth";
            txn.Offline = _offline;
            var token = Text("TokenType") == "6" ? IssueToken(card) : null;
            return TerminalReply("A", _offline ? "3021" : "100", reference, txn, amount, token, entryMode);
        }

        private static string TerminalReply(string decision, string reasonCode, string reference, Txn txn = null, decimal? amount = null, string token = null, string entryMode = null, string message = null)
        {
            var response = new XElement("POSResponse",
                new XElement("RequestId", txn?.ID),
                new XElement("Decision", decision),
                new XElement("ReasonCode", reasonCode),
                new XElement("ErrorCode", decision == "A" ? "" : reasonCode),
                new XElement("Message", message ?? (decision == "A" ? "APPROVED" : "DECLINED")),
                new XElement("MerchantReferenceCode", reference));
            if (amount.HasValue && txn?.Card != null)
            {
                var card = txn.Card;
                response.Add(
                    new XElement("ApprovedAmount", amount.Value.ToString(CultureInfo.InvariantCulture)),
                    new XElement("ApprovalCode", txn.ApprovalCode),
                    new XElement("Token", token),
                    new XElement("MaskedCardNumber", card.Masked),
                    new XElement("CardType", "credit"),
                    new XElement("IssuerName", card.Brand),
                    new XElement("ExpiryDate", card.ExpiryMonth.ToString("00") + (card.ExpiryYear % 100).ToString("00")),
                    new XElement("EntryMode", entryMode),
                    new XElement("PinVerified", entryMode == "icc" ? "true" : "false"),
                    new XElement("SignatureRequired", entryMode == "icc" ? "false" : "true"));
                if (entryMode == "icc")
                {
                    // Apart from AID, label and AC, the EMV receipt lines are fixed text. AC is
                    // cut from the request ID rather than produced by the card, whereas a real
                    // terminal prints the values of the card's own transaction.
                    var aid = card.Brand == "Mastercard" ? "A0000000041010" : "A0000000031010";
                    response.Add(new XElement("ReceiptText", string.Join("\n",
                        "AID: " + aid,
                        "APP LABEL: " + card.Brand.ToUpperInvariant() + " CREDIT",
                        "AC: " + txn.ID.Substring(0, 16).ToUpperInvariant(),
                        "TVR: 0000000000",
                        "TSI: E800",
                        "ARC: 00",
                        "CVM: PIN")));
                }
            }
            return response.ToString();
        }
    }
}
