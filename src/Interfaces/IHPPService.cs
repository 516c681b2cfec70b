using ALVOVIA.FreedomPay.Domain;
using ALVOVIA.FreedomPay.Services;
using System.Threading.Tasks;

namespace ALVOVIA.FreedomPay.Interfaces
{
    /// <summary>
    /// Hosted payment page operations. Creating a transaction returns an HPPTransactionOutput,
    /// while lookup by ID returns the fuller HPPTransaction type.
    /// </summary>
    public interface IHPPService
    {
        /// <summary>
        /// This method creates a transaction in HPP
        /// </summary>
        /// <param name="input">Required fields to process a transaction</param>
        /// <returns>FPApiResponse containing the transaction that was processed</returns>
        Task<FPApiResponse<HPPTransactionOutput>> CreateTransactionAsync(HPPTransactionInput input);
        /// <summary>
        /// This method creates a verification transaction in HPP
        /// </summary>
        /// <param name="input">Required fields to process a transaction</param>
        /// <returns>FPApiResponse containing the transaction that was processed</returns>
        Task<FPApiResponse<HPPTransactionOutput>> CreateVerificationTransaction(HPPVerificationTransactionInput input);
        /// <summary>
        /// This method gets a HPP transaction
        /// </summary>
        /// <param name="transactionID">The HPP transaction ID to search for</param>
        /// <returns>FPApiResponse which contains the transaction that was processed returned</returns>
        Task<FPApiResponse<HPPTransaction>> GetTransactionAsync(string transactionID);
    }
}
