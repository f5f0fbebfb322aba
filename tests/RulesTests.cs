/*
 * Pins down the path, URL, listing and link rules of Engine and Endpoints: accepted inputs must
 * give the exact expected result, and rejected ones an InvalidDataException. Listings use the Key
 * = Value block layout that 7z l -slt prints.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace BrameDex.Tests
{
    public class RulesTests
    {
        [Fact]
        public void SafeRelativeKeepsTheClientFolders()
        {
            // Backslash and forward slash separators both map onto Path.Combine's platform
            // separator, so the expected values match on any OS.
            Assert.Equal(Path.Combine("Bin", "Game.exe"), Engine.SafeRelative("Bin\\Game.exe"));
            Assert.Equal(Path.Combine("Data", "map", "a.pak"), Engine.SafeRelative("Data/map/a.pak"));
            // With the second argument true, a trailing slash is dropped: "Patch/" yields "Patch".
            Assert.Equal("Patch", Engine.SafeRelative("Patch/", true));
            Assert.Equal("Start.bat", Engine.SafeRelative("Start.bat"));
        }

        [Fact]
        public void SafeRelativeRefusesEverythingElse()
        {
            // Each case must be refused: a parent step, a rooted or drive-relative path, a
            // reserved device name, a .bramedex folder, an Accounts folder, a bare top-level exe
            // and a trailing dot.
            foreach (var entry in new[] { "Bin/../Accounts/a.txt", "/Bin/a.txt", "C:Bin/a.txt", "Bin/CON.txt", "Patch/.bramedex/state.json", "Accounts/a.txt", "Game.exe", "Bin/a.txt." })
                Assert.Throws<InvalidDataException>(() => Engine.SafeRelative(entry));
            // A name accepted as a file is refused when the second argument is true.
            Assert.Throws<InvalidDataException>(() => Engine.SafeRelative("Start.bat", true));
        }

        [Fact]
        public void ValidateUrlAcceptsOnlyTrustedHttpsPackages()
        {
            Assert.Equal("update2.example", Engine.ValidateUrl("https://update2.example/packages/1.0.2.RAR", true).Host);
            Engine.ValidateUrl("https://update1.example/config.json");
            foreach (var url in new[] { "http://update1.example/packages/a.zip", "https://evil.example/packages/a.zip", "https://update1.example:8443/packages/a.zip", "https://update1.example/files/a.zip", "https://update1.example/packages/a.exe" })
                Assert.Throws<InvalidDataException>(() => Engine.ValidateUrl(url, true));
        }

        /// <summary>
        /// The folder block has no Encrypted line, so a passing parse shows that missing keys are
        /// tolerated.
        /// </summary>
        const string Listing = "Path = Bin\\Game.exe\r\nFolder = -\r\nSize = 15498\r\nEncrypted = -\r\n\r\nPath = Bin\r\nFolder = +\r\nSize = 0\r\n\r\n";

        [Fact]
        public void ParseRarListingReadsFilesAndFolders()
        {
            var entries = Engine.ParseRarListing(Listing);
            Assert.Equal(new[] { "Bin\\Game.exe:15498:False", "Bin:0:True" }, entries.Select(e => e.Name + ":" + e.Size + ":" + e.Directory));
        }

        [Fact]
        public void ParseRarListingRefusesLinksEncryptionSplitsAndBadLines()
        {
            // Each extra line is spliced in after "Size = 0", which occurs only in the folder
            // block, so the first block stays valid.
            foreach (var extra in new[] { "Symbolic Link = ../x", "Encrypted = +", "Split Before = +", "Split After = +", "garbage" })
                Assert.Throws<InvalidDataException>(() => Engine.ParseRarListing(Listing.Replace("Size = 0", "Size = 0\r\n" + extra)));
        }

        [Fact]
        public void WebLinkKeepsAPlainHttpsWebsiteElseThePortal()
        {
            // Only a plain https root website gets the path appended; anything else falls back to
            // the portal link.
            Assert.Equal("https://nguyethoa.example/account", Endpoints.WebLink("https://nguyethoa.example/", "/account"));
            foreach (var website in new[] { null, "http://nguyethoa.example/", "https://nguyethoa.example/home", "https://nguyethoa.example:8443/" })
                Assert.Equal("https://portal.example/#tin-tuc", Endpoints.WebLink(website, "/#tin-tuc"));
        }
    }
}
