/*
 * Supplies a fake HTTP handler for UpdateTransport tests, plus builders for PatchInfo and Manifest
 * values whose checksums match the given bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BrameDex.Tests
{
    // Plays the update hosts for an UpdateTransport: answers each request and keeps "host range" of what was asked.
    sealed class UpdateHosts : HttpMessageHandler
    {
        public readonly List<string> Asked = new List<string>();
        readonly Func<HttpRequestMessage, HttpResponseMessage> answer;
        public UpdateHosts(Func<HttpRequestMessage, HttpResponseMessage> answer) { this.answer = answer; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // A missing Range header concatenates as empty, leaving "host " with a trailing space.
            Asked.Add(request.RequestUri.Host + " " + request.Headers.Range);
            return Task.FromResult(answer(request));
        }
        /// <summary>
        /// Clients are built with disposeHandler false, so disposing one leaves this handler and
        /// its Asked list usable. URLs are checked with ValidateUrl without the package flag.
        /// </summary>
        public UpdateTransport Transport(int attempts = 4) { return new UpdateTransport(Endpoints.UpdateBases, u => Engine.ValidateUrl(u.AbsoluteUri), () => new HttpClient(this, false), 15000, 20000, attempts, 0); }

        public static PatchInfo Patch(string version, byte[] data)
        {
            // Uppercase hex SHA-256 with the dashes removed.
            string hash; using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
            return new PatchInfo { version = version, updateUrl = "https://update1.example/packages/" + version + ".zip", checksum = new HashInfo { value = hash, hashingAlgorithm = "SHA256" }, size = data.Length };
        }
        public static Manifest Release(params PatchInfo[] patches)
        {
            var last = patches.Last();
            // The last patch supplies the manifest's top-level fields, so at least one patch is
            // required, since Last throws when there are none.
            return new Manifest { version = last.version, updateUrl = last.updateUrl, checksum = last.checksum, size = last.size, status = "online", patches = patches.ToList() };
        }
    }
}
