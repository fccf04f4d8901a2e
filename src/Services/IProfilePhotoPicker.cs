/*
 * Contract for getting a profile photo from the library or by capture; either call may return null
 * instead of a selection.
 */
namespace Indigo.Services;

public interface IProfilePhotoPicker
{
    bool IsCaptureSupported { get; }

    Task<ProfilePhotoSelection?> ChooseFromLibraryAsync(CancellationToken cancellationToken = default);

    Task<ProfilePhotoSelection?> CaptureAsync(CancellationToken cancellationToken = default);
}
