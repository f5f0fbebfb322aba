/*
 * Downloads update manifests and patch packages from a fixed list of base addresses, rotating
 * through them with retries and a growing delay between tries. UpdateTransport takes the
 * addresses, a validator that is run on every base, request URL and redirect target, and a factory
 * that supplies a new HttpClient for each attempt. Fetch buffers a small body in memory and hands
 * it to a parse callback. Download writes a package to disk, resuming from bytes already present,
 * and checks its size and SHA-256 before returning. After a success the winning origin is kept in
 * shared state so that later calls try it first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BrameDex
{
    internal static class Endpoints
    {
        internal const bool MigrationConfigured = true;
        internal static readonly string[] UpdateBases = { "https://update1.example", "https://update2.example" };
        internal const string Site = "https://portal.example";
        internal static string WebLink(string website, string path)
        {
            Uri uri;
            if (!Uri.TryCreate(website, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.AbsolutePath != "/") uri = new Uri(Site);
            return uri.GetLeftPart(UriPartial.Authority) + path;
        }
        /// <summary>
        /// Matches host, ignoring case, against the host part of each UpdateBases entry; scheme and
        /// port are not compared.
        /// </summary>
        internal static bool TrustedUpdateHost(string host)
        {
            foreach (var address in UpdateBases) if (new Uri(address).Host.Equals(host, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    internal sealed class UpdateTransport
    {
        private readonly string[] bases;
        private readonly Action<Uri> validate;
        private readonly Func<HttpClient> clientFactory;
        private readonly int headerMs, idleMs, attempts, backoffMs;
        private readonly Action<string> log;
        /// <summary>
        /// Origin (scheme, host and port) of the last URL that succeeded; null until the first
        /// success; Candidates reads it to reorder the bases.
        /// </summary>
        private string preferred;

        internal UpdateTransport(IEnumerable<string> addresses, Action<Uri> validate, Func<HttpClient> clientFactory, int headerMs = 15000, int idleMs = 20000, int attempts = 4, int backoffMs = 500, Action<string> log = null)
        {
            bases = addresses.Select(x => x.TrimEnd('/')).Distinct().ToArray();
            if (bases.Length == 0 || headerMs <= 0 || idleMs <= 0 || attempts < 1) throw new ArgumentException("Invalid transport settings");
            this.validate = validate; this.clientFactory = clientFactory; this.headerMs = headerMs; this.idleMs = idleMs; this.attempts = attempts; this.backoffMs = backoffMs; this.log = log;
            // Every base is validated up front, so a validator that rejects one makes the
            // constructor throw.
            foreach (var address in bases) validate(new Uri(address));
        }

        /// <summary>
        /// Exceptions from the log callback are swallowed so logging can never interrupt a
        /// transfer.
        /// </summary>
        private void Trace(string text) { if (log != null) try { log(text); } catch { } }
        private string[] Candidates(string path)
        {
            var ordered = bases.ToList();
            if (preferred != null && ordered.Remove(preferred)) ordered.Insert(0, preferred);
            return ordered.Select(x => new Uri(new Uri(x + "/"), path.TrimStart('/')).AbsoluteUri).ToArray();
        }
        private void Prefer(string url) { preferred = new Uri(url).GetLeftPart(UriPartial.Authority); }

        /// <summary>
        /// Performs a single read under an idle limit. A linked source fires after idleMs, and the
        /// registration disposes the stream when it fires, so a read that ignores the token is
        /// still ended. Caller cancellation surfaces as OperationCanceledException carrying the
        /// caller's token, an idle expiry as TimeoutException, and any other error is rethrown. A
        /// return of 0 means end of stream.
        /// </summary>
        internal async Task<int> Read(Stream stream, byte[] buffer, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (var abort = timeout.Token.Register(() => { try { stream.Dispose(); } catch { } }))
            {
                timeout.CancelAfter(idleMs);
                // The checks after the await cover a read that finished just as one of the tokens
                // fired.
                try { var n = await stream.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false); token.ThrowIfCancellationRequested(); if (timeout.IsCancellationRequested) throw new TimeoutException("Đường tải ngừng phản hồi."); return n; }
                catch (Exception ex) { if (token.IsCancellationRequested) throw new OperationCanceledException("Đã hủy tải.", ex, token); if (timeout.IsCancellationRequested) throw new TimeoutException("Đường tải ngừng phản hồi.", ex); throw; }
            }
        }

        /// <summary>
        /// Sends a GET and follows redirects by hand, at most four, so that each target passes
        /// validate before it is requested. Requesting identity encoding keeps the body as raw
        /// bytes, which Download's range and length checks compare against.
        /// </summary>
        private async Task<HttpResponseMessage> Get(HttpClient client, string url, long offset, CancellationToken token)
        {
            for (var redirects = 0; redirects < 4; redirects++)
            {
                validate(new Uri(url));
                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    req.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
                    // Sends "bytes=offset-" only when resuming; an offset of 0 sends no Range
                    // header.
                    if (offset > 0) req.Headers.Range = new RangeHeaderValue(offset, null);
                    // headerMs limits only the wait for response headers; body reads are limited
                    // per read by idleMs in Read.
                    timeout.CancelAfter(headerMs);
                    HttpResponseMessage response;
                    try { response = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException ex) { if (token.IsCancellationRequested) throw; throw new TimeoutException("Kết nối máy chủ cập nhật quá lâu.", ex); }
                    // A relative Location is resolved against the current URL. A 3xx without
                    // Location falls through and throws HttpRequestException as a non-success
                    // status.
                    if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400 && response.Headers.Location != null)
                    {
                        var location = new Uri(new Uri(url), response.Headers.Location);
                        response.Dispose(); validate(location); url = location.AbsoluteUri; continue;
                    }
                    if (!response.IsSuccessStatusCode) { var code = (int)response.StatusCode; response.Dispose(); throw new HttpRequestException("Máy chủ cập nhật trả HTTP " + code + "."); }
                    return response;
                }
            }
            // Reached after four redirects in a row; InvalidDataException is retryable, so the
            // callers move on to the next URL.
            throw new InvalidDataException("Máy chủ chuyển hướng quá nhiều lần.");
        }

        /// <summary>
        /// Exceptions of any other type, such as an ArgumentException from validate, end the retry
        /// loops immediately.
        /// </summary>
        private static bool Retryable(Exception ex) { return ex is HttpRequestException || ex is IOException || ex is InvalidDataException || ex is TimeoutException || ex is WebException; }
        private async Task Backoff(int attempt, CancellationToken token)
        {
            // The delay grows linearly and is capped: with backoffMs 500 it waits 500, 1000, 1500
            // ms and so on, never more than 3000.
            if (backoffMs > 0) await Task.Delay(Math.Min(3000, backoffMs * (attempt + 1)), token).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs max(attempts, base count) attempts, so every base is tried at least once, cycling
        /// through the URLs in order; with attempts 4 and two bases the order is A, B, A, B.
        /// </summary>
        internal async Task<T> Fetch<T>(string path, Func<byte[], T> parse, CancellationToken token)
        {
            var urls = Candidates(path);
            Exception last = null;
            var count = Math.Max(attempts, urls.Length);
            for (var attempt = 0; attempt < count; attempt++)
            {
                token.ThrowIfCancellationRequested();
                var url = urls[attempt % urls.Length];
                try
                {
                    using (var client = clientFactory())
                    using (var response = await Get(client, url, 0, token).ConfigureAwait(false))
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = new MemoryStream())
                    {
                        var buffer = new byte[16384]; int n;
                        while ((n = await Read(input, buffer, token).ConfigureAwait(false)) > 0)
                        {
                            // The size is checked before writing, so at most 4 MiB (4,194,304
                            // bytes) is ever buffered.
                            if (output.Length + n > 4 * 1024 * 1024) throw new InvalidDataException("Cấu hình quá lớn.");
                            output.Write(buffer, 0, n);
                        }
                        // A base becomes preferred only after parse has accepted its body.
                        var result = parse(output.ToArray()); Prefer(url); Trace("manifest OK " + new Uri(url).Host); return result;
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { if (!Retryable(ex)) throw; last = ex; Trace("manifest attempt " + (attempt + 1) + " " + new Uri(url).Host + " " + ex.GetType().Name); }
                // No delay follows the final attempt.
                if (attempt + 1 < count) await Backoff(attempt, token).ConfigureAwait(false);
            }
            // The last retryable failure is attached as the inner exception.
            throw new IOException("Không kết nối được các địa chỉ cập nhật. Hãy kiểm tra mạng rồi thử lại.", last);
        }

        /// <summary>
        /// Uses only the path and query of patch.updateUrl and resolves them against each base in
        /// turn. Any existing file at path is treated as a partial download, and the file stays
        /// open with FileShare.None for the whole download.
        /// </summary>
        internal async Task Download(PatchInfo patch, string path, IProgress<UpdateProgress> progress, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            Engine.AssertNoLinks(path);
            var urls = Candidates(new Uri(patch.updateUrl).PathAndQuery);
            Exception last = null;
            var count = Math.Max(attempts, urls.Length);
            using (var output = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 65536, true))
            {
                if (output.Length > patch.size) output.SetLength(0);
                // A file of the full size whose hash matches returns without any network access;
                // one that does not match is emptied and fetched again from zero.
                if (output.Length == patch.size) { output.Flush(true); if (HashMatches(output, patch)) { Trace("cached package verified " + patch.version); return; } output.SetLength(0); }
                for (var attempt = 0; attempt < count; attempt++)
                {
                    token.ThrowIfCancellationRequested();
                    var url = urls[attempt % urls.Length];
                    // The offset is read from the file length on every attempt, so bytes written
                    // by a failed attempt are kept and resumed.
                    var offset = output.Length;
                    try
                    {
                        // The download occupies 0 to 70 of the progress scale; 35 MB of 100 MB
                        // reports 24.5.
                        if (progress != null) progress.Report(new UpdateProgress((attempt == 0 ? "Đang tải " : "Đang thử lại ") + patch.version + " · " + Engine.Bytes(offset) + " / " + Engine.Bytes(patch.size), offset * 70.0 / patch.size, true));
                        using (var client = clientFactory())
                        using (var response = await Get(client, url, offset, token).ConfigureAwait(false))
                        {
                            long expected;
                            // A 206 must carry a bytes Content-Range that starts exactly at
                            // offset, reports patch.size as the total, and ends inside the file.
                            // For offset 1000 and To 4999, expected is 4000 bytes.
                            if (response.StatusCode == HttpStatusCode.PartialContent)
                            {
                                var range = response.Content.Headers.ContentRange;
                                if (range == null || range.Unit != "bytes" || !range.From.HasValue || !range.To.HasValue || !range.Length.HasValue || range.From.Value != offset || range.Length.Value != patch.size || range.To.Value < offset || range.To.Value >= patch.size) throw new InvalidDataException("Máy chủ trả vị trí tải tiếp không hợp lệ.");
                                expected = range.To.Value - offset + 1;
                            }
                            else if (response.StatusCode == HttpStatusCode.OK) { offset = 0; output.SetLength(0); expected = patch.size; }
                            else throw new InvalidDataException("Phản hồi tải không hợp lệ.");
                            // A Content-Length, when present, must equal expected; without one,
                            // the byte counts below are the only check.
                            if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != expected) throw new InvalidDataException("Kích thước tải không khớp bản phát hành.");
                            // After a 200, offset is 0 and the file was truncated, so the whole
                            // body is written from the start.
                            output.Position = offset; long received = 0;
                            // reportAt starts at -1000 so the first chunk reports at once; after
                            // that, reports come at most every 100 ms.
                            var watch = Stopwatch.StartNew(); var reportAt = -1000L;
                            using (var input = await response.Content.ReadAsStreamAsync())
                            {
                                var buffer = new byte[65536]; int n;
                                while ((n = await Read(input, buffer, token).ConfigureAwait(false)) > 0)
                                {
                                    // Rejects both more bytes than the server announced and growth
                                    // past patch.size.
                                    if (received + n > expected || output.Position + n > patch.size) throw new InvalidDataException("Gói tải lớn hơn cấu hình.");
                                    await output.WriteAsync(buffer, 0, n, token).ConfigureAwait(false); received += n;
                                    if (progress != null && watch.ElapsedMilliseconds - reportAt >= 100) { reportAt = watch.ElapsedMilliseconds; progress.Report(new UpdateProgress("Đang tải " + patch.version + " · " + Engine.Bytes(output.Length) + " / " + Engine.Bytes(patch.size), output.Length * 70.0 / patch.size, true)); }
                                }
                            }
                            output.Flush(true);
                            // A body that ends early throws a retryable IOException and keeps the
                            // partial bytes for the next attempt's Range request.
                            if (received != expected || output.Length != patch.size) throw new IOException("Kết nối bị ngắt trước khi tải đủ bản vá.");
                            token.ThrowIfCancellationRequested();
                            // The file is emptied on a hash mismatch so the next attempt downloads
                            // from zero instead of resuming bad data.
                            if (!HashMatches(output, patch)) { output.SetLength(0); throw new InvalidDataException("Mã kiểm tra bản vá không khớp; tải lại bản đầy đủ."); }
                            Prefer(url); Trace("package verified " + patch.version + " " + new Uri(url).Host); return;
                        }
                    }
                    catch (OperationCanceledException) { output.Flush(true); throw; }
                    catch (Exception ex) { if (!Retryable(ex)) throw; last = ex; Trace("package attempt " + (attempt + 1) + " " + new Uri(url).Host + " " + ex.GetType().Name); }
                    // No delay follows the final attempt.
                    if (attempt + 1 < count) await Backoff(attempt, token).ConfigureAwait(false);
                }
            }
            // Reached only after every attempt failed; whatever was written stays in the file for
            // a later resume.
            throw new IOException("Chưa tải đủ bản vá sau nhiều lần thử. Phần đã tải được giữ lại để tiếp tục; tệp game chưa thay đổi.", last);
        }
        /// <summary>
        /// Rewinds and hashes the entire stream, then compares the hex digest to checksum.value
        /// ignoring case; the stream is left positioned at its end.
        /// </summary>
        private static bool HashMatches(FileStream stream, PatchInfo patch)
        {
            stream.Position = 0;
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").Equals(patch.checksum.value, StringComparison.OrdinalIgnoreCase);
        }
    }
}
