namespace ALVOVIA.FreedomPay.Domain;

/// <summary>
/// NoShow Information
/// </summary>
public class FWNoShowInfo
{
    /// <summary>
    /// Expected Nights of Stay
    /// </summary>
    public int ExpectedDuration { get; set; }

    /// <summary>
    /// Checkin On
    /// </summary>
    public DateTime CheckinOn { get; set; }

    /// <summary>
    /// Checkout On
    /// </summary>
    public DateTime CheckoutOn { get; set; }

    /// <summary>
    /// Room rate
    /// </summary>
    public decimal RoomRate { get; set; }
}
