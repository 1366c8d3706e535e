/*
 * Runs the built program with its licence flags against the local StandIn server, which refuses
 * every login, and checks exit codes and the log files written beside the program. Exit code 2
 * means a failed licence job, 0 a plain info report and 3 a blocked gate. The last test drives
 * LoginForm in-process and checks the message it shows and that it stays open.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace CsMapEditor.Tests
{
    /// <summary>The licence jobs, against the stand-in that always refuses.</summary>
    [Collection("OneAtATime")]
    public class AuthTests : IClassFixture<StandIn>
    {
        [Fact]
        public void AuthLoginAgainstTheStandInIsRefused()
        {
            // The arguments are user, password, server URL and secret.
            Assert.Equal(2, Exe.Run("--authlogin", "someone", "pw", StandIn.Url, "secret"));
            string log = Exe.Log("authlogin.log");
            Assert.StartsWith("FAIL", log);
            Assert.Contains(StandIn.Refusal, log);
            // The log includes the machine code sent, lowercase hex as KmAuth produces it.
            Assert.Matches("machine=[0-9a-f]+", log);
        }

        [Fact]
        public void AuthLoginWithNothingListeningGivesTheConnectionReason()
        {
            // FreePort returns a port that is no longer listening, so the connection fails and the
            // reason has the "cannot connect" prefix.
            string url = "http://127.0.0.1:" + Exe.FreePort() + "/";
            Assert.Equal(2, Exe.Run("--authlogin", "someone", "pw", url, "secret"));
            Assert.Contains("无法连接授权服务器：", Exe.Log("authlogin.log"));
        }

        [Fact]
        public void AuthCheckWithNobodyLoggedInFails()
        {
            // The shared program folder is expected to hold no valid token, so the check fails
            // before or at the server.
            Assert.Equal(2, Exe.Run("--authcheck", StandIn.Url, "secret"));
            Assert.StartsWith("FAIL", Exe.Log("authcheck.log"));
        }

        [Fact]
        public void AuthInfoSaysNotLicensed()
        {
            Assert.Equal(0, Exe.Run("--authinfo"));
            Assert.StartsWith("licensed=False", Exe.Log("authinfo.log"));
        }

        [Fact]
        public void AuthGateBlocks()
        {
            Assert.Equal(3, Exe.Run("--authgate"));
            Assert.StartsWith("BLOCK", Exe.Log("authgate.log"));
        }

        [Fact]
        public void AMadeUpTicketLicensesNothing()
        {
            // The one-click ticket flag, as Program.Main reads it.
            string flag = Regex.Match(File.ReadAllText(Path.Combine(Exe.Root, "src", "Program.cs")),
                "\"(--[a-z]+-ticket)\"").Groups[1].Value;
            // One run applies the ticket and then writes the info log, so that log reports the
            // state right after the ticket.
            Assert.Equal(0, Exe.Run(flag, "made-up-ticket", "--authinfo"));
            Assert.StartsWith("licensed=False", Exe.Log("authinfo.log"));
        }

        [Fact]
        public void LoginFormShowsWhyAndStaysOpen()
        {
            // In this process KmAuth reads kmauth.ini from the test runner's own folder; Server is
            // then pointed at StandIn.
            KmAuth.Load();
            KmAuth.Server = StandIn.Url;
            using (var f = new LoginForm())
            {
                f.Show();
                Button ok = Exe.All(f).OfType<Button>().First(b => b.Text == "登录");
                ok.PerformClick();
                // With both boxes empty, the form reports the missing input without sending a
                // request.
                Assert.Contains(Exe.All(f).OfType<Label>(), l => l.Text == "请填写论坛账号和密码");

                TextBox[] boxes = Exe.All(f).OfType<TextBox>().ToArray();
                boxes[0].Text = "someone";
                boxes[1].Text = "pw";
                ok.PerformClick();
                Assert.Contains(Exe.All(f).OfType<Label>(), l => l.Text == StandIn.Refusal);
                // A refused login must not close the dialog or set a result.
                Assert.True(f.Visible);
                Assert.Equal(DialogResult.None, f.DialogResult);
            }
        }
    }
}
