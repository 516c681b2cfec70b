namespace ALVOVIA.FreedomPay.Domain
{
    /// <summary>
    /// Carries the identity of the calling POS and middleware together with the POS transaction ID
    /// that ties this request to the day-end batch. No property is validated here, so any of them
    /// may be null.
    /// </summary>
    public class POSEndOfDayInput
    {
        /// <summary>
        /// Typically the name of the POS Application, e.g. MICROS BRASS AND 9700
        /// If the customer's POS is BRASS, then FPI will whitelist this for them
        /// </summary>
        public string SellingSystemName { get; set; }
        /// <summary>
        /// The version of the POS that the merchant is using.
        /// </summary>
        public string SellingSystemVersion { get; set; }
        /// <summary>
        /// This value will be the version of the gateway client dll in your middleware file
        /// </summary>
        public string MiddlewareName { get; set; }
        /// <summary>
        /// This relates to the version of the middleware
        /// </summary>
        public string MiddlewareVersion { get; set; }
        /// <summary>
        /// The transactionID of the POS. This identifies this transaction, specifically, as related to the day-end transaction batch
        /// </summary>
        public string TransactionID { get; set; }
    }
}
