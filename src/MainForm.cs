/*
 * Runs a card-management console as a window with two full-size pages, a login page and a main
 * page, and swaps between them by visibility. Login posts the credentials through the shared Api
 * object and stores the returned token on it. It saves host, user and an optional password through
 * Conf, then shows the main page and loads data. The main page shows five counters from a stats
 * request and a grid of up to 500 cards; each grid row keeps its source dictionary so the
 * operation column can build an unbind, ban or unban menu. Every action posts the card and then
 * reloads both views, and an "AUTH" code from the cards or action requests sends the user back to
 * the login page.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace UnitAgent
{
    class MainForm : Form
    {
        /// <summary>
        /// Server base used when Conf has no saved "host" value.
        /// </summary>
        const string DEF_HOST = "http://203.0.113.10:8000";
        /// <summary>
        /// The one Api instance behind every request: DoLogin sets its Base and Token, and the
        /// logout button only clears Token.
        /// </summary>
        Api api = new Api();

        // 登录页
        Panel pgLogin;
        TextBox txHost, txUser, txPwd;
        CheckBox ckRemember;
        Label lbMsg;
        FlatBtn btLogin;

        // 主页
        Panel pgMain;
        Label lbWho;
        DataGridView grid;
        TextBox txSearch;
        StatCard cTotal, cActive, cBound, cBanned, cToday;
        Label lbStatus;
        /// <summary>
        /// Reloads every 60000 ms; ShowPage starts it for the main page and stops it for the login
        /// page.
        /// </summary>
        Timer autoTimer;
        /// <summary>
        /// Card dictionaries from the last successful cards request; LoadCards clears it only after
        /// an ok response, so a failed load keeps the previous rows on screen.
        /// </summary>
        List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();

        public MainForm()
        {
            Text = "UNIT · 代理后台";
            ClientSize = new Size(1120, 720);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;
            MinimumSize = new Size(880, 560);
            DoubleBuffered = true;
            try { Icon = null; } catch { }

            // Both pages must be built before the lines below, because txHost, txUser, txPwd,
            // ckRemember and autoTimer only exist after these calls.
            BuildLogin();
            BuildMain();

            autoTimer = new Timer();
            autoTimer.Interval = 60000;
            // Timer reloads stats and cards only while the main page is visible.
            autoTimer.Tick += (s, e) => { if (pgMain.Visible) LoadAll(false); };

            txHost.Text = Conf.Get("host", DEF_HOST);
            txUser.Text = Conf.Get("user", "");
            string pwd = Conf.Get("pwd", "");
            // A remembered password also ticks the checkbox, so the next successful login keeps
            // saving it.
            if (pwd != "") { txPwd.Text = pwd; ckRemember.Checked = true; }

            // Start on the login page; this also stops the timer and makes the login button the
            // accept button.
            ShowPage(false);

            // 开机自启：直接带参数启动并等服务器就绪后登录
            bool auto = false;
            // Either "/auto" or "-auto" anywhere in the arguments turns on automatic login.
            foreach (string a in Environment.GetCommandLineArgs()) if (a == "/auto" || a == "-auto") auto = true;
            if (auto)
            {
                // Login waits for Shown so the window is on screen before the blocking request,
                // and it only runs when host, user and a remembered password are all filled in.
                Shown += (s, e) =>
                {
                    if (txHost.Text.Trim() != "" && txUser.Text.Trim() != "" && txPwd.Text != "") DoLogin();
                };
            }
        }

        // ===== 登录页 =====
        void BuildLogin()
        {
            // The login card is a fixed 400x420 panel kept centered, 20 px above the middle; for a
            // 1120x720 client it lands at (360, 130).
            pgLogin = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
            Panel card = new Panel { BackColor = Theme.Card, Size = new Size(400, 420), Location = new Point(0, 0) };
            card.Paint += (s, e) =>
            {
                // Border is drawn at Width-1 and Height-1 so the right and bottom edges of the
                // rounded outline stay inside the panel.
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (Pen p = new Pen(Theme.Border))
                using (System.Drawing.Drawing2D.GraphicsPath gp = FlatBtn.Round(new Rectangle(0, 0, card.Width - 1, card.Height - 1), 16))
                    e.Graphics.DrawPath(p, gp);
                using (SolidBrush b = new SolidBrush(Theme.Accent)) e.Graphics.FillEllipse(b, 26, 30, 9, 9);
            };
            card.Resize += (s, e) => card.Location = new Point((pgLogin.ClientSize.Width - card.Width) / 2, (pgLogin.ClientSize.Height - card.Height) / 2 - 20);
            // Both Resize handlers use the same formula, so the card recenters whether the page or
            // the card changes size.
            pgLogin.Resize += (s, e) => card.Location = new Point((pgLogin.ClientSize.Width - card.Width) / 2, (pgLogin.ClientSize.Height - card.Height) / 2 - 20);

            card.Controls.Add(new Label { Text = "UNIT · 代理后台", Font = Theme.TitleFont, ForeColor = Theme.Text, AutoSize = true, Location = new Point(44, 22) });
            card.Controls.Add(new Label { Text = "代理商登录", ForeColor = Theme.TextDim, AutoSize = true, Location = new Point(46, 56) });

            // Each field uses 74 px: a caption at y and the box at y+22. After two steps y is 240,
            // so the checkbox, button and message sit at 298, 326 and 372, which fits inside the
            // 420 px card.
            int y = 92;
            card.Controls.Add(Lbl("服务器地址", 46, y)); txHost = Inp(46, y + 22, 308); card.Controls.Add(txHost); y += 74;
            card.Controls.Add(Lbl("代理账号", 46, y)); txUser = Inp(46, y + 22, 308); card.Controls.Add(txUser); y += 74;
            card.Controls.Add(Lbl("登录密码", 46, y)); txPwd = Inp(46, y + 22, 308); txPwd.UseSystemPasswordChar = true; card.Controls.Add(txPwd);
            // Enter in the password box starts a login directly.
            txPwd.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) DoLogin(); };

            ckRemember = new CheckBox { Text = "记住密码", ForeColor = Theme.TextMuted, Location = new Point(46, y + 58), AutoSize = true, FlatStyle = FlatStyle.Flat };
            card.Controls.Add(ckRemember);

            btLogin = new FlatBtn { Text = "登 录", Size = new Size(308, 40), Location = new Point(46, y + 86), Fill = Theme.Accent, FillHover = Theme.AccentAlt, Line = Theme.Accent, TextCol = Color.White, Font = Theme.BoldFont };
            btLogin.Click += (s, e) => DoLogin();
            card.Controls.Add(btLogin);
            // ShowPage clears AcceptButton on the main page, so Enter in the search box never
            // triggers a login.
            AcceptButton = btLogin;

            // Also reused from the main page to show the session-expired text after
            // ShowPage(false).
            lbMsg = new Label { ForeColor = Color.FromArgb(255, 128, 128), Location = new Point(46, y + 132), Size = new Size(308, 34), Text = "" };
            card.Controls.Add(lbMsg);

            pgLogin.Controls.Add(card);
            Controls.Add(pgLogin);
        }

        /// <summary>
        /// Muted caption label at a fixed position.
        /// </summary>
        static Label Lbl(string t, int x, int y)
        {
            return new Label { Text = t, ForeColor = Theme.TextMuted, AutoSize = true, Location = new Point(x, y) };
        }
        /// <summary>
        /// Dark single-line box used by the login fields and the search box.
        /// </summary>
        static TextBox Inp(int x, int y, int w)
        {
            return new TextBox { Location = new Point(x, y), Width = w, BackColor = Color.FromArgb(18, 14, 14), ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = Theme.BodyFont };
        }

        // ===== 主页 =====
        Panel _statPanel;
        /// <summary>
        /// Kept for LayoutCards, which places the counters outside the panel's own Resize handler.
        /// </summary>
        StatCard[] _statCards;

        /// <summary>
        /// Builds the main page as four stacked bands: header, counters, toolbar and grid. They are
        /// placed in a TableLayoutPanel at the end of this method.
        /// </summary>
        void BuildMain()
        {
            pgMain = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Visible = false };

            // 顶部栏
            Panel head = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Theme.Card };
            head.Paint += (s, e) =>
            {
                using (SolidBrush b = new SolidBrush(Theme.Accent)) e.Graphics.FillEllipse(b, 22, 26, 9, 9);
                using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, 0, head.Height - 1, head.Width, head.Height - 1);
            };
            head.Controls.Add(new Label { Text = "UNIT · 代理后台", Font = Theme.BoldFont, ForeColor = Theme.Text, AutoSize = true, Location = new Point(40, 20) });
            lbWho = new Label { Text = "代理", ForeColor = Theme.Success, AutoSize = true, Location = new Point(230, 23) };
            head.Controls.Add(lbWho);
            FlatBtn btOut = new FlatBtn { Text = "退出登录", Size = new Size(92, 32), Fill = Theme.Card2 };
            // Logout only drops the token and switches page; no request is sent.
            btOut.Click += (s, e) => { api.Token = null; ShowPage(false); };
            head.Controls.Add(btOut);
            // Keeps the logout button 108 px from the header's right edge.
            head.Resize += (s, e) => btOut.Location = new Point(head.Width - 108, 15);
            head.Controls.Add(btOut);
            pgMain.Controls.Add(head);

            // 统计条
            Panel statPanel = new Panel { Dock = DockStyle.Top, Height = 90, BackColor = Theme.Background, Padding = new Padding(16, 10, 16, 0) };
            cTotal = new StatCard { Label = "我的卡密", NumColor = Theme.Accent };
            cActive = new StatCard { Label = "正常", NumColor = Theme.Success };
            cBound = new StatCard { Label = "已绑定设备", NumColor = Theme.Text };
            cBanned = new StatCard { Label = "已封禁", NumColor = Theme.Warning };
            cToday = new StatCard { Label = "今日激活", NumColor = Theme.Text };
            StatCard[] cards = new[] { cTotal, cActive, cBound, cBanned, cToday };
            foreach (var c in cards) statPanel.Controls.Add(c);
            // 布局：用固定 16px margin，剩余空间均分
            statPanel.Resize += (s, e) =>
            {
                // Cards share the width left after the 16 px margins and 12 px gaps. At a width of
                // 1120, total is 1120-32-48=1040 and w is 208, giving x positions 16, 236, 456,
                // 676 and 896. Pixels lost to integer division stay on the right.
                int margin = 16;
                int gap = 12;
                int total = statPanel.ClientSize.Width - margin * 2 - gap * (cards.Length - 1);
                int w = total / cards.Length;
                for (int i = 0; i < cards.Length; i++)
                {
                    cards[i].Width = w;
                    cards[i].Location = new Point(margin + i * (w + gap), 10);
                }
            };
            pgMain.Controls.Add(statPanel);

            // 工具条
            Panel bar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Theme.Background, Padding = new Padding(16, 8, 16, 8) };
            txSearch = Inp(16, 12, 260);
            Ext.SetPlaceholder(txSearch, "搜索卡密 / 设备 / 备注…");
            // Enter or the search button reloads only the card list; the refresh button reloads
            // the counters too.
            txSearch.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) LoadCards(); };
            bar.Controls.Add(txSearch);
            FlatBtn btQ = new FlatBtn { Text = "搜索", Size = new Size(72, 32), Location = new Point(288, 11) };
            btQ.Click += (s, e) => LoadCards(); bar.Controls.Add(btQ);
            FlatBtn btR = new FlatBtn { Text = "刷新", Size = new Size(72, 32), Location = new Point(366, 11) };
            btR.Click += (s, e) => LoadAll(true); bar.Controls.Add(btR);
            lbStatus = new Label { ForeColor = Theme.TextDim, AutoSize = true, Location = new Point(452, 18) };
            bar.Controls.Add(lbStatus);
            pgMain.Controls.Add(bar);

            // 卡密列表
            grid = new DataGridView();
            // Read-only grid with single full-row selection and no user-added rows; columns fill
            // the available width.
            grid.Dock = DockStyle.Fill;
            grid.BackgroundColor = Theme.Card;
            grid.BorderStyle = BorderStyle.None;
            grid.GridColor = Color.FromArgb(38, 28, 28);
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.ReadOnly = true;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = 36;
            grid.EnableHeadersVisualStyles = false;
            grid.Font = Theme.BodyFont;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(30, 23, 23);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.TextDim;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(30, 23, 23);
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei UI", 8.5f);
            grid.DefaultCellStyle.BackColor = Theme.Card;
            grid.DefaultCellStyle.ForeColor = Theme.Text;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(52, 30, 30);
            grid.DefaultCellStyle.SelectionForeColor = Theme.Text;
            grid.DefaultCellStyle.Padding = new Padding(6, 0, 0, 0);
            grid.RowTemplate.Height = 34;
            // CellFormatting fixes the op column's text color, and CellContentClick opens the
            // action menu.
            grid.CellFormatting += GridFormat;
            grid.CellContentClick += GridClick;

            // Render and GridClick address cells by these Names ("card", "state", "device", "op"),
            // so renaming a column breaks those lookups.
            AddCol("card", "卡密", 190);
            AddCol("state", "状态", 80);
            AddCol("expire", "到期时间", 130);
            AddCol("left", "剩余", 70);
            AddCol("device", "绑定设备", 150);
            AddCol("note", "备注", 110);
            // With UseColumnTextForButtonValue off, each row's button shows its own value, the
            // OpText string placed in that row.
            DataGridViewButtonColumn bc = new DataGridViewButtonColumn
            {
                Name = "op", HeaderText = "操作", UseColumnTextForButtonValue = false,
                FlatStyle = FlatStyle.Flat, Width = 190
            };
            bc.DefaultCellStyle.BackColor = Theme.Card2;
            bc.DefaultCellStyle.ForeColor = Theme.Text;
            bc.DefaultCellStyle.SelectionBackColor = Color.FromArgb(52, 30, 30);
            grid.Columns.Add(bc);

            // 用 Panel 包装 grid 加 padding
            Panel gp = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 0, 16, 16), BackColor = Theme.Background };
            gp.Controls.Add(grid);

            // 保存引用用于统计卡布局
            _statPanel = statPanel;
            _statCards = cards;
            // Inside the table the bands are docked to fill their cells, so their heights come
            // from the RowStyles below.
            statPanel.Dock = DockStyle.Fill;
            bar.Dock = DockStyle.Fill;
            head.Dock = DockStyle.Fill;

            // 用 TableLayoutPanel 做主布局容器
            TableLayoutPanel tl = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = Theme.Background,
                Margin = new Padding(0),
                Padding = new Padding(0),
            };
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The three fixed rows, 62, 90 and 56, match the band heights; the last percent row
            // gives the grid everything that is left.
            tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 62f));   // 顶部栏
            tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 90f));   // 统计条
            tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));   // 搜索栏
            tl.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));   // 卡密列表（填充剩余）
            tl.Controls.Add(head, 0, 0);
            tl.Controls.Add(statPanel, 0, 1);
            tl.Controls.Add(bar, 0, 2);
            tl.Controls.Add(gp, 0, 3);
            pgMain.Controls.Add(tl);

            Controls.Add(pgMain);
        }

        /// <summary>
        /// Uses the same width split as the counters' Resize handler. It returns early when each
        /// card would be under 40 px; at a width of 200, total is 120 and avgW is 24, so nothing
        /// moves.
        /// </summary>
        void LayoutCards()
        {
            if (_statPanel == null || _statCards == null || _statCards.Length == 0) return;
            int gap = 12;
            int padL = 16;
            int padR = 16;
            int total = _statPanel.ClientSize.Width - padL - padR - gap * (_statCards.Length - 1);
            int avgW = total / _statCards.Length;
            if (avgW < 40) return;
            for (int i = 0; i < _statCards.Length; i++)
            {
                _statCards[i].Width = avgW;
                _statCards[i].Location = new Point(padL + i * (avgW + gap), 10);
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Lays out the counters once the form is first displayed.
            LayoutCards();
        }

        void AddCol(string name, string head, int w)
        {
            // Columns cannot be sorted.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = head, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable });
        }

        /// <summary>
        /// The main page starts the timer, forces a layout so _statPanel has its current width, and
        /// then places the counters. The login page stops the timer.
        /// </summary>
        void ShowPage(bool main)
        {
            pgLogin.Visible = !main;
            pgMain.Visible = main;
            AcceptButton = main ? null : btLogin;
            if (main)
            {
                autoTimer.Start();
                pgMain.PerformLayout();
                LayoutCards();
            }
            else autoTimer.Stop();
        }

        // ===== 登录 =====
        void DoLogin()
        {
            // The request runs on the UI thread and blocks the window until Post returns. Host and
            // user are trimmed but the password is not.
            string host = txHost.Text.Trim();
            string user = txUser.Text.Trim();
            string pwd = txPwd.Text;
            if (host == "" || user == "" || pwd == "") { lbMsg.Text = "请填写服务器地址、账号和密码"; return; }
            if (!host.StartsWith("http")) host = "http://" + host;
            btLogin.Enabled = false;
            lbMsg.ForeColor = Theme.TextMuted;
            lbMsg.Text = "正在登录…";
            // Lets the disabled button and the status text repaint before the blocking Post.
            Application.DoEvents();
            api.Base = host;
            // Clears any earlier session token before the login request.
            api.Token = null;
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["user"] = user;
            body["pwd"] = pwd;
            Dictionary<string, object> r = api.Post("/agent/api/login", body);
            btLogin.Enabled = true;
            // A null response is a transport failure and shows LastError, or a fallback text; a
            // non-ok response shows the server's msg.
            if (r == null) { lbMsg.ForeColor = Color.FromArgb(255, 128, 128); lbMsg.Text = api.LastError ?? "网络错误"; return; }
            if (!Api.B(r, "ok")) { lbMsg.ForeColor = Color.FromArgb(255, 128, 128); lbMsg.Text = Api.S(r, "msg"); return; }
            api.Token = Api.S(r, "token");
            lbMsg.Text = "";
            // Header shows the returned name, or the user field when the name is empty.
            lbWho.Text = "代理 · " + (Api.S(r, "name") == "" ? Api.S(r, "user") : Api.S(r, "name"));
            Conf.Set("host", host);
            Conf.Set("user", user);
            // Unchecking the box saves an empty password, which clears the remembered one; on the
            // next start the box stays unchecked.
            Conf.Set("pwd", ckRemember.Checked ? pwd : "");
            ShowPage(true);
            LoadAll(true);
        }

        // ===== 数据 =====
        void LoadAll(bool showTip) { LoadStats(); LoadCards(showTip); }

        /// <summary>
        /// On failure it returns quietly and the counters keep their last values. The numbers are
        /// read from a nested "stats" dictionary and repainted after all five are set.
        /// </summary>
        void LoadStats()
        {
            Dictionary<string, object> r = api.Post("/agent/api/stats", null);
            if (r == null || !Api.B(r, "ok")) return;
            Dictionary<string, object> q = r.ContainsKey("stats") ? r["stats"] as Dictionary<string, object> : null;
            if (q == null) return;
            cTotal.Num = Api.I(q, "total").ToString();
            cActive.Num = Api.I(q, "active").ToString();
            cBound.Num = Api.I(q, "bound").ToString();
            cBanned.Num = Api.I(q, "banned").ToString();
            cToday.Num = Api.I(q, "today_login").ToString();
            foreach (var c in new[] { cTotal, cActive, cBound, cBanned, cToday }) c.Invalidate();
        }

        /// <summary>
        /// Sends the trimmed search text with a limit of 500. The "cards" value must be an
        /// ArrayList, and entries that are not dictionaries are skipped. On success the status
        /// shows the row count and the time of the load.
        /// </summary>
        void LoadCards(bool showTip = false)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["q"] = txSearch.Text.Trim();
            body["limit"] = 500;
            Dictionary<string, object> r = api.Post("/agent/api/cards", body);
            if (r == null) { lbStatus.Text = api.LastError ?? "加载失败"; return; }
            if (!Api.B(r, "ok"))
            {
                // An expired session returns to the login page and reports it through the login
                // message label.
                if (Api.S(r, "code") == "AUTH") { ShowPage(false); lbMsg.Text = "登录已过期，请重新登录"; return; }
                lbStatus.Text = Api.S(r, "msg"); return;
            }
            rows.Clear();
            ArrayList al = r.ContainsKey("cards") ? r["cards"] as ArrayList : null;
            if (al != null) foreach (object o in al) { Dictionary<string, object> d = o as Dictionary<string, object>; if (d != null) rows.Add(d); }
            Render();
            lbStatus.Text = string.Format("{0} 张 · {1}", rows.Count, DateTime.Now.ToString("HH:mm:ss"));
        }

        /// <summary>
        /// Rebuilds every grid row from rows. Banned wins over everything else, then left_days &gt;
        /// 0 means active, otherwise expired. For example, banned=0 and left_days=3.25 shows as
        /// active with "3.3 天", and left_days=0 shows as expired with "-".
        /// </summary>
        void Render()
        {
            grid.Rows.Clear();
            foreach (Dictionary<string, object> c in rows)
            {
                double left = Api.D(c, "left_days");
                bool b = Api.I(c, "banned") == 1;
                string st = b ? "已封禁" : (left > 0 ? "正常" : "已过期");
                string dev = Api.S(c, "device");
                // expire_at is cut to its first 16 characters, so a "yyyy-MM-dd HH:mm:ss" value is
                // shown without seconds.
                int i = grid.Rows.Add(new object[] {
                    Api.S(c, "card"), st,
                    Api.S(c, "expire_at").Length >= 16 ? Api.S(c, "expire_at").Substring(0, 16) : Api.S(c, "expire_at"),
                    left > 0 ? left.ToString("0.0") + " 天" : "-",
                    dev == "" ? "未绑定" : dev,
                    Api.S(c, "note"),
                    OpText(dev != "", b)
                });
                // GridClick reads the card's state from this Tag, not from the displayed text.
                grid.Rows[i].Tag = c;
                grid.Rows[i].Cells["card"].Style.Font = Theme.MonoFont;
                if (b) grid.Rows[i].Cells["state"].Style.ForeColor = Color.FromArgb(255, 123, 123);
                else if (left > 0) grid.Rows[i].Cells["state"].Style.ForeColor = Theme.Success;
                else grid.Rows[i].Cells["state"].Style.ForeColor = Theme.TextDim;
                if (dev == "") grid.Rows[i].Cells["device"].Style.ForeColor = Theme.TextDim;
            }
        }

        /// <summary>
        /// Builds the op button text. Unbind appears only when a device is bound, and exactly one
        /// of unban or ban always follows, so the result is never empty; a bound card that is not
        /// banned gives "解绑  |  封禁".
        /// </summary>
        static string OpText(bool bound, bool banned)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (bound) sb.Append("解绑");
            if (banned) { if (sb.Length > 0) sb.Append("  |  "); sb.Append("解封"); }
            else { if (sb.Length > 0) sb.Append("  |  "); sb.Append("封禁"); }
            return sb.ToString();
        }

        void GridFormat(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Keeps the op column's text color the same whether or not the row is selected.
            if (e.ColumnIndex >= 0 && grid.Columns[e.ColumnIndex].Name == "op")
            {
                e.CellStyle.ForeColor = Theme.Text;
                e.CellStyle.SelectionForeColor = Theme.Text;
            }
        }

        /// <summary>
        /// Only the newest action menu is kept; the previous one is disposed when a new one is
        /// built.
        /// </summary>
        ContextMenuStrip opMenu;

        void GridClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header clicks arrive with index -1 and are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (grid.Columns[e.ColumnIndex].Name != "op") return;
            DataGridViewRow row = grid.Rows[e.RowIndex];
            Dictionary<string, object> c = row.Tag as Dictionary<string, object>;
            if (c == null) return;
            string card = Api.S(c, "card");
            bool b = Api.I(c, "banned") == 1;
            bool bound = Api.S(c, "device") != "";
            // The menu items follow the same rules as OpText, using the row's Tag dictionary.
            ContextMenuStrip m = new ContextMenuStrip { BackColor = Theme.Card2, ForeColor = Theme.Text, Font = Theme.BodyFont };
            if (opMenu != null) opMenu.Dispose();
            opMenu = m;
            if (bound)
            {
                var mi = new ToolStripMenuItem("解绑设备（该卡可换电脑登录）"); mi.ForeColor = Theme.Text;
                mi.Click += (s, a) => DoAct("unbind", card, null); m.Items.Add(mi);
            }
            if (b)
            {
                var mi = new ToolStripMenuItem("解封卡密"); mi.ForeColor = Theme.Success;
                mi.Click += (s, a) => DoAct("unban", card, null); m.Items.Add(mi);
            }
            else
            {
                var mi = new ToolStripMenuItem("封禁卡密…"); mi.ForeColor = Color.FromArgb(255, 123, 123);
                mi.Click += (s, a) =>
                {
                    // Cancel returns null and aborts the ban; an empty reason that is confirmed
                    // still sends the ban.
                    string reason = Input("封禁原因", "例如：违规使用", "");
                    if (reason == null) return;
                    DoAct("ban", card, reason);
                }; m.Items.Add(mi);
            }
            if (m.Items.Count == 0) return;
            // The menu opens just under the clicked cell, in grid coordinates.
            Rectangle cell = grid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false);
            m.Show(grid, cell.Left, cell.Bottom);
        }

        /// <summary>
        /// The request path is built from act, which is "unbind", "unban" or "ban". A reason is
        /// only sent when it is not null, and success reloads the counters and the list.
        /// </summary>
        void DoAct(string act, string card, string reason)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["card"] = card;
            if (reason != null) body["reason"] = reason;
            Dictionary<string, object> r = api.Post("/agent/api/" + act, body);
            if (r == null) { MessageBox.Show(this, api.LastError ?? "网络错误", "操作失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (!Api.B(r, "ok"))
            {
                // An expired session returns to the login page, as in LoadCards.
                if (Api.S(r, "code") == "AUTH") { ShowPage(false); lbMsg.Text = "登录已过期"; return; }
                MessageBox.Show(this, Api.S(r, "msg"), "操作失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
            }
            LoadAll(false);
        }

        /// <summary>
        /// Modal prompt that returns the text only when the confirm button is clicked; cancelling
        /// or closing the window leaves res null. With AcceptButton null, Enter does not confirm,
        /// and res is read after the dialog is disposed.
        /// </summary>
        static string Input(string title, string hint, string def)
        {
            Form f = new Form
            {
                Text = title, ClientSize = new Size(360, 130), StartPosition = FormStartPosition.CenterParent,
                BackColor = Theme.Card, ForeColor = Theme.Text, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, Font = Theme.BodyFont
            };
            f.Controls.Add(new Label { Text = hint, ForeColor = Theme.TextDim, AutoSize = true, Location = new Point(20, 14) });
            TextBox t = new TextBox { Location = new Point(20, 40), Width = 320, Text = def, BackColor = Color.FromArgb(18, 14, 14), ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
            f.Controls.Add(t);
            string res = null;
            FlatBtn ok = new FlatBtn { Text = "确定", Size = new Size(80, 32), Location = new Point(172, 82), Fill = Theme.Accent, Line = Theme.Accent, TextCol = Color.White };
            ok.Click += (s, e) => { res = t.Text; f.Close(); };
            FlatBtn no = new FlatBtn { Text = "取消", Size = new Size(80, 32), Location = new Point(260, 82) };
            no.Click += (s, e) => { f.Close(); };
            f.Controls.Add(ok); f.Controls.Add(no);
            f.AcceptButton = null;
            f.ShowDialog();
            f.Dispose();
            return res;
        }
    }
}
