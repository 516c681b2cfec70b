/*
 * Settings and result shapes used inside the payment layer: ConfigInfo holds one store and
 * terminal pair of its own plus separate pairs under FCC and HPC, along with the service URLs, and
 * FPTransactionOutputBase is the common outcome that transaction results extend.
 */
using System.ComponentModel.DataAnnotations;

namespace ALVOVIA.FreedomPay.Domain
{
    internal class ConfigInfo : ConfigInfoBase
    {
        public ConfigInfoBase FCC { get; set; }
        public ConfigInfoBase HPC { get; set; }
        public string ESKey { get; set; }
        public string HPCUrl { get; set; }
        public string FreewayUrl { get; set; }
        public string HPPUrl { get; set; }
        public string HPCVersion { get; set; }
    }
    internal class ConfigInfoBase
    {
        public string StoreId { get; set; }
        public string TerminalId { get; set; }
    }
    public class FPTransactionOutputBase
    {
        public bool IsApproved { get; set; }
        public string ReasonCode { get; set; }
        public string ErrorCode { get; set; }
        public string TransactionStatus { get; set; }
        public FPTransactionStatus Status { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// APR - RequestId
        /// HPC - Token
        /// FCC -null
        /// </summary>
        public string GatewayTransactionID { get; set; }
        /// <summary>
        /// APR - RequestToken
        /// HPC - null
        /// FCC -null
        /// </summary>
        public string Token { get; set; }
        public decimal ApprovedAmount { get; set; }
        public string ApprovalCode { get; set; }
        /// <summary>
        /// Card has no initializer, so it stays null until whatever builds the result sets it; read
        /// it with a null check.
        /// </summary>
        public FPCardOutput Card { get; set; }
    }
}
