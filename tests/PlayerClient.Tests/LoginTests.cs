/*
 * Uses one shared ProgramFixture for four checks: the composed services resolve, the fixture's
 * credentials log in while a wrong password does not, StorageService settings round-trip through
 * PlayerClient.ini, and a stopped UDPService cannot send. The ini test writes the real file, so it
 * saves the file's text first and writes it back in its finally block.
 */
using System;
using System.IO;
using Common;
using Common.Interfaces;
using Common.Models;
using Common.Services;
using Xunit;

namespace PlayerClient.Tests
{
    /// <summary>Start and login: the composed services, the AUTHORIZE exchange and the ini settings.</summary>
    public class LoginTests
    {
        private readonly ProgramFixture fx;

        public LoginTests(ProgramFixture fixture)
        {
            fx = fixture;
        }

        [Fact]
        public void CompositionResolvesTheServicesTheJobsUse()
        {
            Assert.NotNull(fx.Get<IStorageService>());
            Assert.NotNull(fx.Get<ITaskService>());
            Assert.NotNull(fx.Get<IUDPService>());
            Assert.NotNull(fx.Get<IResponseService>());
            Assert.NotNull(fx.Get<IErrorHandlerService>());
            Assert.NotNull(fx.Get<INotificationService>());
            Assert.NotNull(fx.Get<IArchiverService>());
            Assert.NotNull(fx.Get<IRequestService>());
            Assert.NotNull(fx.Get<IStreamerService>());
            Assert.NotNull(fx.Get<IPlayerService>());
            Assert.NotNull(fx.Get<IFileService>());
            // DownloadService toasts on every download, which needs WPF: only its export is checked.
            Assert.NotNull(fx.Host.GetExport<Lazy<IDownloadService>>());
            // A clean composition leaves no recorded errors and the storage already connected to
            // the archive.
            Assert.Empty(fx.Get<IErrorHandlerService>().GetErrors());
            Assert.True(fx.Storage.IsArchiveConnected());
        }

        [Fact]
        public void GoodCredentialsGetAToken()
        {
            var reply = fx.Login(ProgramFixture.User, ProgramFixture.Password);

            Assert.Equal(status.success, reply.status);
            Assert.False(string.IsNullOrEmpty(reply.GetToken()));
            // The reply's archiver port must match the HTTP port of the fixture's server.
            Assert.Equal(fx.Server.Data.http_port, reply.archiver_port);
        }

        [Fact]
        public void WrongPasswordGetsTheWrongCredentialsStatus()
        {
            var reply = fx.Login(ProgramFixture.User, "not-the-password");

            // AuthenticationService publishes LoginFailed(WrongCredentials) for this status.
            Assert.Equal(status.error, reply.status);
            Assert.Null(reply.GetToken());
        }

        [Fact]
        public void SettingsWrittenByStorageAreReadBackFromTheIni()
        {
            // Saved so the finally block can restore the file for the other tests.
            string ini = File.ReadAllText("PlayerClient.ini");
            // The Guid makes the path unique. It only needs to round-trip as a stored string.
            string folder = Path.Combine(Path.GetTempPath(), "recordings-" + Guid.NewGuid());
            try
            {
                var storage = new StorageService();
                storage.SetServerIP("127.0.0.2");
                storage.SetIsSaveAudio(true);
                storage.SetAudioPath(folder);
                // Set in minutes: the getter later reports 3 × 60 = 180 seconds.
                storage.SetServerTimeout(3);
                storage.SetPassword("typed-pass");

                // A second instance reads what the first one wrote, so these checks show what the
                // ini kept.
                var reread = new StorageService();
                Assert.Equal("127.0.0.2", reread.GetServerIP());
                Assert.True(reread.GetIsSaveAudio());
                Assert.False(reread.GetIsSaveMultifile());
                Assert.Equal(folder, reread.GetAudioPath());
                // The port is never set here, so it must come from the existing server_port entry,
                // which holds the fixture's UDP port.
                Assert.Equal(fx.Server.Data.udp_port, reread.GetPort());
                // The timeout is kept in memory only, in seconds.
                Assert.Equal(180, storage.GetServerTimeout());
                // The password is kept protected, not in plain text.
                Assert.Equal("typed-pass", reread.GetPassword());
                Assert.DoesNotContain("typed-pass", File.ReadAllText("PlayerClient.ini"));

                // An unreadable value leaves the other settings in force.
                string unreadable = File.ReadAllText("PlayerClient.ini").Replace("server_port = " + fx.Server.Data.udp_port, "server_port = x");
                // Guards the Replace: if the text did not match, the file would be unchanged and
                // the next check would prove nothing.
                Assert.Contains("server_port = x", unreadable);
                File.WriteAllText("PlayerClient.ini", unreadable);
                Assert.Equal(folder, new StorageService().GetAudioPath());
            }
            finally
            {
                File.WriteAllText("PlayerClient.ini", ini);
            }
        }

        [Fact]
        public void StoppedServiceClosesItsSocket()
        {
            var udp = new UDPService();
            // Start must succeed, or stopping would have no socket to close.
            Assert.True(udp.StartService());

            // Closing the main window stops the service; its receive thread must not hold the process.
            udp.StopService();

            var packet = new SessionsRequestPacket();
            // A valid token keeps the packet well formed, so any failure comes from the closed
            // socket.
            packet.SetToken(fx.Storage.GetToken());
            Assert.Throws<ObjectDisposedException>(() => udp.Send(packet));
        }
    }
}
