/*
 * Adds nothing to POSStatusInput; GetOfflineTransactionStatusAsync takes this type as input.
 */
namespace ALVOVIA.FreedomPay.Domain
{
    public class POSOfflineStatusInput : POSStatusInput
    {
    }
}
