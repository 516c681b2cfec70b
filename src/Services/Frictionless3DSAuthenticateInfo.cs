/*
 * Decides whether a frictionless 3-D Secure lookup result is acceptable, using the ECI flag,
 * PAResStatus and Enrolled values of its nested lookup record. IsValid accepts fully authenticated
 * results (ECI 05 or 02 with status Y) and attempted results (ECI 06 or 01 with status A). When
 * medium risk is allowed, it also accepts some unauthenticated outcomes. ContainsData only reports
 * whether a lookup with a non-blank ECI flag is present.
 */
using ALVOVIA.FreedomPay.Domain;

namespace ALVOVIA.FreedomPay.Services
{
    public class Frictionless3DSAuthenticateInfo : ThreeDSAuthenticateInfo
    {
        public string Address { get; set; }
        public string CardInformation { get; set; }
        public Frictionless3DSCmpiLookup CmpiLookup { get; set; }
        public string TransactionId { get; set; }
        public decimal TransactionTotal { get; set; }
        public string cavv { get; set; }
        public string checkoutTransactionId { get; set; }
        public string ecom3ds { get; set; }
        public string requestVerificationToken { get; set; }

        public override bool IsValid(bool medium3DSRisk)
        {
            // With no lookup or a blank ECI flag, nothing is accepted and the method falls through
            // to false.
            if (CmpiLookup != null)
            {
                if (!string.IsNullOrWhiteSpace(CmpiLookup.EciFlag))
                {
                    // Status comparisons ignore case, so "y" passes, and a null PAResStatus never
                    // equals "Y".
                    if (
                        (CmpiLookup.EciFlag == "05" || CmpiLookup.EciFlag == "02")
                        &&
                        string.Compare("Y", CmpiLookup.PAResStatus, true) == 0
                        ) return true;

                    if (
                        (CmpiLookup.EciFlag == "06" || CmpiLookup.EciFlag == "01")
                        &&
                        string.Compare("A", CmpiLookup.PAResStatus, true) == 0
                        ) return true;

                    // Parsing catches flags the exact string tests miss: "5" parses to 5 and is
                    // accepted with status Y although it is not "05". A non-numeric flag becomes
                    // -1 and matches nothing.
                    int eciFlagValue = -1;
                    if (!int.TryParse(CmpiLookup.EciFlag, out eciFlagValue)) eciFlagValue = -1;
                    if ((eciFlagValue == 5 || eciFlagValue == 2)
                        &&
                        string.Compare("Y", CmpiLookup.PAResStatus, true) == 0
                        ) return true;

                    if ((eciFlagValue == 6 || eciFlagValue == 1)
                        &&
                        string.Compare("A", CmpiLookup.PAResStatus, true) == 0
                        ) return true;

                    // Only when medium risk is allowed are the unauthenticated ECI values 00 and
                    // 07 let through, and only as those exact two-character strings.
                    if (medium3DSRisk)
                    {
                        if (CmpiLookup.EciFlag == "00" || CmpiLookup.EciFlag == "07")
                        {
                            // Accepted here: no PAResStatus with Enrolled U or B, status U
                            // whatever the enrollment, or status N when Enrolled is Y. Example:
                            // ECI "07", status "N" and Enrolled "Y" returns true.
                            if (string.IsNullOrWhiteSpace(CmpiLookup.PAResStatus)
                                && (string.Compare("U", CmpiLookup.Enrolled, true) == 0 || string.Compare("B", CmpiLookup.Enrolled, true) == 0)
                                ) return true;

                            if (string.Compare("U", CmpiLookup.PAResStatus, true) == 0
                                || (string.Compare("N", CmpiLookup.PAResStatus, true) == 0 && string.Compare("Y", CmpiLookup.Enrolled, true) == 0)
                                ) return true;
                        }
                    }
                }
            }
            return false;
        }

        public override bool ContainsData()
        {
            // Uses the same null and blank-flag test that guards IsValid.
            if (CmpiLookup != null && !string.IsNullOrWhiteSpace(CmpiLookup.EciFlag))
            {
                return true;
            }
            else
                return false;
        }
    }

    /// <summary>
    /// Lookup response fields; IsValid reads only EciFlag, PAResStatus and Enrolled.
    /// </summary>
    public class Frictionless3DSCmpiLookup
    {
        public string ACSUrl { get; set; }
        public string CardBin { get; set; }
        public string Cavv { get; set; }
        public string DSTransactionId { get; set; }
        public string EciFlag { get; set; }
        public string Enrolled { get; set; }
        public string ErrorDesc { get; set; }
        public string ErrorNo { get; set; }
        public string OrderId { get; set; }
        public string PAResStatus { get; set; }
        public string Payload { get; set; }
        public string ReasonDesc { get; set; }
        public string SignatureVerification { get; set; }
        public string ThreeDSVersion { get; set; }
        public string TransactionId { get; set; }
        public string TransactionType { get; set; }
        public string Xid { get; set; }

    }
}
