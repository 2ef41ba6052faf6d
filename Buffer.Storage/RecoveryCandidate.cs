/*
 * Immutable value record describing one recovery candidate: its path, creation time, item and
 * saved counts, and validity.
 */
using System;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Buffer.Storage;

/// <summary>
/// ReasonCode is optional and defaults to null; nothing here ties it to IsValid.
/// </summary>
public sealed record RecoveryCandidate(
    string Path,
    DateTimeOffset CreatedAt,
    int ItemCount,
    int SavedCount,
    bool IsValid,
    string? ReasonCode = null);
