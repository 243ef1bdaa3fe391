/*
 * Tests the guardian protocol: the binary frame built by GuardianProtocol.BuildFrame, its refusal
 * of bad input, and GuardianProtocol.Start against an installed release. Install copies the
 * TestSite release into an install folder, then fetches the latest release and its manifest
 * through SiteClient. Ticket builds a PlayTicket from that manifest. Running looks for a live
 * guardian process through /proc or by process name. The Start tests check that a damaged guardian
 * file is refused before anything runs, and that a start that can't complete fails within ten
 * seconds and leaves no guardian running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Mineza.Launcher.Tests
{
    public class GuardianTests
    {
        /// <summary>
        /// Fixed inputs shared by every frame. The frame test reads the grant back unchanged.
        /// </summary>
        static readonly string Grant = "bbg1_" + new string('g', 43);
        static readonly string Hash = new string('a', 64);
        static readonly string Root = Path.GetTempPath();

        /// <summary>
        /// The defaults build a frame that BuildFrame accepts; each test overrides one parameter to
        /// make exactly one field bad.
        /// </summary>
        static byte[] Frame(string origin = "https://api.bbss.cloud", string arguments = "-fast", ulong handle = 0x1234)
        {
            return GuardianProtocol.BuildFrame(origin, Grant, LaunchBinding.Create(), Path.Combine(Root, "Game", "Mineza.exe"),
                Hash, Path.Combine(Root, "Game"), arguments, new string('b', 64), 4321, handle);
        }

        [Fact]
        public void BuildFrameWritesTheHeaderAndEveryFieldInTagOrder()
        {
            byte[] frame = Frame();
            var reader = new BinaryReader(new MemoryStream(frame));
            // The header is 12 bytes: 4 ASCII magic bytes, a UInt16 version of 1, a UInt16 field
            // count of 12, and a UInt32 body length. That length equals the frame length minus
            // those 4+2+2+4 bytes.
            Assert.Equal("BBG1", Encoding.ASCII.GetString(reader.ReadBytes(4)));
            Assert.Equal(1, reader.ReadUInt16());
            Assert.Equal(12, reader.ReadUInt16());
            Assert.Equal((uint)frame.Length - 12, reader.ReadUInt32());
            // Thirteen slots let tags 1 to 12 index the array directly; slot 0 stays unused.
            var fields = new byte[13][];
            // Each field is a UInt16 tag, a UInt16 zero, a UInt32 length, then that many payload
            // bytes, and tags must appear in ascending order.
            for (int tag = 1; tag <= 12; tag++)
            {
                Assert.Equal(tag, reader.ReadUInt16());
                Assert.Equal(0, reader.ReadUInt16());
                fields[tag] = reader.ReadBytes((int)reader.ReadUInt32());
            }
            // After the twelfth field the stream must be at the end, so no bytes trail the fields.
            Assert.Equal(frame.Length, reader.BaseStream.Position);
            Assert.Equal("https://api.bbss.cloud", Encoding.UTF8.GetString(fields[1]));
            Assert.Equal(Grant, Encoding.UTF8.GetString(fields[2]));
            Assert.Equal(Path.Combine(Root, "Game", "Mineza.exe"), Encoding.UTF8.GetString(fields[5]));
            Assert.Equal("-fast", Encoding.UTF8.GetString(fields[8]));
            Assert.Equal(new byte[] { 2 }, fields[10]);
            // Field 11 holds 4321 as 4 bytes and field 12 holds the handle as 8 bytes, each
            // compared against BitConverter's encoding.
            Assert.Equal(BitConverter.GetBytes(4321u), fields[11]);
            Assert.Equal(BitConverter.GetBytes(0x1234ul), fields[12]);
        }

        [Fact]
        public void BuildFrameRefusesBadInputInsteadOfWritingAFrame()
        {
            // An origin ending in "/" and a zero handle are each rejected.
            Assert.Throws<GuardianException>(() => Frame(origin: "https://api.bbss.cloud/"));
            Assert.Throws<GuardianException>(() => Frame(handle: 0));
            // Caught while the fields are being written: no partial frame comes back either.
            Assert.Throws<GuardianException>(() => Frame(arguments: "-fast\n-cheat"));
        }
    
        // An installed copy of the release, and its signed manifest.
        static async Task<FilesManifest> Install(TestSite site, string installDir)
        {
            // Each file's relative path is found by cutting the release folder and one separator:
            // <release>/Game/Mineza.exe becomes <install>/Game/Mineza.exe.
            foreach (string file in Directory.GetFiles(site.ReleaseFolder, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(installDir, file.Substring(site.ReleaseFolder.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            var client = new SiteClient(site.Address);
            LatestRelease latest = await client.GetLatestAsync(CancellationToken.None);
            return await client.GetManifestAsync(latest.Manifest, CancellationToken.None);
        }

        static PlayTicket Ticket(FilesManifest manifest)
        {
            // The expiry is five minutes ahead in round-trip "o" format.
            return new PlayTicket
            {
                Account = new Account("Ada", "token", "ada"), Binding = LaunchBinding.Create(), LaunchGrant = Grant,
                BbssRequired = true, BbssProfile = "driverless-v1", BbssMode = "legacy_launcher_authenticated",
                BbssApiOrigin = manifest.BbssApiOrigin, BbssBuildId = manifest.BuildId,
                BbssExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5).ToString("o"),
            };
        }

        // The guardian stand-in runs under Mono here ("mono .../BlackbeardGuardian.exe"), so it is
        // found by its command line; on Windows by its image.
        static bool Running(string guardian)
        {
            // Where /proc exists, every process's cmdline is searched for the guardian path.
            // Processes can exit or deny access between listing and reading, so those errors count
            // as no match.
            if (Directory.Exists("/proc"))
                return Directory.GetDirectories("/proc").Any(d =>
                {
                    try { return File.ReadAllText(Path.Combine(d, "cmdline")).Contains(guardian); }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return false; }
                });
            // Elsewhere the match is on the executable path, ignoring case; reading another
            // process's MainModule can throw, which also counts as no match.
            return Process.GetProcessesByName("BlackbeardGuardian").Any(p =>
            {
                try { return string.Equals(p.MainModule.FileName, guardian, StringComparison.OrdinalIgnoreCase); }
                catch (Exception e) when (e is InvalidOperationException || e is System.ComponentModel.Win32Exception) { return false; }
            });
        }

        [Fact]
        public async Task StartRefusesADamagedGuardianBeforeStartingIt()
        {
            using (var site = new TestSite())
            {
                string installDir = site.Temp("install");
                FilesManifest manifest = await Install(site, installDir);
                string guardian = Path.Combine(installDir, "BlackbeardGuardian.exe");
                byte[] bytes = File.ReadAllBytes(guardian);
                // Flipping one bit in the middle keeps the file size but changes its content.
                bytes[bytes.Length / 2] ^= 1;
                File.WriteAllBytes(guardian, bytes);

                var refused = Assert.Throws<GuardianException>(() => GuardianProtocol.Start(installDir, manifest, Ticket(manifest), site.Address));
                // The file check comes before the guardian starts; a started one fails otherwise.
                Assert.Equal("The Blackbeard Guardian is missing or damaged. Repair Mineza before launching.", refused.Message);
                // No game-run.txt means the game never started.
                Assert.False(File.Exists(Path.Combine(installDir, "Game", "game-run.txt")));
            }
        }

        [Fact]
        public async Task StartAgainstTheGuardianEndsInAnErrorWithTheGuardianGone()
        {
            using (var site = new TestSite())
            {
                string installDir = site.Temp("install");
                FilesManifest manifest = await Install(site, installDir);
                var clock = Stopwatch.StartNew();
                // Under Mono the secret pipe never reaches the guardian (shared/NOTES.md), so the
                // protected start can't finish on this machine: it must fail, fast and cleanly.
                var failed = Assert.Throws<GuardianException>(() => GuardianProtocol.Start(installDir, manifest, Ticket(manifest), site.Address));
                Assert.Equal("Blackbeard Guardian closed its local secret channel.", failed.Message);
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
                string guardian = Path.Combine(installDir, "BlackbeardGuardian.exe");
                // SpinUntil waits at most 5 seconds and reports a timeout only through its return
                // value, so the assertion on the next line decides the outcome.
                SpinWait.SpinUntil(() => !Running(guardian), 5000);
                Assert.False(Running(guardian));
            }
        }
    }
}
