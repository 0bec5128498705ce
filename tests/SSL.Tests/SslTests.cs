using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Xunit;

// The tests change the process's working directory: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalvoTia.SSL.Tests
{
    // Runs each test in a temporary working directory of its own.
    public abstract class InTempDir : IDisposable
    {
        /// <summary>
        /// Captured during field initialization, before the constructor moves into the temporary
        /// directory.
        /// </summary>
        readonly string home = Directory.GetCurrentDirectory();
        protected readonly string Dir = Directory.CreateTempSubdirectory().FullName;

        protected InTempDir()
        {
            Directory.SetCurrentDirectory(Dir);
        }

        public virtual void Dispose()
        {
            // Leave the temporary directory first so it is no longer the current one when it is
            // deleted recursively.
            Directory.SetCurrentDirectory(home);
            Directory.Delete(Dir, true);
        }
    }

    public class LogFileTests : InTempDir
    {
        [Fact]
        public void LogPrintfAppendsDatedLine()
        {
            // A null argument is written as "null object".
            Assert.True(new Ssl().LogPrintf("a", 1, null));
            string line = Assert.Single(File.ReadAllLines("c:\\temp\\wpn.log"));
            Assert.EndsWith(" --> a 1 null object", line);
        }
    }

    public class DBWinTests : InTempDir
    {
        [Fact]
        public void StcPrintfAppendsLineToOpenWindow()
        {
            // StcPrintf appends only when DBWin.txt already exists in the working directory, as
            // the next test checks.
            File.WriteAllText("DBWin.txt", "");
            Assert.True(Ssl.StcPrintf("a", 1, null));
            Assert.Equal("a 1 null object\r\n", File.ReadAllText("DBWin.txt"));
        }

        [Fact]
        public void StcPrintfWithoutWindowPrintsNothing()
        {
            Assert.True(Ssl.StcPrintf("a", 1, null));
            Assert.False(File.Exists("DBWin.txt"));
        }
    }

    public class LeaseTests : InTempDir
    {
        const string Key = "ABCDEFGHIJKLMNOP1-23456-X";         // lease smo123456
        const string OfflineKey = "ABCDEFGHIJKLMNOP1-23456-F";
        // The stand-in's lease ended twelve months before the current month.
        static readonly int Refused = (DateTime.Today.Year - 2001) % 100 * 100 + DateTime.Today.Month;
        Process server;

        // Starts the lease server stand-in in its own process and sends the library's requests through it.
        void StartServer(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = Dir };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LeaseServer.dll"));
            start.ArgumentList.Add("0");
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            server = Process.Start(start);
            string listening = server.StandardOutput.ReadLine();
            WebRequest.DefaultWebProxy = new WebProxy(listening.Substring(listening.IndexOf("http://")));
            var cert = X509Certificate2.CreateFromPem(File.ReadAllText("lease-server.pem"));
            ServicePointManager.ServerCertificateValidationCallback = (s, c, chain, errors) => c.GetCertHashString() == cert.Thumbprint;
        }

        // Stops the stand-in and returns what it printed of the requests it answered.
        string StopServer()
        {
            server.Kill();
            server.WaitForExit();
            return server.StandardOutput.ReadToEnd();
        }

        public override void Dispose()
        {
            if (server != null && !server.HasExited)
                StopServer();
            base.Dispose();
        }

        static void WriteLic(int yymm, int number)
        {
            // Three 32-bit integers: zero, the lease month and the lease number.
            using var w = new BinaryWriter(File.Create("smo123456.lic"));
            w.Write(0);
            w.Write(yymm);
            w.Write(number);
        }

        [Theory]
        [InlineData()]
        [InlineData("--primary-down")]
        public void OnlineKeyIsRefusedByLeaseServerOrMirror(params string[] args)
        {
            StartServer(args);
            int yymm = 0;
            Assert.False(Ssl.SslLicValid(Key, ref yymm));
            Assert.Equal(Refused, yymm);
        }

        [Fact]
        public void OfflineKeyIsRefusedFromItsExpiredLicFileByTheMonthRules()
        {
            StartServer();
            // Each pair is the lease month written to the file and the month the library reports
            // back.
            foreach (var (lic, expected) in new[] { (2025, 2005), (2015, 2012), (2040, 2012) })
            {
                WriteLic(lic, 123456);
                int yymm = 0;
                Assert.False(Ssl.SslLicValid(OfflineKey, ref yymm));
                Assert.Equal(expected, yymm);
            }
            Assert.DoesNotContain("GET", StopServer());
        }

        [Fact]
        public void OfflineKeyWithLicFileOfAnotherLeaseAsksLeaseServer()
        {
            StartServer();
            // The file's lease number differs from the key's, so the check goes to the server.
            WriteLic(2025, 654321);
            int yymm = 0;
            Assert.False(Ssl.SslLicValid(OfflineKey, ref yymm));
            Assert.Equal(Refused, yymm);
        }
    }
}
