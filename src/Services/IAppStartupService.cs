/*
 * Contract for one asynchronous startup routine, run through a single awaitable call.
 */
namespace Indigo.Services;

public interface IAppStartupService
{
    Task RunAsync();
}
