/*
 * Checks that a fixed set of OCR model files on disk matches compiled SHA-256 hashes, then builds
 * the model description from them. Verify first hashes a manifest built from the asset table and
 * compares it with ManifestSha256. It then requires the component directory to hold exactly the
 * listed files and hashes each one. Create takes the directory Verify returns and reads the
 * dictionary as UTF-8 lines next to the two model paths. Create re-checks nothing, so only the
 * order Verify then Create ties the loaded files to the hashes.
 */
using System.Security.Cryptography;
using System.Text;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Onnx;

internal static class PinnedOnnxOcrModelComponent
{
    internal const string Name = "VelveNo.PP-OCRv5-English-ONNX-v1";
    internal const string ManifestSha256 = "5F4C4141AFAED07139764C9EC4F0202D8E609175F103D72D58829830EC7F6A70";
    private const string RelativeComponentDirectory = "ocr-models/pp-ocrv5-english-onnx-v1";

    private sealed record ModelAsset(string RelativePath, string Sha256);

    private static readonly ModelAsset[] Assets =
    [
        new("det.onnx", "4D97C44A20D30A81AAD087D6A396B08F786C4635742AFC391F6621F5C6AE78AE"),
        new("dict.txt", "7629FFD77277FD4093B556769752EE9F7C881754A8544C79A7C438CD9A93D1E6"),
        new("rec.onnx", "B20BD37C168A570F583AFBC8CD7925603890EFBCDC000A59E22C269D160B5F5A")
    ];

    internal static string Verify(string baseDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);

        // The manifest is the pinned component's complete content identity. No file byte is
        // decoded or routed to a consumer until this closed inventory and payload proof pass.
        var manifest = string.Concat(Assets.Select(static asset => $"{asset.RelativePath}:{asset.Sha256}\n"));
        var manifestHash = SHA256.HashData(Encoding.UTF8.GetBytes(manifest));
        var expectedManifestHash = Convert.FromHexString(ManifestSha256);

        // A mismatch means the asset table and the compiled manifest constant disagree, so the
        // check fails before the disk is touched.
        if (!CryptographicOperations.FixedTimeEquals(manifestHash, expectedManifestHash))
            throw new InvalidOperationException(
                $"Pinned OCR component '{Name}' has an inconsistent compiled manifest.");

        // GetFullPath makes the returned directory absolute.
        var componentDirectory = Path.GetFullPath(Path.Combine(baseDirectory, RelativeComponentDirectory));
        if (!Directory.Exists(componentDirectory))
            throw new DirectoryNotFoundException($"Pinned OCR component '{Name}' is missing: '{componentDirectory}'.");

        // Complete the closed content proof before routing bytes to ONNX Runtime. An
        // unexpected, missing, or truncated artifact must not be opened.
        var expectedFiles = Assets.Select(static asset => asset.RelativePath)
            .ToHashSet(StringComparer.Ordinal);
        // Files are listed recursively as forward-slash relative paths and compared ordinally. Any
        // extra file, including one in a subdirectory, or a name differing only in case breaks set
        // equality.
        var actualFiles = Directory.EnumerateFiles(componentDirectory, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(componentDirectory, path).Replace('\\', '/'))
            .ToHashSet(StringComparer.Ordinal);

        if (!actualFiles.SetEquals(expectedFiles))
        {
            // Both differences are sorted so the error message lists them in a stable order.
            var missing = expectedFiles.Except(actualFiles).Order().ToArray();
            var unexpected = actualFiles.Except(expectedFiles).Order().ToArray();
            throw new InvalidDataException(
                $"Pinned OCR component '{Name}' has an unexpected file set. " +
                $"Missing: [{string.Join(", ", missing)}]; unexpected: [{string.Join(", ", unexpected)}].");
        }

        foreach (var asset in Assets)
        {
            // Each file is hashed as a stream, and the first mismatch throws before later files
            // are read.
            using var stream = File.OpenRead(Path.Combine(componentDirectory, asset.RelativePath));
            var actualHash = SHA256.HashData(stream);
            var expectedHash = Convert.FromHexString(asset.Sha256);

            if (!CryptographicOperations.FixedTimeEquals(actualHash, expectedHash))
                throw new InvalidDataException(
                    $"Pinned OCR component '{Name}' failed integrity verification for '{asset.RelativePath}'.");
        }

        return componentDirectory;
    }

    internal static OnnxOcrModel Create(string verifiedComponentDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(verifiedComponentDirectory);

        // Dictionary lines are kept in file order, which the recognizer indexes by class.
        var dictionary = File.ReadAllLines(Path.Combine(verifiedComponentDirectory, "dict.txt"), Encoding.UTF8);

        return new OnnxOcrModel(
            Path.Combine(verifiedComponentDirectory, "det.onnx"),
            Path.Combine(verifiedComponentDirectory, "rec.onnx"),
            dictionary);
    }
}

public static class PinnedOnnxOcrModelComponentAccessor
{
    /// <summary>
    /// A null base directory falls back to AppContext.BaseDirectory.
    /// </summary>
    public static string Verify(string? baseDirectory = null) =>
        PinnedOnnxOcrModelComponent.Verify(baseDirectory ?? AppContext.BaseDirectory);

    public static OnnxOcrModel Create(string verifiedComponentDirectory) =>
        PinnedOnnxOcrModelComponent.Create(verifiedComponentDirectory);
}
