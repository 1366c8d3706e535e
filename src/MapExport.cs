/*
 * Slices a map bitmap into a grid of tiles and writes each one as TEX and/or PNG under
 * typeName/area/id, where area is the tile ID divided by 100. It then writes a scaled minimap
 * under mmap/area/baseId and a mapping.csv with one line per written tile file. Tile IDs come from
 * MapForm.AllocIds as a grid indexed [row, col]. Each TEX tile is decoded again right after it is
 * written and compared by PSNR, and the failures are counted for the report. BuildNmp separately
 * packs the same kind of ID grid into a 32-byte header followed by 10 bytes per cell.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;

namespace CsMapEditor
{
    public static class MapExport
    {
        // 生成与地图长宽比一致、长边 500 像素的小地图
        public static Bitmap MakeMinimap(Bitmap image)
        {
            int longSide = Math.Max(image.Width, image.Height);
            // Scales so the longer side becomes 500 and keeps the aspect ratio. For example,
            // 2000x1000 gives 500x250. The floor of 4 covers very thin maps: 10000x40 would round
            // to a height of 2 and is raised to 4.
            int nw = Math.Max(4, (int)Math.Round(500.0 * image.Width / longSide));
            int nh = Math.Max(4, (int)Math.Round(500.0 * image.Height / longSide));
            Bitmap m = new Bitmap(nw, nh, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(m))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // Half offset samples at pixel centres, so the downscaled image is not shifted by
                // half a pixel at its edges.
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                g.DrawImage(image, new Rectangle(0, 0, nw, nh));
            }
            return m;
        }

        public delegate void Progress(int done, int total, double ratePerSec, double elapsedSec);

        // 导出 tile 切片（TEX 和/或 PNG）+ 小地图 + 映射表。进度通过回调报告（供主窗口显示速度）
        public static int Run(Bitmap image, Dictionary<long, int> tiles, int cw, int ch, int baseId,
            string outDir, bool writeTex, bool writePng, string typeName, int nmpId, Progress progress, out string report)
        {
            // Ceiling division keeps partial edge tiles. With width 1000 and cw 256,
            // (1000+255)/256 gives 4 columns. cw and ch must be positive.
            int cols = (image.Width + cw - 1) / cw;
            int rows = (image.Height + ch - 1) / ch;
            int total = cols * rows;
            Directory.CreateDirectory(outDir);            // 输出根目录
            string tilesDir = Path.Combine(outDir, typeName);
            // Indexed [row, col], in the same order as the loops below and as BuildNmp.
            int[,] ids = MapForm.AllocIds(image, tiles, baseId, cols, rows);
            StringBuilder map = new StringBuilder();
            map.AppendLine("col,row,tileId,file,width,height,bytes,psnr_db");
            int done = 0;
            int selfTestFail = 0;
            double worstPsnr = 99;
            DateTime t0 = DateTime.Now;
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    int id = ids[row, col];
                    // Groups tiles into folders of 100 IDs each. For example, ID 12345 goes into
                    // folder 123.
                    int areaDir = id / 100;
                    string folder = Path.Combine(tilesDir, areaDir.ToString(CultureInfo.InvariantCulture));
                    Directory.CreateDirectory(folder);
                    Bitmap tile = TexCodec.Crop(image, col * cw, row * ch, cw, ch);
                    string rel = typeName + "/" + areaDir + "/" + id;
                    if (writeTex)
                    {
                        byte[] data = TexCodec.Encode(tile);
                        string fp = Path.Combine(folder, id.ToString(CultureInfo.InvariantCulture) + ".tex");
                        File.WriteAllBytes(fp, data);
                        int w, h;
                        // Round trip: decoding the bytes just written checks both the reported
                        // size and the image quality.
                        Bitmap back = TexCodec.Decode(data, out w, out h);
                        double psnr = SelfTest.Psnr(tile, back);
                        back.Dispose();
                        // A tile counts as failed if it decodes to a size other than cw x ch or
                        // scores below 28 dB. worstPsnr starts at 99, so after the loop it holds
                        // the lowest score seen.
                        if (w != cw || h != ch || psnr < 28) selfTestFail++;
                        if (psnr < worstPsnr) worstPsnr = psnr;
                        map.AppendLine(col + "," + row + "," + id + "," + rel + ".tex," + w + "," + h + "," + data.Length + "," + psnr.ToString("F2"));
                    }
                    if (writePng)
                    {
                        string fpng = Path.Combine(folder, id.ToString(CultureInfo.InvariantCulture) + ".png");
                        tile.Save(fpng, ImageFormat.Png);
                        // PNG lines leave the psnr_db column empty and take the byte count from
                        // the saved file.
                        map.AppendLine(col + "," + row + "," + id + "," + rel + ".png," + tile.Width + "," + tile.Height + "," + new FileInfo(fpng).Length + ",");
                    }
                    tile.Dispose();
                    done++;
                    if (progress != null)
                    {
                        double el = (DateTime.Now - t0).TotalSeconds;
                        // Below 1 ms of elapsed time the rate is reported as 0 instead of dividing
                        // by a near-zero value.
                        double rate = el > 0.001 ? done / el : 0;
                        progress(done, total, rate, el);
                    }
                }
            }
            // 小地图按 baseId 命名，存入 mmap 类型目录（mmap\区域\ID.tex/.png）
            Bitmap m = MakeMinimap(image);
            int mw = m.Width, mh = m.Height;
            // The minimap uses baseId's own area folder. For example, baseId 5001 gives
            // mmap/50/5001.
            string mmapArea = Path.Combine(Path.Combine(outDir, "mmap"), (baseId / 100).ToString(CultureInfo.InvariantCulture));
            Directory.CreateDirectory(mmapArea);
            File.WriteAllBytes(Path.Combine(mmapArea, baseId.ToString(CultureInfo.InvariantCulture) + ".tex"), TexCodec.Encode(m));
            m.Save(Path.Combine(mmapArea, baseId.ToString(CultureInfo.InvariantCulture) + ".png"), ImageFormat.Png);
            m.Dispose();
            // UTF8Encoding(false) writes the CSV without a byte-order mark.
            File.WriteAllText(Path.Combine(outDir, "mapping.csv"), map.ToString(), new UTF8Encoding(false));

            StringBuilder rep = new StringBuilder();
            rep.AppendLine("切图导出完成");
            rep.AppendLine("类型：" + typeName);
            rep.AppendLine("瓦片：" + cw + "x" + ch + "，网格 " + cols + "x" + rows + " = " + total + " 片");
            rep.AppendLine("格式：" + (writeTex ? "TEX（1XET + zlib + DXT5）" : "PNG"));
            rep.AppendLine("Tile ID：" + baseId + " 起，跳过 x00 结尾（共 " + done + " 个文件）");
            rep.AppendLine("小地图：mmap\\" + (baseId / 100) + "\\" + baseId + ".tex/.png（" + mw + "x" + mh + "）");
            if (writeTex) rep.AppendLine("回读自检：" + (selfTestFail == 0 ? "全部通过（最低 PSNR " + worstPsnr.ToString("F2") + " dB）" : selfTestFail + " 张不达标，见 mapping.csv"));
            rep.AppendLine("目录：" + outDir);
            report = rep.ToString();
            // done counts grid cells, so it equals total even when both formats are written for
            // each cell.
            return done;
        }

        // 生成地图文件数据：32B 头 + rows × cols × 10B
        public static byte[] BuildNmp(Bitmap image, int[,] ids, int cols, int rows, int typeIndex)
        {
            // For example, a grid of 4 columns and 3 rows gives 32 + 12 × 10 = 152 bytes.
            int size = 32 + rows * cols * 10;
            byte[] data = new byte[size];
            TexCodec.WriteU32(data, 0, 32);                       // Offset
            TexCodec.WriteU32(data, 4, 5);                        // Version = 5
            // Integer division, so any remainder of the image width below 64 pixels is dropped.
            TexCodec.WriteU32(data, 8, (uint)(image.Width / 64)); // X = 总宽 / 64
            TexCodec.WriteU32(data, 12, (uint)(image.Height / 32)); // Y = 总高 / 32
            TexCodec.WriteU32(data, 16, 0);                       // Alpha
            TexCodec.WriteU32(data, 20, 7700);                    // Zoom = 77（x100）
            data[24] = 0; data[25] = 0; data[26] = 0xC2; data[27] = 0x1C; // EnableMap = 0x1CC2
            data[28] = 0x41; data[29] = 0; data[30] = data[31] = 0;       // OpenID1 = 0x41
            int p = 32;
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    int id = ids[r, c];
                    // Each cell record is 4 bytes: the value 4, a 16-bit tile ID at offset 1, and
                    // a zero byte.
                    data[p] = 4;
                    TexCodec.WriteU16(data, p + 1, id);
                    data[p + 3] = 0;
                    p += 4;
                }
                // The padding makes every row take cols × 10 bytes. With 4 columns, row 0 holds
                // records at 32–47 and padding at 48–71, so row 1 starts at 72.
                p += cols * 6; // 行尾填充：每格 6 字节，保持零值
            }
            return data;
        }
    }
}
