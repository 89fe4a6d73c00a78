/*
 * Holds one update's product, version, build, URL, size, SHA-256 and notes.
 */
namespace ANNA;

public sealed record UpdateRelease(string Product, string Version, int Build, string Url, long Size, string Sha256, string Notes);
