/*
 * Exercises several static services against real files, a real pipe and the language tables,
 * checking only what each call returns or writes. The team test reuses one path so revisions chain
 * from 1 to 3, and a write refused while the file is locked must leave the stored content as it
 * was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TelmeTor.Models;
using TelmeTor.Services;
using Xunit;

namespace TelmeTor.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void TeamFileIsWrittenReadAndUpdated()
        {
            string path = TeamSync.TeamPath(TestData.NewFolder(), "Front desk");
            var services = new List<ServiceItem>
            {
                new ServiceItem { Id = "s1", Name = "WhatsApp", Url = "https://web.whatsapp.com/", Order = 1 },
                new ServiceItem { Id = "s2", Name = "Mine", Url = "https://example.org/", LocalOnly = true }
            };
            // Base revision 0 on a file that does not exist yet gives revision 1.
            TeamFile written = TeamSync.WriteV4(path, 0, services, new List<WorkspaceItem>(), new TeamSettings(), new List<QuickReply>());
            Assert.Equal(1, written.Revision);

            TeamFile read = TeamSync.Read(path);
            Assert.Equal("s1", read.Services.Single().Id);
            Assert.Equal(written.WriteId, read.WriteId);

            // Update applies the lambda to the stored file, and the revision goes from 1 to 2.
            TeamFile updated = TeamSync.Update(path, f => f.AdminHash = "h");
            Assert.Equal(2, updated.Revision);
            Assert.Equal("h", TeamSync.Read(path).AdminHash);
            // A write based on revision 1 while the file is already at 2 still succeeds as
            // revision 3, and null settings and replies leave the stored AdminHash as it was, as
            // the next line checks.
            Assert.Equal(3, TeamSync.WriteV4(path, 1, services, new List<WorkspaceItem>(), null, null).Revision);
            Assert.Equal("h", TeamSync.Read(path).AdminHash);

            // While another machine holds the file, the read gives nothing and the write waits for the next push.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.Throws<IOException>(() => TeamSync.WriteV4(path, 3, services, new List<WorkspaceItem>(), null, null));
            Assert.Equal("h", TeamSync.Read(path).AdminHash);
        }

        [Fact]
        public void PasswordIsHashedVerifiedAndAWrongOneRefused()
        {
            // Hash and salt come back as two out strings and must be passed together to Verify.
            PasswordHelper.CreateHash("s3cret!", out string hash, out string salt);
            Assert.True(PasswordHelper.Verify("s3cret!", hash, salt));
            Assert.False(PasswordHelper.Verify("s3cret?", hash, salt));
            // A salt that is not base64 makes Verify return false rather than throw.
            Assert.False(PasswordHelper.Verify("s3cret!", hash, "not base64"));
        }

        /// <summary>
        /// Expected arguments are joined with a bar, and an empty string means no arguments.
        /// Percent escapes are decoded, so %2B becomes +. Auth links put the state first, a link
        /// without its number or its state falls back to --show, and a plain web link maps to
        /// nothing.
        /// </summary>
        [Theory]
        [InlineData("telmetor://whatsapp?phone=%2B212600000000&text=Hi%20there", "--whatsapp|+212600000000|--text|Hi there")]
        [InlineData("telmetor://wa/212600000000", "--whatsapp|212600000000")]
        [InlineData("telmetor://wa/", "--show")]
        [InlineData("whatsapp://send?phone=1555&text=x", "--whatsapp|1555|--text|x")]
        [InlineData("telmetor://auth?code=abc&state=s1", "--auth-state|s1|--auth-code|abc")]
        [InlineData("telmetor://auth?state=s1&error=access_denied", "--auth-state|s1|--auth-error|access_denied")]
        [InlineData("telmetor://auth?code=abc", "--show")]
        [InlineData("https://example.org", "")]
        public void ProtocolLinksMapToArguments(string url, string expected)
        {
            Assert.Equal(expected, string.Join("|", UrlProtocol.ToCommandArgs(url)));
        }

        [Fact]
        public void CommandPipeHandsLinesToTheRunningServer()
        {
            string[] got = null;
            using (var done = new ManualResetEventSlim())
            {
                // The callback may run on another thread, so the test waits on the event for up to
                // ten seconds before reading got, and the line break inside the argument must
                // arrive intact.
                CommandPipe.StartServer(a => { got = a; done.Set(); });
                Assert.True(CommandPipe.Send(new[] { "--whatsapp", "line one\nline two" }));
                Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
            }
            Assert.Equal(new[] { "--whatsapp", "line one\nline two" }, got);
        }

        [Fact]
        public void EnglishComesFromTheLanguageFileAndFallsBack()
        {
            try
            {
                L.Init("xx");   // an unknown language is English
                Assert.Equal("en", L.Code);
                Assert.Equal("Update now", L.T("تحديث الآن"));
                Assert.Equal("Update 2.1 is ready to install", L.F("التحديث {0} جاهز للتثبيت", "2.1"));
                // A key with no English entry comes back unchanged.
                Assert.Equal("لا يوجد نص بهذا الاسم", L.T("لا يوجد نص بهذا الاسم"));
                // Too few arguments for the translation and for the Arabic format: the literal.
                Assert.Equal("التحديث {0} جاهز للتثبيت", L.F("التحديث {0} جاهز للتثبيت"));
                // Under Arabic the key itself is the text; the finally block restores Arabic
                // because the language is static state the other tests share.
                L.Init("ar");
                Assert.Equal("تحديث الآن", L.T("تحديث الآن"));
            }
            finally { L.Init("ar"); }
        }

        [Fact]
        public void BrowserExtensionFilesAreWrittenOut()
        {
            // Extract must return the fixed Folder path, and the script it writes must build the
            // same telmetor link that ProtocolLinksMapToArguments maps.
            string folder = BrowserExtension.Extract();
            Assert.Equal(BrowserExtension.Folder, folder);
            Assert.Contains("content.js", File.ReadAllText(Path.Combine(folder, "manifest.json")));
            Assert.Contains("telmetor://whatsapp?phone=", File.ReadAllText(Path.Combine(folder, "content.js")));
        }
    }
}
