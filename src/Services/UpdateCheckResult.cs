/*
 * Records the outcome of an update check and the release it found. Release is nullable for results
 * that carry none.
 */
using System;
namespace SelsaLin.Services;
public sealed record UpdateRelease(string Version, string DownloadUrl, string Sha256, long Size, string Notes, string Platform);
public sealed record UpdateCheckResult(string Status, bool UpdateAvailable, UpdateRelease? Release, string Error, DateTimeOffset CheckedAt, string InstalledVersion);
