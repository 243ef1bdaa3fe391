/*
 * Draws a fixed-proportion, borderless launcher window entirely by hand and routes mouse, keyboard
 * and accessibility input to named hotspots whose actions call into the controller. Each
 * controller change runs through OnViewChanged, which copies view flags onto the hotspots and
 * invalidates; OnPaint then draws a cached backdrop bitmap and paints the live widgets over it.
 * Painting also records each hotspot's bounds, and hit testing, focus rings and accessibility
 * bounds all read those recorded bounds afterwards. A single scale factor, set by Rescale from the
 * monitor dpi and working area, converts every artboard coordinate to device pixels.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Mineza.Launcher.UI;

/// <summary>
/// The launcher window. A 960x600 artboard, drawn and laid out at the monitor's dpi, no title
/// bar, sharp corners. Every control is painted rather than drawn with system styles — the
/// launcher is its own thing.
/// </summary>
internal sealed class MainForm : Form
{
    // ---- The artboard. One place to change an offset. ---------------------------------

    private const float BaseWidth = 960, BaseHeight = 600;
    /// <summary>
    /// Gutter is the left content margin in artboard units; DragHeight is the depth of the top band
    /// that acts as a title bar for dragging.
    /// </summary>
    private const float Gutter = 40, DragHeight = 150;
    /// <summary>
    /// Used both as the cover art's alpha and, in PaintShade, as the fraction of the height where
    /// the bottom fade begins.
    /// </summary>
    private const float CoverOpacity = 0.6f;
    /// <summary>
    /// Height of the progress strip along the bottom edge, in artboard units before scaling.
    /// </summary>
    private const float BarHeight = 4f;

    /// <summary>
    /// All boxes are in 960x600 artboard units and go through Scaled or Px before drawing.
    /// </summary>
    private static readonly RectangleF LogoBox = new RectangleF(40, 30, 380, 82.729164f);
    private static readonly RectangleF PanelBox = new RectangleF(40, 162, 420, 176);
    private static readonly RectangleF PrimaryBox = new RectangleF(620, 462, 300, 80);
    private static readonly RectangleF CancelBox = new RectangleF(488, 484, 118, 36);
    /// <summary>
    /// Vertical positions of the links row and the status line, in artboard units.
    /// </summary>
    private const float LinksTop = 364, StatusTop = 563;

    /// <summary>
    /// A clickable region without its own window: painting assigns Bounds, and HitTest, focus and
    /// accessibility read them.
    /// </summary>
    private sealed class Hotspot
    {
        public Hotspot(string name, AccessibleRole role, Action click)
        {
            // Name doubles as the accessible name and, for links, the painted label, so it must
            // stay non-null.
            Name = name; Role = role; Click = click;
        }

        public string Name { get; set; }
        public AccessibleRole Role { get; }
        public Action Click { get; }
        /// <summary>
        /// Stays empty until the first paint lays the hotspot out, so nothing can be hit before
        /// then.
        /// </summary>
        public RectangleF Bounds { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// Exposes the painted hotspots to assistive tools as children of the window, because they have
    /// no controls of their own.
    /// </summary>
    private sealed class WindowAccessible : ControlAccessibleObject
    {
        private readonly MainForm form;

        public WindowAccessible(MainForm form) : base(form) { this.form = form; }

        /// <summary>
        /// Recomputed on every call, so the child list follows visibility changes without any
        /// notification.
        /// </summary>
        private List<Hotspot> Shown => form.hotspots.Where(h => h.Visible).ToList();

        public override int GetChildCount() => Shown.Count + 1;  // plus the status text

        /// <summary>
        /// Index 0 to n-1 maps to the visible hotspots in list order, index n to the status line,
        /// and anything past that gives null; with 3 visible hotspots, index 3 is the status.
        /// </summary>
        public override AccessibleObject GetChild(int index)
        {
            var shown = Shown;
            // A new wrapper is made on each call; it holds only references, so it always reflects
            // the hotspot's current state.
            if (index < shown.Count) return new HotspotAccessible(form, shown[index], this);
            return index == shown.Count ? new StatusAccessible(form, this) : null;
        }
    }

    private sealed class HotspotAccessible : AccessibleObject
    {
        private readonly MainForm form;
        private readonly Hotspot hotspot;
        private readonly AccessibleObject parent;

        public HotspotAccessible(MainForm form, Hotspot hotspot, AccessibleObject parent)
        {
            this.form = form; this.hotspot = hotspot; this.parent = parent;
        }

        public override string Name => hotspot.Name;
        public override AccessibleRole Role => hotspot.Role;
        public override AccessibleObject Parent => parent;
        public override string DefaultAction => "Press";

        // Reports screen coordinates of the painted hotspot.
        public override Rectangle Bounds => form.RectangleToScreen(Rectangle.Round(hotspot.Bounds));

        public override AccessibleStates State =>
            hotspot.Enabled ? AccessibleStates.Focusable : AccessibleStates.Unavailable;

        public override void DoDefaultAction()
        {
            // Queues the click onto the form's UI thread and returns at once instead of running it
            // inside the accessibility call.
            if (hotspot.Enabled) form.BeginInvoke(hotspot.Click);
        }
    }

    /// <summary>
    /// Presents the status line as static text whose name is the controller's current status
    /// string.
    /// </summary>
    private sealed class StatusAccessible : AccessibleObject
    {
        private readonly MainForm form;
        private readonly AccessibleObject parent;

        public StatusAccessible(MainForm form, AccessibleObject parent)
        {
            this.form = form; this.parent = parent;
        }

        public override string Name => form.controller.View.Status;
        public override AccessibleRole Role => AccessibleRole.StaticText;
        public override AccessibleObject Parent => parent;

        /// <summary>
        /// Spans the content column from the 40-unit gutter to 920, so 880 units wide and 20 tall
        /// at StatusTop.
        /// </summary>
        public override Rectangle Bounds => form.RectangleToScreen(Rectangle.Round(
            new RectangleF(form.Px(Gutter), form.Px(StatusTop), form.Px(920 - Gutter), form.Px(20))));
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr window);

    private readonly LauncherController controller;
    private readonly Theme theme;
    private readonly Uri site;
    private readonly CoverCache cover;
    private readonly Log log;

    private readonly Hotspot minimize, close, primary, cancel, changeFolder, repair, signOut;
    private readonly Hotspot[] links;
    private readonly List<Hotspot> hotspots;

    /// <summary>
    /// Polls the server status once a minute while the window is open.
    /// </summary>
    private readonly System.Windows.Forms.Timer serverTimer = new() { Interval = 60_000 };
    /// <summary>
    /// About 30 ticks a second; each one invalidates only the bar strip, so the indeterminate sweep
    /// animates cheaply.
    /// </summary>
    private readonly System.Windows.Forms.Timer sweepTimer = new() { Interval = 33 };
    /// <summary>
    /// Gives the indeterminate sweep its phase; it keeps running even while the sweep timer is
    /// stopped.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();

    /// <summary>
    /// Device pixels per artboard unit; stays 1 until Rescale runs on handle creation.
    /// </summary>
    private float scale = 1;

    /// <summary>The cover art as last decoded; refreshed in place when a newer one arrives.</summary>
    private Bitmap coverImage;

    /// <summary>The static part of the backdrop; painted into on resize, dpi change and new art.</summary>
    private Bitmap backdrop;

    /// <summary>
    /// The primary button's glow, prebuilt with the backdrop so it is not recomputed on each paint.
    /// </summary>
    private Layer buttonGlow;
    /// <summary>
    /// All three are compared by reference against hotspot instances; null means none.
    /// </summary>
    private Hotspot hover, pressed, focused;
    /// <summary>
    /// showFocus is true only after keyboard navigation; closing marks that the next close attempt
    /// should go through.
    /// </summary>
    private bool showFocus, closing;

    public MainForm(
        LauncherController controller, Theme theme, Uri site, CoverCache cover, Log log)
    {
        this.controller = controller;
        this.theme = theme;
        this.site = site;
        this.cover = cover;
        this.log = log;

        // Text gives the taskbar entry its caption even though no title bar is drawn.
        Text = "Mineza";
        AccessibleName = "Mineza launcher";
        Icon = theme.Icon;

        // No system chrome. The art is the art, and this corner of a launcher is not a
        // shrinkable Windows 95 window edge.
        FormBorderStyle = FormBorderStyle.None;
        // Turning off automatic scaling leaves all sizing to Rescale and the scale field.
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Theme.Background;
        // The base 960x600 size is only provisional; OnHandleCreated resizes for the real dpi.
        ClientSize = new Size((int)BaseWidth, (int)BaseHeight);
        StartPosition = FormStartPosition.Manual;

        // Centres on the monitor under the cursor at the base size; Rescale recentres once the dpi
        // is known.
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        Location = new Point(
            area.X + (area.Width - Width) / 2,
            area.Y + (area.Height - Height) / 2);

        // User paint with double buffering stops the hand-drawn layers from flickering on each
        // invalidate.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);

        minimize = new Hotspot("Minimize", AccessibleRole.PushButton,
            () => WindowState = FormWindowState.Minimized);
        close = new Hotspot("Close", AccessibleRole.PushButton, Close);
        // Named at first with an empty string; OnViewChanged sets the real label before the first
        // paint.
        primary = new Hotspot("", AccessibleRole.PushButton, () => controller.PrimaryAsync());
        cancel = new Hotspot("Cancel", AccessibleRole.PushButton, controller.Cancel);

        changeFolder = new Hotspot("Change folder", AccessibleRole.Link, ChooseFolder);
        repair = new Hotspot("Repair files", AccessibleRole.Link, () => controller.RepairAsync());
        signOut = new Hotspot("Sign out", AccessibleRole.Link, () => controller.SignOutAsync());

        // Listed in painting order, left to right; hidden links are skipped when the row is laid
        // out.
        links = new[]
        {
            changeFolder,
            new Hotspot("Website", AccessibleRole.Link, () => OpenUrl(new Uri("https://game-site.example/"))),
            new Hotspot("Play in browser", AccessibleRole.Link, () => OpenSite("/")),
            repair, signOut,
        };

        // The order decides both hit-testing priority (the first match wins) and the Tab order.
        hotspots = new[] { primary, cancel }.Concat(links).Concat(new[] { minimize, close }).ToList();

        // Synchronous decode of the cached art, so the first backdrop already has a cover when one
        // was cached.
        coverImage = Decode(cover.Load());

        controller.Changed += OnViewChanged;
        controller.GameStarted += OnGameStarted;
        controller.GameExited += BringBack;
        controller.AttentionNeeded += BringBack;
        // Setting closing first lets OnFormClosing pass straight through, without waiting on a
        // busy controller.
        controller.ExitRequested += () => { closing = true; Close(); };

        serverTimer.Tick += (sender, e) => controller.RefreshServerAsync();
        // Only the bar strip is invalidated, which OnPaint detects to repaint just the bar.
        sweepTimer.Tick += (sender, e) => Invalidate(BarArea);

        // Applies the initial view state to the hotspots and timers before the window is shown.
        OnViewChanged();
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // Adding the system menu and minimize box gives the borderless window taskbar minimize
            // and restore.
            cp.Style |= 0x00080000 | 0x00020000;  // WS_SYSMENU (taskbar + close) | WS_MINIMIZEBOX
            cp.ClassStyle |= 0x00020000;          // CS_DROPSHADOW
            return cp;
        }
    }

    // ---- Drawing ------------------------------------------------------------------------

    private RectangleF BarBounds => new(0, ClientSize.Height - BarHeight * scale, ClientSize.Width, BarHeight * scale);
    /// <summary>
    /// Reaches 4 units above the bar so the 3-unit halo PaintBar draws above the fill is repainted
    /// too.
    /// </summary>
    private Rectangle BarArea => Rectangle.FromLTRB(0, (int)(BarBounds.Top - Px(4)), ClientSize.Width, ClientSize.Height);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Rescales to the window's actual dpi and centres in the working area of the monitor the
        // window landed on.
        Rescale(WindowDpi(), Point.Empty, Screen.FromHandle(Handle).WorkingArea);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Polling starts only once the window is visible.
        serverTimer.Start();
        // Runs without being awaited, so fetching new art doesn't hold up the controller's start.
        RefreshCoverAsync();
        await controller.StartAsync();
    }

    protected override async void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // A second pass, after closing is set, or an idle controller lets the close proceed
        // normally.
        if (closing || !controller.Busy) return;

        // Installing stops cleanly, not mid-extraction.
        e.Cancel = true;
        closing = true;
        controller.Cancel();
        // Waits until the running work ends or 5 seconds pass, whichever comes first, then closes
        // anyway.
        await Task.WhenAny(controller.Running, Task.Delay(5000));
        // closing is already true, so this second Close skips the busy check and completes.
        Close();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Detaching Changed stops late controller notifications from invalidating a closed form.
        controller.Changed -= OnViewChanged;
        serverTimer.Dispose();
        sweepTimer.Dispose();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The bitmaps and glow layer are owned only by this form, so they are freed here.
            backdrop?.Dispose();
            buttonGlow?.Dispose();
            coverImage?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>Borderless drag, and survival of a dpi change under a placed window.</summary>
    protected override void WndProc(ref Message m)
    {
        switch (m.Msg)
        {
            // Only a plain client-area hit (result 1) in the top drag band, and not over any
            // hotspot, becomes a caption hit, so the window drags but buttons still click.
            case 0x0084:  // WM_NCHITTEST
                base.WndProc(ref m);
                // The low and high words are signed screen coordinates; casting to short keeps
                // negative values on monitors left of or above the primary.
                var screen = new Point((short)(m.LParam.ToInt64() & 0xFFFF), (short)((m.LParam.ToInt64() >> 16) & 0xFFFF));
                var at = PointToClient(screen);
                if (m.Result.ToInt32() == 1 && at.Y < DragHeight * scale && HitTest(at) == null)
                    m.Result = (IntPtr)2;  // HTCAPTION
                return;

            // The low word of wParam carries the new dpi, and lParam points to the suggested
            // window rectangle.
            case 0x02E0:  // WM_DPICHANGED
                // The window is being dragged somewhere with a different dpi. Scale to the new
                // monitor, anchored where the drag has it.
                var rect = (Rect)Marshal.PtrToStructure(m.LParam, typeof(Rect));
                // Only the suggested top-left is kept; Rescale works out its own size, and a null
                // centre leaves the window where the drag put it.
                Rescale((int)(m.WParam.ToInt64() & 0xFFFF), new Point(rect.Left, rect.Top), null);
                // A zero result reports the message as handled.
                m.Result = IntPtr.Zero;
                return;
        }

        base.WndProc(ref m);
    }

    /// <summary>
    /// Matches the native RECT layout so the suggested window rectangle can be marshalled from
    /// lParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// Order matters: the backdrop resets every pixel in the clip, then widgets are painted over it
    /// from back to front, ending with window buttons and the focus ring.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;

        // The backdrop — window art, and deliberately not scaled further with the rest of the
        // interface. Its own pixel grid stays put; a progress sweep or hover only ever dirties a
        // strip of it.
        if (backdrop != null)
        {
            // The backdrop is opaque, so it fully replaces stale pixels in the clip. (SourceCopy
            // did the same on Windows, but under Mono it draws nothing at all.)
            g.DrawImage(backdrop,
                new Rectangle(Point.Empty, backdrop.Size), 0, 0, backdrop.Width, backdrop.Height,
                GraphicsUnit.Pixel);
            // Everything drawn after the backdrop blends over it.
            g.CompositingMode = CompositingMode.SourceOver;
        }

        // Turns on smoothing for the live widgets, as RebuildBackdrop does for the backdrop.
        Draw.Smooth(g);
        var view = controller.View;

        // The bottom bar animates; nothing else changes with it and nothing else sits under it,
        // so that is all this event repaints.
        if (BarArea.Contains(e.ClipRectangle))
        {
            // A clip fully inside the strip comes from the sweep timer; since the backdrop already
            // restored it, painting the bar alone is enough.
            PaintBar(g, view);
            return;
        }

        PaintPanel(g, view);
        PaintLinks(g);
        PaintCancel(g);
        PaintPrimary(g, view);
        PaintStatus(g, view);
        PaintBar(g, view);
        PaintWindowButtons(g);
        PaintFocus(g);
    }

    // ---- Input --------------------------------------------------------------------------

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Hit testing uses bounds from the last paint, so hover follows whatever layout is on
        // screen.
        SetHover(HitTest(e.Location));
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        SetHover(null);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;

        // Mouse use hides the keyboard focus ring until the next Tab.
        showFocus = false;
        pressed = HitTest(e.Location);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left) return;

        // The field is cleared before Click runs, so a handler that repaints sees nothing as
        // pressed.
        var pressed = this.pressed;
        this.pressed = null;
        Invalidate();

        // Fires only if the release lands on the same hotspot as the press and it is still
        // enabled, so dragging off a button cancels it.
        if (pressed != null && ReferenceEquals(pressed, HitTest(e.Location)) && pressed.Enabled)
            pressed.Click();
    }

    protected override bool ProcessDialogKey(Keys keyData)
    {
        // Tab and Shift+Tab cycle through hotspots because there are no real controls to take
        // focus.
        if (keyData == Keys.Tab || keyData == (Keys.Tab | Keys.Shift))
        {
            MoveFocus(keyData == Keys.Tab ? 1 : -1);
            return true;
        }

        if (keyData == Keys.Enter)
        {
            // With nothing visibly focused, Enter falls back to the primary button; Press still
            // skips it when disabled.
            Press(focused != null && focused.Visible ? focused : primary);
            return true;
        }

        if (keyData == Keys.Escape)
        {
            // Escape is always consumed, whether or not there is anything to cancel.
            if (controller.View.CanCancel) controller.Cancel();
            return true;
        }

        return base.ProcessDialogKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Space acts only on a visible focused hotspot, with no primary fallback as Enter has.
        if (e.KeyCode == Keys.Space && focused != null && focused.Visible) Press(focused);
    }

    // ---- State ---------------------------------------------------------------------------

    protected override AccessibleObject CreateAccessibilityInstance() => new WindowAccessible(this);

    /// <summary>
    /// Maps view flags onto hotspot names, visibility and enabled state, then starts or stops the
    /// sweep timer and repaints.
    /// </summary>
    private void OnViewChanged()
    {
        var view = controller.View;

        primary.Name = view.ButtonLabel;
        primary.Enabled = !view.Busy;
        cancel.Visible = view.CanCancel;
        // On a first install the folder link takes the place of Repair; the two are never shown
        // together.
        changeFolder.Visible = view.IsFirstInstall;
        repair.Visible = !view.IsFirstInstall;
        signOut.Visible = view.PlayerName != null;
        // All three links are disabled together while the controller is busy.
        repair.Enabled = signOut.Enabled = changeFolder.Enabled = !view.Busy;

        // The timer runs only while progress is indeterminate; determinate progress repaints
        // through Changed.
        if (view.Indeterminate) sweepTimer.Start();
        else sweepTimer.Stop();

        // Clears hover from a hotspot that became hidden or disabled, so the hand cursor and
        // highlight don't linger.
        if (hover != null && (!hover.Visible || !hover.Enabled)) SetHover(null);

        Invalidate();
    }

    /// <summary>
    /// Gets out of the way once the game has had a moment to come up, rather than staying covered
    /// for the whole of someone's session.
    /// </summary>
    private async void OnGameStarted()
    {
        // The form may close during the delay; the IsDisposed check avoids touching a disposed
        // window.
        await Task.Delay(TimeSpan.FromSeconds(1.5));
        if (!IsDisposed) WindowState = FormWindowState.Minimized;
    }

    private void BringBack()
    {
        // Restores from minimized before activating, so the window comes back rather than just
        // flashing on the taskbar.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    private void ChooseFolder()
    {
        // Walks up from the chosen folder to its nearest existing ancestor so the dialog opens
        // somewhere real; the loop ends when no parent remains.
        var start = controller.View.Folder;
        while (start != null && !Directory.Exists(start)) start = Path.GetDirectoryName(start);

        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose where to install Mineza",
            ShowNewFolderButton = true,
            SelectedPath = start ?? "",
        };

        // A cancelled dialog leaves the folder unchanged.
        if (dialog.ShowDialog(this) == DialogResult.OK) controller.ChooseFolder(dialog.SelectedPath);
    }

    private void OpenSite(string path)
    {
        // Trimming the trailing slash first keeps the join single-slashed: a site ending in "/"
        // plus "/" gives one slash, not two.
        OpenUrl(new Uri(site.AbsoluteUri.TrimEnd('/') + path));
    }

    private void OpenUrl(Uri url)
    {
        try
        {
            // Shell execution passes the address to the system's default handler; disposing the
            // Process object doesn't end the launched program.
            using var process = Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            // Failures to launch are only logged; the click does nothing visible.
            log.Warn($"can't open {url}", e);
        }
    }

    private async Task RefreshCoverAsync()
    {
        // Decoding runs back on the UI thread after the await, so swapping the image and
        // rebuilding the backdrop stay on that thread.
        var bytes = await cover.RefreshAsync();
        var fresh = Decode(bytes);
        // Undecodable or missing fresh art keeps the current image; a closed form is left alone
        // and the fresh image is let go.
        if (IsDisposed) fresh?.Dispose();
        if (fresh == null || IsDisposed) return;

        // The old image is freed only after a good replacement is decoded.
        coverImage?.Dispose();
        coverImage = fresh;
        // The cover is baked into the backdrop, so new art needs a rebuild and not just a repaint.
        RebuildBackdrop();
        Invalidate();
    }

    private Bitmap Decode(byte[] bytes)
    {
        // Null bytes mean no art, so no decode is attempted.
        if (bytes == null) return null;

        try
        {
            using var stream = new MemoryStream(bytes);
            using var image = Image.FromStream(stream);
            // Copying into a new Bitmap frees it from the stream, because an image read from a
            // stream needs that stream kept open for its lifetime.
            return new Bitmap(image);
        }
        catch (ArgumentException e)
        {
            // A codec the runtime can't read — treat it as no art at all.
            log.Warn("the background art doesn't decode", e);
            return null;
        }
    }

    /// <summary>
    /// Scale is the smallest of the dpi factor and 96 percent of the working area's fit; for
    /// example 144 dpi on a 1366x728 area gives min(1.5, 1.366, 1.165) = 1.165, so a 1118x699
    /// window.
    /// </summary>
    private void Rescale(int dpi, Point location, Rectangle? centerIn)
    {
        // With no centring area, the scale is capped by the monitor under the given location.
        var area = centerIn ?? Screen.FromPoint(location).WorkingArea;
        scale = Math.Min(dpi / 96f,
            Math.Min(area.Width * 0.96f / BaseWidth, area.Height * 0.96f / BaseHeight));

        var size = new Size((int)Math.Round(BaseWidth * scale), (int)Math.Round(BaseHeight * scale));
        // Only the startup path centres; a dpi change keeps the position the drag produced.
        if (centerIn.HasValue)
            location = new Point(area.X + (area.Width - size.Width) / 2, area.Y + (area.Height - size.Height) / 2);

        // The resize raises its own layout and paint, but the backdrop must be rebuilt for the new
        // client size before the next paint.
        Bounds = new Rectangle(location, size);
        RebuildBackdrop();
        Invalidate();
    }

    private int WindowDpi()
    {
        // GetDpiForWindow is missing from older user32, and the screen's own dpi is read then.
        try { return (int)GetDpiForWindow(Handle); }
        catch (EntryPointNotFoundException) { using var screen = Graphics.FromHwnd(Handle); return (int)screen.DpiX; }
    }

    // ---- Paint helpers --------------------------------------------------------------------

    private RectangleF Scaled(RectangleF r) =>
        new(r.X * scale, r.Y * scale, r.Width * scale, r.Height * scale);

    /// <summary>
    /// Converts artboard units to device pixels; at scale 1.5, Px(40) is 60.
    /// </summary>
    private float Px(float pixels) => pixels * scale;

    /// <summary>
    /// Fonts are sized in pixels, scaled like every other dimension.
    /// </summary>
    private Font Typeface(Face face, float pixels) => theme.Font(face, pixels * scale);

    /// <summary>
    /// The whole static backdrop at the window's size and dpi, painted once: the ground, the fog
    /// of war, the painted sky, the cover art, the scrims, the frame and the logo treatment.
    /// Everything on it is static within an event, which is what makes acquiring it once cheap —
    /// a progress sweep and a hover then only ever repaint a strip of it.
    /// </summary>
    private void RebuildBackdrop()
    {
        // A zero-sized client area, as when minimized, leaves the previous backdrop in place.
        var size = ClientSize;
        if (size.Width <= 0 || size.Height <= 0) return;

        // Premultiplied alpha is the format GDI+ composites fastest when this bitmap is drawn on
        // each paint.
        var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            Draw.Smooth(g);
            // Layer order: ground, cover art, shading, logo, then the panel frame on top.
            PaintSky(g, size);
            PaintCover(g, size);
            PaintShade(g, size);
            PaintLogo(g);
            PaintFrame(g, Scaled(PanelBox));

            // The frame's own glow spills onto the bar strip beneath it.
            using (var light = new SolidBrush(Draw.Alpha(Theme.FrameHigh, 0.14)))
                g.FillRectangle(light, 0, size.Height - Px(BarHeight), size.Width, Px(BarHeight));
        }

        // The old backdrop is replaced only once the new one is fully drawn.
        backdrop?.Dispose();
        backdrop = bitmap;

        // Its glow sits on top of this backdrop and over the window's opaque client area, so it
        // is unaffected by the window itself alpha-compositing the result onto the desktop. It is
        // laid once, not every frame.
        var button = Scaled(PrimaryBox);
        buttonGlow?.Dispose();
        // Built for the current scale, so it is rebuilt alongside the backdrop; PaintPrimary draws
        // it only while the button is enabled.
        buttonGlow = Draw.Glow(button, Px(16), g =>
        {
            using var path = Draw.Rounded(button, Px(4));
            using var fill = new SolidBrush(Color.FromArgb(160, 0xFF, 0xAA, 0x3C));
            g.FillPath(fill, path);
        });
    }

    private void PaintSky(Graphics g, Size size)
    {
        // The brush rectangle overhangs the fill by a pixel at top and bottom so its ends land
        // outside the painted area.
        using (var ground = new LinearGradientBrush(new Rectangle(0, -1, size.Width, size.Height + 2),
                   Theme.BackgroundTop, Theme.Background, 90))
        {
            // Fades from the top colour to the background by 75 percent of the height, then stays
            // flat to the bottom.
            ground.InterpolationColors = new ColorBlend
            {
                Colors = new[] { Theme.BackgroundTop, Theme.Background, Theme.Background },
                Positions = new[] { 0f, 0.75f, 1 },
            };
            g.FillRectangle(ground, 0, 0, size.Width, size.Height);
        }

        using var ellipse = new GraphicsPath();
        // The ellipse starts above and left of the window and is 1.2 widths across, so its glow
        // spreads beyond the top edge.
        ellipse.AddEllipse(size.Width * -0.10f, size.Height * -0.29f, size.Width * 1.2f, size.Height * 0.9f);
        using var warmth = new PathGradientBrush(ellipse)
        {
            CenterColor = Draw.Alpha(Draw.Hex("#20568e"), 0.55),
            SurroundColors = new[] { Draw.Alpha(Draw.Hex("#20568e"), 0) },
            Blend = new Blend { Factors = new float[] { 0, 0, 1 }, Positions = new float[] { 0, 0.3f, 1 } },
        };
        g.FillPath(warmth, ellipse);
    }

    /// <summary>
    /// The painted sky, under the pixel grid and above the ground — at 60 percent, so it reads as
    /// the look of the world rather than as a photograph pasted behind the launcher.
    /// </summary>
    private void PaintCover(Graphics g, Size size)
    {
        if (coverImage == null) return;

        // Cover-scaled and centred on the sky, so the art stays whole at any window proportion.
        var ratio = Math.Max((float)size.Width / coverImage.Width, (float)size.Height / coverImage.Height);
        var drawn = new RectangleF(
            (size.Width - coverImage.Width * ratio) / 2,
            0,
            coverImage.Width * ratio,
            coverImage.Height * ratio);

        using var attributes = new ImageAttributes();
        // Matrix33 scales each pixel's alpha, drawing the art at 60 percent.
        attributes.SetColorMatrix(new ColorMatrix { Matrix33 = CoverOpacity });
        // Mirrored wrapping stops interpolation from pulling transparent or dark pixels in at the
        // image edges.
        attributes.SetWrapMode(WrapMode.TileFlipXY);

        g.DrawImage(coverImage, Rectangle.Round(drawn), 0, 0, coverImage.Width, coverImage.Height,
            GraphicsUnit.Pixel, attributes);
    }

    /// <summary>
    /// The fog of war, for legibility over the sky it sits on — a scrim washing the left edge,
    /// fading where the art shows through; a base scrim taking the sky up behind the links row;
    /// and a vignette masking the corners.
    /// </summary>
    private void PaintShade(Graphics g, Size size)
    {
        // Horizontal gradient, densest at the left edge: 86 percent background at the edge, easing
        // to 22 percent on the right.
        using (var left = new LinearGradientBrush(new Rectangle(-1, 0, size.Width + 2, size.Height),
                   Color.Black, Color.Black, 0f))
        {
            left.InterpolationColors = new ColorBlend
            {
                Colors = new[]
                {
                    Draw.Alpha(Theme.Background, 0.86), Draw.Alpha(Theme.Background, 0.78),
                    Draw.Alpha(Theme.Background, 0.32), Draw.Alpha(Theme.Background, 0.22),
                },
                Positions = new[] { 0f, 0.5f, 0.74f, 1 },
            };
            g.FillRectangle(left, 0, 0, size.Width, size.Height);
        }

        // The bottom fade starts at 60 percent of the height, 360 pixels on a 600-pixel window,
        // and darkens to 88 percent by the bottom edge.
        var horizon = size.Height * CoverOpacity;
        using (var fade = new LinearGradientBrush(
                   new RectangleF(0, horizon - 1, size.Width, size.Height - horizon + 2),
                   Draw.Alpha(Theme.Background, 0), Draw.Alpha(Theme.Background, 0.88), 90))
            g.FillRectangle(fade, 0, horizon, size.Width, size.Height - horizon);

        using var ellipse = new GraphicsPath();
        // The ellipse overhangs the window on all sides, so the darkening reaches into the
        // corners.
        ellipse.AddEllipse(size.Width * -0.30f, size.Height * -0.33f, size.Width * 1.6f, size.Height * 1.5f);
        using var vignette = new PathGradientBrush(ellipse)
        {
            CenterColor = Color.FromArgb(0, 0, 0, 0),
            SurroundColors = new[] { Color.FromArgb(209, 0, 0, 0) },
            Blend = new Blend { Factors = new float[] { 0, 1, 1 }, Positions = new float[] { 0, 0.5f, 1 } },
        };
        g.FillPath(vignette, ellipse);
    }

    /// <summary>
    /// The logo, clean, with its tagline — a soft warm drop-shadow behind the mark, and the
    /// tagline's own glow.
    /// </summary>
    private void PaintLogo(Graphics g)
    {
        var box = Scaled(LogoBox);

        // The drop-shadow is the glyph itself, offset and tinted, under a glow.
        var shadowBox = box;
        // The shadow copy sits 8 units below the logo before it is blurred.
        shadowBox.Offset(0, Px(8));
        using (var shadow = Draw.Glow(shadowBox, Px(26), lg =>
        {
            // The silhouette is drawn at 28 percent alpha in a warm colour inside the glow layer.
            Tinted(lg, theme.Logo, shadowBox, Color.FromArgb(224, 154, 62), 0.28f);
        })) shadow.DrawOn(g);

        g.DrawImage(theme.Logo, box);

        var font = Typeface(Face.Bold, 12);
        var spacing = Px(4.56f);
        var width = Draw.MeasureSpaced(g, "A WORLD THAT REFUSES TO SIT STILL", font, spacing);
        // The tagline is centred under the logo box, 10 units below its bottom.
        var x = box.X + (box.Width - width) / 2;
        var y = box.Bottom + Px(10);

        // The glow is drawn first and the crisp text over it, so the text stays sharp on its halo.
        using var glow = Draw.Glow(new RectangleF(x, y, width, font.Height), Px(10), lg =>
        {
            Draw.Spaced(lg, "A WORLD THAT REFUSES TO SIT STILL", font, Color.FromArgb(153, 65, 170, 160), x, y, spacing);
        });
        glow.DrawOn(g);

        Draw.Spaced(g, "A WORLD THAT REFUSES TO SIT STILL", font, Theme.Cyan, x, y, spacing);
    }

    /// <summary>Recolours a PNG's alpha silhouette — for a drop-shadow lifted from the logo's own shape.</summary>
    private static void Tinted(Graphics g, Image image, RectangleF target, Color color, float alpha)
    {
        // Rows 0 to 2 are zero, so source colour is dropped; row 3 scales alpha by the given
        // value, and row 4 adds the target colour, leaving only the tinted silhouette.
        var matrix = new ColorMatrix(new[]
        {
            new float[5], new float[5], new float[5],
            new[] { 0, 0, 0, alpha, 0f },
            new[] { color.R / 255f, color.G / 255f, color.B / 255f, 0, 1f },
        });

        using var attributes = new ImageAttributes();
        attributes.SetColorMatrix(matrix);
        g.DrawImage(image, Rectangle.Round(target), 0, 0, image.Width, image.Height,
            GraphicsUnit.Pixel, attributes);
    }

    private void PaintFrame(Graphics g, RectangleF box)
    {
        // The inner chamfers shrink by a unit per inset step so the cut corners stay in line with
        // the outer one.
        var chamfer = Px(12);

        using (var outer = Draw.Chamfer(box, chamfer))
        {
            // The glow is laid down before the border fill so it spreads outside the frame.
            using (var glow = Draw.Glow(box, Px(7), lg =>
            {
                using var stroke = new SolidBrush(Color.FromArgb(140, 0x3A, 0xA9, 0xEF));
                lg.FillPath(stroke, outer);
            })) glow.DrawOn(g);

            using var border = new LinearGradientBrush(
                RectangleF.Inflate(box, 0, 1), Theme.FrameHigh, Theme.FrameLow, 90);
            g.FillPath(border, outer);
        }

        // The inner surface, then its sheen, glow and edge lines clipped to it.
        var inner = RectangleF.Inflate(box, -Px(2), -Px(2));
        using var path = Draw.Chamfer(inner, chamfer - Px(1));

        using (var slate = new LinearGradientBrush(
                   RectangleF.Inflate(inner, 0, 1), Theme.PanelTop, Theme.PanelBottom, 90))
            g.FillPath(slate, path);

        // Clipping to the inner path keeps the sheen, wash and edge lines inside; Restore lifts
        // the clip again before the tab is drawn.
        var saved = g.Save();
        g.SetClip(path);

        using (var sheen = new GraphicsPath())
        {
            // The ellipse is much larger than the panel and sits mostly above it, so only its
            // lower curve shows.
            sheen.AddEllipse(
                inner.X + inner.Width * -0.70f, inner.Y - inner.Height * 0.8f,
                inner.Width * 2.4f, inner.Height * 1.6f);
            using var blue = new PathGradientBrush(sheen)
            {
                CenterColor = Color.FromArgb(89, 0x18, 0x4E, 0x82),
                SurroundColors = new[] { Color.FromArgb(0, 0x18, 0x4E, 0x82) },
                Blend = new Blend { Factors = new float[] { 0, 0, 1 }, Positions = new float[] { 0, 0.4f, 1 } },
            };
            g.FillPath(blue, sheen);
        }

        // A thick stroke along the inner path, blurred and clipped, makes a glow along the inside
        // of the edge.
        using (var glow = Draw.Glow(inner, Px(30), lg =>
        {
            using var wash = new Pen(Color.FromArgb(110, 0x3A, 0xA9, 0xEF), Px(10));
            lg.DrawPath(wash, path);
        })) glow.DrawOn(g);

        using (var line = Draw.Chamfer(RectangleF.Inflate(inner, -Px(1.5f), -Px(1.5f)), chamfer - Px(2)))
        using (var pen = new Pen(Theme.PanelEdge, Px(3)))
            g.DrawPath(pen, line);

        using (var line = Draw.Chamfer(RectangleF.Inflate(inner, -Px(3.5f), -Px(3.5f)), chamfer - Px(3)))
        using (var pen = new Pen(Draw.Alpha(Theme.FrameHigh, 0.28), Px(1)))
            g.DrawPath(pen, line);

        g.Restore(saved);

        // The lit tab hanging off the frame's left edge.
        using (var tab = new SolidBrush(Theme.FrameTab))
            g.FillRectangle(tab, box.X - Px(1), box.Y + box.Height * 0.22f, Px(3), Px(34));
    }

    /// <summary>
    /// Draws the live contents of the panel: server state, two version or install rows, then the
    /// sign-in line.
    /// </summary>
    private void PaintPanel(Graphics g, LauncherView view)
    {
        var left = Px(PanelBox.X + 26);
        var right = Px(PanelBox.Right - 24);
        var y = Px(PanelBox.Y + 22);

        // Unknown server states fall back to the faint text colour.
        var color = view.Server == ServerState.Online ? Theme.Green
            : view.Server == ServerState.Offline ? Theme.Red
            : Theme.TextFaint;

        using (var halo = new SolidBrush(Draw.Alpha(color, 0.25)))
        using (var dot = new SolidBrush(color))
        {
            // A 14-unit halo with a 6-unit dot centred inside it.
            g.FillEllipse(halo, left - Px(3), y + Px(1), Px(14), Px(14));
            g.FillEllipse(dot, left + Px(1), y + Px(5), Px(6), Px(6));
        }

        Draw.Spaced(g, view.ServerText, Typeface(Face.Bold, 13), color, left + Px(18), y, Px(1.82f));
        // Rows sit 34 units apart, starting 36 units below the server line.
        y += Px(36);

        // Either the delta against what's installed, or — on a first run — where it's going.
        if (view.IsFirstInstall)
        {
            PaintRow(g, "Install to", view.Folder ?? "", left, right, y, path: true);
            PaintRow(g, "Download", view.DownloadText, left, right, y + Px(34), path: false);
        }
        else
        {
            PaintRow(g, "Installed", view.InstalledText, left, right, y, path: false);
            PaintRow(g, "Latest", view.LatestText, left, right, y + Px(34), path: false);
        }

        // The sign-in line sits 80 units below the first row.
        y += Px(80);
        if (view.PlayerName == null)
        {
            Draw.Fitted(g, "Not signed in", Typeface(Face.Mono, 13), Theme.TextFaint,
                new RectangleF(left, y + Px(2), right - left, Px(20)));
            return;
        }

        const string prefix = "Signed in as ";
        var prefixFont = Typeface(Face.Mono, 13);
        Draw.Fitted(g, prefix, prefixFont, Theme.TextDim,
            new RectangleF(left, y + Px(2), right - left, Px(20)));

        // The name starts right after the measured prefix and gets the rest of the width, trimmed
        // if too long.
        var x = left + Draw.Measure(g, prefix, prefixFont);
        Draw.Fitted(g, view.PlayerName, Typeface(Face.SemiBold, 15), Theme.Text,
            new RectangleF(x, y, right - x, Px(22)));
    }

    /// <summary>
    /// Draws a spaced, upper-cased label on the left and its value right-aligned in the remaining
    /// width, with a dashed rule under the row.
    /// </summary>
    private void PaintRow(Graphics g, string label, string value, float left, float right, float y, bool path)
    {
        var end = Draw.Spaced(g, label.ToUpperInvariant(), Typeface(Face.Mono, 11),
            Theme.TextFaint, left, y + Px(3), Px(1.76f));

        // The value slot starts 18 units after the label, as measured by Draw.Spaced.
        var slot = RectangleF.FromLTRB(left + end + Px(18), y, right, y + Px(22));
        // Paths are trimmed in the middle so both the drive and the final folder stay readable;
        // other values are trimmed at the end.
        Draw.Fitted(g, value, path ? Typeface(Face.Mono, 13) : Typeface(Face.SemiBold, 15),
            Theme.Text, slot, StringAlignment.Far,
            path ? StringTrimming.EllipsisPath : StringTrimming.EllipsisCharacter);

        using var rule = new Pen(Theme.Rule, Px(1)) { DashStyle = DashStyle.Dash };
        g.DrawLine(rule, left, y + Px(26), right, y + Px(26));
    }

    private void PaintLinks(Graphics g)
    {
        var font = Typeface(Face.Bold, 11);
        var spacing = Px(1.32f);
        var x = Px(Gutter);
        var y = Px(LinksTop);

        // Hidden links are skipped without leaving a gap, so the row closes up.
        foreach (var link in links.Where(l => l.Visible))
        {
            var label = link.Name.ToUpperInvariant();
            var width = Draw.MeasureSpaced(g, label, font, spacing);

            // The hit area is padded 4 units sideways and 6 up and down around the text.
            link.Bounds = new RectangleF(x - Px(4), y - Px(6), width + Px(8), font.Height + Px(12));

            // Disabled links draw at 40 percent, and the hover colour and underline apply only to
            // enabled links.
            var color = !link.Enabled ? Draw.Alpha(Theme.Link, 0.4)
                : ReferenceEquals(link, hover) ? Color.White
                : Theme.Link;

            Draw.Spaced(g, label, font, color, x, y, spacing);
            if (ReferenceEquals(link, hover) && link.Enabled)
            {
                using var underline = new Pen(color, Px(1));
                g.DrawLine(underline, x, y + font.Height + Px(1), x + width, y + font.Height + Px(1));
            }

            // Links are separated by 26 units.
            x += width + Px(26);
        }
    }

    private void PaintCancel(Graphics g)
    {
        // Bounds are set even while hidden; HitTest and the focus ring skip it through Visible.
        cancel.Bounds = Scaled(CancelBox);
        if (!cancel.Visible) return;

        var box = cancel.Bounds;
        var hot = ReferenceEquals(cancel, hover);

        using (var path = Draw.Rounded(box, Px(3)))
        {
            using (var slate = new LinearGradientBrush(
                       RectangleF.Inflate(box, 0, 1), Theme.SecondaryTop, Theme.SecondaryBottom, 90))
                g.FillPath(slate, path);

            using var border = new Pen(hot ? Theme.SecondaryHover : Theme.SecondaryBorder, Px(1));
            g.DrawPath(border, path);
        }

        var font = Typeface(Face.Bold, 12);
        var spacing = Px(1.68f);
        var width = Draw.MeasureSpaced(g, "CANCEL", font, spacing);
        Draw.Spaced(g, "CANCEL", font, hot ? Color.White : Theme.SecondaryText,
            box.X + (box.Width - width) / 2, box.Y + (box.Height - font.Height) / 2, spacing);
    }

    /// <summary>
    /// Records the button bounds, then draws glow, gradient, highlight line, border, label and an
    /// optional note, all through one state tint.
    /// </summary>
    private void PaintPrimary(Graphics g, LauncherView view)
    {
        primary.Bounds = Scaled(PrimaryBox);
        var box = primary.Bounds;
        var enabled = primary.Enabled;

        // One tint for whatever state the button is in, whichever brushes it picked.
        Func<Color, Color> tint = c => !enabled ? Draw.Disabled(c)
            : ReferenceEquals(primary, pressed) ? Draw.Brightness(c, 0.95)
            : ReferenceEquals(primary, hover) ? Draw.Brightness(c, 1.07)
            : c;

        // The glow is left off while disabled, so a busy button looks flat.
        if (enabled) buttonGlow?.DrawOn(g);

        using (var path = Draw.Rounded(box, Px(4)))
        {
            // A near-white sheet across the top, per the bevel motif.
            using (var gradient = new LinearGradientBrush(
                       RectangleF.Inflate(box, 0, 1), Color.Black, Color.Black, 90))
            {
                gradient.InterpolationColors = new ColorBlend
                {
                    Colors = Theme.ButtonStops.Select(tint).ToArray(),
                    Positions = Theme.ButtonPositions,
                };
                g.FillPath(gradient, path);
            }

            using (var top = new Pen(Draw.Alpha(tint(Color.White), 0.75), Px(1)))
                g.DrawLine(top, box.X + Px(4), box.Y + Px(1.5f), box.Right - Px(4), box.Y + Px(1.5f));

            using var border = new Pen(tint(Theme.ButtonBorder), Px(1));
            g.DrawPath(border, path);
        }

        var label = view.ButtonLabel;
        // Labels over 10 characters drop from 21 to 18 units, and letter spacing follows at 14
        // percent of that size.
        var face = Typeface(Face.SemiBold, label.Length > 10 ? 18 : 21);
        var spacing = Px((label.Length > 10 ? 18 : 21) * 0.14f);
        var note = (view.ButtonNote ?? "").ToUpperInvariant();
        var noteFont = Typeface(Face.Mono, 11);
        var noteSpacing = Px(2.2f);

        var width = Draw.MeasureSpaced(g, label, face, spacing);
        // With a note the label moves to 16 units from the top; without one it is centred
        // vertically.
        var y = note.Length > 0 ? box.Y + Px(16) : box.Y + (box.Height - face.Height) / 2;

        Draw.Spaced(g, label, face, tint(Theme.ButtonText),
            box.X + (box.Width - width) / 2, y, spacing);

        if (note.Length == 0) return;

        // The note's centring width is capped at the button width less 24 units.
        var noteWidth = Math.Min(Draw.MeasureSpaced(g, note, noteFont, noteSpacing), box.Width - Px(24));
        Draw.Spaced(g, note, noteFont, tint(Theme.ButtonNote),
            box.X + (box.Width - noteWidth) / 2, box.Bottom - Px(28), noteSpacing);
    }

    private void PaintStatus(Graphics g, LauncherView view)
    {
        // The status and progress text share the row ending at 920 units.
        var right = Px(920);       // the content column, per the artboard
        var y = Px(StatusTop);
        var progressWidth = 0f;

        if (!string.IsNullOrEmpty(view.ProgressText))
        {
            var font = Typeface(Face.Mono, 12);
            // Progress text is measured first and drawn right-aligned, so the status text can stop
            // 24 units short of it.
            progressWidth = Draw.Measure(g, view.ProgressText, font);
            Draw.Fitted(g, view.ProgressText, font, Theme.Cyan,
                new RectangleF(right - progressWidth - Px(4), y + Px(1), progressWidth + Px(4), Px(20)),
                StringAlignment.Far);
        }

        var color = view.StatusTone == Tone.Good ? Theme.Green
            : view.StatusTone == Tone.Bad ? Theme.Red
            : Theme.TextDim;

        Draw.Fitted(g, view.Status, Typeface(Face.Mono, 13), color,
            RectangleF.FromLTRB(Px(Gutter), y, right - progressWidth - Px(24), y + Px(20)));
    }

    private void PaintBar(Graphics g, LauncherView view)
    {
        var area = BarBounds;

        RectangleF fill;
        // A numeric progress value wins over the indeterminate flag; a share of 0.25 fills a
        // quarter of the width.
        if (view.Progress is double share)
        {
            fill = new RectangleF(area.X, area.Y, (float)(area.Width * share), area.Height);
        }
        else if (view.Indeterminate)
        {
            // The sweep repeats every 1.6 seconds and moves from fully left of the window to fully
            // right; on a 960-wide bar at 800 ms its left edge is at -211 + 1171 x 0.5 = 374.
            var frac = (clock.ElapsedMilliseconds % 1600) / 1600f;
            var sweep = area.Width * 0.22f;
            fill = new RectangleF(-sweep + (area.Width + sweep) * frac, area.Y, sweep, area.Height);
        }
        else
        {
            return;
        }

        // A zero share draws nothing, not even the halo.
        if (fill.Width <= 0) return;

        using (var bevel = new LinearGradientBrush(RectangleF.Inflate(fill, 1, 0), Theme.FrameLow, Theme.Cyan, 0f))
        {
            bevel.InterpolationColors = new ColorBlend
            {
                Colors = new[] { Theme.FrameLow, Theme.FrameHigh, Theme.Cyan },
                Positions = new[] { 0f, 0.7f, 1 },
            };
            g.FillRectangle(bevel, fill);
        }
        using (var halo = new SolidBrush(Draw.Alpha(Theme.FrameHigh, 0.18)))
            g.FillRectangle(halo, fill.X, fill.Y - Px(3), fill.Width, Px(3));
    }

    private void PaintWindowButtons(Graphics g)
    {
        // Two 46x34 squares at the top-right corner, minimize to the left of close.
        minimize.Bounds = new RectangleF(ClientSize.Width - Px(92), 0, Px(46), Px(34));
        close.Bounds = new RectangleF(ClientSize.Width - Px(46), 0, Px(46), Px(34));

        foreach (var button in new[] { minimize, close })
        {
            var hot = ReferenceEquals(button, hover);
            if (hot)
            {
                // Hover on close gives a red plate and on minimize a faint white one.
                var plate = ReferenceEquals(button, close) ? Draw.Alpha(Theme.Red, 0.85) : Color.FromArgb(28, 255, 255, 255);
                using var fill = new SolidBrush(plate);
                g.FillRectangle(fill, button.Bounds);
            }

            var glyph = new PointF(button.Bounds.X + button.Bounds.Width / 2, button.Bounds.Y + button.Bounds.Height / 2);
            // The glyphs reach 5 units each way from the centre: a dash for minimize, a cross for
            // close.
            var reach = Px(5);
            using var pen = new Pen(hot ? Color.White : Theme.TextDim, Px(1.2f));

            if (ReferenceEquals(button, minimize))
                g.DrawLine(pen, glyph.X - reach, glyph.Y, glyph.X + reach, glyph.Y);
            else
            {
                g.DrawLine(pen, glyph.X - reach, glyph.Y - reach, glyph.X + reach, glyph.Y + reach);
                g.DrawLine(pen, glyph.X - reach, glyph.Y + reach, glyph.X + reach, glyph.Y - reach);
            }
        }
    }

    private void PaintFocus(Graphics g)
    {
        // The ring shows only after keyboard navigation, around the focused hotspot's last-painted
        // bounds.
        if (!showFocus || focused == null || !focused.Visible) return;

        using var path = Draw.Rounded(RectangleF.Inflate(focused.Bounds, Px(3), Px(3)), Px(4));
        using var pen = new Pen(Theme.Focus, Px(2));
        g.DrawPath(pen, path);
    }

    // ---- Input helpers -----------------------------------------------------------------

    private Hotspot HitTest(Point point)
    {
        // The first visible hotspot in list order that contains the point wins; disabled hotspots
        // are still hit, so hover can see them.
        return hotspots.FirstOrDefault(h => h.Visible && h.Bounds.Contains(point));
    }

    private void SetHover(Hotspot target)
    {
        // Skips repeat moves within the same hotspot so repainting happens only when hover
        // changes.
        if (ReferenceEquals(target, hover)) return;

        hover = target;
        // Disabled hotspots keep the default cursor even while hovered.
        Cursor = target != null && target.Enabled ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    private void MoveFocus(int direction)
    {
        // Only visible, enabled hotspots can take focus, in the hotspots list order.
        var reachable = hotspots.Where(h => h.Visible && h.Enabled).ToList();
        if (reachable.Count == 0) return;

        var at = reachable.IndexOf(focused);
        // With nothing focused, Tab lands on the first entry and Shift+Tab on the last.
        if (at < 0) at = direction > 0 ? -1 : 0;

        // The double modulo keeps the index non-negative: with 4 reachable at index 0, stepping
        // back gives ((0 - 1) % 4 + 4) % 4 = 3.
        focused = reachable[((at + direction) % reachable.Count + reachable.Count) % reachable.Count];
        showFocus = true;
        Invalidate();
    }

    private void Press(Hotspot target)
    {
        // Hidden or disabled targets are ignored, so Enter and Space can't act on an unavailable
        // hotspot.
        if (target.Visible && target.Enabled) target.Click();
    }
}
