/*
 * Shared contract that lets callers test either 3-D Secure result type for data and validity.
 */
namespace ALVOVIA.FreedomPay.Services
{
    public abstract class ThreeDSAuthenticateInfo
    {
        public abstract bool IsValid(bool medium3DSRisk);
        public abstract bool ContainsData();
    }
}
