using System;

namespace DiskScan.Disks;

/// <summary>
/// Binds an object type (the <c>Kind</c> string and its <c>Version</c>) to its wire codec.
/// </summary>
internal sealed record Stored<T>(string Kind, int Version, Func<string, T> Read, Action<T, string> Write);
