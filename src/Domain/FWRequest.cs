/*
 * Base inputs for terminal requests: every FWTransactionInputBase starts with AutoTimeoutCancel
 * true and Timeout 0, and FWTransactionInput adds invoice, amount, tax, remarks and purchaser
 * fields.
 */
using Newtonsoft.Json;

namespace ALVOVIA.FreedomPay.Domain
{
    public class FWTransactionInputBase : FWTransactionInputObject
    {
        public FWTransactionInputBase()
        {
            AutoTimeoutCancel = true;
        }
        public int Timeout { get; set; }
        public bool AutoTimeoutCancel { get; set; }

    }

    public class FWTransactionInput : FWTransactionInputBase
    {

        public string InvoiceNo { get; set; }
        public decimal Amount { get; set; }

        public decimal TaxAmount { get; set; }

        public string Remarks { get; set; }

        public string PurchaserID { get; set; }
    }
}
