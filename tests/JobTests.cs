/*
 * Drives the real MainForm through each agent job against a stub server that every test starts for
 * itself, and checks what a user would see. Helpers fill and submit the login page and read grid
 * cells, stat cards and labels through the private fields that Ui reaches by reflection. They find
 * buttons by their text anywhere in the control tree. A step that opens a modal dialog is handled
 * by a timer armed before it, and a context menu by reading Mono's internal ToolStrip list. Fill
 * builds the form lazily and Dispose closes it before stopping the stub.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace UnitAgent.Tests
{
    /// <summary>The jobs of ../shared/JOBS.md, each through the real MainForm against a fresh stub.</summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own server process,
        /// port and request log.
        /// </summary>
        readonly Stub stub = new Stub();
        /// <summary>
        /// Stays null until Fill opens the form; a test that disposes the form mid-way must reset
        /// this to null so the next Fill opens a fresh one.
        /// </summary>
        MainForm f;

        /// <summary>
        /// Settings start empty for each test, so nothing saved by an earlier test leaks into this
        /// one.
        /// </summary>
        public JobTests() { Ui.FreshSettings(); }

        /// <summary>
        /// The form goes first, so no refresh it fires can reach a server that is already gone.
        /// </summary>
        public void Dispose()
        {
            if (f != null) f.Dispose();
            stub.Dispose();
        }

        void Fill(string pwd = "pass1", bool remember = false)
        {
            f = f ?? Ui.Open();
            Ui.Get<TextBox>(f, "txHost").Text = "127.0.0.1:" + stub.Port;
            Ui.Get<TextBox>(f, "txUser").Text = "agent1";
            Ui.Get<TextBox>(f, "txPwd").Text = pwd;
            Ui.Get<CheckBox>(f, "ckRemember").Checked = remember;
        }

        void LogIn(bool remember = false)
        {
            Fill(remember: remember);
            // DoEvents lets the updates queued by the click run before the test reads the UI.
            Ui.Get<FlatBtn>(f, "btLogin").PerformClick();
            Application.DoEvents();
        }

        /// <summary>
        /// Both panels are checked, because seeing the main page alone would not prove the login
        /// page was hidden.
        /// </summary>
        bool OnMain { get { return Ui.Get<Panel>(f, "pgMain").Visible && !Ui.Get<Panel>(f, "pgLogin").Visible; } }
        string Msg { get { return Ui.Get<Label>(f, "lbMsg").Text; } }
        DataGridView Grid { get { return Ui.Get<DataGridView>(f, "grid"); } }
        string[] Cards { get { return Grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["card"].Value).ToArray(); } }
        /// <summary>
        /// First throws if no row shows the card, so a missing card fails the test at once.
        /// </summary>
        DataGridViewRow Row(string card) { return Grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["card"].Value == card); }
        string Cell(string card, string col) { return (string)Row(card).Cells[col].Value; }
        /// <summary>
        /// The order is total, active, bound, banned, today; for example "4 2 2 1 1" reads 4 cards,
        /// 2 active, 2 bound, 1 banned, 1 today.
        /// </summary>
        string Stats { get { return string.Join(" ", new[] { "cTotal", "cActive", "cBound", "cBanned", "cToday" }.Select(n => Ui.Get<StatCard>(f, n).Num)); } }
        /// <summary>
        /// Takes the first match in depth-first order, so button texts must be unique within the
        /// form.
        /// </summary>
        FlatBtn Button(string text) { return All(f).OfType<FlatBtn>().First(b => b.Text == text); }

        /// <summary>
        /// Yields each control before its own children, walking the whole tree below c.
        /// </summary>
        static IEnumerable<Control> All(Control c)
        {
            foreach (Control k in c.Controls) { yield return k; foreach (Control g in All(k)) yield return g; }
        }

        /// <summary>Passes an Enter key to the control as Mono's message loop does.</summary>
        static void PressEnter(Control c)
        {
            Message m = Message.Create(c.Handle, 0x100 /* WM_KEYDOWN */, (IntPtr)Keys.Return, IntPtr.Zero);
            // PreProcessMessage gives the form's key handling the first chance, as the message
            // loop would; only when nothing takes the key does it reach the control's own window
            // procedure.
            if (!c.PreProcessMessage(ref m)) c.WindowTarget.OnMessage(ref m);
            Application.DoEvents();
        }

        /// <summary>Lets a modal dialog that the next step opens be handled by <paramref name="act"/>.</summary>
        static void WhenDialog(Action<Form> act)
        {
            // A Forms timer ticks on the UI thread, so it keeps firing inside the modal loop of
            // the dialog that blocks the next step; it polls every 50 ms.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 50 };
            t.Tick += (s, e) =>
            {
                // Any visible form other than MainForm is taken as the dialog.
                Form d = Application.OpenForms.Cast<Form>().FirstOrDefault(x => !(x is MainForm) && x.Visible);
                if (d == null) return;
                // The timer stops before act runs, so the handler fires once even if act leaves
                // the dialog open for another tick.
                t.Stop();
                act(d);
            };
            t.Start();
        }

        /// <summary>Clicks the row's 操作 cell and returns the menu that it shows.</summary>
        ToolStripItemCollection OpMenu(string card)
        {
            // Invokes the grid's private click handler with a cell in the op column of the card's
            // row, as a click on that cell would.
            Ui.Call(f, "GridClick", Grid, new DataGridViewCellEventArgs(Grid.Columns["op"].Index, Row(card).Index));
            // Mono keeps every ToolStrip it creates in ToolStripManager.toolstrips.
            IList all = (IList)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // The list holds weak references to menus from earlier clicks too, so the last visible
            // one is taken as the menu just shown.
            ContextMenuStrip m = all.Cast<WeakReference>().Select(w => w.Target).OfType<ContextMenuStrip>().Last(x => x.Visible);
            return m.Items;
        }

        [Fact]
        public void LogIn_RefusedThenAccepted_SavesSettings()
        {
            Fill("wrong");
            // Enter in the password box submits the login, and the wrong password keeps the form
            // on the login page.
            PressEnter(Ui.Get<TextBox>(f, "txPwd"));
            Assert.Equal("账号或密码错误", Msg);
            Assert.False(OnMain);

            LogIn();
            Assert.True(OnMain);
            Assert.Equal("代理 · 华东代理", Ui.Get<Label>(f, "lbWho").Text);
            Assert.Equal(stub.Url, Conf.Get("host", null));
            Assert.Equal("agent1", Conf.Get("user", null));
            // Without remember the password is saved as an empty string rather than left unset.
            Assert.Equal("", Conf.Get("pwd", null));

            // The form is closed and f cleared, so LogIn opens a fresh form to try remember.
            f.Dispose();
            f = null;
            LogIn(remember: true);
            Assert.Equal("pass1", Conf.Get("pwd", null));
        }

        [Fact]
        public void StatsAndCards_ShowTheAgentsOwn_AndSearchNarrows()
        {
            LogIn();
            // Before any change the agent's four cards give 2 active, 2 bound, 1 banned and 1
            // today.
            Assert.Equal("4 2 2 1 1", Stats);
            Assert.Equal(new[] { "UA-7F3K-9Q2M", "UA-2B8N-5X1C", "UA-4H6P-3W7D", "UA-9J1L-8V4E" }, Cards);
            // The op text follows the card's state: a bound, active card offers unbind and ban,
            // and an unbound card offers only ban.
            Assert.Equal(new[] { "正常", "30.0 天", "DESKTOP-A1", "老客户", "解绑  |  封禁" }, new[] { "state", "left", "device", "note", "op" }.Select(c => Cell("UA-7F3K-9Q2M", c)));
            Assert.Equal(new[] { "正常", "12.5 天", "未绑定", "封禁" }, new[] { "state", "left", "device", "op" }.Select(c => Cell("UA-2B8N-5X1C", c)));
            Assert.Equal(new[] { "已封禁", "解绑  |  解封" }, new[] { "state", "op" }.Select(c => Cell("UA-4H6P-3W7D", c)));
            // An expired card shows "-" rather than a negative time left.
            Assert.Equal(new[] { "已过期", "-" }, new[] { "state", "left" }.Select(c => Cell("UA-9J1L-8V4E", c)));
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d$", Cell("UA-9J1L-8V4E", "expire"));
            Assert.Matches(@"^4 张 · \d\d:\d\d:\d\d$", Ui.Get<Label>(f, "lbStatus").Text);

            TextBox q = Ui.Get<TextBox>(f, "txSearch");
            // The only Label inside the search box is the placeholder that Ext.SetPlaceholder
            // adds.
            Label hint = q.Controls.OfType<Label>().Single();
            Assert.True(hint.Visible);
            Assert.Equal("", q.Text);
            q.Focus();
            Application.DoEvents();
            // Focus alone hides the hint while the text is still empty.
            Assert.False(hint.Visible);
            q.Text = "LAPTOP";
            // Enter in the search box runs the search, and the status line then counts only the
            // matching cards.
            PressEnter(q);
            Assert.Equal(new[] { "UA-4H6P-3W7D" }, Cards);
            Assert.Matches(@"^1 张 · ", Ui.Get<Label>(f, "lbStatus").Text);

            q.Text = "试用";
            // The search button does the same as Enter.
            Button("搜索").PerformClick();
            Assert.Equal(new[] { "UA-9J1L-8V4E" }, Cards);
        }

        [Fact]
        public void Refresh_ButtonAndTimer_ReloadStatsAndCards()
        {
            LogIn();
            // A second session on the same stub changes cards behind the form's back, so only a
            // reload can show the change.
            Api other = new Api { Base = stub.Url };
            other.Token = Api.S(other.Post("/agent/api/login", new Dictionary<string, object> { { "user", "agent1" }, { "pwd", "pass1" } }), "token");

            other.Post("/agent/api/ban", new Dictionary<string, object> { { "card", "UA-2B8N-5X1C" }, { "reason", "x" } });
            Button("刷新").PerformClick();
            Assert.Equal("已封禁", Cell("UA-2B8N-5X1C", "state"));
            // The ban moves one card from active to banned: 2 → 1 and 1 → 2 give "4 1 2 2 1".
            Assert.Equal("4 1 2 2 1", Stats);

            System.Windows.Forms.Timer timer = Ui.Get<System.Windows.Forms.Timer>(f, "autoTimer");
            Assert.True(timer.Enabled);
            Assert.Equal(60000, timer.Interval);
            other.Post("/agent/api/unbind", new Dictionary<string, object> { { "card", "UA-7F3K-9Q2M" } });
            // OnTick is invoked by reflection so the test does not wait out the 60-second
            // interval.
            typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(timer, new object[] { EventArgs.Empty });
            Assert.Equal("未绑定", Cell("UA-7F3K-9Q2M", "device"));
            // The unbind drops the bound count from 2 to 1, giving "4 1 1 2 1".
            Assert.Equal("4 1 1 2 1", Stats);
        }

        [Fact]
        public void CardActions_FromTheOpMenu_UnbindBanUnban()
        {
            LogIn();
            ToolStripItemCollection menu = OpMenu("UA-7F3K-9Q2M");
            Assert.Equal(new[] { "解绑设备（该卡可换电脑登录）", "封禁卡密…" }, menu.Cast<ToolStripItem>().Select(i => i.Text));
            // Unbinding runs without any confirm dialog; only the bound count falls, 2 → 1.
            menu[0].PerformClick();
            Application.DoEvents();
            Assert.Equal("未绑定", Cell("UA-7F3K-9Q2M", "device"));
            Assert.Equal("4 2 1 1 1", Stats);

            // For an unbound card the first menu item is ban, which asks for a reason; cancelling
            // it must leave the card unchanged.
            WhenDialog(d => All(d).OfType<FlatBtn>().First(b => b.Text == "取消").PerformClick());
            OpMenu("UA-2B8N-5X1C")[0].PerformClick();
            Assert.Equal("正常", Cell("UA-2B8N-5X1C", "state"));

            WhenDialog(d =>
            {
                All(d).OfType<TextBox>().Single().Text = "违规";
                All(d).OfType<FlatBtn>().First(b => b.Text == "确定").PerformClick();
            });
            // With a reason entered and confirmed, the card is banned: active falls 2 → 1 and
            // banned rises 1 → 2.
            OpMenu("UA-2B8N-5X1C")[0].PerformClick();
            Application.DoEvents();
            Assert.Equal("已封禁", Cell("UA-2B8N-5X1C", "state"));
            Assert.Equal("4 1 1 2 1", Stats);

            menu = OpMenu("UA-2B8N-5X1C");
            // A banned, unbound card offers only unban.
            Assert.Equal(new[] { "解封卡密" }, menu.Cast<ToolStripItem>().Select(i => i.Text));
            menu[0].PerformClick();
            Application.DoEvents();
            Assert.Equal("正常", Cell("UA-2B8N-5X1C", "state"));
            Assert.Equal("4 2 1 1 1", Stats);
        }

        [Fact]
        public void CardAction_Refused_ShowsServersMsgAndChangesNothing()
        {
            LogIn();
            string shown = null;
            // The message box text is read from the dialog's private msgbox_text field before the
            // dialog is closed.
            WhenDialog(d => { shown = Ui.Get<string>(d, "msgbox_text"); d.Close(); });
            // DoAct is called directly, since no row of this agent's grid shows the other agent's
            // card.
            Ui.Call(f, "DoAct", "ban", "UB-3C5D-7E9F", "x"); // another agent's card
            Assert.Equal("卡密不存在或不属于该代理", shown);
            Assert.True(OnMain);
            // A refused action leaves the stats unchanged.
            Assert.Equal("4 2 2 1 1", Stats);
        }

        [Fact]
        public void SessionExpiry_ReturnsToLoginPage()
        {
            LogIn();
            stub.Dispose();
            // The restarted server keeps the same port, so the form's next request reaches it with
            // a token it does not know.
            stub.Start(); // a new server process knows no token
            Button("刷新").PerformClick();
            Assert.False(OnMain);
            Assert.Equal("登录已过期，请重新登录", Msg);
        }

        [Fact]
        public void LogOut_ShowsLoginPageAndStopsTimer()
        {
            LogIn();
            Button("退出登录").PerformClick();
            Application.DoEvents();
            Assert.False(OnMain);
            // Logging out clears the token and stops the timer, so no auto refresh runs on the
            // login page.
            Assert.Null(Ui.Get<Api>(f, "api").Token);
            Assert.False(Ui.Get<System.Windows.Forms.Timer>(f, "autoTimer").Enabled);
        }

        [Fact]
        public void AutoLogIn_LogsInWhenShownAndLoadsCards()
        {
            Conf.Set("host", stub.Url);
            Conf.Set("user", "agent1");
            Conf.Set("pwd", "pass1");
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UnitAgent.exe");
            // The app runs in its own process, so the /auto start goes through Main just as a user
            // would start it.
            ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + exe + "\" /auto") { UseShellExecute = false };
            // The child reads the same fresh settings folder that Conf.Set wrote to above.
            si.EnvironmentVariables["XDG_CONFIG_HOME"] = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            using (Process p = Process.Start(si))
            {
                // Waits at most 300 × 100 ms = 30 s for the cards request to show up in the stub's
                // log.
                for (int i = 0; i < 300 && !stub.Logged("/agent/api/cards"); i++) Thread.Sleep(100);
                // The app does not exit by itself, so it is killed once the check is done or the
                // wait runs out.
                p.Kill();
            }
            Assert.True(stub.Logged("/agent/api/login"));
            Assert.True(stub.Logged("/agent/api/cards"));
        }
    }
}
