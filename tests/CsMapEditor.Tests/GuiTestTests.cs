using System.IO;
using System.Text;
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
            Assert.Equal(0, Exe.Run("--guitest", Exe.Picture(1000, 700), dir));
            string log = File.ReadAllText(Path.Combine(dir, "guitest.log"), Encoding.UTF8);
            Assert.Contains("6d) ", log);
            Assert.EndsWith("结果：PASS", log.TrimEnd());
        }
    }
}
