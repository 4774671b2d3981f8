/*
 * Declares the error type for update failures, the package metadata with lowercase property names,
 * and the limits for update packages, with one shared default set.
 */
using System;
using System.IO.Compression;
using System.Text.Json;

namespace SolvoVel;

/// <summary>
/// Lỗi trong quá trình cập nhật.
/// </summary>
public sealed class UpdateException : Exception
{
    public UpdateException(string message) : base(message) { }
    public UpdateException(string message, Exception inner) : base(message, inner) { }
}

public sealed class UpdatePackageInfo
{
    public string product { get; set; } = "";
    public string version { get; set; } = "";
    public string entry { get; set; } = "";
}

public sealed class UpdateLimits
{
    public static readonly UpdateLimits Default = new();
    /// <summary>
    /// 256 × 1024 × 1024 = 268,435,456 fits in int, while the other byte limits use long arithmetic
    /// (256L, 768L).
    /// </summary>
    public long MaxPackageBytes { get; init; } = 256 * 1024 * 1024;
    public int MaxEntries { get; init; } = 5000;
    public long MaxEntryBytes { get; init; } = 256L * 1024 * 1024;
    public long MaxTotalBytes { get; init; } = 768L * 1024 * 1024;
    public int MaxPathLength { get; init; } = 200;
    public int MaxDepth { get; init; } = 12;
}
