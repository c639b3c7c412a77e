/*
 * Shows a customer-facing window on a second monitor: a cart list and totals on the left, and a
 * rotating slideshow of images from a folder on the right. Start reads the SECOND_SCREEN section
 * of Local_Settings.ini next to the executable, builds the form only when the feature is enabled
 * and at least two screens exist, and covers the whole of screen index 1 with it. Callers then
 * push cart snapshots through UpdateCart, which returns silently while no form is alive. Stop
 * closes the form and resets the static state so Start can run again. A WinForms timer reloads and
 * advances the slideshow on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// Static facade over a single FormSecond instance; all state lives in these static fields.
    /// </summary>
    public static class SecondScreen
    {
        /// <summary>
        /// The one live window, or null before Start, after Stop, or when Start bailed out early.
        /// </summary>
        private static FormSecond _form;
        /// <summary>
        /// Set before any checks, so a disabled feature, a single-screen setup or an exception all
        /// make later Start calls return at once until Stop clears it.
        /// </summary>
        private static bool _started;
        /// <summary>
        /// Never reset, not even by Stop, so the missing-monitor warning appears at most once per
        /// process.
        /// </summary>
        private static bool _warned;

        public static void Start()
        {
            if (_started) return;
            _started = true;

            try
            {
                var exeDir = AppDomain.CurrentDomain.BaseDirectory;
                var p = Path.Combine(exeDir, "Local_Settings.ini");

                // Ini.ReadInt yields 0 for a missing key (the default) and also for text that does
                // not parse, so anything but exactly 1 leaves the feature off.
                var en = Ini.ReadInt(p, "SECOND_SCREEN", "Enabled", 0);
                if (en != 1) return;

                if (Screen.AllScreens.Length < 2)
                {
                    if (!_warned)
                    {
                        _warned = true;
                        MessageBox.Show(
                            "No se detecta pantalla extendida (segundo monitor).\nLa pantalla secundaria no se puede usar.",
                            "Pantalla secundaria no disponible",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                    return;
                }

                // Read raw; FormSecond raises values below 360 to 360, so a missing or non-numeric
                // width (420 default, or 0) still gives a usable column.
                var wIni = Ini.ReadInt(p, "SECOND_SCREEN", "ITEM_WIDTH", 420);
                var mediaDir = Ini.ReadString(p, "SECOND_SCREEN", "SCAN_FILE", "");
                // A missing key gives 10 and unparsable text gives 0, which the next line turns
                // into 10; FormSecond then uses 10 * 1000 ms.
                var timer = Ini.ReadInt(p, "SECOND_SCREEN", "PIC_TIMER", 10);
                if (timer <= 0) timer = 10;

                _form = new FormSecond(wIni, mediaDir, timer);
                _form.ShowInTaskbar = false;
                _form.ShowIcon = false;

                // Index 1 is simply the second entry Windows reports; the check above guarantees
                // it exists.
                var target = Screen.AllScreens[1];

                // Manual start position is needed or Windows would pick its own location and
                // ignore Bounds.
                _form.StartPosition = FormStartPosition.Manual;
                _form.FormBorderStyle = FormBorderStyle.None;
                // Setting Bounds fires the form's Resize handler, which stretches the right-hand
                // media panel to the new width.
                _form.Bounds = target.Bounds;
                _form.TopMost = true;
                _form.TopMost = false;

                _form.Show();

                // Makes sure the timer is stopped and the image and form are disposed when the
                // application shuts down.
                Application.ApplicationExit += (s, e) => Stop();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Safe to call when nothing was started; the finally block always clears the fields, even
        /// if Close or Dispose throws.
        /// </summary>
        public static void Stop()
        {
            try
            {
                if (_form != null && !_form.IsDisposed)
                {
                    _form.Close();
                    _form.Dispose();
                }
            }
            catch { }
            finally
            {
                _form = null;
                _started = false;
            }
        }

        /// <summary>
        /// Entry point for the caller's cart changes; null arguments are replaced by empty objects
        /// so the form never sees null.
        /// </summary>
        public static void UpdateCart(List<CartLine> items, SummarySimple summary)
        {
            if (_form == null || _form.IsDisposed) return;
            _form.UpdateCart(items ?? new List<CartLine>(), summary ?? new SummarySimple());
        }

        /// <summary>
        /// One cart line as pushed by the caller; Name and the three decimals reach a CartRow, and
        /// the decimals are formatted there.
        /// </summary>
        public class CartLine
        {
            public Image Image;
            public string Name;
            public decimal Price;
            public decimal Qty;
            public decimal Subtotal;
        }

        /// <summary>
        /// Display-ready strings, shown verbatim; the defaults match the texts the form shows
        /// before the first update.
        /// </summary>
        public class SummarySimple
        {
            public string ItemsValue = "0";
            public string TotalValue = "0,00";
        }

        // ===================== UI (tipo app) + Media rotation =====================

        private class FormSecond : Form
        {
            /// <summary>
            /// _left holds the fixed-width cart column; _right fills the rest of the screen and
            /// hosts the slideshow.
            /// </summary>
            private Panel _left;
            private Panel _right;

            private Panel _banner;

            private Panel _colHeader;
            /// <summary>
            /// Rows here are reused across updates, so its child order always matches the item
            /// order.
            /// </summary>
            private NoScrollFlowLayoutPanel _list;

            private Panel _bottom;
            private Label _itemsLine;
            private Label _totalLabel;
            private Label _totalValue;

            private PictureBox _pic;
            private Timer _mediaTimer;

            private readonly string _dir;
            private readonly int _timerSec;

            /// <summary>
            /// Sorted file paths of the current slideshow; rebuilt by LoadMedia on every timer
            /// tick.
            /// </summary>
            private List<string> _media = new List<string>();
            /// <summary>
            /// -1 means "before the first file", so the first ShowNextMedia increments it to 0.
            /// </summary>
            private int _idx = -1;

            /// <summary>
            /// Compared against lower-cased extensions, so "PHOTO.JPG" matches ".jpg".
            /// </summary>
            private readonly string[] _imgExt = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp" };

            private readonly Color C_BG = Color.White;
            private readonly Color C_TEXT = Color.Black;
            private readonly Color C_MUTED = Color.FromArgb(110, 110, 110);
            private readonly Color C_LINE = Color.FromArgb(230, 230, 230);

            /// <summary>
            /// Created once from the chosen family and shared by every header label, total label
            /// and CartRow.
            /// </summary>
            private readonly Font F_BodyBold;
            private readonly Font F_Body;
            private readonly Font F_Small;
            private readonly Font F_TotalLabel;
            private readonly Font F_TotalValue;

            private int _leftWidth;

            public FormSecond(int leftWidth, string mediaDir, int timerSec)
            {
                // Floors the column at 360 pixels: an ini value of 300 becomes 360, while 500
                // stays 500.
                _leftWidth = Math.Max(360, leftWidth);
                _dir = mediaDir ?? "";
                _timerSec = Math.Max(1, timerSec);

                // Takes the first installed family from this list; PickFontFamily falls back to
                // Segoe UI when none matches.
                var family = PickFontFamily(new[] { "SF Pro Display", "SF Pro Text", "San Francisco", "Segoe UI" });
                F_BodyBold = new Font(family, 14f, FontStyle.Bold);
                F_Body = new Font(family, 14f, FontStyle.Regular);
                F_Small = new Font(family, 12f, FontStyle.Regular);
                F_TotalLabel = new Font(family, 15f, FontStyle.Bold);
                F_TotalValue = new Font(family, 30f, FontStyle.Bold);

                FormBorderStyle = FormBorderStyle.None;
                BackColor = C_BG;
                DoubleBuffered = true;

                BuildUI();

                // Loads the list once before the first picture so the first image appears right
                // away instead of after one full interval.
                LoadMedia();
                _mediaTimer = new Timer { Interval = _timerSec * 1000 };
                // Each tick rescans the folder before advancing, so files added or deleted while
                // running are picked up within one interval.
                _mediaTimer.Tick += (s, e) =>
                {
                    LoadMedia();
                    ShowNextMedia();
                };
                _mediaTimer.Start();

                ShowNextMedia();

                // Stops the timer before releasing the picture so a late tick can't load a new
                // image into a closing form.
                FormClosing += (s, e) =>
                {
                    try { _mediaTimer?.Stop(); } catch { }
                    try
                    {
                        if (_pic?.Image != null)
                        {
                            var img = _pic.Image;
                            _pic.Image = null;
                            img.Dispose();
                        }
                    }
                    catch { }
                };
            }

            /// <summary>
            /// Layout: a left Panel with docked children (top strip, column header, bottom totals,
            /// and the scrolling list), and a right Panel whose PictureBox fills it.
            /// </summary>
            private void BuildUI()
            {
                _left = new Panel
                {
                    Location = new Point(0, 0),
                    Size = new Size(_leftWidth, Height),
                    BackColor = C_BG,
                    Padding = new Padding(20, 6, 16, 10)
                };
                Controls.Add(_left);

                _right = new Panel
                {
                    Location = new Point(_leftWidth, 0),
                    Size = new Size(Width - _leftWidth, Height),
                    BackColor = Color.Black
                };
                Controls.Add(_right);

                // The left column keeps its fixed width and only follows the height; the right
                // panel takes all remaining width, e.g. a 1920-wide screen with a 420 column
                // leaves 1500 for the picture.
                Resize += (s, e) =>
                {
                    if (_left != null && _right != null)
                    {
                        _left.Height = ClientSize.Height;
                        _right.Location = new Point(_leftWidth, 0);
                        _right.Size = new Size(ClientSize.Width - _leftWidth, ClientSize.Height);
                    }
                };

                _pic = new PictureBox
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.Black,
                    SizeMode = PictureBoxSizeMode.StretchImage
                };
                _right.Controls.Add(_pic);

                _banner = new Panel { Dock = DockStyle.Top, Height = 6, BackColor = C_BG };
                _banner.Paint += (s, e) => { DrawBottomLine(e.Graphics, _banner.ClientRectangle); };
                _left.Controls.Add(_banner);

                _colHeader = new Panel { Dock = DockStyle.Top, Height = 26, BackColor = C_BG };
                _colHeader.Paint += (s, e) => { DrawBottomLine(e.Graphics, _colHeader.ClientRectangle); };

                // The header widths 92, 62 and 80 are the same as the CartRow label widths, which
                // keeps the header over the row columns.
                var hSub = new Label
                {
                    Text = "Precio",
                    AutoSize = false,
                    Width = 92,
                    Dock = DockStyle.Right,
                    Font = F_Small,
                    ForeColor = C_MUTED,
                    TextAlign = ContentAlignment.MiddleRight
                };
                var hQty = new Label
                {
                    Text = "Cant.",
                    AutoSize = false,
                    Width = 62,
                    Dock = DockStyle.Right,
                    Font = F_Small,
                    ForeColor = C_MUTED,
                    TextAlign = ContentAlignment.MiddleRight
                };
                var hPrice = new Label
                {
                    Text = "Suma",
                    AutoSize = false,
                    Width = 80,
                    Dock = DockStyle.Right,
                    Font = F_Small,
                    ForeColor = C_MUTED,
                    TextAlign = ContentAlignment.MiddleRight
                };
                var hName = new Label
                {
                    Text = "Producto",
                    Dock = DockStyle.Fill,
                    Font = F_Small,
                    ForeColor = C_MUTED,
                    TextAlign = ContentAlignment.MiddleLeft
                };

                _colHeader.Controls.Add(hSub);
                _colHeader.Controls.Add(hQty);
                _colHeader.Controls.Add(hPrice);
                _colHeader.Controls.Add(hName);
                _left.Controls.Add(_colHeader);

                _bottom = new Panel
                {
                    Dock = DockStyle.Bottom,
                    Height = 92,
                    BackColor = C_BG,
                    Padding = new Padding(0, 8, 0, 6)
                };
                _bottom.Paint += (s, e) => { DrawTopLine(e.Graphics, _bottom.ClientRectangle); };
                _left.Controls.Add(_bottom);

                // Two equal columns: items count at the top left, the caption below it, and the
                // large total in the right column spanning both rows.
                var bottomTable = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    BackColor = C_BG,
                    ColumnCount = 2,
                    RowCount = 2,
                    Margin = new Padding(0),
                    Padding = new Padding(0)
                };
                bottomTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
                bottomTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
                bottomTable.RowStyles.Add(new RowStyle(SizeType.Percent, 45f));
                bottomTable.RowStyles.Add(new RowStyle(SizeType.Percent, 55f));
                _bottom.Controls.Add(bottomTable);

                _itemsLine = new Label
                {
                    Text = "Artículos: 0",
                    Dock = DockStyle.Fill,
                    Font = F_BodyBold,
                    ForeColor = C_TEXT,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                bottomTable.Controls.Add(_itemsLine, 0, 0);

                _totalLabel = new Label
                {
                    Text = "TOTAL A PAGAR",
                    Dock = DockStyle.Fill,
                    Font = F_TotalLabel,
                    ForeColor = C_TEXT,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                bottomTable.Controls.Add(_totalLabel, 0, 1);

                _totalValue = new Label
                {
                    Text = "0,00",
                    Dock = DockStyle.Fill,
                    Font = F_TotalValue,
                    ForeColor = C_TEXT,
                    TextAlign = ContentAlignment.BottomRight,
                    Padding = new Padding(0, 0, 0, 2)
                };
                bottomTable.Controls.Add(_totalValue, 1, 0);
                bottomTable.SetRowSpan(_totalValue, 2);

                // AutoScroll stays on so ScrollControlIntoView can still move the content; only
                // the visible bars are suppressed.
                _list = new NoScrollFlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    BackColor = C_BG,
                    AutoScroll = true,
                    WrapContents = false,
                    FlowDirection = FlowDirection.TopDown,
                    Padding = new Padding(0),
                    Margin = new Padding(0)
                };
                _left.Controls.Add(_list);
                // Moves the Fill-docked list to the front of the z-order so it is docked last and
                // takes only the space the top and bottom panels leave.
                _list.BringToFront();
                _list.HideScrollBarsHard();
            }

            /// <summary>
            /// Reconciles the list with the new snapshot by reusing existing rows instead of
            /// rebuilding them; only the text of each row changes.
            /// </summary>
            public void UpdateCart(List<CartLine> items, SummarySimple s)
            {
                if (IsDisposed) return;

                // Calls from other threads are queued with BeginInvoke, so the method returns
                // before the update is done and the lists passed in should not be changed
                // afterwards.
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() => UpdateCart(items, s)));
                    return;
                }

                if (items == null) items = new List<CartLine>();

                // Kept so that only a growing cart scrolls to the newest line.
                var oldCount = _list.Controls.Count;

                // Suspending layout avoids a reflow for every row added or removed in the loops
                // below.
                _list.SuspendLayout();
                try
                {
                    // asegurar controles
                    while (_list.Controls.Count < items.Count)
                    {
                        // A blank row is created and then filled in by the update loop below, so
                        // new and reused rows go through the same path.
                        var row = new CartRow(null, "", 0, 0, 0, C_BG, C_TEXT, C_MUTED, C_LINE, F_BodyBold, F_Body, F_Small);
                        row.Width = Math.Max(10, _list.ClientSize.Width - 2);
                        _list.Controls.Add(row);
                    }

                    // Extra rows are removed from the end and disposed; going from 5 items to 2
                    // drops indices 4 and 3 and keeps rows 0 to 1.
                    while (_list.Controls.Count > items.Count)
                    {
                        var c = _list.Controls[_list.Controls.Count - 1];
                        _list.Controls.RemoveAt(_list.Controls.Count - 1);
                        try { c.Dispose(); } catch { }
                    }

                    for (int i = 0; i < items.Count; i++)
                    {
                        var it = items[i];
                        if (_list.Controls[i] is CartRow row)
                        {
                            // The width is reapplied on every update so rows follow list size
                            // changes; 2 pixels are kept back, with a floor of 10.
                            row.Width = Math.Max(10, _list.ClientSize.Width - 2);
                            row.UpdateData(it.Name, it.Price, it.Qty, it.Subtotal);
                        }
                    }
                }
                finally
                {
                    _list.ResumeLayout();
                }

                _itemsLine.Text = "Artículos: " + (s?.ItemsValue ?? "0");
                _totalLabel.Text = "TOTAL A PAGAR";
                _totalValue.Text = s?.TotalValue ?? "0,00";

                // Going from 3 to 5 items scrolls to the last row; a shrinking cart or a same-size
                // cart keeps the current position.
                if (items.Count > oldCount) ScrollToBottom();
                // Scrolling can bring the native bars back, so they are hidden again after each
                // update.
                _list.HideScrollBarsHard();
            }

            private void ScrollToBottom()
            {
                try
                {
                    if (_list.Controls.Count <= 0) return;
                    var last = _list.Controls[_list.Controls.Count - 1];
                    _list.ScrollControlIntoView(last);
                }
                catch { }
            }

            /// <summary>
            /// On a blank setting, a missing folder or any IO error the list is emptied, which
            /// makes ShowNextMedia leave the current picture as it is.
            /// </summary>
            private void LoadMedia()
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(_dir)) { _media.Clear(); return; }

                    // Both slash styles are normalized so settings written with / or \ resolve to
                    // the same folder.
                    var dir = _dir.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                    if (!Directory.Exists(dir)) { _media.Clear(); return; }

                    // Ordinal, case-insensitive sort gives a stable order between rescans, so the
                    // rotation goes through files in the same order every cycle.
                    _media = Directory.GetFiles(dir, "*.*", SearchOption.TopDirectoryOnly)
                                      .Where(f => _imgExt.Contains(Path.GetExtension(f).ToLowerInvariant()))
                                      .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                                      .ToList();

                    // If files were removed and the index now lies past the end, the rotation
                    // restarts: with _idx 4 and only 3 files it becomes -1, and the next call
                    // shows file 0.
                    if (_idx >= _media.Count) _idx = -1;
                }
                catch { _media.Clear(); }
            }

            /// <summary>
            /// Moves forward one file with wrap-around: with 3 files _idx goes 0, 1, 2, 0, and so
            /// on.
            /// </summary>
            private void ShowNextMedia()
            {
                if (_media == null || _media.Count == 0) return;

                _idx++;
                if (_idx >= _media.Count) _idx = 0;

                var path = _media[_idx];

                try
                {
                    // FileShare.ReadWrite lets the file be opened even while another process has
                    // it open for writing.
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // The bytes are copied into memory and the image is built from that copy,
                        // because a GDI+ image needs its stream for its whole lifetime; this lets
                        // the file handle close at the end of the using block.
                        var ms = new MemoryStream();
                        fs.CopyTo(ms);
                        ms.Position = 0;
                        var img = Image.FromStream(ms);

                        // The old image is disposed only after the new one has decoded, so an
                        // unreadable file leaves the previous picture on screen while the index
                        // has already moved on to the next file.
                        if (_pic.Image != null)
                        {
                            var old = _pic.Image;
                            _pic.Image = null;
                            old.Dispose();
                        }
                        _pic.Image = img;
                    }
                }
                catch { }
            }

            /// <summary>
            /// Rectangle.Bottom is exclusive, so Bottom - 1 is the last visible pixel row.
            /// </summary>
            private void DrawBottomLine(System.Drawing.Graphics g, Rectangle r)
            {
                using (var p = new Pen(C_LINE, 1f))
                    g.DrawLine(p, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);
            }

            private void DrawTopLine(System.Drawing.Graphics g, Rectangle r)
            {
                using (var p = new Pen(C_LINE, 1f))
                    g.DrawLine(p, r.Left, r.Top, r.Right, r.Top);
            }

            /// <summary>
            /// Constructing a Font with an unknown name silently substitutes another family, so
            /// checking that the returned family name equals the requested one tells whether that
            /// name is installed.
            /// </summary>
            private static string PickFontFamily(IEnumerable<string> names)
            {
                foreach (var n in names)
                {
                    try
                    {
                        using (var f = new Font(n, 10f))
                        {
                            if (string.Equals(f.FontFamily.Name, n, StringComparison.OrdinalIgnoreCase))
                                return n;
                        }
                    }
                    catch { }
                }
                return "Segoe UI";
            }

            /// <summary>
            /// One cart line with fixed-width right-aligned columns (subtotal at the far right,
            /// then quantity, then unit price) and a name that takes whatever width is left.
            /// </summary>
            private class CartRow : UserControl
            {
                private readonly Color _line;
                private Label _lbName;
                private Label _lbSub;
                private Label _lbQty;
                private Label _lbPrice;

                public CartRow(
                    Image img,   // ignorado
                    string name,
                    decimal price,
                    decimal qty,
                    decimal sub,
                    Color bg,
                    Color text,
                    Color muted,
                    Color line,
                    Font fBold,
                    Font fBody,
                    Font fSmall)
                {
                    _line = line;

                    BackColor = bg;
                    Height = 35;
                    Margin = new Padding(0);
                    Padding = new Padding(0);

                    _lbName = new Label
                    {
                        Left = 0,
                        Top = 4,
                        Height = 36,
                        AutoEllipsis = true,
                        Font = fBold,
                        ForeColor = text,
                        TextAlign = ContentAlignment.MiddleLeft
                    };
                    Controls.Add(_lbName);

                    _lbSub = new Label
                    {
                        Top = 4,
                        Width = 92,
                        Height = 36,
                        Font = fBold,
                        ForeColor = text,
                        TextAlign = ContentAlignment.MiddleRight
                    };
                    Controls.Add(_lbSub);

                    _lbQty = new Label
                    {
                        Top = 4,
                        Width = 62,
                        Height = 36,
                        Font = fBody,
                        ForeColor = text,
                        TextAlign = ContentAlignment.MiddleRight
                    };
                    Controls.Add(_lbQty);

                    _lbPrice = new Label
                    {
                        Top = 4,
                        Width = 80,
                        Height = 36,
                        Font = fBody,
                        ForeColor = muted,
                        TextAlign = ContentAlignment.MiddleRight
                    };
                    Controls.Add(_lbPrice);

                    // Lays out right to left: at width 400 the subtotal starts at 308, quantity at
                    // 246, price at 166, and the name gets 158 pixels after an 8-pixel gap.
                    Resize += (s, e) =>
                    {
                        int w = ClientSize.Width;
                        _lbSub.Left = w - _lbSub.Width;
                        _lbQty.Left = _lbSub.Left - _lbQty.Width;
                        _lbPrice.Left = _lbQty.Left - _lbPrice.Width;
                        _lbName.Width = Math.Max(10, _lbPrice.Left - 8);
                    };
                    // Calls OnResize directly, which raises the handler above once, so the columns
                    // are placed before the first real size change.
                    OnResize(EventArgs.Empty);

                    UpdateData(name, price, qty, sub);
                }

                /// <summary>
                /// Uses the current culture's decimal separator; price and subtotal always show two
                /// decimals, while quantity drops trailing zeros, so 2.50 shows as "2.5" and 3 as
                /// "3".
                /// </summary>
                public void UpdateData(string name, decimal price, decimal qty, decimal sub)
                {
                    _lbName.Text = name ?? "";
                    _lbSub.Text = sub.ToString("0.00");
                    _lbQty.Text = qty.ToString("0.##");
                    _lbPrice.Text = price.ToString("0.00");
                }

                /// <summary>
                /// Draws the one-pixel separator along the row's last pixel row, in the same color
                /// as the panel lines.
                /// </summary>
                protected override void OnPaint(PaintEventArgs e)
                {
                    base.OnPaint(e);
                    using (var p = new Pen(_line, 1f))
                        e.Graphics.DrawLine(p, 0, Height - 1, Width, Height - 1);
                }

                protected override CreateParams CreateParams
                {
                    get
                    {
                        var cp = base.CreateParams;
                        cp.ExStyle |= 0x00000080; // WS_EX_TOOLWINDOW
                        return cp;
                    }
                }
            }

            // ====== FlowLayoutPanel NO scroll (pero fiable) ======
            private class NoScrollFlowLayoutPanel : FlowLayoutPanel
            {
                private const int SB_HORZ = 0;
                private const int SB_VERT = 1;
                private const int WS_VSCROLL = 0x00200000;
                private const int WS_HSCROLL = 0x00100000;

                [DllImport("user32.dll")]
                private static extern bool ShowScrollBar(IntPtr hWnd, int wBar, bool bShow);

                /// <summary>
                /// Removes the scroll-bar window styles when the native handle is created, so the
                /// bars start hidden.
                /// </summary>
                protected override CreateParams CreateParams
                {
                    get
                    {
                        var cp = base.CreateParams;
                        cp.Style &= ~WS_VSCROLL;
                        cp.Style &= ~WS_HSCROLL;
                        return cp;
                    }
                }

                protected override void OnHandleCreated(EventArgs e)
                {
                    base.OnHandleCreated(e);
                    HideScrollBarsHard();
                }

                /// <summary>
                /// Each layout pass can recompute the scroll range and show the bars, so they are
                /// hidden again after the base layout has run.
                /// </summary>
                protected override void OnLayout(LayoutEventArgs levent)
                {
                    base.OnLayout(levent);
                    HideScrollBarsHard();
                }

                /// <summary>
                /// The base handler runs first so that hiding happens after any work that may have
                /// redrawn a bar.
                /// </summary>
                protected override void WndProc(ref Message m)
                {
                    base.WndProc(ref m);

                    // mensajes típicos alrededor de cuando WinForms “redibuja” el scrollbar
                    const int WM_SIZE = 0x0005;
                    const int WM_PAINT = 0x000F;
                    const int WM_NCPAINT = 0x0085;
                    const int WM_MOUSEWHEEL = 0x020A;

                    if (m.Msg == WM_SIZE || m.Msg == WM_PAINT || m.Msg == WM_NCPAINT || m.Msg == WM_MOUSEWHEEL)
                        HideScrollBarsHard();
                }

                /// <summary>
                /// Returns when there is no handle yet, because reading Handle would create the
                /// window early; OnHandleCreated calls this again once it exists.
                /// </summary>
                public void HideScrollBarsHard()
                {
                    try
                    {
                        if (!IsHandleCreated) return;
                        ShowScrollBar(Handle, SB_HORZ, false);
                        ShowScrollBar(Handle, SB_VERT, false);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Thin wrapper over the Windows profile API for reading values from the settings file.
        /// </summary>
        private static class Ini
        {
            [DllImport("kernel32", CharSet = CharSet.Unicode)]
            private static extern int GetPrivateProfileString(string s, string k, string d, StringBuilder r, int sz, string p);

            /// <summary>
            /// The API writes the stored value, or d when the key or section is missing, into the
            /// buffer, cut to fit 2048 characters; p should be a full path, because a bare file
            /// name is looked up in the Windows directory.
            /// </summary>
            public static string ReadString(string p, string s, string k, string d)
            {
                var sb = new StringBuilder(2048);
                GetPrivateProfileString(s, k, d, sb, sb.Capacity, p);
                return sb.ToString();
            }

            /// <summary>
            /// d only matters when the key is missing; a present but non-numeric value makes
            /// TryParse fail and leaves v at 0.
            /// </summary>
            public static int ReadInt(string p, string s, string k, int d)
            {
                int.TryParse(ReadString(p, s, k, d.ToString()), out var v);
                return v;
            }
        }
    }
}
