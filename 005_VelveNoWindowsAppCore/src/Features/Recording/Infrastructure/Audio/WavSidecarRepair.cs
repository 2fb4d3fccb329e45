using System;
using System.Buffers.Binary;
using System.IO;
using System.Text.Json.Nodes;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

/// <summary>
/// Reconstruye la cabecera de un WAV sidecar de recording cuyos tamaños RIFF/data no
/// llegaron a escribirse (el proceso murió antes del <c>Dispose</c>/flush).
/// Lee el <c>fmt</c> del header intacto (los campos ya están en posiciones fijas),
/// calcula el tamaño real desde el filesystem, trunca un tail a medio frame y
/// reescribe los tamaños RIFF. El <c>.json</c> sidecar se reemplaza por uno válido
/// con <c>salvaged: true</c>.
/// </summary>
internal static class WavSidecarRepair
{
    private const int HeaderBytes = 44;

    internal sealed record Result(
        long DataBytes,
        long TotalSamples,
        int SampleRate,
        short Channels,
        bool HeaderPatched,
        long CutBytes);

    /// <summary>
    /// Repara la cabecera in-place. Devuelve <c>null</c> si el archivo no se puede
    /// recuperar (header destruido o sin datos).
    /// </summary>
    public static Result? RepairHeader(string path)
    {
        // FileShare.Read lets other readers open the file during repair but blocks any other
        // writer while the sizes are rewritten.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        // A file shorter than the fixed 44-byte header has no fmt fields to read.
        if (fs.Length < HeaderBytes)
        {
            // Ni siquiera hay cabecera en disco: nada que reconstruir.
            return null;
        }

        Span<byte> h = stackalloc byte[HeaderBytes];
        fs.ReadExactly(h);

        // La cabecera fmt es posicional en este formato fijo de 44 bytes; solo confiar
        // si los tags siguen intactos (si no, el audio es basura y no hay nada que salvar).
        if (!h[..4].SequenceEqual("RIFF"u8) ||
            !h.Slice(8, 4).SequenceEqual("WAVE"u8) ||
            !h.Slice(12, 4).SequenceEqual("fmt "u8) ||
            !h.Slice(36, 4).SequenceEqual("data"u8))
        {
            // Any missing tag means the positional offsets below can't be trusted, so the file is
            // treated as unrecoverable.
            return null;
        }

        short channels = BinaryPrimitives.ReadInt16LittleEndian(h.Slice(22, 2));
        int sampleRate = BinaryPrimitives.ReadInt32LittleEndian(h.Slice(24, 4));
        ushort blockAlign = BinaryPrimitives.ReadUInt16LittleEndian(h.Slice(32, 2));
        // A zero blockAlign would divide by zero in the frame trim and in TotalSamples.
        if (blockAlign == 0 || channels <= 0 || sampleRate <= 0) return null;

        long bytesOnDisk = fs.Length - HeaderBytes;
        // 0xFFFFFFDB plus the 36 header bytes counted in the RIFF size gives exactly 0xFFFFFFFF,
        // so both size fields still fit in uint32.
        const long maxDataBytes = 0xFFFFFFDBL; // RIFF 32-bit con header 44 bytes
        long dataBytes = Math.Min(bytesOnDisk, maxDataBytes);
        // Borrar el tail a medio frame: solo frames enteros.
        dataBytes -= dataBytes % blockAlign;
        // Covers both the partial trailing frame and anything past the 32-bit cap. Example:
        // blockAlign 4 and 1003 bytes on disk keep 1000 bytes and cut 3.
        long cutBytes = bytesOnDisk - dataBytes;

        uint declaredDataSize = BinaryPrimitives.ReadUInt32LittleEndian(h.Slice(40, 4));
        uint declaredRiff = BinaryPrimitives.ReadUInt32LittleEndian(h.Slice(4, 4));
        // The uint casts cannot overflow because dataBytes is capped above. An already correct
        // header is left untouched.
        bool patched = declaredDataSize != (uint)dataBytes || declaredRiff != (uint)(36 + dataBytes);

        if (cutBytes > 0)
        {
            // Soltar el tail a medio frame ANTES de reescribir los tamaños RIFF.
            fs.SetLength(HeaderBytes + dataBytes);
        }
        if (patched)
        {
            Span<byte> v = stackalloc byte[4];

            BinaryPrimitives.WriteUInt32LittleEndian(v, (uint)(36 + dataBytes));
            fs.Position = 4;
            fs.Write(v);

            BinaryPrimitives.WriteUInt32LittleEndian(v, (uint)dataBytes);
            fs.Position = 40;
            fs.Write(v);
        }

        // TotalSamples counts frames, not individual channel samples. For stereo 16-bit
        // (blockAlign 4), 192000 data bytes give 48000.
        return new Result(
            DataBytes: dataBytes,
            TotalSamples: dataBytes / blockAlign,
            SampleRate: sampleRate,
            Channels: channels,
            HeaderPatched: patched,
            CutBytes: cutBytes);
    }

    /// <summary>
    /// Garantiza un sidecar <c>.json</c> válido para el stream reconstruido y borra el
    /// sidecar parcial si sigue presente. Parte del <c>.json</c> existente o, si no lo hay,
    /// del parcial; solo completa las claves que faltan (<c>track</c>, <c>sample_rate</c>,
    /// <c>utc_ticks_t0</c> (0 sin anclaje), <c>wav_head_frames</c> y, si se conoce,
    /// <c>video_t0_ticks</c>) y siempre reescribe <c>total_samples</c> y <c>salvaged</c>.
    /// </summary>
    public static void EnsureMetadata(string wavPath, string trackName, Result wav, long? videoT0Ticks)
    {
        var jsonPath = wavPath + ".json";
        var partial = WavAnchorMetadata.PathFor(wavPath);

        // The final .json takes precedence over the partial one. With neither present, the
        // metadata is built from scratch.
        var root = ReadObject(jsonPath) ?? ReadObject(partial) ?? new JsonObject();
        // ??= keeps any existing value and only fills keys that are absent or null.
        root["track"] ??= trackName;
        root["sample_rate"] ??= wav.SampleRate;
        // Without a stored anchor, the video t0 is used if known. Otherwise 0 marks the track as
        // unanchored.
        root["utc_ticks_t0"] ??= videoT0Ticks ?? 0L;
        root["wav_head_frames"] ??= 0L;
        if (videoT0Ticks.HasValue) root["video_t0_ticks"] ??= videoT0Ticks.Value;
        // Always overwritten, because any previous value reflects the unrepaired length.
        root["total_samples"] = wav.TotalSamples;
        root["salvaged"] = true;

        File.WriteAllText(jsonPath, root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));

        // The partial is deleted only after the full .json is written, so a failed write leaves it
        // in place for a later retry.
        if (File.Exists(partial)) File.Delete(partial);
    }

    private static JsonObject? ReadObject(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            // A valid JSON root that is not an object is treated like a missing file. I/O errors
            // are not caught here.
            return JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Extrae <c>video_t0_ticks</c> del <c>.json</c> sidecar del video.
    /// <c>null</c> si el archivo no existe, está mal formado, no trae la clave o su
    /// valor no es positivo.
    /// </summary>
    public static long? ReadVideoT0Ticks(string videoMetadataPath)
    {
        // Blank paths are rejected before touching the filesystem.
        if (string.IsNullOrWhiteSpace(videoMetadataPath) || !File.Exists(videoMetadataPath)) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(videoMetadataPath));
            var root = doc.RootElement;
            return root.ValueKind == System.Text.Json.JsonValueKind.Object &&
                   root.TryGetProperty("video_t0_ticks", out var t) &&
                   t.ValueKind == System.Text.Json.JsonValueKind.Number &&
                   t.GetInt64() > 0
                ? t.GetInt64()
                : null;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException)
        {
            return null;
        }
    }
}
