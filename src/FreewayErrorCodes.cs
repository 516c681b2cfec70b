/*
 * Maps numeric reason codes from payment replies to a readable description and a suggested
 * merchant or cashier action. A static constructor fills one shared list of ErrorInfo records
 * once, before the class is first used. After that, the two GetReason overloads only read the
 * list. The string overload returns null for blank input and otherwise converts the text to an int
 * and passes it to the int overload, which scans the list for the first record with a matching ID.
 * A code that is not in the table gives null rather than an exception, so callers must check the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALVOVIA.FreedomPay
{
    /// <summary>
    /// Static holder with no instances. Its only state is the table built in the static
    /// constructor, and the GetReason overloads are its public entry points.
    /// </summary>
    public static class FreewayErrorCodes
    {

        /// <summary>
        /// Immutable record for one reason code. The setters are private and only the constructor
        /// assigns them, so callers cannot change an entry returned by GetReason, and the shared
        /// table stays as built.
        /// </summary>
        public class ErrorInfo
        {
            /// <summary>
            /// Stores the three values as given, with no checks. Throughout the table an empty
            /// action string means there is no suggested action, so callers should test Action for
            /// empty rather than for null.
            /// </summary>
            public ErrorInfo(int id, string description, string action)
            {
                ID = id;
                Description = description;
                Action = action;
            }

            /// <summary>
            /// The numeric reason code. GetReason matches on this value alone, so it is the lookup
            /// key.
            /// </summary>
            public int ID { get; private set; }
            public string Description { get; private set; }
            public string Action { get; private set; } //Suggested Merchant or Cashier Action
        }

        /// <summary>
        /// Shared lookup table, filled once in the static constructor and not changed afterwards.
        /// It is a List rather than a dictionary, so each lookup is a linear scan and entries keep
        /// the order in which they were added.
        /// </summary>
        private static List<ErrorInfo> _keyValuePairs;


        /// <summary>
        /// The runtime runs a static constructor once, before the first access to any static
        /// member, so GetReason always sees the full table. An exception thrown here would make
        /// every later use of the class fail with TypeInitializationException.
        /// </summary>
        static FreewayErrorCodes()
        {
            // Entries are added in ascending code order, grouped by range, but lookups do not rely
            // on that order.
            _keyValuePairs = new List<ErrorInfo>();
            // Code 100 is the success case. Because it is listed, an approved reply also resolves
            // to a non-null entry.
            _keyValuePairs.Add(new ErrorInfo(100, "Approved", ""));
            // Codes 101 and 102 send the caller to other entries of the reply that list the faulty
            // request fields. This table carries only the advice, not those fields.
            _keyValuePairs.Add(new ErrorInfo(101, "One or more required fields missing from the request", "Consult the missingFields entry in the reply"));
            _keyValuePairs.Add(new ErrorInfo(102, "One or more fields in the request contain invalid data", "Consult the invalidFields entry in the reply"));
            _keyValuePairs.Add(new ErrorInfo(103, "An invalid combination of services was requested", ""));
            _keyValuePairs.Add(new ErrorInfo(104, "Duplicate transaction", ""));
            _keyValuePairs.Add(new ErrorInfo(111, "One or more fields contains invalid data", ""));
            _keyValuePairs.Add(new ErrorInfo(112, "One or more required fields missing", ""));
            // In the 1xx block the action text separates transient faults marked Try again (151,
            // 153, 155) from faults to escalate rather than retry (149, 150, 152, 154).
            _keyValuePairs.Add(new ErrorInfo(149, "Issue occurred processing request; unknown error", "Contact Freedompay immediately"));
            _keyValuePairs.Add(new ErrorInfo(150, "Issue occurred processing request; application error", "A fatal error occurred while processing the request. Do not retry the transaction; contact Freedompay immediately."));
            _keyValuePairs.Add(new ErrorInfo(151, "An internal timeout occurred while processing the request", "Try again"));
            _keyValuePairs.Add(new ErrorInfo(152, "An internal error occurred while communicating with the card processor", "Contact Freedompay immediately"));
            _keyValuePairs.Add(new ErrorInfo(153, "Unable to communicate with card processor", "Try again"));
            _keyValuePairs.Add(new ErrorInfo(154, "Invalid card processor configuration", "Contact Freedompay immediately"));
            _keyValuePairs.Add(new ErrorInfo(155, "Internal communication failure", "Try again"));
            _keyValuePairs.Add(new ErrorInfo(161, "Business date required", ""));
            _keyValuePairs.Add(new ErrorInfo(162, "Business Date is earlier than the most recent date", ""));

            // The 2xx block covers declines and errors reported by the issuing bank or card
            // processor. It includes capture, void and adjustment problems as well as decryption
            // and device checks.
            _keyValuePairs.Add(new ErrorInfo(201, "Call issuing bank for authorization", ""));
            _keyValuePairs.Add(new ErrorInfo(202, "Expired card (or mismatched expiry date provided)", "Obtain an updated card"));
            _keyValuePairs.Add(new ErrorInfo(203, "Declined by issuing bank – unspecified reason", ""));
            _keyValuePairs.Add(new ErrorInfo(204, "Insufficient funds", ""));
            _keyValuePairs.Add(new ErrorInfo(205, "Lost or stolen card", ""));
            _keyValuePairs.Add(new ErrorInfo(206, "Stolen card", ""));
            _keyValuePairs.Add(new ErrorInfo(207, "Issuing bank unavailable to authorize request", ""));
            _keyValuePairs.Add(new ErrorInfo(208, "The card is not active or not eligible for this type of transaction", ""));
            _keyValuePairs.Add(new ErrorInfo(209, "Incorrect PIN", ""));
            _keyValuePairs.Add(new ErrorInfo(210, "Card over limit", ""));
            _keyValuePairs.Add(new ErrorInfo(211, "Incorrect card verification number (CVC/CVV2/CID)", ""));
            _keyValuePairs.Add(new ErrorInfo(212, "Invalid PIN Data", ""));
            _keyValuePairs.Add(new ErrorInfo(213, "Card not valid at this location", ""));
            _keyValuePairs.Add(new ErrorInfo(214, "Invalid Track Data", ""));
            _keyValuePairs.Add(new ErrorInfo(215, "Invalid amount (gift cards only)", ""));
            _keyValuePairs.Add(new ErrorInfo(216, "Revert to contact", ""));
            _keyValuePairs.Add(new ErrorInfo(220, "Issuing bank rejected the transaction due to generic account problem", ""));
            _keyValuePairs.Add(new ErrorInfo(221, "Suspected fraud", ""));
            _keyValuePairs.Add(new ErrorInfo(222, "Account is frozen", ""));
            // Codes 229, 232 and 234 are configuration or credential problems, and their action
            // says to escalate rather than retry. Most other 2xx entries leave the action empty.
            _keyValuePairs.Add(new ErrorInfo(229, "Merchant Configuration error", "Contact FreedomPay immediately"));
            _keyValuePairs.Add(new ErrorInfo(231, "Invalid account number", ""));
            _keyValuePairs.Add(new ErrorInfo(232, "Card Type not enabled for merchant", "Contact FreedomPay immediately"));
            _keyValuePairs.Add(new ErrorInfo(233, "Processor rejected the transaction due to an issue with the request", ""));
            _keyValuePairs.Add(new ErrorInfo(234, "Invalid merchant credentials", "Contact FreedomPay immediately"));
            _keyValuePairs.Add(new ErrorInfo(235, "Return amount exceeds the amount of original authorization", ""));
            _keyValuePairs.Add(new ErrorInfo(236, "Processor reported an error while attempting to process the request", "Try again"));
            // Codes 236 and 237 share the same description and differ only in the suggested
            // action. Callers that must tell them apart have to use ID or Action, not Description.
            _keyValuePairs.Add(new ErrorInfo(237, "Processor reported an error while attempting to process the request", "Contact FreedomPay immediately"));
            _keyValuePairs.Add(new ErrorInfo(238, "The authorization has already been captured", ""));
            _keyValuePairs.Add(new ErrorInfo(239, "The capture amount was for more than the authorization amount", ""));
            _keyValuePairs.Add(new ErrorInfo(241, "Invalid Request ID", ""));
            _keyValuePairs.Add(new ErrorInfo(242, "No un-captured authorization record was found", ""));
            _keyValuePairs.Add(new ErrorInfo(243, "The transaction is already settled", ""));
            _keyValuePairs.Add(new ErrorInfo(244, "Redundant Adjustment. The adjustment won’t change the authorized amount probably because it isn’t supported by the processor", ""));
            _keyValuePairs.Add(new ErrorInfo(245, "The transaction contains both card data and an orderRequestID, but the card data does not match that from the original transaction", ""));
            _keyValuePairs.Add(new ErrorInfo(246, "The transaction cannot be voided", ""));
            _keyValuePairs.Add(new ErrorInfo(247, "The transaction has already been voided", ""));
            _keyValuePairs.Add(new ErrorInfo(248, "The authorization for this transaction is no longer valid", ""));
            _keyValuePairs.Add(new ErrorInfo(249, "Unable to reverse off authorization", ""));
            _keyValuePairs.Add(new ErrorInfo(250, "A timeout occurred while waiting for a response from the processor", ""));
            _keyValuePairs.Add(new ErrorInfo(251, "Processor or issuing bank does not support this transaction", ""));
            _keyValuePairs.Add(new ErrorInfo(252, "The processor is not available", ""));
            _keyValuePairs.Add(new ErrorInfo(253, "Merchant is not allowed to perform this transaction", ""));
            _keyValuePairs.Add(new ErrorInfo(254, "Process rejected transaction, invalid data", ""));
            _keyValuePairs.Add(new ErrorInfo(255, "Void was received before the time allowed for the auth to complete.", ""));
            _keyValuePairs.Add(new ErrorInfo(261, "Track Data decryption error", ""));
            _keyValuePairs.Add(new ErrorInfo(262, "Device Not Supported", ""));
            _keyValuePairs.Add(new ErrorInfo(263, "Encryption Mode Not Supported", ""));
            _keyValuePairs.Add(new ErrorInfo(264, "Key set not registered", ""));
            _keyValuePairs.Add(new ErrorInfo(265, "Internal error while decrypting", ""));
            _keyValuePairs.Add(new ErrorInfo(266, "P2PE encryption required", ""));
            _keyValuePairs.Add(new ErrorInfo(267, "Invalid or inactive moniker", ""));
            _keyValuePairs.Add(new ErrorInfo(281, "Private Label account bankrupt", ""));
            _keyValuePairs.Add(new ErrorInfo(282, "Private Label account closed", ""));
            _keyValuePairs.Add(new ErrorInfo(284, "Private Label card is revoked", ""));
            _keyValuePairs.Add(new ErrorInfo(285, "Private Label card is charged off", ""));
            _keyValuePairs.Add(new ErrorInfo(286, "Unbalanced tax details (private label only)", ""));
            _keyValuePairs.Add(new ErrorInfo(287, "AVS/CVN Validation code not whitelisted", ""));
            _keyValuePairs.Add(new ErrorInfo(288, "Rejected due to fraud checking", ""));
            // The 300, 4xx and 7xx entries cover the promotion engine, the token service and DCC
            // lookups. Code 701 reports a successful DCC lookup, so not every code other than 100
            // is a failure.
            _keyValuePairs.Add(new ErrorInfo(300, "An error occurred in communicating with the Promotion Engine", ""));
            _keyValuePairs.Add(new ErrorInfo(401, "Error retrieving payment information from Token service", "Try again later"));
            _keyValuePairs.Add(new ErrorInfo(402, "Expired token", ""));
            _keyValuePairs.Add(new ErrorInfo(408, "Disabled token", ""));
            _keyValuePairs.Add(new ErrorInfo(410, "Token over limit", ""));
            _keyValuePairs.Add(new ErrorInfo(431, "Invalid token", ""));
            _keyValuePairs.Add(new ErrorInfo(451, "Unsupported request", ""));
            _keyValuePairs.Add(new ErrorInfo( 491, "Type of card backed by token does not match the type of card sent to Freway", ""));

            _keyValuePairs.Add(new ErrorInfo(701, "Successful retrieval of DCC Information Card is eligible", ""));
            _keyValuePairs.Add(new ErrorInfo(702, "Card is not eligible for DCC", ""));
            _keyValuePairs.Add(new ErrorInfo(703, "Invalid DCC Credentials", ""));


            // From 3000 on, the codes describe the client side: connections, workstation IDs,
            // offline handling and the card device.
            _keyValuePairs.Add(new ErrorInfo(3000, "Timeout Reversal", ""));
            _keyValuePairs.Add(new ErrorInfo(3001, "Freeway Connection Error", ""));
            _keyValuePairs.Add(new ErrorInfo(3002, "No Workstation ID Specified", ""));
            _keyValuePairs.Add(new ErrorInfo(3003, "Workstation ID Unknown", ""));
            _keyValuePairs.Add(new ErrorInfo(3005, "MerchantReferenceCode, Transaction or Request ID Not Found", ""));
            _keyValuePairs.Add(new ErrorInfo(3006, "Database Access Failure", ""));
            _keyValuePairs.Add(new ErrorInfo(3007, "Authorization Not Allowed", ""));
            _keyValuePairs.Add(new ErrorInfo(3008, "Internal Error", ""));
            _keyValuePairs.Add(new ErrorInfo(3009, "FCC Client Comm Error", ""));
            _keyValuePairs.Add(new ErrorInfo(3010, "Invalid POS Request", ""));
            _keyValuePairs.Add(new ErrorInfo(3011, "POS Connection Lost", ""));
            _keyValuePairs.Add(new ErrorInfo(3012, "Generic Error", ""));
            _keyValuePairs.Add(new ErrorInfo(3015, "Multiple FCC Client Requests", ""));
            _keyValuePairs.Add(new ErrorInfo(3018, "Cancel Failure", ""));
            _keyValuePairs.Add(new ErrorInfo(3020, "Badly Formatted Request", ""));
            _keyValuePairs.Add(new ErrorInfo(3021, "Offline Accept", ""));
            _keyValuePairs.Add(new ErrorInfo(3022, "Offline Decline", ""));
            _keyValuePairs.Add(new ErrorInfo(3024, "Forced Offline", ""));
            _keyValuePairs.Add(new ErrorInfo(3026, "Offline Processing Error", ""));
            _keyValuePairs.Add(new ErrorInfo(3027, "Request Not Allowed Offline", ""));
            _keyValuePairs.Add(new ErrorInfo(3028, "Signature Request", ""));
            _keyValuePairs.Add(new ErrorInfo(3029, "Closed Client Connection", ""));
            _keyValuePairs.Add(new ErrorInfo(3030, "Lane Timeout", ""));
            _keyValuePairs.Add(new ErrorInfo(3033, "POS Aborted", ""));
            _keyValuePairs.Add(new ErrorInfo(3034, "FCC Client Timeout", ""));
            _keyValuePairs.Add(new ErrorInfo(3035, "Transaction Disabled", ""));
            _keyValuePairs.Add(new ErrorInfo(3036, "Reference Token Type Missing", ""));
            _keyValuePairs.Add(new ErrorInfo(3037, "Site Code Rejected", ""));
            _keyValuePairs.Add(new ErrorInfo(3038, "Site Code Not Found", ""));
            _keyValuePairs.Add(new ErrorInfo(3039, "Site Code Timeout", ""));
            _keyValuePairs.Add(new ErrorInfo(3040, "Offline Void", ""));
            _keyValuePairs.Add(new ErrorInfo(3041, "Offline Archive", ""));
            _keyValuePairs.Add(new ErrorInfo(3042, "Exceeds Max Days Offline", ""));
            _keyValuePairs.Add(new ErrorInfo(3052, "Exceeds Max Amount Offline", ""));
            _keyValuePairs.Add(new ErrorInfo(3102, "MsrLib No Response", ""));
            _keyValuePairs.Add(new ErrorInfo(3120, "No Device", ""));
            _keyValuePairs.Add(new ErrorInfo(3121, "Device Error", ""));
            _keyValuePairs.Add(new ErrorInfo(3122, "Network Error", ""));
            _keyValuePairs.Add(new ErrorInfo(3123, "Token Error", ""));
            _keyValuePairs.Add(new ErrorInfo(3124, "EMV Application Blocked", ""));
            _keyValuePairs.Add(new ErrorInfo(3125, "Card Blocked", ""));
            _keyValuePairs.Add(new ErrorInfo(3126, "Chip Decline", ""));
            _keyValuePairs.Add(new ErrorInfo(3127, "Bad Card", ""));
            // From 3128 on, most entries put an explanation of the condition in the Action field
            // rather than an instruction to the cashier.
            _keyValuePairs.Add(new ErrorInfo(3128, "Device Timeout", "The device did not respond."));
            _keyValuePairs.Add(new ErrorInfo(3129, "Bad Request", "Bad request sent to device."));
            _keyValuePairs.Add(new ErrorInfo(3130, "Driver Error", "A problem was encountered from the driver."));
            _keyValuePairs.Add(new ErrorInfo(3131, "Offline", "Operation not allowed in offline mode."));
            _keyValuePairs.Add(new ErrorInfo(3132, "Invalid PIN", "The PIN entered is invalid."));
            _keyValuePairs.Add(new ErrorInfo(3133, "User Cancel", "A user clicked the cancel button."));
            _keyValuePairs.Add(new ErrorInfo(3134, "Card Removed Prematurely", "The user removed a chip card before the transaction was complete."));
            _keyValuePairs.Add(new ErrorInfo(3135, "Unknown Error", "Unknown Error"));
            _keyValuePairs.Add(new ErrorInfo(3136, "Internal Error", "An internal error occurred."));
            _keyValuePairs.Add(new ErrorInfo(3137, "Aborted", "Result of an abort command. Graceful shutdown of client."));
            _keyValuePairs.Add(new ErrorInfo(3138, "Declined", "A request was declined."));
            _keyValuePairs.Add(new ErrorInfo(3139, "Voice Auth", "Voice Auth Required"));
            _keyValuePairs.Add(new ErrorInfo(3140, "Not Supported", "An invalid request: Token type not specified, Debit RFID, Device does not support sigcap"));
            _keyValuePairs.Add(new ErrorInfo(3141, "Device Busy", "Device is already processing a request."));
            _keyValuePairs.Add(new ErrorInfo(3143, "Invalid Form", "An invalid form ID was specified in the DPOI Request"));
            _keyValuePairs.Add(new ErrorInfo(3144, "Invalid Certificate", "An invalid TLS certificate was specified in the DPOI Request."));
            _keyValuePairs.Add(new ErrorInfo(3145, "Invalid Format", "An invalid format was specified in the DPOI Request."));
            _keyValuePairs.Add(new ErrorInfo(3146, "Invalid Prompt", "An invalid prompt was specified in the DPOI Request"));
            _keyValuePairs.Add(new ErrorInfo(3147, "Invalid AuthToken", "An invalid auth token (certificateSource) was specified in the DPOI Request."));
            _keyValuePairs.Add(new ErrorInfo(3148, "Invalid Transaction Cookie", "An invalid transaction cookie was specified in the DPOI Request."));
            _keyValuePairs.Add(new ErrorInfo(3149, "Device Lane Closed", "Device lane is closed."));
            _keyValuePairs.Add(new ErrorInfo(3150, "Command Not Valid", "The command is not valid at this time"));
            _keyValuePairs.Add(new ErrorInfo(3151, "Signature Not Accepted", "Signature was not accepted per the response received to the signature event."));
            _keyValuePairs.Add(new ErrorInfo(3152, "Implicit Transaction Started", "An implicit transaction was started. This can normally occur when no BeginTrans call is made before performing other actions."));
            _keyValuePairs.Add(new ErrorInfo(3153, "Invalid Payment Template", "An invalid begin payment template was specified for a BeginPayment DPOI request."));
            _keyValuePairs.Add(new ErrorInfo(3154, "Invalid Transaction Code", "An invalid transaction code was specified in DPOI."));

            // The 5xxx entries relate to check payments. Codes 5000 and 5100 are both approvals
            // but differ in what happens to the paper check.
            _keyValuePairs.Add(new ErrorInfo(5000, "Check Approved For Ach", "The Check was approved for ACH, and the paper check should be Voided and returned to the customer"));
            _keyValuePairs.Add(new ErrorInfo(5100, "Check Approved for Deposit", "The Check was approved, and should be held for deposit"));
            _keyValuePairs.Add(new ErrorInfo(5102, "Check Ach Selection Required", "The CheckAch field was not filled in the request, or no selection was made"));
            _keyValuePairs.Add(new ErrorInfo(5102, "Check Ach Selection Required", "The CheckAch field was not filled in the request, or no selection was made"));
        }


        /// <summary>
        /// Returns the first entry whose ID equals reasonCode, or null if none matches. For
        /// example, GetReason(204) gives the Insufficient funds entry, while GetReason(999) gives
        /// null. Because the search stops at the first match, an ID listed more than once always
        /// resolves to its earliest entry.
        /// </summary>
        public static ErrorInfo GetReason(int reasonCode)
        {
            // FirstOrDefault over a list of reference types yields null when nothing matches, so
            // an unknown code does not throw. The cost of each call grows with the size of the
            // table.
            return _keyValuePairs.FirstOrDefault(r => r.ID == reasonCode);
        }

        /// <summary>
        /// Accepts the code as text, such as a reason code read from a reply, and converts it
        /// before the lookup.
        /// </summary>
        public static ErrorInfo GetReason(string reasonCode)
        {
            // Null, empty or whitespace-only input returns null, the same result as an unknown
            // code. Callers therefore cannot tell missing input from an unlisted code.
            if (String.IsNullOrWhiteSpace(reasonCode)) return null;
            // Convert.ToInt32 parses with the current culture and allows surrounding whitespace
            // and a leading sign, so " 204 " resolves to Insufficient funds. Non-numeric text such
            // as "20A" throws FormatException, and values outside the int range throw
            // OverflowException; neither exception is caught here.
            return GetReason(Convert.ToInt32(reasonCode));
        }
    }
}
