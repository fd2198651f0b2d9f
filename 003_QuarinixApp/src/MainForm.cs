using System;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Quarinix.Core;
using Quarinix.Core.Games;
using Quarinix.Core.I18n;

namespace Quarinix.App;

/// <summary>
/// One window, no browser: hosts the existing HTML/JS UI inside WebView2 on a frameless form, with
/// a title bar drawn by the page (drag / minimize / maximize / close) and a native resize border.
/// A small local HTTP server serves the UI files and feeds it live data.
/// </summary>
public class MainForm : Form
{
    /// <summary>Program.WakeExistingCopy reaches a running copy on this port too.</summary>
    internal const int Port = 4951;
    static readonly string BaseUrl = $"http://localhost:{Port}";

    readonly WebView2 _web = new();
    readonly Label _loading = new();
    readonly NotifyIcon _tray = new();       // system-tray icon so the window can hide away
    LocalServer? _server;
    bool _exiting;
    bool _toldAboutTray;
    bool _initStarted;   // Load can come again when the handle is recreated; InitAsync runs once
    string _contentRoot = "";
    string _publicDir = "";
    string _assetsDir = "";

    public MainForm()
    {
        Text = "Quarinix Boost";
        FormBorderStyle = FormBorderStyle.None;   // frameless — we draw our own bar in HTML, kept thin
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1220, 800);
        MinimumSize = new Size(980, 660);
        BackColor = Color.FromArgb(7, 11, 18);   // matches the UI background, so nothing flashes white
        // Child controls leave this strip of the form uncovered, and only points over the form
        // itself reach WndProc's hit-test. Remove the padding and the resize edges go with it.
        Padding = new Padding(6);                // keeps the edges grabbable for the resize border
        DoubleBuffered = true;

        _contentRoot = FindContentRoot();
        _publicDir = Path.Combine(_contentRoot, "public");
        _assetsDir = Path.Combine(_contentRoot, "assets");

        _loading.Dock = DockStyle.Fill;
        _loading.TextAlign = ContentAlignment.MiddleCenter;
        _loading.Text = "กำลังเปิด Quarinix Boost…";
        _loading.ForeColor = Color.FromArgb(53, 208, 245);
        _loading.Font = new Font("Segoe UI", 12f);
        _loading.BackColor = Color.FromArgb(7, 11, 18);
        Controls.Add(_loading);

        _web.Dock = DockStyle.Fill;
        _web.DefaultBackgroundColor = Color.FromArgb(7, 11, 18);
        _web.Visible = false;
        Controls.Add(_web);

        // TrySetIcon has to run before BuildTray, because the tray copies Icon once. _assetsDir is
        // already set above.
        TrySetIcon();
        BuildTray();

        Load += async (_, __) => { if (_initStarted) return; _initStarted = true; await InitAsync(); };
        FormClosing += (_, e) =>
        {
            // The X button hides the window to the tray instead of exiting; only QuitForReal
            // (or a system shutdown) tears everything down.
            if (!_exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }
            // The icon is hidden on real exit so it doesn't stay in the tray after the process
            // ends.
            _tray.Visible = false;
            _server?.Stop();
        };
    }

    static string Tray(string key)
    {
        // The config is loaded on every call, so text follows a language change made while the app
        // runs.
        string lang = TweakText.Normalize(QuarinixConfig.Load().Language);
        return key switch
        {
            "open" => lang switch { "th" => "เปิดหน้าต่าง Quarinix", "zh" => "打开 Quarinix", "ja" => "Quarinix を開く", _ => "Open Quarinix" },
            "quit" => lang switch { "th" => "ปิดโปรแกรมจริงๆ", "zh" => "完全退出", "ja" => "完全に終了", _ => "Quit Quarinix" },
            "hidden" => lang switch { "th" => "Quarinix ยังทำงานอยู่ในพื้นหลัง — โหมดอัตโนมัติยังเฝ้าเกมให้อยู่ คลิกไอคอนนี้เพื่อเปิดหน้าต่างกลับมา",
                                   "zh" => "Quarinix 仍在后台运行——自动模式继续监视游戏。点击此图标可重新打开窗口。",
                                   "ja" => "Quarinix はバックグラウンドで動作中です。自動モードはゲームを監視し続けます。このアイコンをクリックすると再表示します。",
                                   _ => "Quarinix is still running in the background — automatic mode keeps watching for a game. Click this icon to bring the window back." },
            _ => key
        };
    }

    /// <summary>System-tray presence: close X hides here, right-click → Quit actually exits.</summary>
    void BuildTray()
    {
        _tray.Text = "Quarinix Boost";
        _tray.Icon = Icon ?? SystemIcons.Application;
        _tray.Visible = true;
        var menu = new ContextMenuStrip();
        menu.Items.Add(Tray("open"), null, (_, __) => ShowFromTray());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Tray("quit"), null, (_, __) => QuitForReal());
        // Indexes 0 and 2 skip the separator at 1, so adding or reordering items breaks this. The
        // texts are refreshed because Tray reloads the language on every call.
        menu.Opening += (_, __) => { menu.Items[0].Text = Tray("open"); menu.Items[2].Text = Tray("quit"); };   // language may have changed since
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, __) => ShowFromTray();
        _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowFromTray(); };
    }

    void HideToTray()
    {
        // ShowInTaskbar recreates the handle; set before Hide, so the hidden window stays unmapped.
        ShowInTaskbar = false;
        Hide();
        // The balloon is shown only on the first hide in each run.
        if (_toldAboutTray) return;
        _toldAboutTray = true;
        try
        {
            _tray.BalloonTipTitle = "Quarinix Boost";
            _tray.BalloonTipText = Tray("hidden");
            _tray.ShowBalloonTip(6000);
        }
        catch { /* balloon tips can be suppressed — harmless */ }
    }

    public void ShowFromTray()
    {
        // LocalServer gets this as a callback, so it can arrive off the UI thread.
        if (InvokeRequired) { BeginInvoke(new Action(ShowFromTray)); return; }
        Show();
        ShowInTaskbar = true;
        // Show alone does not restore a minimized window.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        BringToFront();
        Activate();
    }

    public void QuitForReal()
    {
        if (InvokeRequired) { BeginInvoke(new Action(QuitForReal)); return; }
        // The flag must be set before Close, or FormClosing would cancel and hide again.
        _exiting = true;
        Close();   // falls through FormClosing with _exiting = true → real teardown
    }

    /// <summary>Walks up from the exe to the folder that holds <c>/public</c> (flat publish or
    /// bin/Debug — it doesn't matter which).</summary>
    static string FindContentRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // The search goes up at most 8 levels. If nothing is found, the exe folder is returned and
        // InitAsync then reports the missing 'public' folder.
        for (int i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "public")))
                return dir.FullName;
        return AppContext.BaseDirectory;
    }

    async System.Threading.Tasks.Task InitAsync()
    {
        if (!Directory.Exists(_publicDir))
        {
            _loading.Text = "ไม่พบไฟล์หน้าจอ (โฟลเดอร์ 'public' ต้องอยู่ข้างไฟล์โปรแกรม)";
            return;
        }

        try
        {
            // The server has to be listening before Navigate below, since the page is loaded from
            // BaseUrl.
            _server = new LocalServer(_publicDir, _assetsDir, QuitForReal, ShowFromTray, BrowseForGame);
            _server.Start(Port);
        }
        catch (Exception ex)
        {
            _loading.Text = "เปิดเซิร์ฟเวอร์ภายในไม่ได้\n\n" + ex.Message + "\n\n(พอร์ต 4951 อาจถูกโปรแกรมอื่นใช้อยู่)";
            return;
        }

        // WebView2 user-data folder in a place that's always writable (not next to the exe,
        // which Program Files blocks).
        string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quarinix", "WebView2");
        Directory.CreateDirectory(userDataFolder);

        try
        {
            var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
            await _web.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            _loading.Text = "เปิด WebView2 ไม่ได้\n\n" + ex.Message + "\n\nติดตั้ง 'WebView2 Runtime' ฟรีจาก Microsoft แล้วเปิดใหม่";
            return;
        }

        var core = _web.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled = false;        // no "Inspect / Back / Reload" menu
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;     // F5 / Ctrl+R won't wipe the UI
        core.Settings.IsZoomControlEnabled = false;
        core.WebMessageReceived += OnWebMessage;
        // Handled = true stops WebView2 from opening its own popup window.
        core.NewWindowRequested += (_, e) => { e.Handled = true; OpenExternal(e.Uri); };   // target=_blank → real browser
        // This fires on every navigation; only the first one changes what's shown.
        core.NavigationCompleted += (_, __) => { _loading.Visible = false; _web.Visible = true; };

        core.Navigate(BaseUrl + "/index.html");
    }

    /// <summary>Messages posted from the page: drag / minimize / maximize / close,
    /// plus opening a new .exe through the native file dialog (which the page can't do itself).</summary>
    void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string action;
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            // A missing "action" becomes "" and matches nothing below, so the message is ignored.
            // A non-string value throws inside the try and is dropped too.
            action = doc.RootElement.TryGetProperty("action", out var a) ? (a.GetString() ?? "") : "";
        }
        catch { return; }

        // Releasing the mouse capture that WebView2 holds lets the synthetic caption click start
        // Windows' own window-move loop.
        if (action == "drag") { ReleaseCapture(); SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0); return; }
        if (action == "minimize") { WindowState = FormWindowState.Minimized; return; }
        if (action == "maximize") { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; return; }
        if (action == "close") { HideToTray(); return; }   // X hides to the tray; Quarinix keeps running
        if (action == "browse") { BrowseForGame(); return; }
    }

    /// <summary>Native "pick a game's .exe" dialog — the page can't reach the filesystem itself.</summary>
    void BrowseForGame()
    {
        // May be called from the local server's thread — a modal picker needs the UI thread,
        // so marshal there first.
        if (InvokeRequired) { BeginInvoke(new Action(BrowseForGame)); return; }

        using var dlg = new OpenFileDialog
        {
            Title = "เลือกไฟล์ .exe ของเกม",
            Filter = "โปรแกรมเกม (*.exe)|*.exe",
            CheckFileExists = true,
        };
        // The page gets one of three shapes: cancelled, ok with id/name/exe, or an error when
        // AddManual returns null.
        object payload = dlg.ShowDialog(this) != DialogResult.OK
            ? new { ok = false, cancelled = true }
            : GameCache.AddManual(dlg.FileName) is { } g
                ? new { ok = true, id = g.Id, name = g.Name, exe = g.ExePath }
                : (object)new { ok = false, error = "ไฟล์ที่เลือกไม่ใช่ .exe ที่ใช้ได้" };

        try { _web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { action = "browseResult", payload })); }
        catch { /* page already gone */ }
    }

    static void OpenExternal(string uri)
    {
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch { /* no default browser registered — nothing sensible to do */ }
    }

    /// <summary>Best-effort taskbar/title icon from the first .ico in the assets folder.</summary>
    void TrySetIcon()
    {
        try
        {
            if (!Directory.Exists(_assetsDir)) return;
            // Whichever .ico GetFiles lists first is used.
            var ico = Directory.GetFiles(_assetsDir, "*.ico").FirstOrDefault();
            if (ico != null) Icon = new Icon(ico);
        }
        catch { /* keep the default icon */ }
    }

    // ---------- dragging the frameless window from the page's title bar ----------

    const int WM_NCLBUTTONDOWN = 0x00A1;
    const int HTCAPTION = 2;

    [DllImport("user32.dll")]
    static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    static extern nint SendMessage(nint hWnd, int msg, int wParam, int lParam);

    // ---------- native resize border on a frameless form ----------
    // With FormBorderStyle.None Windows can't resize us; this intercepts HTCLIENT hit-tests that
    // fall in the edge band and reports the proper HTLEFT/HTTOPRIGHT/… so the resize cursor works.

    const int WM_NCHITTEST = 0x0084;
    const int RESIZE = 7;

    protected override void WndProc(ref Message m)
    {
        // A maximized window is skipped so its screen edges don't turn into resize handles.
        if (m.Msg == WM_NCHITTEST && WindowState != FormWindowState.Maximized)
        {
            // Default handling runs first, and only an HTCLIENT answer is rewritten, so other
            // hit-test results pass through unchanged.
            base.WndProc(ref m);                                  // let WebView2/HTMLs nc-areas first
            if ((int)m.Result == 1 /*HTCLIENT*/)
            {
                // Only the low 32 bits carry the point; on 64-bit the rest must not overflow.
                int lp = unchecked((int)m.LParam.ToInt64());
                // Low word / High word are SIGNED screen coords; taking each as a signed 16-bit value
                // keeps points on monitors left of / above the primary correct.
                var pt = PointToClient(new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF)));
                // With a 1220-px-wide client, X >= 1213 counts as the right edge and X <= 7 as the
                // left.
                bool l = pt.X <= RESIZE, r = pt.X >= ClientSize.Width - RESIZE;
                bool t = pt.Y <= RESIZE, b = pt.Y >= ClientSize.Height - RESIZE;
                // Corners are tested before single edges so a corner point gets the diagonal
                // cursor. With an 800-px-high client, Y 795 and X 3 give 16 (bottom-left).
                if (t && l) m.Result = (IntPtr)13; else if (t && r) m.Result = (IntPtr)14;
                else if (b && l) m.Result = (IntPtr)16; else if (b && r) m.Result = (IntPtr)17;
                else if (l) m.Result = (IntPtr)10; else if (r) m.Result = (IntPtr)11;
                else if (t) m.Result = (IntPtr)12; else if (b) m.Result = (IntPtr)15;
            }
            // Returning here keeps the message from going through base.WndProc a second time.
            return;
        }
        base.WndProc(ref m);
    }
}
