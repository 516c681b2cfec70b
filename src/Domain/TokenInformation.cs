using System;

namespace ALVOVIA.FreedomPay.Domain
{
    /// <summary>
    /// A token together with its expiry time. ExpiryOn defaults to DateTime.MinValue when unset,
    /// and its DateTimeKind is not fixed by this type.
    /// </summary>
    public class TokenInformation
    {
        /// <summary>
        /// The expiration date of the token
        /// </summary>
        public DateTime ExpiryOn { get; set; }
        /// <summary>
        /// This is the token that was requested
        /// </summary>
        public string Token { get; set; }
    }
}
