/*
 * Input and output shapes for starting a hosted payment page transaction. HPPTransactionInputBase
 * holds customer fields with Required and StringLength rules, which are checked only when a
 * DataAnnotations validator runs. HPPTransactionInput adds Amount, HPPVerificationTransactionInput
 * adds nothing, and HPPTransaction wraps an HPPTransactionInfo result.
 */
using System.ComponentModel.DataAnnotations;

namespace ALVOVIA.FreedomPay.Domain
{
    public class HPPTransactionInput : HPPTransactionInputBase
    {
        public decimal Amount { get; set; }
    }

    public class HPPTransactionInputBase
    {
        public string TransactionID { get; set; }

        /// <summary>
        /// Required rejects null, empty and whitespace-only strings, and StringLength caps the
        /// value at 22 characters; the same pattern repeats below with other caps.
        /// </summary>
        [Required]
        [StringLength(22)]
        public string FirstName { get; set; }

        [Required]
        [StringLength(22)]
        public string LastName { get; set; }

        [Required]
        [StringLength(254)]
        public string Email { get; set; }

        [Required]
        [StringLength(25)]
        public string MobilePhone { get; set; }

        public FPAddressInfo BillingAddress { get; set; }
    }


    public class HPPTransactionOutput
    {
        public string ResponseMessage { get; set; }
        public string CheckoutUrl { get; set; }

        public string TransactionId { get; set; }
    }


    public class HPPTransaction : FPTransactionOutputBase
    {
        public HPPTransactionInfo Result { get; set; }
    }

    public class HPPVerificationTransactionInput : HPPTransactionInputBase
    {

    }
}
