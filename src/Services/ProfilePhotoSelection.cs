/*
 * Carries the bytes of a chosen profile photo together with their content type.
 */
namespace Indigo.Services;

public sealed record ProfilePhotoSelection(byte[] Bytes, string ContentType);
