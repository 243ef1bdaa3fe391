using System;
using System.IO;
using System.Text;
using Xunit;

namespace Mineza.Launcher.Tests
{
    public class GuardianTests
    {
        static readonly string Grant = "bbg1_" + new string('g', 43);
        static readonly string Hash = new string('a', 64);
        static readonly string Root = Path.GetTempPath();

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
            Assert.Equal("BBG1", Encoding.ASCII.GetString(reader.ReadBytes(4)));
            Assert.Equal(1, reader.ReadUInt16());
            Assert.Equal(12, reader.ReadUInt16());
            Assert.Equal((uint)frame.Length - 12, reader.ReadUInt32());
            var fields = new byte[13][];
            for (int tag = 1; tag <= 12; tag++)
            {
                Assert.Equal(tag, reader.ReadUInt16());
                Assert.Equal(0, reader.ReadUInt16());
                fields[tag] = reader.ReadBytes((int)reader.ReadUInt32());
            }
            Assert.Equal(frame.Length, reader.BaseStream.Position);
            Assert.Equal("https://api.bbss.cloud", Encoding.UTF8.GetString(fields[1]));
            Assert.Equal(Grant, Encoding.UTF8.GetString(fields[2]));
            Assert.Equal(Path.Combine(Root, "Game", "Mineza.exe"), Encoding.UTF8.GetString(fields[5]));
            Assert.Equal("-fast", Encoding.UTF8.GetString(fields[8]));
            Assert.Equal(new byte[] { 2 }, fields[10]);
            Assert.Equal(BitConverter.GetBytes(4321u), fields[11]);
            Assert.Equal(BitConverter.GetBytes(0x1234ul), fields[12]);
        }

        [Fact]
        public void BuildFrameRefusesBadInputInsteadOfWritingAFrame()
        {
            Assert.Throws<GuardianException>(() => Frame(origin: "https://api.bbss.cloud/"));
            Assert.Throws<GuardianException>(() => Frame(handle: 0));
            // Caught while the fields are being written: no partial frame comes back either.
            Assert.Throws<GuardianException>(() => Frame(arguments: "-fast\n-cheat"));
        }
    }
}
