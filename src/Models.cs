/*
 * Defines the data an update flow carries: a release manifest with its patch history and hash
 * details, local version state, progress reports, and a transaction listing files and whether each
 * existed. The only logic, Manifest.ValidatedPatches, checks the patch list against the manifest's
 * own release fields before returning it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrameDex
{
    public sealed class PatchInfo
    {
        public string version { get; set; }
        public string updateUrl { get; set; }
        public HashInfo checksum { get; set; }
        public long size { get; set; }
    }

    public sealed class HashInfo
    {
        public string value { get; set; }
        public string hashingAlgorithm { get; set; }
    }

    public sealed class Manifest
    {
        public string version { get; set; }
        public string updateUrl { get; set; }
        public HashInfo checksum { get; set; }
        public long size { get; set; }
        public string marqueeText { get; set; }
        public string status { get; set; }
        public string websiteUrl { get; set; }
        public List<PatchInfo> patches { get; set; }

        /// <summary>
        /// Returns the patch chain in order. It throws InvalidDataException when an entry fails
        /// Engine.ValidatePatch, when versions do not strictly rise, or when the final entry
        /// differs from the top-level release.
        /// </summary>
        public List<PatchInfo> ValidatedPatches()
        {
            // The top-level fields are wrapped as a patch so they get the same validation, and
            // they serve as a one-item chain when patches is null or empty.
            var latest = new PatchInfo { version = version, updateUrl = updateUrl, checksum = checksum, size = size };
            Engine.ValidatePatch(latest);
            var items = patches != null && patches.Count > 0 ? patches : new List<PatchInfo> { latest };
            if (items.Count > 500) throw new InvalidDataException("Lịch sử cập nhật quá dài.");
            // Starting at 0.0.0 lets any positive first version pass; for example, 1.0, 1.2, 1.2
            // fails on the repeated 1.2.
            var previous = new Version(0, 0, 0);
            foreach (var item in items)
            {
                Engine.ValidatePatch(item);
                var parsed = new Version(item.version);
                if (parsed <= previous) throw new InvalidDataException("Thứ tự bản vá không hợp lệ.");
                previous = parsed;
            }
            var last = items.Last();
            // Checksum values are compared case-insensitively, so values that differ only in
            // letter case still match; the other fields must be exactly equal.
            if (last.version != version || last.updateUrl != updateUrl || !last.checksum.value.Equals(checksum.value, StringComparison.OrdinalIgnoreCase) || last.size != size)
                throw new InvalidDataException("Bản vá cuối không khớp cấu hình phát hành.");
            return items;
        }
    }

    public sealed class UpdateProgress
    {
        public string Text;
        public double Percent;
        public bool CanCancel;
        public UpdateProgress(string text, double percent, bool canCancel = true)
        {
            Text = text;
            Percent = percent;
            CanCancel = canCancel;
        }
    }

    public sealed class LocalState
    {
        public string version { get; set; }
        public string checksum { get; set; }
    }

    public sealed class Transaction
    {
        public string id { get; set; }
        public string oldState { get; set; }
        public List<FileRecord> files { get; set; }
    }

    public sealed class FileRecord
    {
        public string path { get; set; }
        public bool existed { get; set; }
    }
}
