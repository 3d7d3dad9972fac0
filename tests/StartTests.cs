/*
 * Checks the login page on a fresh start: what saved settings fill in, and how a login that cannot
 * go ahead is reported. Each test starts from an empty settings folder and opens its own form.
 */
using System.Windows.Forms;
using Xunit;

namespace UnitAgent.Tests
{
    public class StartTests
    {
        public StartTests() { Ui.FreshSettings(); }

        [Fact]
        public void Start_ShowsLoginPageWithSavedSettings()
        {
            Conf.Set("host", "http://127.0.0.1:8000");
            Conf.Set("user", "agent1");
            using (MainForm f = Ui.Open())
            {
                Assert.True(Ui.Get<Panel>(f, "pgLogin").Visible);
                Assert.False(Ui.Get<Panel>(f, "pgMain").Visible);
                // The saved host and user fill their boxes, but with no saved password the box
                // stays empty and remember is off.
                Assert.Equal("http://127.0.0.1:8000", Ui.Get<TextBox>(f, "txHost").Text);
                Assert.Equal("agent1", Ui.Get<TextBox>(f, "txUser").Text);
                Assert.Equal("", Ui.Get<TextBox>(f, "txPwd").Text);
                Assert.False(Ui.Get<CheckBox>(f, "ckRemember").Checked);
            }
            Conf.Set("pwd", "secret");
            using (MainForm f = Ui.Open())
            {
                // A saved password both fills the box and ticks remember.
                Assert.Equal("secret", Ui.Get<TextBox>(f, "txPwd").Text);
                Assert.True(Ui.Get<CheckBox>(f, "ckRemember").Checked);
            }
        }

        [Fact]
        public void Login_EmptyFieldOrNoServer_StaysOnLoginPageWithMessage()
        {
            using (MainForm f = Ui.Open())
            {
                // Nothing listens on this port, and the password is left empty, so the check of
                // the fields fails before any connection is tried.
                Ui.Get<TextBox>(f, "txHost").Text = "127.0.0.1:" + Ui.FreePort();
                Ui.Get<TextBox>(f, "txUser").Text = "agent1";
                Ui.Call(f, "DoLogin");
                Assert.Equal("请填写服务器地址、账号和密码", Ui.Get<Label>(f, "lbMsg").Text);

                Ui.Get<TextBox>(f, "txPwd").Text = "pw";
                Ui.Call(f, "DoLogin");
                // Once every field is filled, the connection fails and the label shows exactly the
                // error that Api recorded.
                string err = Ui.Get<Api>(f, "api").LastError;
                Assert.StartsWith("无法连接服务器：", err);
                Assert.Equal(err, Ui.Get<Label>(f, "lbMsg").Text);
                Assert.True(Ui.Get<Panel>(f, "pgLogin").Visible);
            }
        }
    }
}
