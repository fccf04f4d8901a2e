/*
 * Internal contract turning source photo bytes into normalized bytes, with a stated maximum source
 * size.
 */
namespace Indigo.Services;

internal interface IProfilePhotoNormalizer
{
    int MaximumSourceBytes { get; }

    Task<byte[]> NormalizeAsync(byte[] sourceBytes, CancellationToken cancellationToken = default);
}
