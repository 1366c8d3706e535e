/*
 * Tests rules the jobs depend on by calling the program's public static code directly: .tex round
 * trips at odd sizes, rejection of malformed .tex data, cropping past the picture's edges, tile ID
 * allocation and minimap scaling. No process is started. Pictures come from Exe.Gradient or from
 * blank bitmaps.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

namespace CsMapEditor.Tests
{
    /// <summary>The rules the jobs rest on, through the program's public static code.</summary>
    [Collection("OneAtATime")]
    public class RuleTests
    {
        [Fact]
        public void TexKeepsAPictureWhoseSidesAreNotMultiplesOfFour()
        {
            // Neither 130 nor 67 is a multiple of 4, so the edge blocks are only partly filled.
            using (Bitmap src = Exe.Gradient(130, 67))
            {
                int w, h;
                using (Bitmap back = TexCodec.Decode(TexCodec.Encode(src), out w, out h))
                {
                    Assert.Equal(new Size(130, 67), new Size(w, h));
                    Assert.Equal(src.Size, back.Size);
                    // Decoding is lossy, so exact pixels are not required; the test asks for a
                    // PSNR of at least 28 dB.
                    Assert.True(SelfTest.Psnr(src, back) >= 28);
                }
            }
        }

        [Fact]
        public void TexDecodeRefusesBrokenFiles()
        {
            byte[] good;
            using (Bitmap src = Exe.Gradient(8, 8)) good = TexCodec.Encode(src);
            int w, h;
            // One byte short of a header is refused before any field is read.
            Assert.Throws<InvalidDataException>(() => TexCodec.Decode(new byte[TexCodec.HeaderSize - 1], out w, out h));

            byte[] magic = (byte[])good.Clone();
            // A changed first byte must fail the magic check.
            magic[0] = (byte)'2';
            Assert.Throws<InvalidDataException>(() => TexCodec.Decode(magic, out w, out h));

            byte[] longer = (byte[])good.Clone();
            // The field at offset 56 is set one byte beyond the data actually present, so the
            // length check must throw.
            TexCodec.WriteU32(longer, 56, (uint)(good.Length - TexCodec.HeaderSize + 1));
            Assert.Throws<InvalidDataException>(() => TexCodec.Decode(longer, out w, out h));
        }

        [Fact]
        public void CropPastTheLeftAndTopBorderKeepsThePictureInPlace()
        {
            using (Bitmap src = Exe.Gradient(8, 8))
            using (Bitmap cell = TexCodec.Crop(src, -2, -3, 4, 4))
            {
                Assert.Equal(0, cell.GetPixel(1, 1).A);
                Assert.Equal(src.GetPixel(0, 0), cell.GetPixel(2, 3));
                Assert.Equal(src.GetPixel(1, 0), cell.GetPixel(3, 3));
            }
        }

        /// <summary>
        /// cy goes in the high 32 bits; the uint cast keeps a negative cx from sign-extending into
        /// them.
        /// </summary>
        static long Key(int cx, int cy) { return ((long)cy << 32) | (uint)cx; }

        [Fact]
        public void AllocIdsKeepsPlacedIdsAndRefillsTheRest()
        {
            var tiles = new Dictionary<long, int>
            {
                { Key(1, 0), 35002 },   // kept
                { Key(1, 1), 35102 },   // kept
                { Key(2, 0), 35100 },   // an x00 ID: refilled
                { Key(0, 1), 35002 },   // repeated: refilled
            };
            // The result is indexed [row, column] for a grid 3 wide and 2 high. Row 0: 35098, kept
            // 35002, then 35099 in place of 35100. Row 1: 35101 for the repeat, kept 35102, then
            // 35103.
            int[,] ids = MapForm.AllocIds(null, tiles, 35098, 3, 2);
            // Empty cells count up from 35098, skipping 35100 and the taken 35102.
            Assert.Equal(new[,] { { 35098, 35002, 35099 }, { 35101, 35102, 35103 } }, ids);
        }

        [Fact]
        public void MinimapKeepsTheRatioWithALongSideOf500()
        {
            using (var wide = new Bitmap(4000, 1000))
            using (Bitmap m = MapExport.MakeMinimap(wide)) Assert.Equal(new Size(500, 125), m.Size);
            using (var thin = new Bitmap(10, 3000))
            using (Bitmap m = MapExport.MakeMinimap(thin)) Assert.Equal(new Size(4, 500), m.Size);
        }
    }
}
