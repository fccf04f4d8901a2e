namespace Indigo.Models;

public class TopUpIntent
{
    public string Id { get; set; } = "";
    public decimal Amount { get; set; }
    public TopUpMethod Method { get; set; }
    /// <summary>"pending" or "paid".</summary>
    public string Status { get; set; } = "";
    /// <summary>Set for Bitcoin and Ethereum only.</summary>
    public string? CryptoAddress { get; set; }
}
