/*
 * Converts between bitmaps and a .tex byte layout: a 60-byte little-endian header followed by a
 * zlib stream of 16-byte blocks, one block per 4×4 pixel group. Encode gathers the blocks with
 * EncodeBlocks and EncodeBlock, compresses them with ZlibCompress and fills in the header. Decode
 * checks the marker and length, inflates the data with Inflate and paints the pixels back with
 * FillFromBlocks. Each block stores alpha as two 8-bit endpoints with 3-bit indices, and colour as
 * two 565 endpoints with 2-bit indices. Crop and the byte read/write helpers are also used by the
 * self-test.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace CsMapEditor
{
    /// <summary>
    /// 地砖贴图 .tex 的编解码。
    ///
    /// .tex 布局：60 字节固定头，0x38(56) 处 uint32 为压缩数据长度，
    /// 0x3C 起为 zlib 流；数据为每 4×4 块 16 字节（8 字节透明 + 8 字节颜色）。
    /// </summary>
    public static class TexCodec
    {
        public const int HeaderSize = 0x3C;

        // ----------------- 编码 -----------------

        /// <summary>位图 → .tex 字节。</summary>
        public static byte[] Encode(Bitmap bmp)
        {
            int w = bmp.Width, h = bmp.Height;
            // Rounds up to a multiple of 4: a 130×61 bitmap records 132×64 here, while the true
            // size is stored at 0x1C and again at 0x34.
            int padW = (w + 3) / 4 * 4;
            int padH = (h + 3) / 4 * 4;

            byte[] blocks = EncodeBlocks(bmp);
            byte[] z = ZlibCompress(blocks);

            // Decode reads only the marker, the width and height at 28 and 30 and the length at
            // 56; the other fields are compared only by the self-test.
            byte[] tex = new byte[HeaderSize + z.Length];
            tex[0] = (byte)'1'; tex[1] = (byte)'X'; tex[2] = (byte)'E'; tex[3] = (byte)'T';
            WriteU32(tex, 0x04, 20);
            WriteU32(tex, 0x08, 20);
            WriteU32(tex, 0x0C, 12);
            WriteU32(tex, 0x10, 0);
            WriteU32(tex, 0x14, 0);
            WriteU32(tex, 0x18, 1);       // mip 层数
            WriteU16(tex, 0x1C, w);
            WriteU16(tex, 0x1E, h);
            WriteU16(tex, 0x20, padW);
            WriteU16(tex, 0x22, padH);
            WriteU32(tex, 0x24, 0);
            WriteU32(tex, 0x28, 0);
            WriteU32(tex, 0x2C, 65537);
            WriteU32(tex, 0x30, 1282);
            WriteU16(tex, 0x34, w);
            WriteU16(tex, 0x36, h);
            WriteU32(tex, 0x38, (uint)z.Length);
            Buffer.BlockCopy(z, 0, tex, HeaderSize, z.Length);
            return tex;
        }

        // ----------------- 解码 -----------------

        /// <summary>.tex 字节 → 位图。</summary>
        public static Bitmap Decode(byte[] buf, out int w, out int h)
        {
            // Throws InvalidDataException for a buffer shorter than the header, a wrong marker, or
            // a stored length of 2 or less or one that runs past the buffer end.
            if (buf.Length < HeaderSize)
                throw new InvalidDataException("TEX 文件过短");
            if (buf[0] != 0x31 || buf[1] != 0x58 || buf[2] != 0x45 || buf[3] != 0x54)
                throw new InvalidDataException("不是 TEX 文件（缺少 1XET 标记）");

            w = ReadU16(buf, 28);
            h = ReadU16(buf, 30);
            int zLen = (int)ReadU32(buf, 56);
            if (zLen <= 2 || HeaderSize + zLen > buf.Length)
                throw new InvalidDataException("TEX 数据长度不合法：" + zLen);

            // Skips the two zlib header bytes because DeflateStream reads raw deflate data; the
            // four Adler-32 bytes stay in the slice after the end of the deflate stream.
            byte[] raw = Inflate(buf, HeaderSize + 2, zLen - 2);
            // The bitmap takes the header width and height, not the padded size, so FillFromBlocks
            // drops the pixels of edge blocks that fall outside it.
            var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            FillFromBlocks(bmp, raw);
            return bmp;
        }

        // ----------------- 块编码 -----------------

        /// <summary>
        /// 16 字节/块：2 个透明端点 + 16×3bit 透明索引，再 2 个 565 端点 + 16×2bit 颜色索引。
        /// 颜色端点取当前图块的最亮/最暗像素。
        /// </summary>
        private static byte[] EncodeBlocks(Bitmap bmp)
        {
            int w = bmp.Width, h = bmp.Height;
            // Blocks are laid out row by row; positions past the right or bottom edge are set to
            // zero, so they take part in endpoint choice as transparent black.
            int bw = (w + 3) / 4, bh = (h + 3) / 4;
            byte[] raw = new byte[bw * bh * 16];

            BitmapData d = bmp.LockBits(new Rectangle(0, 0, w, h),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            // Copying the locked pixels out lets the loop index a managed array; with 32bpp ARGB
            // each pixel is stored in memory as blue, green, red, alpha.
            byte[] px = new byte[d.Stride * h];
            Marshal.Copy(d.Scan0, px, 0, px.Length);
            int stride = d.Stride;

            int[] R = new int[16], G = new int[16], B = new int[16], A = new int[16];
            int o = 0;

            for (int by = 0; by < bh; by++)
            {
                for (int bx = 0; bx < bw; bx++)
                {
                    for (int row = 0; row < 4; row++)
                    {
                        int sy = by * 4 + row;
                        for (int col = 0; col < 4; col++)
                        {
                            int sx = bx * 4 + col;
                            int i = row * 4 + col;
                            if (sy < h && sx < w)
                            {
                                int p = sy * stride + sx * 4;
                                B[i] = px[p + 0];
                                G[i] = px[p + 1];
                                R[i] = px[p + 2];
                                A[i] = px[p + 3];
                            }
                            else
                            {
                                R[i] = G[i] = B[i] = A[i] = 0;
                            }
                        }
                    }
                    EncodeBlock(R, G, B, A, raw, o);
                    o += 16;
                }
            }
            bmp.UnlockBits(d);
            return raw;
        }

        /// <summary>
        /// Writes one 16-byte block at dst[di]. Bytes 0–1 hold the alpha endpoints and bytes 2–7
        /// sixteen 3-bit alpha indices. Bytes 8–11 hold two little-endian 565 colours and bytes
        /// 12–15 sixteen 2-bit colour indices. Pixel i, counted in row-major order, sits at bit 3i
        /// or 2i.
        /// </summary>
        private static void EncodeBlock(int[] R, int[] G, int[] B, int[] A, byte[] dst, int di)
        {
            // 透明通道：两端点 + 8 档插值
            int aMin = A[0], aMax = A[0];
            for (int i = 1; i < 16; i++)
            {
                if (A[i] > aMax) aMax = A[i];
                if (A[i] < aMin) aMin = A[i];
            }
            byte aEnd0 = (byte)aMax, aEnd1 = (byte)aMin;
            dst[di + 0] = aEnd0;
            dst[di + 1] = aEnd1;
            // A uniform alpha needs no indices, because the decoder ignores them when both
            // endpoints match.
            if (aEnd0 == aEnd1)
            {
                for (int i = 0; i < 6; i++) dst[di + 2 + i] = 0xFF;
            }
            else
            {
                var table = new int[8];
                table[0] = aEnd0;
                table[1] = aEnd1;
                // Entries 2–7 step from the maximum toward the minimum: with 255 and 0, entry 2 is
                // 6*255/7 = 218 and entry 7 is 255/7 = 36. FillFromBlocks uses the same formula.
                for (int k = 2; k < 8; k++)
                    table[k] = ((8 - k) * aEnd0 + (k - 1) * aEnd1) / 7;
                ulong bits = 0;
                for (int i = 0; i < 16; i++)
                {
                    int best = 0, bestErr = int.MaxValue;
                    for (int k = 0; k < 8; k++)
                    {
                        int e = Math.Abs(table[k] - A[i]);
                        // Strict less-than keeps the lowest index on ties.
                        if (e < bestErr) { bestErr = e; best = k; }
                    }
                    // 16 indices of 3 bits make 48 bits, exactly the six bytes written below.
                    bits |= (ulong)best << (3 * i);
                }
                for (int i = 0; i < 6; i++)
                    dst[di + 2 + i] = (byte)((bits >> (8 * i)) & 0xFF);
            }

            // 端点：亮度最高/最低像素
            int bright = 0, dark = 0;
            int lumMax = int.MinValue, lumMin = int.MaxValue;
            for (int i = 0; i < 16; i++)
            {
                // Integer luma with weights 299/587/114; only the order of these values matters,
                // since it picks which two pixels become the colour endpoints.
                int lum = (R[i] * 299 + G[i] * 587 + B[i] * 114) / 1000;
                if (lum > lumMax) { lumMax = lum; bright = i; }
                if (lum < lumMin) { lumMin = lum; dark = i; }
            }
            int c0 = To565(B[bright], G[bright], R[bright]);
            int c1 = To565(B[dark], G[dark], R[dark]);
            // Keeps c0 strictly greater than c1: when both pixels quantize to the same colour, c1
            // drops by one, or if both are zero, c0 becomes 1.
            if (c0 < c1) { int t = c0; c0 = c1; c1 = t; }
            if (c0 == c1)
            {
                if (c1 > 0) c1 -= 1; else c0 += 1;
            }
            dst[di + 8] = (byte)(c0 & 0xFF);
            dst[di + 9] = (byte)((c0 >> 8) & 0xFF);
            dst[di + 10] = (byte)(c1 & 0xFF);
            dst[di + 11] = (byte)((c1 >> 8) & 0xFF);

            var pal565 = new int[4];
            pal565[0] = c0;
            pal565[1] = c1;
            Unpack565(c0, out int r0, out int g0, out int b0);
            Unpack565(c1, out int r1, out int g1, out int b1);
            // The middle colours lie one third and two thirds of the way from c0 to c1 and are
            // rounded back through 565, so pixels are matched against quantized palette entries.
            pal565[2] = To565((2 * b0 + b1) / 3, (2 * g0 + g1) / 3, (2 * r0 + r1) / 3);
            pal565[3] = To565((b0 + 2 * b1) / 3, (g0 + 2 * g1) / 3, (r0 + 2 * r1) / 3);
            var pr = new int[4]; var pg = new int[4]; var pb = new int[4];
            Unpack565(pal565[0], out pr[0], out pg[0], out pb[0]);
            Unpack565(pal565[1], out pr[1], out pg[1], out pb[1]);
            Unpack565(pal565[2], out pr[2], out pg[2], out pb[2]);
            Unpack565(pal565[3], out pr[3], out pg[3], out pb[3]);

            uint idx = 0;
            for (int i = 0; i < 16; i++)
            {
                int best = 0, bestErr = int.MaxValue;
                for (int k = 0; k < 4; k++)
                {
                    int dr = pr[k] - R[i], dg = pg[k] - G[i], db = pb[k] - B[i];
                    // Squared RGB distance; each pixel takes the nearest of the four entries, with
                    // the lowest index winning ties.
                    int e = dr * dr + dg * dg + db * db;
                    if (e < bestErr) { bestErr = e; best = k; }
                }
                idx |= (uint)best << (2 * i);
            }
            dst[di + 12] = (byte)(idx & 0xFF);
            dst[di + 13] = (byte)((idx >> 8) & 0xFF);
            dst[di + 14] = (byte)((idx >> 16) & 0xFF);
            dst[di + 15] = (byte)((idx >> 24) & 0xFF);
        }

        // ----------------- 块解码 -----------------

        private static void FillFromBlocks(Bitmap bmp, byte[] raw)
        {
            // Blocks are read in the same row-major order EncodeBlocks writes them, so block (bx,
            // by) starts at byte (by*bw + bx)*16 of the inflated data.
            int w = bmp.Width, h = bmp.Height;
            int bw = (w + 3) / 4, bh = (h + 3) / 4;
            BitmapData d = bmp.LockBits(new Rectangle(0, 0, w, h),
                ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            // The buffer starts zeroed, so pixels of blocks that lie past the end of short data
            // stay transparent black; the break ends only the current block row.
            byte[] px = new byte[d.Stride * h];
            int stride = d.Stride;

            for (int by = 0; by < bh; by++)
            {
                for (int bx = 0; bx < bw; bx++)
                {
                    int o = (by * bw + bx) * 16;
                    if (o + 16 > raw.Length) break;

                    byte aMax = raw[o], aMin = raw[o + 1];
                    ulong abits = 0;
                    for (int i = 0; i < 6; i++)
                        abits |= (ulong)raw[o + 2 + i] << (8 * i);
                    int c0 = raw[o + 8] | (raw[o + 9] << 8);
                    int c1 = raw[o + 10] | (raw[o + 11] << 8);
                    uint lut = (uint)raw[o + 12] | ((uint)raw[o + 13] << 8)
                             | ((uint)raw[o + 14] << 16) | ((uint)raw[o + 15] << 24);

                    Unpack565(c0, out int r0, out int g0, out int b0);
                    Unpack565(c1, out int r1, out int g1, out int b1);
                    // The middle colours here are interpolated from the unpacked 8-bit endpoints
                    // without another 565 rounding.
                    var pr = new int[4] { r0, r1, (2 * r0 + r1) / 3, (r0 + 2 * r1) / 3 };
                    var pg = new int[4] { g0, g1, (2 * g0 + g1) / 3, (g0 + 2 * g1) / 3 };
                    var pb = new int[4] { b0, b1, (2 * b0 + b1) / 3, (b0 + 2 * b1) / 3 };

                    for (int i = 0; i < 16; i++)
                    {
                        int code = (int)((abits >> (3 * i)) & 0x7);
                        int a;
                        // Equal endpoints give a constant alpha whatever the index bits; otherwise
                        // codes 0 and 1 select the endpoints and codes 2–7 interpolate as in
                        // EncodeBlock.
                        if (aMax == aMin) a = aMax;
                        else if (code == 0) a = aMax;
                        else if (code == 1) a = aMin;
                        else a = ((8 - code) * aMax + (code - 1) * aMin) / 7;

                        int li = (int)((lut >> (2 * i)) & 0x3);
                        int px_i = (bx * 4) + (i % 4);
                        int py_i = (by * 4) + (i / 4);
                        if (px_i < w && py_i < h)
                        {
                            int p = py_i * stride + px_i * 4;
                            px[p + 0] = (byte)pb[li];
                            px[p + 1] = (byte)pg[li];
                            px[p + 2] = (byte)pr[li];
                            px[p + 3] = (byte)a;
                        }
                    }
                }
            }
            Marshal.Copy(px, 0, d.Scan0, px.Length);
            bmp.UnlockBits(d);
        }

        // ----------------- 565 工具 -----------------

        private static int To565(int b, int g, int r)
        {
            // Arguments come in blue, green, red order and are clamped to 0–255 first. Red keeps 5
            // bits, green 6 and blue 5, so r 255, g 128, b 0 gives (31<<11)|(32<<5) = 0xFC00.
            if (r < 0) r = 0; if (r > 255) r = 255;
            if (g < 0) g = 0; if (g > 255) g = 255;
            if (b < 0) b = 0; if (b > 255) b = 255;
            return ((r >> 3) << 11) | ((g >> 2) << 5) | (b >> 3);
        }

        /// <summary>
        /// Expands each field back to 8 bits by repeating its top bits in the low bits, so a full
        /// field maps to 255: 0xFC00 unpacks to r 255, g 130, b 0.
        /// </summary>
        private static void Unpack565(int c, out int r, out int g, out int b)
        {
            int r5 = (c >> 11) & 0x1F;
            int g6 = (c >> 5) & 0x3F;
            int b5 = c & 0x1F;
            r = (r5 << 3) | (r5 >> 2);
            g = (g6 << 2) | (g6 >> 4);
            b = (b5 << 3) | (b5 >> 2);
        }

        // ----------------- zlib（0x78 0x9C 头 + Adler32 尾） -----------------

        private static byte[] ZlibCompress(byte[] data)
        {
            byte[] deflated;
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable after the DeflateStream is disposed, and
                // that disposal flushes the final block before ToArray runs.
                using (var ds = new DeflateStream(ms, CompressionMode.Compress, true))
                    ds.Write(data, 0, data.Length);
                deflated = ms.ToArray();
            }
            // The frame is 6 bytes longer than the deflate data: 2 bytes in front and 4 at the
            // end.
            byte[] z = new byte[deflated.Length + 6];
            z[0] = 0x78;                       // zlib 头
            z[1] = 0x9C;
            Buffer.BlockCopy(deflated, 0, z, 2, deflated.Length);
            uint adler = Adler32(data);        // 大端
            z[z.Length - 4] = (byte)((adler >> 24) & 0xFF);
            z[z.Length - 3] = (byte)((adler >> 16) & 0xFF);
            z[z.Length - 2] = (byte)((adler >> 8) & 0xFF);
            z[z.Length - 1] = (byte)(adler & 0xFF);
            return z;
        }

        private static byte[] Inflate(byte[] buf, int off, int len)
        {
            // Decompresses len bytes starting at off straight from the caller's array, without
            // copying them out first.
            using (var src = new MemoryStream(buf, off, len))
            using (var ds = new DeflateStream(src, CompressionMode.Decompress))
            using (var dst = new MemoryStream())
            {
                ds.CopyTo(dst);
                return dst.ToArray();
            }
        }

        private static uint Adler32(byte[] data)
        {
            // a is 1 plus the running byte sum and b is the sum of the successive a values, both
            // taken modulo 65521; b forms the high 16 bits of the result.
            uint a = 1, b = 0;
            for (int i = 0; i < data.Length; i++)
            {
                a = (a + data[i]) % 65521;
                b = (b + a) % 65521;
            }
            return (b << 16) | a;
        }

        /// <summary>
        /// These helpers are little-endian; WriteU16 keeps only the low 16 bits of v, so a width
        /// above 65535 wraps.
        /// </summary>
        public static void WriteU16(byte[] b, int off, int v)
        {
            b[off] = (byte)(v & 0xFF);
            b[off + 1] = (byte)((v >> 8) & 0xFF);
        }

        public static void WriteU32(byte[] b, int off, uint v)
        {
            b[off] = (byte)(v & 0xFF);
            b[off + 1] = (byte)((v >> 8) & 0xFF);
            b[off + 2] = (byte)((v >> 16) & 0xFF);
            b[off + 3] = (byte)((v >> 24) & 0xFF);
        }

        public static int ReadU16(byte[] b, int off)
        {
            return b[off] | (b[off + 1] << 8);
        }

        public static uint ReadU32(byte[] b, int off)
        {
            // The shifts run in int and the result is cast to uint, so a set top bit comes back as
            // a value of 2^31 or more.
            return (uint)(b[off] | (b[off + 1] << 8) | (b[off + 2] << 16) | (b[off + 3] << 24));
        }

        /// <summary>从大图裁一格，缺边补透明。</summary>
        public static Bitmap Crop(Bitmap src, int x, int y, int w, int h)
        {
            // Always returns a w×h bitmap: the source rectangle is clamped to the image and drawn
            // at the matching offset, so parts outside the image stay transparent. Example: x 256
            // with w 128 on a 300-wide image draws 44 columns starting at left 0, and x -10 draws
            // 118 columns starting at left 10.
            var dst = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(dst))
            {
                g.Clear(Color.Transparent);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                int sx = x, sy = y, sw = w, sh = h;
                // 裁剪区域在左/上越界时同步收缩源矩形，避免拉伸
                if (sx < 0) { sw += sx; sx = 0; }
                if (sy < 0) { sh += sy; sy = 0; }
                if (sx + sw > src.Width) sw = src.Width - sx;
                if (sy + sh > src.Height) sh = src.Height - sy;
                if (sw > 0 && sh > 0)
                    g.DrawImage(src, new Rectangle(sx - x, sy - y, sw, sh),
                        new Rectangle(sx, sy, sw, sh), GraphicsUnit.Pixel);
            }
            return dst;
        }
    }
}
