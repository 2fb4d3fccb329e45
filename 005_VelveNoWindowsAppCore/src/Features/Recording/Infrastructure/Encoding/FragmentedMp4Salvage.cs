using System.Buffers.Binary;
using Microsoft.Extensions.Logging;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding;

/// <summary>
/// Tells a recording apart from the torn stub a crash leaves behind, and cuts the stub back to
/// its last complete fragment when a video is then played or uploaded.
///
/// A flat MP4 writes one <c>mdat</c> + <c>moov</c> pair only on a clean finish, so a process that
/// dies mid-way leaves a file with nothing playable in it. A fragmented MP4 writes an empty
/// <c>moov</c> up front and then one small self-contained <c>moof</c> + <c>mdat</c> per fragment,
/// so everything up to the last complete fragment is decodable.
/// </summary>
internal static class FragmentedMp4Salvage
{
    /// <summary>What the top-level boxes of a capture add up to.</summary>
    /// <param name="HasFtyp">True when the file contains a real <c>ftyp</c> box.</param>
    /// <param name="HasMoov">True when the <c>moov</c> box finished writing. It holds the stream
    /// parameters (SPS/PPS), so without it no player can decode a single frame.</param>
    /// <param name="CompleteFragments">Whole <c>moof</c> + <c>mdat</c> pairs on disk.</param>
    /// <param name="HasFlatMdat">A finished mdat not preceded by a <c>moof</c>, as in an ordinary
    /// (non-fragmented) capture.</param>
    /// <param name="PlayableEnd">Byte offset where the playable part ends — the end of the last
    /// complete box. The physical file length when nothing is torn at the end.</param>
    /// <param name="FileLength">The file's full length on disk.</param>
    /// <param name="Problem">Why nothing is playable, or <see langword="null"/>.</param>
    /// <param name="TornAt">The box the file ran out inside, or <see langword="null"/>.</param>
    internal sealed record Inspection(
        bool HasFtyp,
        bool HasMoov,
        int CompleteFragments,
        bool HasFlatMdat,
        long PlayableEnd,
        long FileLength,
        string? Problem,
        string? TornAt = null)
    {
        /// <summary>True when the file can produce at least one decoded frame: a decodable moov
        /// and at least one complete fragment (or a flat mdat to back it).</summary>
        public bool Playable => HasMoov && (CompleteFragments > 0 || HasFlatMdat);

        /// <summary>True when there are bytes past the playable prefix to cut away.</summary>
        public bool Truncated => PlayableEnd < FileLength;
    }

    /// <summary>
    /// Walks the file's top-level boxes and measures the playable prefix.
    ///
    /// <para>A fragment counts only once both its <c>moof</c> and its <c>mdat</c> are complete: a
    /// <c>moof</c> alone carries no sample data, so a file with one is still torn.</para>
    /// </summary>
    public static Inspection Inspect(string path)
    {
        // A missing file is reported as unplayable rather than thrown, so TrySalvage turns it into
        // a plain failure detail.
        if (!File.Exists(path))
            return new Inspection(HasFtyp: false, HasMoov: false, CompleteFragments: 0,
                HasFlatMdat: false, PlayableEnd: 0, FileLength: 0,
                Problem: "the video file does not exist");

        // FileShare.ReadWrite lets the inspection open a file that another process still holds
        // open for writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var length = stream.Length;

        Span<byte> header = stackalloc byte[16];
        bool hasFtyp = false, hasMoov = false, hasFlatMdat = false, pendingMoof = false;
        int completeFragments = 0;
        long playableEnd = 0;
        long offset = 0;
        string? tornAt = null;

        // Fewer than 8 bytes left cannot hold a box header, so that stub is left out of the walk
        // and stays past PlayableEnd.
        while (offset + 8 <= length)
        {
            // The position is set on every pass because a 64-bit header reads 16 bytes while the
            // next box starts at boxEnd.
            stream.Position = offset;
            if (stream.Read(header[..8]) != 8) { tornAt = "a short read"; break; }

            // The size is read as unsigned into a long, so a size word above int.MaxValue stays
            // positive. For example 0x80000000 reads as 2147483648.
            long size = BinaryPrimitives.ReadUInt32BigEndian(header);
            var type = System.Text.Encoding.ASCII.GetString(header.Slice(4, 4));
            var headerSize = 8;

            // A real box starts with a fourcc, and those are printable. Four null bytes are
            // *also* a valid size-0 box ("extends to end of file"), so checking the word alone
            // would happily accept the zero-filled tail a killed process can leave behind.
            // Anything else here means we have walked off the boxes entirely.
            if (!IsBoxType(header.Slice(4, 4)))
            {
                tornAt = "bytes that are not a box (a zero-filled or corrupt tail)";
                break;
            }
            // Size 1 is the marker for a 64-bit size: the box length then sits in the 8 bytes
            // after the fourcc, and the header is 16 bytes.
            if (size == 1)
            {
                // 64-bit size, stored after the fourcc. Cheap to honour rather than misreading
                // every such file as damaged.
                if (offset + 16 > length || stream.Read(header.Slice(8, 8)) != 8)
                {
                    tornAt = $"a torn '{type}' header"; break;
                }
                var extended = BinaryPrimitives.ReadUInt64BigEndian(header.Slice(8, 8));
                if (extended > (ulong)long.MaxValue)
                {
                    // A garbage size word would otherwise turn negative on the cast.
                    // No real capture gets near 9 EB.
                    tornAt = $"an impossible '{type}' size"; break;
                }
                size = (long)extended;
                headerSize = 16;
            }
            else if (size == 0)
            {
                // size == 0 means "extends to end of file" — only meaningful for the final box,
                // which for a crashed capture is the mdat being written at that moment.
                if (type != "mdat")
                {
                    tornAt = $"a '{type}' box with no size"; break;
                }
                // For example, a box at offset 1000 in a 5000-byte file takes size 4000 and ends
                // exactly at the file end.
                size = length - offset;
            }

            // A size below the header length would leave offset standing still or moving backwards
            // and loop forever, so it stops the walk.
            if (size < headerSize) { tornAt = $"a corrupt '{type}' box"; break; }
            var boxEnd = offset + size;
            // A box that claims to run past the file end is the one being written when the process
            // died. PlayableEnd stays at the previous boundary.
            if (boxEnd > length) { tornAt = $"a torn '{type}' box"; break; }

            switch (type)
            {
                case "ftyp": hasFtyp = true; break;
                case "moov": hasMoov = true; break;
                // A second moof before any mdat only keeps the flag set, so two moofs in a row
                // still count as one fragment at the next mdat.
                case "moof": pendingMoof = true; break;
                case "mdat":
                    if (pendingMoof)
                    {
                        completeFragments++;
                        pendingMoof = false;
                    }
                    else
                    {
                        hasFlatMdat = true;
                    }
                    break;
                    // Other boxes (an mfra random-access index, a free/skip hole) are kept.
            }

            // A moof still waiting for its mdat is not playable yet, so the playable end only
            // moves past boxes that are not part of a pending fragment.
            if (!pendingMoof)
                playableEnd = boxEnd;

            // Each pass starts at the previous box's end, so every box boundary the walk accepts
            // lies inside the file.
            offset = boxEnd;
        }

        string? problem = null;
        // The moov check comes first because fragments without stream parameters are undecodable
        // however many there are.
        if (!hasMoov)
            problem = "no moov box: the encoder died before it wrote the stream parameters, so nothing in the file can be played";
        else if (completeFragments == 0 && !hasFlatMdat)
            problem = "no complete fragment: the encoder died before it finished the first one";

        return new Inspection(hasFtyp, hasMoov, completeFragments, hasFlatMdat,
            playableEnd, length, problem, tornAt);
    }

    /// <summary>A real box type is four printable ASCII bytes (<c>ftyp</c>, <c>moov</c>,
    /// <c>moof</c>, <c>mdat</c>, <c>mfra</c>, <c>free</c>…).</summary>
    private static bool IsBoxType(ReadOnlySpan<byte> type)
    {
        // The range 0x20 to 0x7E is printable ASCII, so a zero byte or any high byte is rejected.
        foreach (var b in type)
            if (b < 0x20 || b > 0x7E) return false;
        return true;
    }

    /// <summary>
    /// Cuts a torn recording back to its last playable boundary in place, so the file the player
    /// opens is the valid video rather than the stub.
    /// </summary>
    /// <returns>True when the file ends up playable. False when there is nothing to play at all
    /// (no <c>moov</c>, or not one complete fragment) — and then the file is left exactly as it
    /// was, because a zero-length file is no more useful than the stub and no help in telling the
    /// reader what went wrong.</returns>
    public static bool TrySalvage(string path, ILogger logger, out string? detail)
    {
        Inspection inspection;
        try
        {
            inspection = Inspect(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            detail = $"the video file could not be read ({ex.Message})";
            logger.LogWarning(ex, "[salvage] Could not inspect {Path}", path);
            return false;
        }

        if (!inspection.Playable)
        {
            detail = inspection.Problem ?? "nothing playable";
            logger.LogWarning("[salvage] Nothing playable in {Path} ({Bytes} bytes): {Problem}",
                path, inspection.FileLength, detail);
            return false;
        }

        // The cut is measured before truncating, so the detail text can report how many bytes were
        // dropped.
        var removed = inspection.FileLength - inspection.PlayableEnd;
        if (removed > 0)
        {
            try
            {
                // Every moof is self-contained, so cutting the torn tail is the whole repair and
                // nothing has to be rebuilt. PlayableEnd is a box boundary, so the new end can
                // never cut a box in half.
                using (var cut = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read))
                    cut.SetLength(inspection.PlayableEnd);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                detail = $"the torn end could not be cut ({ex.Message})";
                logger.LogWarning(ex, "[salvage] Could not cut the torn end of {Path}", path);
                return false;
            }
        }

        // The flat-only wording is used only when no fragment was seen. A file with both a flat
        // mdat and fragments gets the fragment count.
        detail = inspection.HasFlatMdat && inspection.CompleteFragments == 0
            ? $"kept the complete video ({inspection.PlayableEnd / 1_048_576.0:F1} MB)"
            : $"kept {inspection.CompleteFragments} complete fragment(s), " +
              $"{inspection.PlayableEnd / 1_048_576.0:F1} MB" +
              (removed > 0 ? $"; cut {removed} bytes from {inspection.TornAt ?? "a torn fragment"}" : "");

        logger.LogWarning("[salvage] Salvaged the playable prefix of {Path}: {Detail}", path, detail);
        return true;
    }
}
