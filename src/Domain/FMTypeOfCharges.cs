namespace ALVOVIA.FreedomPay.Domain
{
    public enum FMTypeOfCharges
    {
        /// <summary>
        /// Unscheduled is pinned to 0, so Delayed is 1 and Noshow is 2.
        /// </summary>
        Unscheduled = 0,
        Delayed,
        Noshow
    }
}
