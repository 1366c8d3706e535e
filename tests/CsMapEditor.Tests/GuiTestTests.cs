/*
 * Checks mouse-wheel zoom in the map editor in two ways. First, the program's own --guitest run
 * must report a passing log that includes step "6d) ". Second, a MapForm is created in-process and
 * its private wheel filter, fetched by reflection, is fed wheel messages at chosen screen points.
 * The second test checks that the canvas grows only when the point is over the canvas.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace CsMapEditor.Tests
{
    [Collection("OneAtATime")]
    public class GuiTestTests
    {
        [Fact]
        public void GuiTestPassesThroughTheRealWheelMessage()
        {
            string dir = Exe.TempDir();
            // The arguments are the picture and the folder that receives guitest.log.
            Assert.Equal(0, Exe.Run("--guitest", Exe.Picture(1000, 700), dir));
            string log = File.ReadAllText(Path.Combine(dir, "guitest.log"), Encoding.UTF8);
            Assert.Contains("6d) ", log);
            Assert.EndsWith("结果：PASS", log.TrimEnd());
        }

        [Fact]
        public void WheelZoomsOnlyOverTheVisibleCanvas()
        {
            using (var f = new MapForm(Exe.Picture(3000, 2000), false))
            {
                f.Show();
                // Zoom index 5 shows the picture at full size, as the size check below confirms:
                // 3000×2000 pixels.
                f.SetZoomIndex(5);
                Application.DoEvents();
                // The wheel message as Windows sends it: screen coordinates, one notch forward.
                var filter = (IMessageFilter)typeof(MapForm).GetField("wheelFilter", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                Func<Point, bool> wheel = at =>
                {
                    // lParam packs the screen point with y in the high 16 bits and x in the low 16
                    // bits.
                    Message m = Message.Create(f.Handle, 0x020A, (IntPtr)(120 << 16), (IntPtr)((at.Y << 16) | at.X));
                    return filter.PreFilterMessage(ref m);
                };
                MapCanvas canvas = Exe.All(f).OfType<MapCanvas>().Single();
                // The canvas runs on under the right panel, which takes the wheel there.
                Assert.False(wheel(f.PointToScreen(new Point(f.ClientSize.Width - 20, 300))));
                Assert.Equal(new Size(3000, 2000), canvas.Size);
                Assert.True(wheel(canvas.Parent.PointToScreen(new Point(100, 100))));
                // One notch forward scales by 1.25: 3000 × 1.25 = 3750 and 2000 × 1.25 = 2500.
                Assert.Equal(new Size(3750, 2500), canvas.Size);
            }
        }
    }
}
