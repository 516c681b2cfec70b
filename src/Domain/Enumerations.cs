using System;
using System.Linq;

namespace ALVOVIA.FreedomPay.Domain
{
    /// <summary>
    /// Transaction status result. This should be checked for all requests.
    /// Approved: The transaction has been processed and approved by the Host
    /// Declined: The transaction has been processed, but denied by the Host
    /// Cancelled: The transaction has been cancelled by the Customer. This may be because the customer did not tap/swipe/dip their card in a timely manner, or the customer clicked the cancel button.
    /// Error: The transaction has encountered technical difficulty. Please note, the support tools that FPI has will be able to solve most issues, so the merchant should be directed to report this to FPI.
    /// </summary>
    public enum FPTransactionStatus
    {
        /// <summary>
        /// Approved is the first member, so it has the value 0 and is also what an unset or
        /// default-initialised status holds. Check a status that was actually returned, never a
        /// default one.
        /// </summary>
        Approved,
        Declined,
        Cancelled,
        Error
    }

    /// <summary>
    /// Source for HOSTED payment integration
    /// </summary>
    public enum StoreTypes
    {
        /// <summary>
        /// Members have the values 0 to 3 in declaration order. Inserting or reordering members
        /// changes any value that was stored or serialised as a number.
        /// </summary>
        Freeway,
        HPC,
        POS,
        HPP
    }

    /// <summary>
    /// The payment type originated from the POS terminal
    /// </summary>
    public enum HPCPaymentTypes
    {
        /// <summary>
        /// Normal card
        /// </summary>
        Card,
        /// <summary>
        /// Card on file
        /// </summary>
        CardOnFile,
        /// <summary>
        /// Apple pay
        /// </summary>
        ApplePay,
        /// <summary>
        /// Google pay
        /// </summary>
        GooglePay,
        /// <summary>
        /// Gift card
        /// </summary>
        GiftCard,
        /// <summary>
        /// PayPal
        /// </summary>
        PayPal,
        /// <summary>
        /// Pay by bank
        /// </summary>
        PayByBank,
        /// <summary>
        /// Private Label card
        /// </summary>
        PrivateLabelCard
    }

    /// <summary>
    /// Used with the HPC, indicates the instrument that the transaction should be processed by
    /// </summary>
    public enum HPCRequestTypes
    {
        /// <summary>
        /// Card payment
        /// </summary>
        CardPayment,
        /// <summary>
        /// Card payment tokenization
        /// </summary>
        CardPaymentTokenization,
        /// <summary>
        /// Token payment
        /// </summary>
        TokenPayment,
        /// <summary>
        /// Tokenization
        /// </summary>
        Tokenization,
        /// <summary>
        /// Apple pay
        /// </summary>
        ApplePayPayment,
        /// <summary>
        /// Google pay
        /// </summary>
        GooglePayPayment,
        /// <summary>
        /// Gift card
        /// </summary>
        GiftCardPayment,
        /// <summary>
        /// PayPal
        /// </summary>
        PayPalPayment,
        /// <summary>
        /// Pay by bank
        /// </summary>
        PayByBankPayment,
        /// <summary>
        /// Reward card
        /// </summary>
        RewardCardPayment,
        /// <summary>
        /// Private label card
        /// </summary>
        PrivateLabelCardPayment
    }

    /// <summary>
    /// These members share names and order with SaleTransactionTypes, so each name has the same
    /// number in both. They are still distinct types, and converting between them needs an explicit
    /// cast.
    /// </summary>
    public enum PreAuthTransactionTypes
    {
        CardPresent,
        Keyed,
        ForcedKey,
        Moto,
        CardNotPresent,
        Token
    }

    /// <summary>
    /// The type of receipt to be generated
    /// </summary>
    public enum ReceiptTypes
    {
        /// <summary>
        /// Both asks for the customer copy and the merchant copy together in one request.
        /// </summary>
        CustomerCopy,
        MerchantCopy,
        Both
    }

    /// <summary>
    /// Strong Customer Authentication exemption types
    /// Combine for multiple exemptions
    /// </summary>
    [Flags]
    public enum SCAExemptions
    {
        /// <summary>
        /// None must stay 0 for flag tests to work. Each exemption is its own bit, so values can be
        /// combined, e.g. LowValue | TrustedMerchant = 0x5. Use HasFlag or a bitwise AND to test a
        /// value, not equality.
        /// </summary>
        None = 0,
        LowValue = 0x1,
        TransactionRiskAnalysis = 0x2,
        TrustedMerchant = 0x4,
        SecureCorporatePayment = 0x8,
        /// <summary>
        /// Any new exemption needs the next unused bit, 0x20, so it does not overlap an existing
        /// one.
        /// </summary>
        DelegatedAuthentication = 0x10
    }

    /// <summary>
    /// The same member list as PreAuthTransactionTypes. Keep the two in the same order if values
    /// are ever cast between them.
    /// </summary>
    public enum SaleTransactionTypes
    {
        CardPresent,
        Keyed,
        ForcedKey,
        Moto,
        CardNotPresent,
        Token
    }

    /// <summary>
    /// The first three members match the first three of TokenSaleTypes in name and value. The later
    /// sale types exist only in TokenSaleTypes.
    /// </summary>
    public enum SaleTypes
    {
        /// <summary>
        /// A logical transaction not associated with any other
        /// transaction
        /// </summary>
        Normal,
        /// <summary>
        /// A logical transaction not associated with any other
        /// transaction. The amount is typically paid off by credits to
        /// the account over time
        /// </summary>
        Installment,
        /// <summary>
        /// The first transaction in a series of recurring payments.
        /// </summary>
        InitialRecurring
    }

    /// <summary>
    /// Extends the SaleTypes list with further types. Normal to InitialRecurring keep the values 0
    /// to 2, so new members have to be added after them.
    /// </summary>
    public enum TokenSaleTypes
    {
        /// <summary>
        /// A logical transaction not associated with any other
        /// transaction
        /// </summary>
        Normal,
        /// <summary>
        /// A logical transaction not associated with any other
        /// transaction. The amount is typically paid off by credits to
        /// the account over time
        /// </summary>
        Installment,
        /// <summary>
        /// The first transaction in a series of recurring payments.
        /// </summary>
        InitialRecurring,
        /// <summary>
        /// These transactions are based off a fixed or variable schedule.
        /// When a variable schedule is used, there is no fixed amount and
        /// frequency; for example service fees.
        /// </summary>
        Recurring,
        /// <summary>
        /// Typically resulting from a custome reservation, this transaction
        /// typically involves a hotel or motel.
        /// </summary>
        NoShow,
        /// <summary>
        /// Technically, an authorization on a customer. 
        /// The final amount is determined at a later point in time. 
        /// This type must be accompanied by a different transaction 
        /// used to adjust the amount of this original transaction.
        /// </summary>
        DelayedCharge,
        /// <summary>
        /// A transaction of indeterminate frequency and amount. 
        /// You can use this type when you do not conduct 
        /// a series of recurring payments for a specific customer.
        /// </summary>
        Unscheduled,
        /// <summary>
        /// Similar to Delayed Charge transaction, this sale type 
        /// is capture of a preauth. 
        /// The final amount is determined at a later point in time. 
        /// This type must be accompanied by a Commit.
        /// </summary>
        Capture
    }

    /// <summary>
    /// GatewayTransactionID sits before Token, so Token has the value 6 here but 5 in
    /// SaleTransactionTypes and PreAuthTransactionTypes. Never cast between these enums by number.
    /// </summary>
    public enum TransactionTypes
    {
        CardPresent,
        Keyed,
        ForcedKey,
        Moto,
        CardNotPresent,
        /// <summary>
        /// Refers to an earlier transaction by the gateway ID it was given, rather than presenting
        /// a card or a token.
        /// </summary>
        GatewayTransactionID,
        Token
    }
}
