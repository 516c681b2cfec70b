/*
 * Plain data carriers shared by the payment calls: currency codes, a billing address, card details
 * going in and out, and a response envelope that keeps the raw HTTP exchange beside its outcome.
 * FPApiResponse<T> adds the parsed result and, in CancelData, a second response of the same shape
 * nested inside it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using ALVOVIA.FreedomPay.Internal;

namespace ALVOVIA.FreedomPay.Domain
{
    public class CurrencyInfo
    {
        public string AlphabeticCode { get; set; }
        public string NumericCode { get; set; }
    }
    public class FPAddressInfo
    {
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string CountryCode { get; set; }
        public string PostalCode { get; set; }
    }
    public class FPApiResponse
    {
        /// <summary>
        /// Only For Detokenize Only
        /// </summary>
        internal string Attibutes { get; set; }
        public string Url { get; set; }
        public string RawRequest { get; set; }
        public string RawResponse { get; set; }
        public string SubmitOrReversalRawResponse { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsSuccess { get; set; }
        public int StatusCode { get; set; }
        public bool IsTimeout { get; set; }
        /// <summary>
        /// Wraps both raw bodies in one Root element so they read as a single XML text; a null part
        /// adds nothing, so with only RawResponse set the result is just that body inside Root.
        /// </summary>
        public string GetRawResponse()
        {
            return $"<Root>{RawResponse}{SubmitOrReversalRawResponse}</Root>";
        }
        public string GetRawRequest()
        {
            // Serializes an anonymous object whose keys are Attitions and Request; a serialization
            // failure gives an empty string, since ToJsonText swallows it.
            return (new { Attitions = Attibutes, Request = RawRequest }).ToJsonText();
        }
    }
    public class FPApiResponse<T> : FPApiResponse
    {
        public T Data { get; set; }
        public FPApiResponse<T> CancelData { get; set; }
    }
    public class FPCardInput
    {
        public string CardNo { get; set; }
        public DateTime ExipryDate { get; set; }
        public string CardholderName { get; set; }
        public string CvNumber { get; set; }
    }
    public class FPCardOutput
    {
        public FPCardOutput()
        {
            ExpiryDate = DateTime.MinValue;
        }
        public string CardholderName { get; set; }
        public string MaskedCardNo { get; set; }
        public string CardType { get; set; }
        public string IssuerName { get; set; }
        public DateTime ExpiryDate { get; set; }
        public string Token { get; set; }
    }
}
