/*
 * Computes a file's SHA-256 as lowercase hex and checks it against an expected hash
 * case-insensitively.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace QuameTro.Launcher.Core.Services;

public class HashService
{
    public string? ComputeSha256(string filePath)
    {
        // A missing file gives null, which VerifyFile turns into false.
        if (!File.Exists(filePath)) return null;

        using var stream = File.OpenRead(filePath);
        using var sha = SHA256.Create();

        var hash = sha.ComputeHash(stream);
        var sb = new System.Text.StringBuilder(hash.Length * 2);

        foreach (var b in hash)
            sb.Append(b.ToString("x2"));

        return sb.ToString();
    }

    public bool VerifyFile(string filePath, string expectedSha256)
    {
        // A blank expected hash never verifies, so such entries always fail the check.
        if (string.IsNullOrWhiteSpace(expectedSha256)) return false;

        var actual = ComputeSha256(filePath);
        if (actual is null) return false;

        return string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase);
    }
}
