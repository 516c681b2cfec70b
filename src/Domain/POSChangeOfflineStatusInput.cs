/*
 * Input for IPOSService.ChangeOfflineStatusAsync, carrying selling-system and middleware identity
 * plus the requested Offline flag.
 */
namespace ALVOVIA.FreedomPay.Domain
{
    public class POSChangeOfflineStatusInput
    {
        public string SellingSystemName { get; set; }
        public string SellingSystemVersion { get; set; }
        public string MiddlewareName { get; set; }
        public string MiddlewareVersion { get; set; }
        public bool Offline { get; set; }
    }
}
