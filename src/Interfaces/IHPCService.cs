using ALVOVIA.FreedomPay.Domain;
using System;
using System.Threading.Tasks;

namespace ALVOVIA.FreedomPay.Interfaces
{
    /// <summary>
    /// HPC service interface
    /// </summary>
    public interface IHPCService
    {
        /// <summary>
        /// API version
        /// </summary>
        public string Version { get; }

        /// <summary>
        /// Return base URL to submit requests
        /// </summary>
        public string BaseUrl { get; }

        /// <summary>
        /// Pass session data
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        Task<FPApiResponse<HPCInitOutput>> InitAsync(HPCInitInput input);

        /// <summary>
        /// Unlike the other members, this returns a bare HPCSubmitResponse rather than an
        /// FPApiResponse wrapper, so callers handle its outcome differently.
        /// </summary>
        Task<HPCSubmitResponse> SubmitAsync(HPCSubmitInput input);

        /// <summary>
        /// Issue reversal request
        /// </summary>
        /// <param name="transactionID">Transaction we initiated on store's side</param>
        /// <param name="sessionKey">KEY as defined in HPCInitOutput class supplied when we started the session</param>
        /// <param name="attemptNo">Count the number of attempt for Initiate the same transaction used as input.TransactionId</param>
        /// <returns></returns>
        Task<FPApiResponse> SubmitReversalRequest(string transactionID, string sessionKey, int attemptNo);

        /// <summary>
        /// Send the acknowledgement that the reversal request processed correctly when we asked to SubmitReversalRequest
        /// If we do not confirm the reversal, then customer will have issues with merchant
        /// </summary>
        /// <param name="transactionID"></param>
        /// <param name="sessionKey"></param>
        /// <param name="attemptNo"></param>
        /// <returns></returns>
        Task<FPApiResponse> SubmitAcknowledgeRequest(string transactionID, string sessionKey, int attemptNo);
    }
}
