/*
 * Contract for showing a device-local notification built from a title and message.
 */
namespace Indigo.Services;

public interface ILocalNotificationService
{
    Task ShowAsync(string title, string message);
}
