using ALVOVIA.FreedomPay.Domain;
using ALVOVIA.FreedomPay.Services;
using System;
using System.Threading.Tasks;

namespace ALVOVIA.FreedomPay.Interfaces
{
    /// <summary>
    /// Freeway operations that post a request and return the gateway result wrapped in an
    /// FPApiResponse. Callers still need to check the FPTransactionStatus in the result, since a
    /// completed call can carry a decline or an error.
    /// </summary>
    public interface IFreewayService
    {
        /// <summary>
        /// This method processes a sale request as a MOTO payment
        /// </summary>
        /// <param name="input">FWSaleInput class containing the proper inputs</param>
        /// <returns>FWOutput</returns>
        /// <exception cref="Exception"></exception>
        Task<FPApiResponse<FWOutput>> MakeMotoPaymentAsync(FWSaleInput input);

        /// <summary>
        /// This method processes a token sale request
        /// </summary>
        /// <param name="input">FWTokenSaleInput class containing the proper inputs</param>
        /// <returns>FWOutput</returns>
        /// <exception cref="Exception"></exception>
        Task<FPApiResponse<FWOutput>> MakeTokenSaleAsync(FWTokenSaleInput input);

        /// <summary>
        /// This method processes a token refund request
        /// </summary>
        /// <param name="input">FWTokenRefundInput class containing the proper inputs</param>
        /// <returns>FWOutput</returns>
        /// <exception cref="Exception"></exception>
        Task<FPApiResponse<FWOutput>> MakeTokenRefundAsync(FWTokenRefundInput input);

        /// <summary>
        /// This method processes a refund request
        /// </summary>
        /// <param name="input">FWRefundInput class containing the proper inputs</param>
        /// <returns>FWOutput</returns>
        Task<FPApiResponse<FWOutput>> MakeRefundAsync(FWRefundInput input);

        /// <summary>
        /// This method processes a void request
        /// </summary>
        /// <param name="input">FWVoidInput class containing the proper inputs</param>
        /// <returns>FWOutput</returns>
        Task<FPApiResponse<FWOutput>> MakeVoidAsync(FWVoidInput input);

        /// <summary>
        /// This method processes the end of day request
        /// </summary>
        /// <param name="input">FWEODInput class containing the proper inputs</param>
        /// <returns>FWOutput</returns>
        Task<FPApiResponse<FWOutput>> DoDayEndAsync(FWEODInput input);

        /// <summary>
        /// This method is only called in the event of a timeout in a HPC transaction.
        /// </summary>
        /// <param name="posRequest">FreewayService.Request class containing the proper inputs</param>
        /// <returns>FWOutput</returns>
        Task<FPApiResponse<FWOutput>> DoTimeoutReversalAsync(FreewayService.Request posRequest);
        /// <summary>
        /// Converts the POS XML Response to the class that is used in DLL
        /// </summary>
        /// <param name="posXMLRequest">XML Response</param>
        /// <returns></returns>
        FreewayService.Request ConvertTo(string posXMLRequest);
    }
}
