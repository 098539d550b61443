/*
 * Runs a borderless, fixed-layout launcher window that is designed at 1000x640 units and scaled to
 * the screen by one factor, k. The constructor builds the controls, and OnPaint draws the artwork,
 * the panels and the progress bar beneath them. Once the window is shown, one of three things
 * happens: a preview state is shown, the install size is fetched, or an update starts. RunUpdate
 * runs updater.Run on a background thread, which reports through ShowProgress and ends in Finished
 * on the UI thread. The shared flags working, failed and repairing tie those steps together. In
 * install mode, Install checks and prepares the folder, runs the same update, and then launches
 * the installed copy.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace MelneRio
{
    internal class MainForm : Form
    {
        /// <summary>
        /// The palette is shared by the control setup and OnPaint, so changing a colour here
        /// changes both the drawn art and the controls.
        /// </summary>
        private static readonly Color Gold = Color.FromArgb(195, 155, 88);
        private static readonly Color GoldLight = Color.FromArgb(244, 219, 168);
        private static readonly Color Dark = Color.FromArgb(10, 15, 23);
        private static readonly Color Card = Color.FromArgb(15, 21, 30);
        private static readonly Color Ink = Color.FromArgb(234, 231, 224);
        private static readonly Color Muted = Color.FromArgb(157, 166, 181);
        private static readonly Color Error = Color.FromArgb(242, 150, 131);
        private readonly Updater updater;
        private readonly string site;
        private readonly Label status;
        private readonly RichTextBox notice;
        private readonly Label phase;
        private readonly Label percentage;
        private readonly Label version;
        private readonly LauncherButton start;
        private readonly LauncherButton repair;
        private readonly LauncherButton web;
        private readonly LauncherButton guide;
        private readonly LauncherButton minimize;
        private readonly LauncherButton close;
        private readonly bool install;
        private readonly TextBox pathBox;
        private readonly LauncherButton browse;
        private readonly CheckBox desktop;
        private readonly ToolTip hints;
        /// <summary>
        /// A fraction from 0 to 1, clamped by ShowProgress and read by OnPaint to size the bar.
        /// </summary>
        private double progress;
        /// <summary>
        /// Set by RunUpdate and cleared by Finished. It blocks a second update or install from
        /// starting, and it stops a late size fetch from overwriting the status.
        /// </summary>
        private bool working;
        private Image background;
        /// <summary>
        /// The mouse-down position in client coordinates, used as the anchor for dragging the
        /// window, which has no title bar.
        /// </summary>
        private Point dragFrom;
        /// <summary>
        /// Converts design units to screen pixels. Px, Box, UiFont and the paint transform all
        /// depend on it.
        /// </summary>
        private readonly float k;
        private readonly float screenDpi;
        private readonly string fontName;
        /// <summary>
        /// When this is non-null, the window only shows canned states and never downloads or
        /// launches anything.
        /// </summary>
        private readonly string preview;
        /// <summary>
        /// Makes OnPaint draw the bar in the error colours after a failed run.
        /// </summary>
        private bool failed;
        /// <summary>
        /// Selects the repair wording for the early phase text while a repair run is under 30%.
        /// </summary>
        private bool repairing;

        /// <summary>
        /// previewState is matched against "install", "error" and "updating"; any other non-null
        /// value shows the finished state.
        /// </summary>
        public MainForm(Updater u, string siteUrl, bool installMode, string previewState = null)
        {
            status = new Label();
            notice = new RichTextBox();
            phase = new Label();
            percentage = new Label();
            version = new Label();
            start = new LauncherButton();
            repair = new LauncherButton();
            web = new LauncherButton();
            guide = new LauncherButton();
            minimize = new LauncherButton();
            close = new LauncherButton();
            pathBox = new TextBox();
            browse = new LauncherButton();
            desktop = new CheckBox();
            hints = new ToolTip();
            updater = u;
            site = siteUrl;
            install = installMode;
            preview = previewState;
            // Channel.Name also serves as the caption of every message box, because those pass
            // Text.
            Text = Channel.Name;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // Automatic scaling is turned off because every size is multiplied by k by hand;
            // letting both apply would scale twice.
            AutoScaleMode = AutoScaleMode.None;
            using (var probe = CreateGraphics()) screenDpi = probe.DpiX;
            var work = Screen.FromControl(this).WorkingArea;
            // k is the DPI ratio, capped so the window fits the working area with a 16-pixel
            // margin on each side. For example, at 144 DPI with a 1366x728 work area, the
            // candidates are 1.5, 1.334 and 1.0875, so k = 1.0875 and the window is 1088x696.
            k = Math.Min(screenDpi / 96f, Math.Min((work.Width - 32) / 1000f, (work.Height - 32) / 640f));
            ClientSize = new Size(Px(1000), Px(640));
            // Centers the window in the working area of the screen it starts on.
            Location = new Point(work.Left + (work.Width - Width) / 2,
                                 work.Top + (work.Height - Height) / 2);
            BackColor = Dark;
            DoubleBuffered = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (ArgumentException) { /* keep the default icon if unavailable */ }
            // The image is copied into a new Bitmap so the resource stream can be closed; a GDI+
            // image loaded from a stream needs that stream to stay open. If the resource is
            // missing, background stays null and OnPaint skips the art.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("hero.jpg"))
                if (s != null) using (var loaded = Image.FromStream(s)) background = new Bitmap(loaded);

            // The font family is chosen once and reused by UiFont and the painted text.
            fontName = Localization.Simplified ? "Microsoft YaHei" : "Microsoft JhengHei";
            Font = UiFont(14);
            notice.Bounds = Box(58, 340, 312, 72);
            notice.ForeColor = Ink; notice.BackColor = Card; notice.BorderStyle = BorderStyle.None;
            notice.ReadOnly = true; notice.ScrollBars = RichTextBoxScrollBars.Vertical;
            notice.DetectUrls = false; notice.Font = UiFont(13);
            notice.AccessibleName = Localization.Choose("遊戲公告", "游戏公告");
            notice.Text = Localization.Choose("歡迎回到激戰龍駒。\n更新完成後即可進入遊戲。\n檔案異常時，可使用「修復檔案」。",
                              "欢迎回到激战龙驹。\n更新完成后即可进入游戏。\n文件异常时，可使用“修复文件”。");
            Controls.Add(notice);
            AddLabel(phase, Box(40, 470, 530, 30), Ink, UiFont(20, FontStyle.Bold));
            phase.Text = Localization.Choose("正在準備更新", "正在准备更新");
            AddLabel(percentage, Box(580, 464, 112, 40), GoldLight, UiFont(30, FontStyle.Regular));
            percentage.TextAlign = ContentAlignment.MiddleRight;
            // The handler is attached before "0%" is assigned, so the accessible name is filled
            // from the first value onward.
            percentage.TextChanged += delegate
                { percentage.AccessibleName = Localization.Choose("更新進度：", "更新进度：") + percentage.Text; };
            percentage.Text = "0%";
            AddLabel(status, Box(40, 542, 652, 42), Muted, UiFont(13, FontStyle.Regular));
            status.AutoEllipsis = true;
            // Long messages are truncated, so keep the full text reachable as a
            // tooltip as well as an accessible name.
            hints.AutoPopDelay = 15000;
            status.TextChanged += delegate {
                hints.SetToolTip(status, status.Text);
                status.AccessibleName = status.Text;
            };
            AddLabel(version, Box(40, 585, 652, 18), Muted, UiFont(11, FontStyle.Regular));
            version.AutoEllipsis = true;
            // The version line also ellipsizes, so its full text is kept in a tooltip as well.
            version.TextChanged += delegate { hints.SetToolTip(version, version.Text); };
            version.Text = Localization.Choose("自動檢查版本，讓每一次冒險順利啟程。", "自动检查版本，让每一次冒险顺利启程。");
            // In update mode, start stays disabled until Finished enables it; install mode enables
            // it below.
            Style(start, Localization.Choose("開始遊戲", "开始游戏"), true, Box(736, 482, 224, 68)); start.Font = UiFont(24, FontStyle.Bold);
            start.Enabled = false; start.TabIndex = 0;
            // The click does one of three things depending on the mode: a preview only shows a
            // message, install mode installs, and otherwise the game starts.
            start.Click += delegate {
                if (preview != null) { MessageBox.Show(this, Localization.Choose("這是介面預覽，不會下載或啟動遊戲。", "这是界面预览，不会下载或启动游戏。"), Text); return; }
                if (install) Install(); else StartGame();
            };
            // Pressing Enter triggers the primary button.
            AcceptButton = start;
            Style(repair, Localization.Choose("修復檔案", "修复文件"), false, Box(736, 562, 106, 32));
            // In a preview, repair only switches to the updating state; otherwise it runs a full
            // repair pass.
            repair.Click += delegate { if (preview != null) ShowPreview("updating"); else RunUpdate(true); };
            Style(web, Localization.Choose("官方網站", "官方网站"), false, Box(854, 562, 106, 32));
            // Launch errors are swallowed, so a failed browser launch leaves no visible message.
            web.Click += delegate { try { Process.Start(site); } catch (Exception) {} };
            Style(guide, Localization.Choose("新手指南 ↗", "新手指南 ↗"), false, Box(756, 13, 116, 28));
            guide.Chrome = true;
            // Trimming trailing slashes keeps exactly one slash before guide.php, whether or not
            // the site value ends in '/'.
            guide.Click += delegate { try { Process.Start(site.TrimEnd('/') + "/guide.php"); } catch (Exception) {} };
            Style(minimize, "—", false, Box(904, 13, 32, 28));
            minimize.Chrome = true;
            minimize.AccessibleName = Localization.Choose("最小化", "最小化");
            minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
            Style(close, "×", false, Box(948, 13, 32, 28));
            close.Chrome = true; close.Font = UiFont(18, FontStyle.Regular);
            close.AccessibleName = Localization.Choose("關閉", "关闭");
            close.Click += delegate { Close(); };
            // Install mode swaps the notice for a folder picker and a shortcut option, and turns
            // the primary button into the install action.
            if (install)
            {
                notice.Visible = false;        // replaced by the folder picker
                pathBox.Text = Installer.DefaultDir;
                pathBox.Bounds = Box(58, 343, 288, 28);
                pathBox.BackColor = Color.FromArgb(23, 31, 43);
                pathBox.ForeColor = Ink;
                pathBox.BorderStyle = BorderStyle.FixedSingle;
                pathBox.Font = UiFont(14);
                pathBox.AccessibleName = Localization.Choose("安裝位置", "安装位置");
                Controls.Add(pathBox);
                Style(browse, Localization.Choose("瀏覽…", "浏览…"), false, Box(358, 339, 92, 32));
                browse.Click += delegate { Browse(); };
                desktop.Text = Localization.Choose("在桌面建立捷徑", "在桌面创建快捷方式");
                desktop.Checked = true; desktop.ForeColor = Ink;
                desktop.BackColor = Color.Transparent; desktop.Font = UiFont(13);
                desktop.Bounds = Box(58, 383, 370, 26);
                Controls.Add(desktop);
                start.Text = Localization.Choose("安裝遊戲", "安装游戏");
                start.Enabled = true;
                repair.Visible = false;        // the primary button is the action
                // The web button is widened to fill the space of the hidden repair button.
                web.Bounds = Box(736, 562, 224, 32);
                phase.Text = Localization.Choose("準備好，踏入龍駒世界", "准备好，踏入龙驹世界");
                percentage.Text = "";
                version.Text = Localization.Choose("下載期間可保留此視窗，完成後會自動開啟啟動器。", "下载期间可保留此窗口，完成后会自动打开启动器。");
                status.Text = Localization.Choose("遊戲會下載到這個資料夾，並在開始功能表建立捷徑。",
                                  "游戏会下载到这个文件夹，并在开始菜单创建快捷方式。");
            }
            // Dragging only works from the form's own surface; child controls receive their own
            // mouse events.
            MouseDown += delegate(object s, MouseEventArgs e) { dragFrom = e.Location; };
            // Each move shifts the window by the offset from the anchor. Because the window
            // follows the mouse, the cursor stays at the same client point.
            MouseMove += delegate(object s, MouseEventArgs e) {
                if (e.Button == MouseButtons.Left)
                    Location = new Point(Location.X + e.X - dragFrom.X, Location.Y + e.Y - dragFrom.Y);
            };
            // Work starts only after the window is visible, so its handle exists when the worker
            // threads call BeginInvoke.
            Shown += delegate {
                if (preview != null) ShowPreview(preview); else if (install) ShowSize(); else RunUpdate(false);
            };
        }

        /// <summary>
        /// Uses Math.Round's default to-even rounding; for example, with k = 1.25, Px(58) = 72.5,
        /// which rounds to 72.
        /// </summary>
        private int Px(int v) { return (int)Math.Round(v * k); }
        private Rectangle Box(int x, int y, int w, int h) { return new Rectangle(Px(x), Px(y), Px(w), Px(h)); }
        /// <summary>
        /// Takes a size in design pixels and returns points. With k = 1.5 at 144 DPI, UiFont(14) =
        /// 14 × 1.5 × 72 / 144 = 10.5 pt, which is 21 screen pixels.
        /// </summary>
        private Font UiFont(float size, FontStyle style) { return new Font(fontName, size * k * 72f / screenDpi, style, GraphicsUnit.Point); }
        private Font UiFont(float size) { return UiFont(size, FontStyle.Regular); }

        /// <summary>
        /// A transparent back colour lets the form's painted background show behind the label.
        /// </summary>
        private void AddLabel(Label label, Rectangle bounds, Color color, Font font)
        { label.Bounds = bounds; label.ForeColor = color; label.BackColor = Color.Transparent; label.Font = font; Controls.Add(label); }

        private void Style(LauncherButton b, string text, bool primary, Rectangle r)
        {
            b.Text = text; b.Bounds = r; b.Primary = primary; b.Font = UiFont(13);
            b.BackColor = Dark;
            // Primary buttons get dark text and secondary ones get light gold; LauncherButton
            // draws the rest from the Primary flag.
            b.ForeColor = primary ? Color.FromArgb(28, 20, 10) : GoldLight;
            b.Cursor = Cursors.Hand; Controls.Add(b);
        }

        // The original design is always this size; everything is scaled with k.
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // After this transform, every coordinate and Pixel-unit font below is in design units.
            g.ScaleTransform(k, k);

            // hero art: cover-crop (objectPosition 50% 12%)
            Rectangle hero = new Rectangle(0, 50, 1000, 398);
            // Clips to the hero band so the cropped art and its gradients stay between the title
            // bar and the lower panel.
            g.SetClip(hero);
            if (background != null)
            {
                // Cover scaling: the larger ratio fills the band in both directions. A 1600x900
                // image gives max(0.625, 0.442) = 0.625, so it is drawn at 1000x562.5 and placed
                // at y = 50 + (398 − 562.5) × 0.12 ≈ 30.3, which cuts 12% of the overflow from the
                // top.
                float scale = Math.Max(1000f / background.Width, 398f / background.Height);
                float w = background.Width * scale, h = background.Height * scale;
                g.DrawImage(background, (1000f - w) / 2f, 50f + (398f - h) * 0.12f, w, h);
            }
            // A horizontal fade from nearly opaque Dark on the left to clear on the right keeps
            // the title text readable over the art.
            using (var fade = new LinearGradientBrush(hero, Dark, Color.Transparent, 0f))
            {
                ColorBlend blend = new ColorBlend();
                blend.Colors = new[] { Color.FromArgb(247, Dark), Color.FromArgb(211, Dark),
                    Color.FromArgb(38, Dark), Color.FromArgb(0, Dark) };
                blend.Positions = new[] { 0f, 0.32f, 0.62f, 1f };
                fade.InterpolationColors = blend;
                g.FillRectangle(fade, hero);
            }
            // A vertical fade over the bottom 128 units of the hero blends the art into the dark
            // lower band.
            using (var lift = new LinearGradientBrush(new Rectangle(0, 320, 1000, 128),
                Color.FromArgb(0, Dark), Dark, 90f)) g.FillRectangle(lift, 0, 320, 1000, 128);
            g.ResetClip();

            DrawText(g, "MELNERIO  /  OFFICIAL LAUNCHER", "Segoe UI", 11, FontStyle.Regular, Gold, 42, 94);
            // The title is drawn twice: a translucent black copy offset by (2, 3) acts as a shadow
            // under the gold gradient text.
            using (Font f = new Font(fontName, 54, FontStyle.Bold, GraphicsUnit.Pixel))
            using (LinearGradientBrush gold = new LinearGradientBrush(new Rectangle(40, 126, 350, 80), GoldLight, Gold, 90f))
            using (var shadow = new SolidBrush(Color.FromArgb(170, 0, 0, 0)))
            {
                string title = Localization.Choose("激戰龍駒", "激战龙驹");
                g.DrawString(title, f, shadow, 39, 130);
                g.DrawString(title, f, gold, 37, 127);
            }
            if (Channel.Beta)                      // decorative: same "BETA" on every UI language
            {
                // The badge sits just right of the title, inside the area the title text uses.
                Rectangle badge = new Rectangle(270, 146, 74, 30);
                using (Font f = new Font("Segoe UI", 15, FontStyle.Bold, GraphicsUnit.Pixel))
                using (SolidBrush back = new SolidBrush(Color.FromArgb(200, 14, 26, 50)))
                using (Pen border = new Pen(Gold))
                using (SolidBrush text = new SolidBrush(GoldLight))
                using (StringFormat c = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                { g.FillRectangle(back, badge); g.DrawRectangle(border, badge); g.DrawString("BETA", f, text, badge, c); }
            }
            DrawText(g, Localization.Choose("重返龍駒，再戰江湖。", "重返龙驹，再战江湖。"), fontName, 19, FontStyle.Regular, Ink, 43, 212);
            DrawText(g, Localization.Choose("與戰友並肩，續寫你的冒險篇章。", "与战友并肩，续写你的冒险篇章。"), fontName, 13, FontStyle.Regular, Muted, 44, 246);

            // news panel — wider during installation, where it holds the path
            Rectangle panel = new Rectangle(40, 298, install ? 432 : 348, 130);
            // The panel is 432 units wide in install mode, enough to hold the path box and browse
            // button, and 348 otherwise.
            using (SolidBrush fill = new SolidBrush(Card)) g.FillRectangle(fill, panel);
            using (Pen border = new Pen(Color.FromArgb(65, Gold))) g.DrawRectangle(border, panel);
            DrawText(g, install ? Localization.Choose("選擇安裝位置", "选择安装位置") : Localization.Choose("遊戲公告", "游戏公告"), fontName, 15, FontStyle.Bold, GoldLight, 57, 309);
            DrawText(g, install ? "INSTALLATION" : "NEWS", "Segoe UI", 9, FontStyle.Regular, Muted, install ? 361 : 327, 315);

            // Repaints the title bar and the lower band in the background colour after the hero is
            // drawn.
            using (SolidBrush dark = new SolidBrush(Dark))
            { g.FillRectangle(dark, 0, 0, 1000, 50); g.FillRectangle(dark, 0, 448, 1000, 192); }
            using (Pen rule = new Pen(Color.FromArgb(60, Gold)))
            { g.DrawLine(rule, 0, 50, 999, 50); g.DrawLine(rule, 40, 448, 960, 448);
              g.DrawLine(rule, 714, 478, 714, 594); g.DrawLine(rule, 40, 613, 960, 613);
              // The small square frames the single glyph drawn just after it, forming the logo
              // mark.
              g.DrawRectangle(rule, 28, 13, 25, 25); }
            DrawText(g, Localization.Choose("龍", "龙"), fontName, 17, FontStyle.Bold, GoldLight, 30, 14);
            DrawText(g, Localization.Choose("激戰龍駒", "激战龙驹"), fontName, 15, FontStyle.Bold, Ink, 67, 16);
            DrawText(g, "L O N G J U", "Segoe UI", 10, FontStyle.Regular, Muted, 151, 20);
            // In a preview, the footer states that nothing is downloaded or changed.
            DrawText(g, preview != null ? Localization.Choose("介面預覽 · 不會下載或修改遊戲檔案", "界面预览 · 不会下载或修改游戏文件") : "MELNERIO  ·  game-portal.example", fontName, 10, FontStyle.Regular, Muted, 40, 622);
            DrawText(g, Localization.Choose("遊戲啟動器", "游戏启动器"), fontName, 10, FontStyle.Regular, Muted, 904, 622);

            // progress bar
            Rectangle track = new Rectangle(40, 519, 652, 8);
            using (SolidBrush t = new SolidBrush(Color.FromArgb(35, 43, 55))) g.FillRectangle(t, track);
            if (progress > 0)
            {
                // progress is capped at 1 and the fill is at least one unit wide. For example,
                // 0.64 gives 652 × 0.64 = 417.28, so the fill is 417 units wide.
                Rectangle fill = new Rectangle(track.X, track.Y, Math.Max(1, (int)(track.Width * Math.Min(1, progress))), track.Height);
                // After a failure, the bar switches from gold to the error colours.
                using (LinearGradientBrush b = new LinearGradientBrush(track, failed ? Error : Gold, failed ? Color.FromArgb(180, 87, 76) : GoldLight, 0f))
                    g.FillRectangle(b, fill);
            }
            // DrawRectangle covers width + 1 units, so 999x639 keeps the frame inside the 1000x640
            // design area.
            using (Pen border = new Pen(Color.FromArgb(110, Gold)))
                g.DrawRectangle(border, 0, 0, 999, 639);
        }

        /// <summary>
        /// Sizes are in Pixel units, so under the scale transform they are design units. A font and
        /// brush are created and disposed on every call.
        /// </summary>
        private static void DrawText(Graphics g, string text, string fontName, float size, FontStyle style, Color color, int x, int y)
        {
            using (Font f = new Font(fontName, size, style, GraphicsUnit.Pixel))
            using (SolidBrush b = new SolidBrush(color)) g.DrawString(text, f, b, x, y);
        }

        /// <summary>
        /// The background bitmap and the tooltip are disposed here, because the ToolTip is not in
        /// Controls and is not cleaned up with them.
        /// </summary>
        protected override void Dispose(bool disposing)
        { if (disposing && background != null) { background.Dispose(); background = null; } if (disposing) hints.Dispose(); base.Dispose(disposing); }

        // ---------------- states ----------------

        private void ShowPreview(string state)
        {
            // In the install preview, the install layout built by the constructor is already the
            // whole preview.
            if (state == "install") return;
            // The error preview shows a bar stopped at 64% and then applies the failure state
            // through Finished.
            if (state == "error")
            { ShowProgress(Localization.Choose("連線暫時中斷，請檢查網路後使用「修復檔案」重試。", "连接暂时中断，请检查网络后使用“修复文件”重试。"), 0.64);
              Finished(Localization.Choose("無法連線至更新伺服器。", "无法连接至更新服务器。")); start.Enabled = true; return; }
            // Any state other than "updating" is shown as complete, at 100% and with
            // Finished(null).
            ShowProgress(state == "updating" ? Localization.Choose("正在下載遊戲資源 · pack/melnerio_art.epk", "正在下载游戏资源 · pack/melnerio_art.epk") : Localization.Choose("所有檔案已是最新版本，祝你遊戲愉快！", "所有文件已是最新版本，祝你游戏愉快！"),
                         state == "updating" ? 0.64 : 1);
            if (state != "updating") Finished(null);
            else { start.Text = Localization.Choose("更新中…", "更新中…"); start.Enabled = repair.Enabled = false; }
            version.Text = Localization.Choose("版本：介面預覽", "版本：界面预览");
        }

        /// <summary>
        /// This is the updater's Report callback, so it can be called from the worker thread; in
        /// that case it re-posts itself to the UI thread.
        /// </summary>
        private void ShowProgress(string text, double done)
        {
            if (IsDisposed || Disposing) return;       // a late callback must never throw inside Invalidate
            if (InvokeRequired)                        // Post, don't Send: a modal dialog can't deadlock us
            { try { BeginInvoke(new Action<string, double>(ShowProgress), text, done); } catch (InvalidOperationException) {} return; }
            status.Text = text;
            // Out-of-range values are clamped, so 1.2 shows as 100% and −0.1 as 0%.
            progress = Math.Max(0, Math.Min(1, done));
            // Flooring keeps 0.999 at 99%, so 100% appears only when progress reaches 1.
            percentage.Text = ((int)Math.Floor(progress * 100)).ToString(CultureInfo.InvariantCulture) + "%";
            // Phase text: 100% means done, below 30% means checking (or repairing), and anything
            // in between means downloading.
            phase.Text = progress >= 1 ? Localization.Choose("更新完成，準備出發", "更新完成，准备出发")
                : progress < 0.30 ? (repairing ? Localization.Choose("正在檢查並修復檔案", "正在检查并修复文件") : Localization.Choose("正在檢查遊戲版本", "正在检查游戏版本"))
                : Localization.Choose("正在下載遊戲資源", "正在下载游戏资源");
            // redraw only the bar, not the whole 1000x640 window
            Invalidate(Box(38, 515, 658, 16));
        }

        /// <summary>
        /// Used for normal updates, repairs and installs. repairAll is passed straight to
        /// updater.Run.
        /// </summary>
        private void RunUpdate(bool repairAll)
        {
            if (working) return;
            working = true; repairing = repairAll;
            failed = false;
            status.ForeColor = Muted; phase.ForeColor = Ink;
            start.Text = install ? Localization.Choose("安裝中…", "安装中…") : Localization.Choose("更新中…", "更新中…");
            start.Enabled = repair.Enabled = false;
            // Report is set on every run, so progress always reaches this window.
            updater.Report = ShowProgress;
            // A background thread does not keep the process alive if the window closes while a
            // download is in progress.
            new Thread(delegate()
            {
                string error = null;
                // Any exception becomes the error message passed to Finished, and the full
                // exception goes to the log.
                try { updater.Run(repairAll); }
                catch (Exception e) { error = e.Message; updater.Write("failed: " + e); }
                // If the handle is gone, BeginInvoke throws InvalidOperationException, which is
                // ignored because no window is left to update.
                try { if (!IsDisposed && !Disposing) BeginInvoke(new Action(delegate { Finished(error); })); }
                catch (InvalidOperationException) {}
            }) { IsBackground = true }.Start();
        }

        // Fetches the download size in the background; once an install has begun
        // the size is no longer shown.
        private void ShowSize()
        {
            new Thread(delegate()
            {
                try
                {
                    // FetchTotal runs off the UI thread, so a slow server does not freeze the
                    // window.
                    long total = updater.FetchTotal();
                    if (IsDisposed || Disposing) return;
                    BeginInvoke(new Action(delegate
                    {
                        if (working) return;
                        // The total is divided by 2^30; for example, 5368709120 bytes shows as
                        // 5.0. The format uses the current culture's decimal separator.
                        status.Text = string.Format(Localization.Choose("遊戲約 {0:0.0} GB，會下載到這個資料夾，並在開始功能表建立捷徑。",
                                                        "游戏约 {0:0.0} GB，会下载到这个文件夹，并在开始菜单创建快捷方式。"),
                                                    total / 1073741824.0);
                    }));
                }
                catch (Exception e) { updater.Write("manifest: " + e.Message); }
            }) { IsBackground = true }.Start();
        }

        // ---------------- installation ----------------

        private void Browse()
        {
            using (FolderBrowserDialog fb = new FolderBrowserDialog())
            {
                fb.Description = Localization.Choose("選擇要安裝遊戲的資料夾", "选择要安装游戏的文件夹");
                fb.ShowNewFolderButton = true;
                // The dialog starts at the typed folder, or at its parent if only the parent
                // exists. The try block absorbs path strings that the Path calls reject.
                try { string cur = pathBox.Text.Trim();
                      if (Directory.Exists(cur)) fb.SelectedPath = cur;
                      else if (Directory.Exists(Path.GetDirectoryName(cur))) fb.SelectedPath = Path.GetDirectoryName(cur);
                } catch (Exception) {}
                // The chosen folder goes through Installer.Suggest before it fills the box; a
                // cancelled dialog leaves the box unchanged.
                if (fb.ShowDialog(this) == DialogResult.OK) pathBox.Text = Installer.Suggest(fb.SelectedPath);
            }
        }

        private void Install()
        {
            if (working) return;                        // a click during the size fetch
            string dir = pathBox.Text.Trim();
            bool nonAscii;
            // Check returns a reason to refuse the folder, or null if it is acceptable, and
            // separately flags non-ASCII paths.
            string reason = Installer.Check(dir, out nonAscii);
            if (reason != null) { MessageBox.Show(this, reason, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // A non-ASCII path needs an explicit Yes; No or closing the dialog aborts without
            // changes.
            if (nonAscii && MessageBox.Show(this,
                Localization.Choose("路徑裡有中文或其他非英文字，遊戲可能無法啟動。仍要安裝在這裡嗎？",
                    "路径里有中文或其他非英文字符，游戏可能无法启动。仍要安装在这里吗？"),
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // The full path is fixed before it is stored, so the log, the launch and the working
            // directory all use the same absolute folder.
            dir = Path.GetFullPath(dir);
            updater.Dir = dir;
            updater.Log = Path.Combine(dir, "launcher.log");
            // If Prepare fails, the inputs stay enabled so the user can pick another folder and
            // try again.
            try { Installer.Prepare(dir, desktop.Checked, updater); }
            catch (Exception e) { status.ForeColor = Error; status.Text = Localization.Choose("無法安裝：", "无法安装：") + e.Message; return; }
            // Path, browse and shortcut inputs are locked once preparation succeeds and the
            // download starts.
            pathBox.Enabled = browse.Enabled = desktop.Enabled = false;
            status.ForeColor = Muted;
            RunUpdate(false);
        }

        /// <summary>
        /// Runs on the UI thread after every update, repair or install run, with error null on
        /// success.
        /// </summary>
        private void Finished(string error)
        {
            if (IsDisposed || Disposing) return;           // a late callback must never throw
            working = false;
            failed = error != null;
            phase.ForeColor = failed ? Error : Ink;
            phase.Text = failed ? (install ? Localization.Choose("安裝暫停，請重試", "安装暂停，请重试") : Localization.Choose("更新未完成", "更新未完成")) : Localization.Choose("更新完成，準備出發", "更新完成，准备出发");
            start.Text = install ? Localization.Choose("安裝遊戲", "安装游戏") : Localization.Choose("開始遊戲", "开始游戏");
            // The version line changes only when a manifest with a non-empty version was loaded.
            if (updater.Manifest != null && updater.Manifest.Version.Length > 0)
                version.Text = Localization.Choose("最新版本：", "最新版本：") + updater.Manifest.Version;
            // repaint the bar in the colours of the outcome
            Invalidate(Box(38, 515, 658, 16));
            // Repair is re-enabled even after a failure, since it is the retry path in update
            // mode.
            repair.Enabled = true;
            // In install mode, success starts Installer.Exe from the new folder and closes this
            // window. Any failure, including that launch, shows the reason and relabels the button
            // as a retry, which calls Install again.
            if (install)
            {
                if (error == null)
                {
                    // hand off to the installed copy
                    try { Process.Start(new ProcessStartInfo(Path.Combine(updater.Dir, Installer.Exe))
                                        { WorkingDirectory = updater.Dir }); Close(); return; }
                    // the installed copy did not start: show why and offer a retry
                    catch (Exception e) { error = e.Message; }
                }
                status.ForeColor = Error; status.Text = Localization.Choose("無法安裝：", "无法安装：") + error;
                start.Text = Localization.Choose("重試", "重试"); start.Enabled = true;
                return;
            }
            // When the launcher itself was replaced, the new copy is started and this window
            // closes, even if that start failed.
            if (updater.LauncherUpdated)
            {
                // a new launcher is in place — restart it
                try { Process.Start(Application.ExecutablePath); }
                catch (Exception) {}
                Close();
                return;
            }
            // Server notices replace the default text, separated by blank lines.
            if (updater.Manifest != null && updater.Manifest.Notices.Count > 0)
                notice.Text = string.Join("\n\n", updater.Manifest.Notices.ToArray());
            if (error != null)
            {
                status.ForeColor = Error;
                status.Text = Localization.Choose("無法更新：", "无法更新：") + error;
                // A file-in-use error is recognised by its message text, in English and in two
                // Chinese forms, and replaced with a request to close the game first.
                if (error.Contains("being used") || error.Contains("正由另一個處理序使用") || error.Contains("正由另一进程使用"))
                    status.Text = Localization.Choose("無法更新：請先關閉遊戲再試一次。", "无法更新：请先关闭游戏再试一次。");
                // After a failed update, play is allowed with the existing files only if the game
                // executable is present.
                start.Enabled = File.Exists(Path.Combine(updater.Dir, updater.GameExe));
                start.Text = Localization.Choose("直接開始", "直接开始");
            }
            else
            {
                status.ForeColor = Muted;
                start.Enabled = true;
                // Focus goes to start, so Enter launches the game after a successful update.
                start.Focus();
            }
        }

        private void StartGame()
        {
            string game = Path.Combine(updater.Dir, updater.GameExe);
            try
            {
                // The working directory is set to the game folder so the game's relative paths
                // resolve there. The window closes only after the start succeeded and was logged.
                Process.Start(new ProcessStartInfo(game) { WorkingDirectory = updater.Dir });
                updater.Write("started " + updater.GameExe);
                Close();
            }
            catch (Exception e) { status.Text = Localization.Choose("無法開始遊戲：", "无法开始游戏：") + e.Message; }
        }
    }
}
