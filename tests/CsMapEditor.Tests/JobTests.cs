/*
 * Runs the editor's command-line jobs (selftest, texdump, export, nmp, snap) and a probed GUI
 * start as separate processes, then checks the files and exit codes they leave. The last two tests
 * build MapForm in-process to check the demo's placed tiles and reloading a picture after zooming.
 * All outputs go to fresh temp folders, so only the process launch is shared.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CsMapEditor.Tests
{
    /// <summary>The editor's headless modes and its start, as a user runs them.</summary>
    [Collection("OneAtATime")]
    public class JobTests
    {
        static int CsvRows(string dir)
        {
            // The first line of mapping.csv is a header, so the count is the number of tiles.
            return File.ReadAllLines(Path.Combine(dir, "mapping.csv")).Length - 1;
        }

        [Fact]
        public void SelfTestCutsChecksAndMapsEveryTile()
        {
            string dir = Exe.TempDir();
            Assert.Equal(0, Exe.Run("--selftest", Exe.Picture(300, 200), dir));
            Assert.EndsWith("结果：PASS", File.ReadAllText(Path.Combine(dir, "selftest.log"), Encoding.UTF8).TrimEnd());
            // With 128-pixel tiles, a 300×200 picture needs 3 columns and 2 rows, so 6 rows.
            Assert.Equal(3 * 2, CsvRows(dir));

            // A missing input picture ends the self test with exit code 2.
            Assert.Equal(2, Exe.Run("--selftest", Path.Combine(dir, "none.png"), dir));
        }

        [Fact]
        public void TexDumpWritesTheTileBackAsPng()
        {
            string dir = Exe.TempDir();
            Assert.Equal(0, Exe.Run("--selftest", Exe.Picture(300, 200), dir));
            string png = Path.Combine(dir, "back.png");
            // The first tile 35001 lies in folder 350, the ID divided by 100.
            Assert.Equal(0, Exe.Run("--texdump", Path.Combine(dir, "Tiles", "350", "35001.tex"), png));
            using (var b = new Bitmap(png)) Assert.Equal(new Size(128, 128), b.Size);
        }

        [Fact]
        public void ExportWritesTilesMinimapAndMapping()
        {
            string pic = Exe.Picture(300, 200);
            string dir = Exe.TempDir();
            Assert.Equal(0, Exe.Run("--export", pic, dir));
            Assert.Equal(6, CsvRows(dir));
            Assert.True(File.Exists(Path.Combine(dir, "Tiles", "350", "35001.tex")));
            // ID 35000 is not a tile here; it is the minimap's file under mmap.
            Assert.False(File.Exists(Path.Combine(dir, "Tiles", "350", "35000.tex")));
            Assert.True(File.Exists(Path.Combine(dir, "mmap", "350", "35000.tex")));
            Assert.True(File.Exists(Path.Combine(dir, "mmap", "350", "35000.png")));

            string pngDir = Exe.TempDir();
            // The extra arguments are the tile width and height, the base ID and the output
            // format; with "png" no .tex file is written.
            Assert.Equal(0, Exe.Run("--export", pic, pngDir, "128", "128", "35000", "png"));
            Assert.True(File.Exists(Path.Combine(pngDir, "Tiles", "350", "35001.png")));
            Assert.Empty(Directory.GetFiles(Path.Combine(pngDir, "Tiles"), "*.tex", SearchOption.AllDirectories));

            // Export without an output folder exits with code 9.
            Assert.Equal(9, Exe.Run("--export", pic));
        }

        [Fact]
        public void NmpWritesHeaderAndEntries()
        {
            string file = Path.Combine(Exe.TempDir(), "t.nmp");
            Assert.Equal(0, Exe.Run("--nmp", "300", "200", file));
            byte[] b = File.ReadAllBytes(file);
            // A 32-byte header plus 10 bytes for each of the 3×2 cells: 32 + 60 = 92, the count
            // the sidecar text reports.
            Assert.Equal(32 + 3 * 2 * 10, b.Length);
            // Little-endian ints at offsets 0, 4, 8 and 12 must read 32, 5, 4 (300/64) and 6
            // (200/32).
            Assert.Equal(new[] { 32, 5, 300 / 64, 200 / 32 }, new[] { 0, 4, 8, 12 }.Select(o => BitConverter.ToInt32(b, o)));
            Assert.Equal(4, b[32]);
            // The first entry starts at byte 32; its ID, 35001, is read as a little-endian ushort
            // from byte 33.
            Assert.Equal(35001, BitConverter.ToUInt16(b, 33));
            Assert.Equal("300x200 grid 3x2 bytes 92", File.ReadAllText(file + ".txt"));
        }

        [Fact]
        public void SnapWritesAPictureOfTheForm()
        {
            string png = Path.Combine(Exe.TempDir(), "snap.png");
            Assert.Equal(0, Exe.Run("--snap", Exe.Picture(300, 200), png, "5", "2"));
            using (var b = new Bitmap(png))
                Assert.True(b.Width >= 1200 && b.Height >= 900, b.Size.ToString());
        }

        [Fact]
        public void StartWithZoomAndProbeShowsThePictureAtFullSize()
        {
            string probe = Path.Combine(Exe.TempDir(), "probe.txt");
            // The GUI stays open, so the test polls the probe file and kills the process itself.
            using (Process p = Exe.Start(Exe.Picture(300, 200), "--zoom", "5", "--probe", probe))
            {
                string text = "";
                // Up to 100 tries of 100 ms, stopping once the probe line is complete.
                for (int i = 0; i < 100 && !text.Contains(" lastClip="); i++)
                {
                    Thread.Sleep(100);
                    // The program may still be writing the file; a locked read just waits for the
                    // next try.
                    try { text = File.ReadAllText(probe); } catch (IOException) { }
                }
                p.Kill();
                Assert.Contains("zoom=100", text);
                Assert.Contains("canvas=300x200", text);
            }
        }

        [Fact]
        public void DemoPlacesOneTileAndAClippedBlockBrush()
        {
            using (var f = new MapForm(Exe.Picture(1000, 700), true))
            {
                // The 3x3 brush at block (6,10) keeps columns 6 and 7 and row 10 of an 8x11 grid.
                string stat = Exe.All(f).OfType<Label>().First(l => l.Text.Contains("已放瓦片")).Text;
                Assert.Contains("已放瓦片: 1", stat);
                Assert.Contains("障碍: 2\u3000", stat);
            }
        }

        [Fact]
        public void OpeningAnotherPictureAfterAWheelZoomLoadsIt()
        {
            using (var f = new MapForm(Exe.Picture(1000, 700), true))
            {
                // A failed load shows a message box; closing it lets the test see the failure.
                var closer = new System.Windows.Forms.Timer { Interval = 200 };
                // Closes every other open form every 200 ms, so a message box cannot block
                // LoadImage on the UI thread.
                closer.Tick += delegate { foreach (Form o in Application.OpenForms.Cast<Form>().Where(o => o != f).ToList()) o.Close(); };
                closer.Start();
                f.ZoomAtPoint(10, 10, 1.25);
                // Windows leaves no stop selected once the box shows 62%; Mono keeps the old one.
                Exe.All(f).OfType<ComboBox>().Single(c => c.Items.Contains("100%")).SelectedIndex = -1;
                bool loaded = f.LoadImage(Exe.Picture(300, 200));
                closer.Dispose();
                Assert.True(loaded);
                Assert.Contains("已放瓦片: 0", Exe.All(f).OfType<Label>().First(l => l.Text.Contains("已放瓦片")).Text);
                // The new picture keeps the 62.5% zoom: 300 × 0.625 = 187.5, rounded to 188, and
                // 200 × 0.625 = 125. It starts with no placed tiles.
                Assert.Equal(new Size(188, 125), Exe.All(f).OfType<MapCanvas>().Single().Size);
            }
        }
    }
}
