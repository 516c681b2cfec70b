namespace ALVOVIA.FreedomPay.Domain
{
    /// <summary>
    /// Request for the status of one gateway transaction, identified by GatewayTransactionID, along
    /// with the identity of the calling POS and middleware.
    /// </summary>
    public class POSStatusInput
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
        /// The GatewayTransactionID
        /// </summary>
        public string GatewayTransactionID { get; set; }
    }
}
