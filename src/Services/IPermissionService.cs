/*
 * Contract that checks or requests microphone and notification permission, returning the status,
 * and opens app settings.
 */
using Microsoft.Maui.ApplicationModel;

namespace Indigo.Services;

public interface IPermissionService
{
    Task<PermissionStatus> EnsureMicrophoneAsync();

    Task<PermissionStatus> EnsureNotificationsAsync();

    void OpenAppSettings();
}
