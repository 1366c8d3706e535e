/*
 * Cuts a source image into a grid of cells, encodes each cell with TexCodec and writes it to disk.
 * Each tile is then read back, decoded and checked for size, PSNR and header fields. Results go to
 * mapping.csv, one row per cell, and to selftest.log, which records the worst PSNR and a PASS or
 * FAIL line. Run returns 0 when no check failed, 1 when any did, 2 for a missing image and 3 on an
 * exception. Main2 dispatches the command-line switches either to Run or to Dump, which decodes
 * one tile to PNG.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace CsMapEditor
{
    /// <summary>
    /// 无界面自检：把一张图按格切成 .tex 小图，解码回来比对，
    /// 并把每块的编号、尺寸与 PSNR 写进 mapping.csv。
    /// </summary>
    public static class SelfTest
    {
        public static int Run(string imagePath, string outDir, int cw, int ch, bool quiet)
        {
            int failed = 0;
            var log = new StringBuilder();
            try
            {
                if (!File.Exists(imagePath))
                {
                    Console.WriteLine("找不到图片：" + imagePath);
                    return 2;
                }
                Directory.CreateDirectory(outDir);
                Bitmap src = new Bitmap(imagePath);
                // Ceiling division gives a partial cell at the right or bottom edge its own tile:
                // a 300-pixel-wide image with 128-pixel cells gives (300+127)/128 = 3 columns, and
                // the last one holds 44 real pixels padded by Crop.
                int cols = (src.Width + cw - 1) / cw;
                int rows = (src.Height + ch - 1) / ch;
                log.AppendLine("源图 " + imagePath + " " + src.Width + "×" + src.Height);
                log.AppendLine("格 " + cw + "×" + ch + " -> " + cols + " × " + rows + " = " + (cols * rows) + " 张");

                var csv = new StringBuilder();
                csv.AppendLine("col,row,tileId,file,width,height,bytes,psnr_db");

                // Tile ids run consecutively in row-major order from 35000, and each file goes
                // into a subfolder named id/100, so tiles 35000 to 35099 land in Tiles/350.
                int id = 35000;
                // If every tile decodes exactly, this ends at 99, the value Psnr returns for zero
                // error.
                double minPsnr = 100;
                string worst = "";
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                    {
                        Bitmap piece = TexCodec.Crop(src, c * cw, r * ch, cw, ch);
                        byte[] tex = TexCodec.Encode(piece);

                        int sub = id / 100;
                        string dir = Path.Combine(Path.Combine(outDir, "Tiles"), sub.ToString());
                        Directory.CreateDirectory(dir);
                        string path = Path.Combine(dir, id + ".tex");
                        File.WriteAllBytes(path, tex);

                        // Reading the file back instead of decoding the in-memory bytes makes the
                        // check cover what was written to disk.
                        byte[] dec = File.ReadAllBytes(path);
                        Bitmap back = TexCodec.Decode(dec, out int dw, out int dh);
                        double psnr = Psnr(piece, back);
                        // dw and dh come from the header, which stores the cell size rather than
                        // the cropped content size, so edge cells must also report cw×ch.
                        if (dw != cw || dh != ch)
                        {
                            Console.WriteLine("尺寸不符 " + path);
                            failed++;
                        }
                        // Each failed check adds one, so a single tile can add up to three to
                        // failed.
                        if (psnr < 28)
                        {
                            Console.WriteLine("PSNR 偏低 " + path + " " + psnr.ToString("F2"));
                            failed++;
                        }
                        if (psnr < minPsnr)
                        {
                            minPsnr = psnr;
                            worst = Path.GetFileName(path);
                        }

                        // 头部最小合理性
                        string headLines = CheckHeader(tex, cw, ch);
                        if (headLines != null)
                        {
                            Console.WriteLine("头部异常 " + path + "：" + headLines);
                            failed++;
                        }

                        // The file column is relative to the Tiles folder as sub/id.tex, and bytes
                        // is the full .tex length including the 60-byte header.
                        csv.AppendLine(c + "," + r + "," + id + "," + sub + "/" + id + ".tex,"
                            + dw + "," + dh + "," + tex.Length + "," + psnr.ToString("F2"));
                        id++;
                        back.Dispose();
                        piece.Dispose();
                    }

                File.WriteAllText(Path.Combine(outDir, "mapping.csv"), csv.ToString(), Encoding.UTF8);
                log.AppendLine("最差 PSNR：" + minPsnr.ToString("F2") + " dB（" + worst + "）");
                log.AppendLine(failed == 0 ? "结果：PASS" : "结果：FAIL " + failed + " 项");
                File.WriteAllText(Path.Combine(outDir, "selftest.log"), log.ToString(), Encoding.UTF8);
                src.Dispose();
                if (!quiet) Console.WriteLine(log.ToString());
                return failed == 0 ? 0 : 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine("异常：" + ex.Message);
                Console.WriteLine(ex.StackTrace);
                return 3;
            }
        }

        /// <summary>
        /// Returns null when the header matches what Encode writes, otherwise a short reason. The
        /// fields at 4, 8, 12, 24, 44 and 48 are compared with the constants Encode stores, width
        /// and height with the cell size, and the length at 56 with the rest of the file. The first
        /// data byte must be 0x78, the first byte ZlibCompress emits.
        /// </summary>
        private static string CheckHeader(byte[] tex, int w, int h)
        {
            if (tex[0] != 0x31 || tex[1] != 0x58 || tex[2] != 0x45 || tex[3] != 0x54)
                return "magic 不对";
            if (TexCodec.ReadU32(tex, 4) != 20) return "字段@4 不是 20";
            if (TexCodec.ReadU32(tex, 8) != 20) return "字段@8 不是 20";
            if (TexCodec.ReadU32(tex, 12) != 12) return "字段@12 不是 12";
            if (TexCodec.ReadU32(tex, 24) != 1) return "mip 层数不是 1";
            if (TexCodec.ReadU16(tex, 28) != w || TexCodec.ReadU16(tex, 30) != h)
                return "宽高不符";
            if (TexCodec.ReadU32(tex, 44) != 65537) return "字段@44 不是 65537";
            if (TexCodec.ReadU32(tex, 48) != 1282) return "字段@48 不是 1282";
            int dataLen = (int)TexCodec.ReadU32(tex, 56);
            if (TexCodec.HeaderSize + dataLen != tex.Length)
                return "dataLen 与文件长度不符";
            if (tex[TexCodec.HeaderSize] != 0x78)
                return "数据不是 zlib 流（首字节 " + tex[TexCodec.HeaderSize] + "）";
            return null;
        }

        /// <summary>
        /// Computes peak signal-to-noise over the blue, green and red bytes of each pixel and
        /// ignores alpha. Returns 0 for differing sizes and 99 for identical colour. Example: a
        /// mean squared error of 1 gives 10*log10(65025) ≈ 48.13 dB.
        /// </summary>
        public static double Psnr(Bitmap a, Bitmap b)
        {
            if (a.Width != b.Width || a.Height != b.Height) return 0;
            BitmapData da = a.LockBits(new Rectangle(0, 0, a.Width, a.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            BitmapData db = b.LockBits(new Rectangle(0, 0, b.Width, b.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            byte[] pa = new byte[da.Stride * a.Height];
            byte[] pb = new byte[db.Stride * b.Height];
            System.Runtime.InteropServices.Marshal.Copy(da.Scan0, pa, 0, pa.Length);
            System.Runtime.InteropServices.Marshal.Copy(db.Scan0, pb, 0, pb.Length);

            double sum = 0;
            long n = 0;
            for (int y = 0; y < a.Height; y++)
            {
                for (int x = 0; x < a.Width; x++)
                {
                    int i = y * da.Stride + x * 4;
                    int j = y * db.Stride + x * 4;
                    for (int k = 0; k < 3; k++)
                    {
                        double d = pa[i + k] - pb[j + k];
                        sum += d * d;
                        n++;
                    }
                }
            }
            a.UnlockBits(da);
            b.UnlockBits(db);
            if (sum == 0) return 99;
            sum /= n;
            return 10 * Math.Log10(255.0 * 255.0 / sum);
        }

        /// <summary>
        /// Decodes one .tex file, saves it as PNG and prints the size from its header; any read or
        /// decode error propagates to the caller.
        /// </summary>
        public static int Dump(string texPath, string pngPath)
        {
            int w, h;
            using (Bitmap bmp = TexCodec.Decode(File.ReadAllBytes(texPath), out w, out h))
                bmp.Save(pngPath, ImageFormat.Png);
            Console.WriteLine(texPath + " -> " + pngPath + " (" + w + "×" + h + ")");
            return 0;
        }

        /// <summary>
        /// Returns Run's or Dump's code, or 9 when the first argument is neither switch; the cell
        /// size defaults to 128×128 and is parsed with the invariant culture.
        /// </summary>
        public static int Main2(string[] args)
        {
            // --selftest <图片> <输出目录> [格宽 格高]
            if (args[0] == "--selftest")
            {
                int cw = args.Length > 3 ? int.Parse(args[3], System.Globalization.CultureInfo.InvariantCulture) : 128;
                int ch = args.Length > 4 ? int.Parse(args[4], System.Globalization.CultureInfo.InvariantCulture) : 128;
                return Run(args[1], args[2], cw, ch, false);
            }
            // --texdump <tex> <png>
            if (args[0] == "--texdump")
            {
                return Dump(args[1], args[2]);
            }
            return 9;
        }
    }
}
