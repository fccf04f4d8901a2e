/*
 * Contract that switches call audio on and off through two asynchronous calls.
 */
namespace Indigo.Services;

public interface ICallAudioService
{
    Task ActivateAsync();

    Task DeactivateAsync();
}
