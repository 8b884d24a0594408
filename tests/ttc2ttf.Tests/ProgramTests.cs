/*
 * Tests the ttc2ttf program end to end by building font files byte by byte, running the program on
 * them and checking the files it writes. Each test instance gets its own temporary folder, which
 * holds the inputs and outputs and is deleted in Dispose. Run starts the built dll through dotnet
 * with that folder as working directory and returns the exit code. Put and U32 write and read
 * big-endian 32-bit words, the byte order of the font format.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace ttc2ttf.Tests
{
    // Each test runs the built program as a user does, as a process in a fresh temporary folder,
    // because Main ends with Environment.Exit.
    public class ProgramTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("ttc2ttf").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        private int Run(out string output, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ttc2ttf.dll"));
            foreach (string a in args) psi.ArgumentList.Add(a);
            using Process p = Process.Start(psi);
            // Reads all output before waiting, so a full pipe cannot stall the child process.
            output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }

        private static void Put(Stream s, uint v)
        {
            byte[] b = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(b, v);
            s.Write(b);
        }

        private static uint U32(byte[] b, int p) => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p));

        [Fact]
        public void SplitsCollectionIntoOneFontPerEntry()
        {
            byte[] shared = Encoding.ASCII.GetBytes("AAAAaaaa");
            byte[] own0 = { 1, 2, 3, 4, 5 };
            byte[] own1 = { 9, 8, 7, 6, 5, 4 };
            // Collection header (20 bytes), two font headers of 12+2*16 bytes, then the tables
            // at absolute offsets 108, 116 and 124; font 1 lists its own table first.
            var fonts = new[]
            {
                new[] { ("aaaa", 108u, shared), ("bbbb", 116u, own0) },
                new[] { ("cccc", 124u, own1), ("aaaa", 108u, shared) },
            };
            MemoryStream ttc = new MemoryStream();
            ttc.Write(Encoding.ASCII.GetBytes("ttcf"));
            // Version 1.0, two fonts, and their header offsets: 20, then 20 + 44 = 64.
            Put(ttc, 0x00010000); Put(ttc, 2); Put(ttc, 20); Put(ttc, 64);
            foreach (var font in fonts)
            {
                // numTables 2 sits in the upper half of this word; its lower half and the next
                // word zero the search fields.
                Put(ttc, 0x00010000); Put(ttc, 2 << 16); Put(ttc, 0);
                foreach (var (tag, offset, data) in font)
                {
                    ttc.Write(Encoding.ASCII.GetBytes(tag));
                    // The stored checksum is wrong on purpose, so the later sum check shows the
                    // program computes its own.
                    Put(ttc, 0xDEADBEEF); Put(ttc, offset); Put(ttc, (uint)data.Length);
                }
            }
            // Tables: shared at 108 (8 bytes) and own0 at 116 (5 bytes); 3 zero bytes then move
            // own1 to 124.
            ttc.Write(shared); ttc.Write(own0); ttc.Write(new byte[3]); ttc.Write(own1);
            File.WriteAllBytes(Path.Combine(dir, "col.ttc"), ttc.ToArray());

            Assert.Equal(0, Run(out _, "col.ttc"));

            for (int i = 0; i < 2; i++)
            {
                byte[] ttf = File.ReadAllBytes(Path.Combine(dir, $"col-{i:d2}.ttf"));
                Assert.Equal(fonts[i][0].Item1, Encoding.ASCII.GetString(ttf, 12, 4));
                Assert.Equal(2u, U32(ttf, 4) >> 16);
                // Tables follow the 44-byte header in record order, e.g. font 0 at 44 and 52,
                // ending at 60.
                int next = 12 + 2 * 16;
                for (int t = 0; t < 2; t++)
                {
                    // Rounds up to a multiple of 4: 5 and 6 become 8.
                    byte[] padded = new byte[(fonts[i][t].Item3.Length + 3) & ~3];
                    fonts[i][t].Item3.CopyTo(padded, 0);
                    uint sum = 0;
                    // Checksum is the wrapping sum of the big-endian words.
                    for (int w = 0; w < padded.Length; w += 4) sum += U32(padded, w);
                    Assert.Equal((uint)next, U32(ttf, 12 + 16 * t + 8));
                    Assert.Equal(padded, ttf[next..(next + padded.Length)]);
                    Assert.Equal(sum, U32(ttf, 12 + 16 * t + 4));
                    next += padded.Length;
                }
                Assert.Equal(next, ttf.Length);
            }
        }

        [Fact]
        public void WritesOtherFileBackUnchangedAsTtf()
        {
            // Does not begin with "ttcf"; the upper-case .TTC name must still give plain.ttf.
            byte[] plain = { 0, 1, 0, 0, 0xFF, 7 };
            File.WriteAllBytes(Path.Combine(dir, "plain.TTC"), plain);

            Assert.Equal(0, Run(out _, "plain.TTC"));

            Assert.Equal(plain, File.ReadAllBytes(Path.Combine(dir, "plain.ttf")));
        }

        [Fact]
        public void PrintsUsageAndExits2WithoutOneArgument()
        {
            Assert.Equal(2, Run(out string output));
            Assert.Contains("Usage: ttc2ttf filename", output);
        }
    }
}
