// Host stand-in: the device services a phone's platform code would register (permissions, clipboard).
using Indigo.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace Indigo.Host;

/// <summary>Answers Granted unless its caller sets another status; counts the visits to settings.</summary>
public sealed class PermissionStandIn : IPermissionService
{
    public PermissionStatus Microphone { get; set; } = PermissionStatus.Granted;
    public PermissionStatus Notifications { get; set; } = PermissionStatus.Granted;
    public int SettingsOpened { get; private set; }

    public Task<PermissionStatus> EnsureMicrophoneAsync() => Task.FromResult(Microphone);

    public Task<PermissionStatus> EnsureNotificationsAsync() => Task.FromResult(Notifications);

    public void OpenAppSettings() => SettingsOpened++;
}

/// <summary>A clipboard in memory.</summary>
public sealed class ClipboardStandIn : IClipboard
{
    private string? _text;

    public bool HasText => !string.IsNullOrEmpty(_text);

    public event EventHandler<EventArgs>? ClipboardContentChanged;

    public Task SetTextAsync(string? text)
    {
        _text = text;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync() => Task.FromResult(_text);
}
