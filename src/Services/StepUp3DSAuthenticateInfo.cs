/*
 * Checks a step-up 3-D Secure result held in Payment.ExtendedData. ContainsData and IsValid share
 * the same presence test. IsValid accepts ECI 05 or 02 with PAResStatus Y, and ECI 06 or 01 with
 * A, matching either the exact string or the parsed integer. It ignores the medium-risk flag, so
 * it has none of the extra medium-risk cases that the frictionless check has.
 */
using System;

namespace ALVOVIA.FreedomPay.Services
{
    public class StepUp3DSAuthenticateInfo : ThreeDSAuthenticateInfo
    {
        public string ActionCode { get; set; }
        public string ErrorDescription { get; set; }
        public int? ErrorNumber { get; set; }
        public StepUp3DSPayment Payment { get; set; }

        public override bool ContainsData()
        {
            if (Payment != null && Payment.ExtendedData != null && !string.IsNullOrWhiteSpace(Payment.ExtendedData.ECIFlag))
            {
                return true;
            }
            else
                return false;
        }

        public override bool IsValid(bool medium3DSRisk)
        {
            // A missing Payment, a missing ExtendedData or a blank ECIFlag returns false.
            if (Payment != null && Payment.ExtendedData != null && !string.IsNullOrWhiteSpace(Payment.ExtendedData.ECIFlag))
            {
                // The status comparison ignores case, and a null PAResStatus never matches.
                if (
                    (Payment.ExtendedData.ECIFlag == "05" || Payment.ExtendedData.ECIFlag == "02")
                    &&
                    string.Compare("Y", Payment.ExtendedData.PAResStatus, true) == 0
                    ) return true;

                if (
                    (Payment.ExtendedData.ECIFlag == "06" || Payment.ExtendedData.ECIFlag == "01")
                    &&
                    string.Compare("A", Payment.ExtendedData.PAResStatus, true) == 0
                    ) return true;

                // The parsed check accepts numeric variants such as "2" or "1" that the exact "02"
                // and "01" tests miss; non-numeric flags become -1 and match nothing.
                int eciFlagValue = -1;
                if (!int.TryParse(Payment.ExtendedData.ECIFlag, out eciFlagValue)) eciFlagValue = -1;
                if ((eciFlagValue == 5 || eciFlagValue == 2)
                    &&
                    string.Compare("Y", Payment.ExtendedData.PAResStatus, true) == 0
                    ) return true;

                if ((eciFlagValue == 6 || eciFlagValue == 1)
                    &&
                    string.Compare("A", Payment.ExtendedData.PAResStatus, true) == 0
                    ) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Payment part of a step-up reply; IsValid and ContainsData read only its ExtendedData.
    /// </summary>
    public class StepUp3DSPayment
    {
        public StepUp3DSExtended ExtendedData { get; set; }
        public string ProcessorTransactionId { get; set; }
        public string Type { get; set; }
        public bool? Validated { get; set; }
    }

    public class StepUp3DSExtended
    {
        public string Amount { get; set; }
        public string CAVV { get; set; }
        public string CurrencyCode { get; set; }
        public string DSTransactionId { get; set; }
        public string ECIFlag { get; set; }
        public string PARes { get; set; }
        public string PAResStatus { get; set; }
        public string SignatureVerification { get; set; }
        public string ThreeDSVersion { get; set; }
    }
}
