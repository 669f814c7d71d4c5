using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace mdfDecompressor.Tests
{
    // The program keeps its RNG and MD5 in static fields, so every test stays in this one
    // class: xunit runs the tests of a class one after another.
    // data/ and GenKey were made outside the program: Python's zlib, hashlib.md5 and random
    // (seeded with the MD5 as an int, i.e. init_by_array over its four little-endian words;
    // getrandbits(32) is genrand_int32); the mfl blocks were written byte by byte.
    public class ProgramTests : IDisposable
    {
        // The 64-byte key for the file name "gen.bin.mfl".
        static readonly byte[] GenKey = Convert.FromHexString(
            "7E6C5352D833A4D0A8A60FFB976969A819E2B75EC442040D53E9713435DB26AF" +
            "BD0ABA84EF1129887C7496D5F7618796F667D87FF56679796442389D69F715D2");

        readonly string dir = Directory.CreateTempSubdirectory("mdfDecompressor").FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        static void Run(params string[] args)
        {
            typeof(RNG).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        string CopyFixture(string name)
        {
            var path = Path.Combine(dir, name);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", name), path);
            return path;
        }

        void AssertDecoded(string output)
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", output)),
                File.ReadAllBytes(Path.Combine(dir, output)));
        }

        byte[] RunMfl(byte[] block, int size)
        {
            var path = Path.Combine(dir, "gen.bin.mfl");
            var header = Encoding.ASCII.GetBytes("mfl\0").Concat(BitConverter.GetBytes(size));
            File.WriteAllBytes(path, header.Concat(block.Select((b, i) => (byte)(b ^ GenKey[i % 64]))).ToArray());
            Run(path);
            return File.ReadAllBytes(Path.Combine(dir, "gen.bin"));
        }

        [Theory]
        [InlineData("Sample.TXT.mdf", "Sample.TXT")]
        [InlineData("level1.bin.mfl", "level1.bin")]
        [InlineData("level2.bin.mfl", "level2.bin")]
        public void DecompressesFixtureOverLongerOldOutput(string name, string output)
        {
            File.WriteAllBytes(Path.Combine(dir, output), new byte[4096]);
            Run(CopyFixture(name));
            AssertDecoded(output);
        }

        [Fact]
        public void DecompressesEachFileInTurnAndSkipsUnknownMagic()
        {
            var other = Path.Combine(dir, "other.bin.mdf");
            File.WriteAllBytes(other, Encoding.ASCII.GetBytes("mdx\0\u0004\0\0\0data"));
            Run(CopyFixture("level2.bin.mfl"), other, CopyFixture("Sample.TXT.mdf"));
            AssertDecoded("level2.bin");
            AssertDecoded("Sample.TXT");
            Assert.False(File.Exists(Path.Combine(dir, "other.bin")));
        }

        [Fact]
        public void CompressFlagPacksFileThatDecompressesBack()
        {
            var original = Encoding.ASCII.GetBytes(string.Join(",", Enumerable.Range(0, 60).Select(i => i * i)));
            var path = Path.Combine(dir, "Packed.Bin");
            File.WriteAllBytes(path, original);
            Run("-c", path);
            var packed = File.ReadAllBytes(path + ".m");
            File.AppendAllText(path + ".m", "old tail");
            Run("-c", path);
            Assert.Equal(packed, File.ReadAllBytes(path + ".m"));
            File.Delete(path);
            Assert.Equal("mdf\0", Encoding.ASCII.GetString(packed, 0, 4));
            Assert.Equal(original.Length, BitConverter.ToInt32(packed, 4));
            Run(path + ".m");
            Assert.Equal(original, File.ReadAllBytes(path));
        }

        [Fact]
        public void Level2DecodesRunAndSixteenBitDistanceMatch()
        {
            var literal = Enumerable.Range(100, 32).Select(i => (byte)i).ToArray();
            // A 32-byte literal; a run of 3 + 6 + 35 * 255 = 8934 copies of its last byte
            // (distance 1); then 8 bytes from distance 8192 + 0x0306 = 8966, the start.
            var block = new byte[] { 0x3F }.Concat(literal)
                .Concat(new byte[] { 0xE0 }).Concat(Enumerable.Repeat((byte)0xFF, 35)).Concat(new byte[] { 0x00, 0x00 })
                .Concat(new byte[] { 0xDF, 0xFF, 0x03, 0x06 }).ToArray();
            var expected = literal.Concat(Enumerable.Repeat(literal[31], 8934)).Concat(literal.Take(8)).ToArray();
            Assert.Equal(expected, RunMfl(block, expected.Length));
        }

        [Theory]
        [InlineData("02616263" + "0964656667")] // level 1: a 10-byte literal with 4 bytes left
        [InlineData("22616263" + "0964656667")] // level 2: the same
        public void CutShortStreamFailsAndWritesNothing(string hex)
        {
            var e = Assert.Throws<TargetInvocationException>(() => RunMfl(Convert.FromHexString(hex), 16));
            Assert.IsType<InvalidDataException>(e.InnerException);
            Assert.False(File.Exists(Path.Combine(dir, "gen.bin")));
        }

        [Fact]
        public void RngMatchesReferenceMersenneTwister()
        {
            var rng = new RNG();
            rng.init_by_array(new uint[] { 0x123, 0x234, 0x345, 0x456 }, 4);
            var values = Enumerable.Range(0, 5).Select(i => rng.genrand_int32()).ToArray();
            Assert.Equal(new uint[] { 1067595299, 955945823, 477289528, 4107218783, 4228976476 }, values);
        }
    }
}
