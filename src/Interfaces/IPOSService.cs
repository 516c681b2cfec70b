using ALVOVIA.FreedomPay.Domain;
using ALVOVIA.FreedomPay.Services;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ALVOVIA.FreedomPay.Interfaces
{
    /// <summary>
    /// POS cloud operations. The receipt members are synchronous and work on a response that is
    /// already in hand. All the other members are asynchronous calls that return a
    /// POSTransactionOutput wrapped in an FPApiResponse.
    /// </summary>
    public interface IPOSService
    {
        /// <summary>
        /// Gets the html receipt, available for each POS cloud engines
        /// </summary>
        /// <param name="receiptInfo">ReceiptInfo class filled by the FillReceiptInfo method</param>
        /// <param name="receiptType">Type of receipt required (CustomerCopy, MerchantCopy, Both)</param>
        /// <returns>HTMLReceiptOutput</returns>
        HTMLReceiptOutput GetHtmlReceipt(ReceiptInfo receiptInfo, ReceiptTypes receiptType);

        /// <summary>
        /// Fills the ReceiptInfo from a valid POS response
        /// Pass valid transaction info
        /// </summary>
        /// <param name="posResponse">Response of a valid POS transaction</param>
        /// <param name="receiptInfo">ReceiptInfo class to fill</param>
        void FillReceiptInfo(string posResponse, ReceiptInfo receiptInfo);
        /// <summary>
        /// This method gets the current status of a POS offline transaction
        /// </summary>
        /// <param name="input">POSOfflineStatusInput class containing the proper inputs</param>
        /// <returns>POSTransactionOutput</returns>
        /// <exception cref="Exception"></exception>
        Task<FPApiResponse<POSTransactionOutput>> GetOfflineTransactionStatusAsync(POSOfflineStatusInput input);
        /// <summary>
        /// This method will change the offline status for a POS transaction
        /// </summary>
        /// <param name="input">POSChangeOfflineStatusInput class containing the proper inputs</param>
        /// <returns>POSTransactionOutput</returns>
        Task<FPApiResponse<POSTransactionOutput>> ChangeOfflineStatusAsync(POSChangeOfflineStatusInput input);
        /// <summary>
        /// This method will cancel a POS request
        /// </summary>
        /// <param name="request">TransactionID is required</param>
        /// <returns>POSTransactionOutput</returns>
        Task<FPApiResponse<POSTransactionOutput>> CancelPOSRequestAsync(POSService.POSRequest request);
        /// <summary>
        /// Method connect to the POS and execute End Of Day routine
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        Task<FPApiResponse<POSTransactionOutput>> EndOfDayAsync(POSEndOfDayInput input);
        /// <summary>
        /// This method will void a POS transaction
        /// </summary>
        /// <param name="input">POSVoidInput class containing the proper inputs</param>
        /// <returns>POSTransactionOutput</returns>
        Task<FPApiResponse<POSTransactionOutput>> VoidTransactionAsync(POSVoidInput input);
        /// <summary>
        /// This method processes a preauthorization request
        /// </summary>
        /// <param name="input">POSPreauthInput class containing the proper inputs</param>
        /// <returns>POSTransactionOutput</returns>
        Task<FPApiResponse<POSTransactionOutput>> PreauthorizationAsync(POSPreauthInput input);
        /// <summary>
        /// This method processes a preauthorization topup request
        /// </summary>
        /// <param name="input">POSPreauthTopupInput class containing the proper inputs</param>
        /// <returns>POSTransactionOutput</returns>
        Task<FPApiResponse<POSTransactionOutput>> PreauthorizationTopupAsync(POSPreauthTopupInput input);
        /// <summary>
        /// This method processes a preauthorization completion request
        /// </summary>
        /// <param name="input">POSPreauthSaleInput class containing the proper inputs</param>
        /// <returns>POSTransactionOutput</returns>
        Task<FPApiResponse<POSTransactionOutput>> PreauthorizationSaleAsync(POSPreauthSaleInput input);
        /// <summary>
        /// This method processes a cardholder to merchant sale request
        /// </summary>
        /// <param name="input">POSSaleInput class containing the proper inputs</param>
        /// <returns>POSTransactionOutput</returns>
        Task<FPApiResponse<POSTransactionOutput>> SaleAsync(POSSaleInput input);
        /// <summary>
        /// This method processes a token sale request
        /// </summary>
        /// <param name="input">TokenSaleInput class containing the proper inputs</param>
        /// <returns>POSTransactionOutput</returns>
        Task<FPApiResponse<POSTransactionOutput>> TokenSaleAsync(TokenSaleInput input);
        /// <summary>
        /// This method processes a refund request
        /// </summary>
        /// <param name="input">POSRefundInput class containing the proper inputs</param>
        /// <returns>POSTransactionOutput</returns>
        Task<FPApiResponse<POSTransactionOutput>> RefundAsync(POSRefundInput input);
        /// <summary>
        /// This method processes a token refund request
        /// </summary>
        /// <param name="input">POSTokenRefundInput class containing the proper inputs</param>
        /// <returns>POSTransactionOutput</returns>
        Task<FPApiResponse<POSTransactionOutput>> TokenRefundAsync(POSTokenRefundInput input);
        /// <summary>
        /// This method processes an authorization request
        /// </summary>
        /// <param name="input">POSAuthInput class containing the proper inputs</param>
        /// <returns>POSTransactionOutput</returns>
        /// <exception cref="Exception"></exception>
        Task<FPApiResponse<POSTransactionOutput>> AuthorizationAsync(POSAuthInput input);
        /// <summary>
        /// This method processes a capture request
        /// </summary>
        /// <param name="input">POSCaptureInput class containing the proper inputs</param>
        /// <returns>POSTransactionOutput</returns>
        Task<FPApiResponse<POSTransactionOutput>> CaptureAsync(POSCaptureInput input);
    }
}
