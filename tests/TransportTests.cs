/*
 * Drives UpdateTransport against UpdateHosts, an in-process handler that answers each request and
 * records it. The tests cover host failover and preference, manifest chain validation, resuming a
 * partial download and giving up after repeated checksum failures. Every assertion on traffic
 * reads the handler's Asked list of "host range" entries.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BrameDex.Tests
{
    public class TransportTests
    {
        /// <summary>
        /// 100 bytes of i*7 kept to the low byte, so index 37 gives 259, stored as 3.
        /// </summary>
        static readonly byte[] Package = Enumerable.Range(0, 100).Select(i => (byte)(i * 7)).ToArray();

        [Fact]
        public async Task CheckFailsOverToTheSecondHostAndPrefersItNextTime()
        {
            var release = UpdateHosts.Release(UpdateHosts.Patch("1.0.1", new byte[] { 1 }), UpdateHosts.Patch("1.0.2", Package));
            // The first host always answers 503, and any other host answers with the serialized
            // release.
            var hosts = new UpdateHosts(r => r.RequestUri.Host == "update1.example" ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Engine.Json.Serialize(release), Encoding.UTF8) });
            var transport = hosts.Transport();
            // Parsing also runs ValidatedPatches, so a broken chain fails the fetch.
            Func<byte[], Manifest> parse = b => { var m = Engine.Json.Deserialize<Manifest>(Encoding.UTF8.GetString(b)); m.ValidatedPatches(); return m; };

            var manifest = await transport.Fetch("/config.json", parse, CancellationToken.None);
            Assert.Equal("1.0.2", manifest.version);
            Assert.Equal(new[] { "1.0.1", "1.0.2" }, manifest.patches.Select(p => p.version));
            await transport.Fetch("/config.json", parse, CancellationToken.None);
            // A request with no Range header leaves a trailing space. The first fetch tried
            // update1 and then update2, and the second went straight to update2.
            Assert.Equal(new[] { "update1.example ", "update2.example ", "update2.example " }, hosts.Asked);
        }

        [Fact]
        public void ValidatedPatchesRefusesABrokenChain()
        {
            var outOfOrder = UpdateHosts.Release(UpdateHosts.Patch("1.0.2", new byte[] { 2 }), UpdateHosts.Patch("1.0.1", Package));
            Assert.Throws<InvalidDataException>(() => outOfOrder.ValidatedPatches());
            var behind = UpdateHosts.Release(UpdateHosts.Patch("1.0.1", Package));
            // The manifest claims 1.0.2 while its last patch is 1.0.1.
            behind.version = "1.0.2";
            Assert.Throws<InvalidDataException>(() => behind.ValidatedPatches());
        }

        [Fact]
        public async Task DownloadResumesAPartialPackage()
        {
            var patch = UpdateHosts.Patch("1.0.2", Package);
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, Package.Take(40).ToArray());
            var hosts = new UpdateHosts(r =>
            {
                var from = (int)r.Headers.Range.Ranges.Single().From.Value;
                var content = new ByteArrayContent(Package.Skip(from).ToArray());
                // Content-Range 40-99/100 answers the resume request.
                content.Headers.ContentRange = new ContentRangeHeaderValue(from, Package.Length - 1, Package.Length);
                return new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = content };
            });

            await hosts.Transport().Download(patch, path, null, CancellationToken.None);
            Engine.Verify(path, patch);
            // A single request starting at byte 40 shows that the 40 bytes already on disk were
            // kept and only the tail was fetched.
            Assert.Equal(new[] { "update1.example bytes=40-" }, hosts.Asked);
        }

        [Fact]
        public async Task DownloadGivesUpOnAPackageThatFailsItsChecksum()
        {
            var patch = UpdateHosts.Patch("1.0.2", Package);
            var path = Path.GetTempFileName();
            // All hundred bytes are zero, so the SHA-256 never matches.
            var hosts = new UpdateHosts(r => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[Package.Length]) });

            await Assert.ThrowsAsync<IOException>(() => hosts.Transport(2).Download(patch, path, null, CancellationToken.None));
            // Two attempts, two requests, then the IOException.
            Assert.Equal(2, hosts.Asked.Count);
        }
    }
}
