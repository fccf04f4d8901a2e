using System.ComponentModel;

namespace Indigo.Models;

/// <summary>A session request as the server sends it, with what the request cards show.</summary>
public class SessionRequestViewModel : INotifyPropertyChanged
{
    private bool _isNotResponding = true;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; set; } = "";
    public string CounterpartyName { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>Set as of the last update of the request lists.</summary>
    public string RemainingText { get; set; } = "";
    public bool IsHighlighted { get; set; }

    /// <summary>False while an answer is being sent, so the card's buttons answer once.</summary>
    public bool IsNotResponding
    {
        get => _isNotResponding;
        set { _isNotResponding = value; PropertyChanged?.Invoke(this, new(nameof(IsNotResponding))); }
    }
}
