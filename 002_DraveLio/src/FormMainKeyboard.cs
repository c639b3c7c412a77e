/*
 * Holds the state fields and cart helpers of the main keyboard sales form, whose cart grid runs in
 * virtual mode. Cart lines live in the _cartLines list; the grid only mirrors its row count
 * through RefreshCartRowCount and reads or writes cell values by column name through GetLineValue
 * and SetLineValue. A cell edit runs RecalcCartLine and then ScheduleSaveCartTemp, while
 * ApplyClientToCartLine and ApplyGlobalDiscountToCartLine set price, discount and REQ rate from
 * the current client and the global discount settings. Other helpers read the default IVA rate
 * from the database, read the window's OEM title from Local_Settings.ini, store the checkout print
 * default and register a global F11 hotkey.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.IO;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Management;
using System.Drawing.Printing;
using System.Globalization;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using static DraveLio.CustomerDisplay_CD5220;
using System.Net.Http;

namespace DraveLio
{
    public partial class FormMainKeyboard : Form, IMessageFilter
    {
        /// <summary>
        /// Connection string handed to SalesCart.LoadLineExtras each time ApplyClientToCartLine
        /// loads a line's extras.
        /// </summary>
        private readonly string _connStr;
        private Scale_ZFOC_RS _scale;
        private int _userId;
        private string _fullName;
        private string _role;

        private bool _enableGlobalDiscount;
        private decimal _globalDiscountRate;
        private int _globalDiscountMode; // 0=启用, 1=预设
        private bool _globalDiscountColsChecked = false;
        private bool _hasEnableGlobalDiscountCol = false;
        private bool _hasGlobalDiscountRateCol = false;
        private bool _hasGlobalDiscountModeCol = false;
        private FormManager _fmManager;

        private int _currentHoldId = 0;

        private decimal _orderDiscountRate = 0m;   // 订单折扣百分比（0~100）
        private decimal _orderDiscountAmount = 0m; // 订单折扣金额

        private DataGridView dgvCart;
        /// <summary>
        /// True only while RefreshCartRowCount assigns dgvCart.RowCount; the finally block resets
        /// it even if that assignment throws.
        /// </summary>
        private bool _cartVirtualChanging;

        private bool _clientFacturaConREQ;   // 来自 client.facturaConREQ（登记含 RE.Q）

        private Label lblProductCountValue;
        private Label lblSubtotal;
        private Label lblTax;
        private Label lblReq;
        private Label lblTotal;
        private PictureBox picLastProductImage;         // ★ 下方商品图片
        private PictureBox picLastProductImageRight;    // ★ 右侧商品图片
        private Label _lblStockOverlayBottom;  // ★ 下方图片库存叠加
        private Label _lblStockOverlayRight;   // ★ 右侧图片库存叠加
        private Panel _bottomImageHost;        // 承载 pic + overlay 的宿主
        private Panel _rightImageHost;         // 同上
        private Label _lblReqName;
        private TableLayoutPanel _totalsLayout;
        private const int TotalsRowReq = 3;   // 第几行显示 RE.Q（0..从上算起的索引）
        private TextBox txtBarcodeInput;
        // 汇总行中央上方的小标签（显示上一单信息）
        private Label lblLastOrderInfo;
        private FormLastCheckoutOverlay _lastCheckoutOverlay;
        private bool _overlayMessageFilterInstalled;

        // 右上角时间
        private System.Windows.Forms.Timer _timerClock;
        private System.Windows.Forms.Timer _recalcDebounceTimer;
        private bool _recalcPending;
        private const int RecalcDebounceMs = 60;

        // **右上角**
        private Label lblUserName;
        private Label lblTime;

        // ★ 当前客户按钮 + 信息
        private Button btnCustomer;
        private Label lblCustomerMeta;

        /// <summary>
        /// Zero means no client is selected; ApplyClientToCartLine uses the VIP price and the
        /// client discount only when this is above zero.
        /// </summary>
        private int _currentClientId = 0;
        private bool _currentClientNeedFactura = false; // ★ 是否需要发票
        private decimal _reqTotal = 0m;   // 总 Recargo de Equivalencia

        // ★ 三个总价：无税 / 税额 / 含税
        private decimal _subtotalNet = 0m; // 无税合计（不含 REQ）
        private decimal _taxTotal = 0m;   // 税额合计
        private decimal _total = 0m;   // 含税总价

        // 客户与折扣控制标记
        private bool _clientVerifatuOk = false;
        private bool _clientUseVipPrice = false;   // 是否 VIP 价
        /// <summary>
        /// When a client is selected and this is above zero, ApplyClientToCartLine uses it as the
        /// line discount in place of the product's own discount.
        /// </summary>
        private decimal _clientDiscountRate = 0m; // 客户项目百分比
        private string _vipPrefixCache;
        private CustomerDisplay_CD5220 _customerDisplay;
        private bool _cdInCheckout;
        private bool _applyingPromo = false;
        internal const string PromoBarcodePrefix_BuyXGetY = "PROMO-BXGY-"; // 仅用于识别 BuyXGetY 的赠送行（传入给打印排除）
        /// <summary>
        /// Windows message that delivers a registered hotkey press to the form's window.
        /// </summary>
        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// RegisterHotKey and UnregisterHotKey must be passed this same identifier.
        /// </summary>
        private const int HOTKEY_ID_F11 = 0xB11;
        /// <summary>
        /// Stops Windows from sending repeated hotkey messages while F11 is held down.
        /// </summary>
        private const uint MOD_NOREPEAT = 0x4000;
        /// <summary>
        /// Set only when RegisterHotKey succeeds, so a failed registration can be tried again and
        /// nothing is unregistered if nothing was registered.
        /// </summary>
        private bool _f11HotkeyRegistered = false;

        private bool _isRestoringCartTemp = false;
        private System.Windows.Forms.Timer _cartTempSaveTimer;
        private int _cartTempSaveRunning = 0; // Interlocked: 0=idle, 1=running
        private volatile bool _cartTempSavePending = false;

        private System.Windows.Forms.Timer _productImageDelayTimer;
        private int _pendingProductImageId;

        /// <summary>
        /// ReadOemTitleForWindow returns this when the settings file is missing, when it has no
        /// non-empty OEM value under [Default], or when reading throws.
        /// </summary>
        private const string DefaultOemTitle = "Example POS Systems 555-0100/555-0101/555-0102";

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a registration failed.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// Returns the IVA percentage flagged IsDefault = 1 with the lowest ivaid; if no row is
        /// flagged, falls back to the row with the lowest ivaid. An empty table, a NULL value or
        /// any database or conversion error yields 0.
        /// </summary>
        internal static decimal GetDefaultTaxRate(string _connStr)
        {
            try
            {
                using (var cn = new SqlConnection(_connStr))
                {
                    cn.Open();
                    object v = null;
                    // 优先 IsDefault = 1
                    using (var cmd = new SqlCommand("SELECT TOP 1 iva FROM iva WHERE IsDefault = 1 ORDER BY ivaid", cn))
                        v = cmd.ExecuteScalar();
                    // 没有默认标记时，取最小 ivaid（出厂默认费率）
                    if (v == null || object.ReferenceEquals(v, DBNull.Value))
                        using (var cmd2 = new SqlCommand("SELECT TOP 1 iva FROM iva ORDER BY ivaid", cn))
                            v = cmd2.ExecuteScalar();
                    if (v != null && !object.ReferenceEquals(v, DBNull.Value))
                        return Convert.ToDecimal(v);
                }
            }
            catch { }
            return 0m;
        }

        /// <summary>
        /// Passes through when ok is true; otherwise shows a permission message naming permName,
        /// puts focus back on the barcode box with its text selected so the cashier can keep
        /// scanning, and returns false.
        /// </summary>
        private bool RequirePerm(bool ok, string permName)
        {
            if (ok) return true;
            MessageBox.Show(Lang.TMulti("kb_auto_001", "没有权限：") + permName, Lang.TMulti("kb_auto_002", "权限不足"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            try
            {
                txtBarcodeInput.Focus();
                txtBarcodeInput.SelectAll();
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Builds "H" plus the current local time to the second (14 digits) plus a random 3-digit
        /// suffix from 100 to 998, giving an 18-character hold number.
        /// </summary>
        internal static string GetNextHoldNo()
        {
            string stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            string suffix = new Random().Next(100, 999).ToString();
            return "H" + stamp + suffix;
        }

        /// <summary>
        /// Looks for OEM=value under [Default] in Local_Settings.ini. UTF-16 files, recognised by
        /// their byte order mark, are decoded and handed to ReadOemFromIniText. All other files are
        /// scanned byte by byte, so section and key names are matched as ASCII and only the value
        /// bytes go through DecodeIniValueBytesForOem.
        /// </summary>
        private string ReadOemTitleForWindow()
        {
            try
            {
                string path = GetLocalSettingsPathForOem();
                if (!File.Exists(path)) return DefaultOemTitle;

                byte[] bytes = File.ReadAllBytes(path);
                // UTF-16 文件按文本解析
                if (bytes.Length >= 2 &&
                    ((bytes[0] == 0xFF && bytes[1] == 0xFE) || (bytes[0] == 0xFE && bytes[1] == 0xFF)))
                {
                    Encoding enc = (bytes[0] == 0xFF && bytes[1] == 0xFE) ? Encoding.Unicode : Encoding.BigEndianUnicode;
                    string oem = ReadOemFromIniText(enc.GetString(bytes, 2, bytes.Length - 2));
                    return string.IsNullOrWhiteSpace(oem) ? DefaultOemTitle : oem.Trim();
                }

                string section = "";
                int lineStart = 0;
                // The loop runs to bytes.Length inclusive so that a last line with no trailing CR
                // or LF is still processed.
                for (int i = 0; i <= bytes.Length; i++)
                {
                    // Bytes 10 and 13 are LF and CR; all other bytes only extend the current line.
                    if (i < bytes.Length && bytes[i] != 10 && bytes[i] != 13) continue;

                    // Only the first line starts at index 0, so only it can have a UTF-8 BOM
                    // stripped by TrimAsciiBytesForOem.
                    byte[] lineBytes = TrimAsciiBytesForOem(bytes, lineStart, i - lineStart);
                    // Lines starting with ';' or '#' are comments and are skipped, as are empty
                    // lines.
                    if (lineBytes.Length > 0 && lineBytes[0] != (byte)';' && lineBytes[0] != (byte)'#')
                    {
                        string line = Encoding.ASCII.GetString(lineBytes);
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            section = line.Substring(1, line.Length - 2).Trim();
                        }
                        else if (string.Equals(section, "Default", StringComparison.OrdinalIgnoreCase))
                        {
                            int eq = Array.IndexOf(lineBytes, (byte)'=');
                            // eq > 0 rejects lines that start with '=', and the first OEM key
                            // found in [Default] wins.
                            if (eq > 0 && string.Equals(Encoding.ASCII.GetString(lineBytes, 0, eq).Trim(), "OEM", StringComparison.OrdinalIgnoreCase))
                            {
                                byte[] valueBytes = TrimAsciiBytesForOem(lineBytes, eq + 1, lineBytes.Length - eq - 1);
                                string value = DecodeIniValueBytesForOem(valueBytes).Trim();
                                return string.IsNullOrWhiteSpace(value) ? DefaultOemTitle : value;
                            }
                        }
                    }

                    // Skips a whole run of CR and LF bytes, so CRLF endings and blank lines do not
                    // produce extra empty lines.
                    while (i + 1 < bytes.Length && (bytes[i + 1] == 10 || bytes[i + 1] == 13))
                        i++;
                    lineStart = i + 1;
                }
            }
            catch { }
            return DefaultOemTitle;
        }

        /// <summary>
        /// Text counterpart of the byte scan, used for UTF-16 files: it applies the same rules for
        /// comments, sections and the first OEM key in [Default], and returns "" if none is found.
        /// </summary>
        private string ReadOemFromIniText(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string section = "";
            using (var reader = new StringReader(text))
            {
                string raw;
                while ((raw = reader.ReadLine()) != null)
                {
                    string line = (raw ?? "").Trim();
                    if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                    }
                    else if (string.Equals(section, "Default", StringComparison.OrdinalIgnoreCase))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), "OEM", StringComparison.OrdinalIgnoreCase))
                            return line.Substring(eq + 1).Trim();
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Tries Application.StartupPath, then the AppDomain base directory. If neither holds the
        /// file it still returns the StartupPath location, and the caller's File.Exists check then
        /// yields the default title.
        /// </summary>
        private string GetLocalSettingsPathForOem()
        {
            try
            {
                string p1 = Path.Combine(Application.StartupPath, "Local_Settings.ini");
                if (File.Exists(p1)) return p1;
            }
            catch { }
            try
            {
                string p2 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Local_Settings.ini");
                if (File.Exists(p2)) return p2;
            }
            catch { }
            return Path.Combine(Application.StartupPath, "Local_Settings.ini");
        }

        /// <summary>
        /// Returns a copy of source[index..index+count-1] with leading and trailing spaces (32) and
        /// tabs (9) removed; count &lt;= 0 or a null source gives an empty array. For example, the
        /// line bytes "  OEM = x  " become "OEM = x".
        /// </summary>
        private byte[] TrimAsciiBytesForOem(byte[] source, int index, int count)
        {
            if (source == null || count <= 0) return new byte[0];
            int start = index;
            int end = index + count - 1;
            // 去掉文件开头完整的 UTF-8 BOM 与开头空白
            if (start == 0 && end >= 2 && source[0] == 0xEF && source[1] == 0xBB && source[2] == 0xBF)
                start = 3;
            while (start <= end &&
                   (source[start] == 32 || source[start] == 9))
                start++;
            while (end >= start && (source[end] == 32 || source[end] == 9))
                end--;
            if (end < start) return new byte[0];
            byte[] result = new byte[end - start + 1];
            Buffer.BlockCopy(source, start, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// Uses UTF-8 without its BOM if one is present. Otherwise it tries strict UTF-8, which
        /// throws on invalid byte sequences; on failure it tries code page 936, and then the system
        /// default encoding.
        /// </summary>
        private string DecodeIniValueBytesForOem(byte[] valueBytes)
        {
            if (valueBytes == null || valueBytes.Length == 0) return "";
            if (valueBytes.Length >= 3 && valueBytes[0] == 0xEF && valueBytes[1] == 0xBB && valueBytes[2] == 0xBF)
                return Encoding.UTF8.GetString(valueBytes, 3, valueBytes.Length - 3);
            try
            {
                return new UTF8Encoding(false, true).GetString(valueBytes);
            }
            catch
            {
                try
                {
                    return Encoding.GetEncoding(936).GetString(valueBytes);
                }
                catch
                {
                    return Encoding.Default.GetString(valueBytes);
                }
            }
        }

        /// <summary>
        /// Reads the saved choice so the dialog opens with it preselected. A4 is chosen when
        /// PrintA4 is 1, or when PrintA4 is any other non-zero value and PrintTicket is 0. Missing
        /// or unparsable keys count as 0, so with no settings the ticket printer is the default.
        /// </summary>
        internal static void ShowCheckoutPrintDefaultDialog(IWin32Window owner)
        {
            bool useA4 = false;
            try
            {
                int printA4 = 0;
                int printTicket = 0;
                int.TryParse(LocalSettings.Get("Checkout", "PrintA4", ""), out printA4);
                int.TryParse(LocalSettings.Get("Checkout", "PrintTicket", ""), out printTicket);
                // Example: PrintA4=2 and PrintTicket=0 select A4; PrintA4=2 and PrintTicket=1
                // select ticket; PrintA4=0 always selects ticket.
                useA4 = printA4 == 1 || (printA4 != 0 && printTicket == 0);
            }
            catch { useA4 = false; }

            using (var dlg = new FormCheckoutPrintDefault(useA4))
            {
                dlg.StartPosition = FormStartPosition.CenterParent;
                if (dlg.ShowDialog(owner) != DialogResult.OK) return;
                bool a4 = dlg.UseA4;
                try
                {
                    // Both keys are written as opposites so that the rule above reads the same
                    // choice back.
                    LocalSettings.Set("Checkout", "PrintA4", a4 ? "1" : "0");
                    LocalSettings.Set("Checkout", "PrintTicket", a4 ? "0" : "1");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(Lang.TMulti("kb_auto_999", "保存默认打印设置失败\n") + ex.Message, Lang.TMulti("common.error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.F))
            {
                try { OpenAttendance(); } catch { }
                return true;
            }
            if (keyData == (Keys.Control | Keys.I))
            {
                try { ShowCheckoutPrintDefaultDialog(this); } catch { }
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Returns null for an out-of-range index, so grid callbacks for stale or new rows can bail
        /// out.
        /// </summary>
        private VirtualCartLine GetCartLine(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _cartLines.Count) return null;
            return _cartLines[rowIndex];
        }

        private VirtualCartLine GetCurrentCartLine()
        {
            try
            {
                if (dgvCart == null || dgvCart.CurrentCell == null) return null;
                return GetCartLine(dgvCart.CurrentCell.RowIndex);
            }
            catch { return null; }
        }

        /// <summary>
        /// Maps a grid column name to a line field. Most numbers come back as formatted strings
        /// with fixed decimals, Qty, ProductID and the ticket integers come back raw, "BarCode" is
        /// an alias of "Barcode", and an unknown column gives null.
        /// </summary>
        internal static object GetLineValue(VirtualCartLine line, string col)
        {
            if (line == null || string.IsNullOrEmpty(col)) return null;
            switch (col)
            {
                case "ProductID": return line.ProductID;
                case "Barcode": return line.Barcode;
                case "BarCode": return line.Barcode;
                case "UserCode": return line.UserCode ?? "";
                case "ProductName": return line.ProductName;
                case "Qty": return line.Qty;
                case "Price": return line.Price.ToString("0.00");
                // FormatDiscountDisplay controls how the discount appears in the grid, unlike the
                // other fields, which use fixed format strings.
                case "Discount": return FormatDiscountDisplay(line.Discount);
                case "Tax": return line.Tax.ToString("0.##");
                case "Price1": return line.Price1.ToString("0.00");
                case "Price2": return line.Price2.ToString("0.00");
                case "NoDiscount": return line.NoDiscount.ToString();
                case "ExtrasLoaded": return line.ExtrasLoaded.ToString();
                case "PriceManualEdited": return line.PriceManualEdited.ToString();
                case "DiscountManualEdited": return line.DiscountManualEdited.ToString();
                case "ReqRate": return line.ReqRate.ToString("0.####");
                case "LineaReq": return line.LineaReq.ToString("0.00");
                case "Total": return line.Total.ToString("0.00");
                case "CostPrice": return line.CostPrice.ToString("0.0000");
                case "CondimentText": return line.CondimentText ?? "";
                case "CondimentAmount": return line.CondimentAmount.ToString("0.00");
                case "BasePrice": return line.BasePrice.ToString("0.00");
                case "ProductDiscount": return line.ProductDiscount.ToString("0.##");
                case "IsTicket": return line.IsTicket;
                case "TicketCode": return line.TicketCode ?? "";
                case "TicketType": return line.TicketType;
                case "TicketParam": return line.TicketParam;
                default: return null;
            }
        }

        /// <summary>
        /// Reverse of GetLineValue: it converts the incoming value with ToInt, ToDecimal or
        /// Convert.ToString. Null strings become "", and columns it does not know, such as RowNo,
        /// are ignored.
        /// </summary>
        internal static void SetLineValue(VirtualCartLine line, string col, object value)
        {
            if (line == null || string.IsNullOrEmpty(col)) return;
            switch (col)
            {
                case "ProductID": line.ProductID = ToInt(value); break;
                case "Barcode": case "BarCode": line.Barcode = Convert.ToString(value ?? ""); break;
                case "UserCode": line.UserCode = Convert.ToString(value ?? ""); break;
                case "ProductName": line.ProductName = Convert.ToString(value ?? ""); break;
                case "Qty": line.Qty = ToDecimal(value); break;
                case "Price": line.Price = ToDecimal(value); break;
                case "Discount": line.Discount = ToDecimal(value); break;
                case "Tax": line.Tax = ToDecimal(value); break;
                case "Price1": line.Price1 = ToDecimal(value); break;
                case "Price2": line.Price2 = ToDecimal(value); break;
                case "NoDiscount": line.NoDiscount = ToInt(value); break;
                case "ExtrasLoaded": line.ExtrasLoaded = ToInt(value); break;
                case "PriceManualEdited": line.PriceManualEdited = ToInt(value); break;
                case "DiscountManualEdited": line.DiscountManualEdited = ToInt(value); break;
                case "ReqRate": line.ReqRate = ToDecimal(value); break;
                case "LineaReq": line.LineaReq = ToDecimal(value); break;
                case "Total": line.Total = ToDecimal(value); break;
                case "CostPrice": line.CostPrice = ToDecimal(value); break;
                case "CondimentText": line.CondimentText = Convert.ToString(value ?? ""); break;
                case "CondimentAmount": line.CondimentAmount = ToDecimal(value); break;
                case "BasePrice": line.BasePrice = ToDecimal(value); break;
                case "ProductDiscount": line.ProductDiscount = ToDecimal(value); break;
                case "IsTicket": line.IsTicket = ToInt(value); break;
                case "TicketCode": line.TicketCode = Convert.ToString(value ?? ""); break;
                case "TicketType": line.TicketType = ToInt(value); break;
                case "TicketParam": line.TicketParam = ToInt(value); break;
            }
        }

        /// <summary>
        /// Price1, Price2 and BasePrice all start equal to price, so ApplyClientToCartLine keeps
        /// that price unless extras load other values. Total is qty times price rounded half away
        /// from zero, e.g. 3 × 0.335 = 1.005 becomes 1.01.
        /// </summary>
        internal static VirtualCartLine NewCartLine(int id, string barcode, string name, decimal qty, decimal price, decimal tax, string userCode = "")
        {
            var line = new VirtualCartLine
            {
                ProductID = id,
                Barcode = barcode ?? "",
                UserCode = userCode ?? "",
                ProductName = name ?? "",
                Qty = qty,
                Price = price,
                Discount = 0m,
                Tax = tax,
                Price1 = price,
                Price2 = price,
                NoDiscount = 0,
                ExtrasLoaded = 0,
                PriceManualEdited = 0,
                DiscountManualEdited = 0,
                ReqRate = 0m,
                LineaReq = 0m,
                Total = Math.Round(qty * price, 2, MidpointRounding.AwayFromZero),
                CostPrice = 0m,
                CondimentText = "",
                CondimentAmount = 0m,
                BasePrice = price,
                ProductDiscount = 0m,
                IsTicket = 0,
                TicketCode = "",
                TicketType = 0,
                TicketParam = 0
            };
            return line;
        }

        /// <summary>
        /// Appends the line, then resizes the grid with keepLast so the new last row is selected,
        /// redraws it and schedules the temporary cart save.
        /// </summary>
        private void AddCartLine(VirtualCartLine line)
        {
            if (line == null) return;
            _cartLines.Add(line);
            RefreshCartRowCount(true);
            int rowIndex = _cartLines.Count - 1;
            try { dgvCart.InvalidateRow(rowIndex); } catch { }
            ScheduleSaveCartTemp();
        }

        /// <summary>
        /// The scheduleSave flag lets the caller clear the grid without triggering a temporary cart
        /// save.
        /// </summary>
        private void ClearCartLines(bool scheduleSave)
        {
            _cartLines.Clear();
            RefreshCartRowCount(false);
            if (scheduleSave) ScheduleSaveCartTemp();
        }

        private void RemoveCartLineAt(int index)
        {
            if (index < 0 || index >= _cartLines.Count) return;
            _cartLines.RemoveAt(index);
            RefreshCartRowCount(false);
            ScheduleSaveCartTemp();
        }

        /// <summary>
        /// In virtual mode the grid holds no data, so setting RowCount to the list's count is what
        /// keeps the rows and _cartLines aligned by index. With keepLast the last row is selected;
        /// otherwise the whole grid is repainted.
        /// </summary>
        private void RefreshCartRowCount(bool keepLast)
        {
            if (dgvCart == null) return;
            try
            {
                _cartVirtualChanging = true;
                dgvCart.RowCount = _cartLines.Count;
            }
            finally { _cartVirtualChanging = false; }
            if (keepLast && _cartLines.Count > 0)
                SelectCartRowSafe(_cartLines.Count - 1);
            else
            {
                try { dgvCart.Invalidate(); } catch { }
            }
        }

        /// <summary>
        /// Looks the line up by reference; a line no longer in the list is ignored.
        /// </summary>
        private void InvalidateCartLine(VirtualCartLine line)
        {
            try
            {
                int idx = _cartLines.IndexOf(line);
                if (idx >= 0) dgvCart.InvalidateRow(idx);
            }
            catch { }
        }

        /// <summary>
        /// The grid asks for each cell value here. RowNo is the 1-based row position, and
        /// ProductName gets any condiment text on a second line under the name.
        /// </summary>
        private void DgvCart_CellValueNeeded_Virtual(object sender, DataGridViewCellValueEventArgs e)
        {
            try
            {
                var line = GetCartLine(e.RowIndex);
                if (line == null) return;
                string col = dgvCart.Columns[e.ColumnIndex].Name;
                if (col == "RowNo")
                    e.Value = (e.RowIndex + 1).ToString();
                else if (col == "ProductName")
                {
                    string baseName = Convert.ToString(GetLineValue(line, col) ?? "");
                    string cond = (line.CondimentText ?? "").Trim();
                    e.Value = string.IsNullOrEmpty(cond) ? baseName : baseName + Environment.NewLine + cond;
                }
                else
                    e.Value = GetLineValue(line, col);
            }
            catch { }
        }

        /// <summary>
        /// Writes an edited cell back to its line and recalculates that line before the temporary
        /// cart save is scheduled. Any exception is swallowed, so a failed edit ends without a
        /// message.
        /// </summary>
        private void DgvCart_CellValuePushed_Virtual(object sender, DataGridViewCellValueEventArgs e)
        {
            try
            {
                var line = GetCartLine(e.RowIndex);
                if (line == null) return;
                string col = dgvCart.Columns[e.ColumnIndex].Name;
                SetLineValue(line, col, e.Value);
                RecalcCartLine(line);
                ScheduleSaveCartTemp();
            }
            catch { }
        }

        /// <summary>
        /// Recomputes the discounted net amount and the line's REQ. Example: qty 2, price 10.00 and
        /// discount 10 give sub 20.00, discount 2.00 and net 18.00. NoDiscount = 1 treats the
        /// discount as 0 here but leaves line.Discount unchanged. Total stores the net amount
        /// without tax or REQ.
        /// </summary>
        private void RecalcCartLine(VirtualCartLine line)
        {
            if (line == null) return;
            decimal qty = line.Qty;
            decimal price = line.Price;
            decimal discount = line.Discount;
            decimal tax = line.Tax;
            if (line.NoDiscount == 1) discount = 0m;
            decimal sub = Math.Round(qty * price, 2, MidpointRounding.AwayFromZero);
            decimal amountDiscount = Math.Round(sub * discount / 100m, 2, MidpointRounding.AwayFromZero);
            decimal net = Math.Round(sub - amountDiscount, 2, MidpointRounding.AwayFromZero);
            decimal reqRate = 0m;
            decimal lineaReq = 0m;
            bool isIvaTaxpayer = _clientFacturaConIVA && tax > 0m;
            // REQ：须与 cart 的 _clientFacturaConREQ 一致（不再单独要求 verifactu）
            if (_clientFacturaConIVA && _clientFacturaConREQ)
            {
                reqRate = line.ReqRate;
                // If the line has no rate of its own yet, the rate is looked up from its IVA
                // percentage.
                if (reqRate <= 0m)
                    reqRate = GetReqRateByIva(tax);
                decimal baseForReq = net;
                // When the client's prices already include IVA, REQ is taken on the net amount
                // with IVA removed. Continuing the example with tax 21 and ReqRate 5.2: 18.00 /
                // 1.21 = 14.8760, and 14.8760 × 5.2 / 100 = 0.77, versus 0.94 on 18.00.
                if (_clientPrecioConIVA && isIvaTaxpayer)
                    baseForReq = Math.Round(net / (1m + (tax / 100m)), 4, MidpointRounding.AwayFromZero);
                lineaReq = Math.Round(baseForReq * reqRate / 100m, 2, MidpointRounding.AwayFromZero);
            }
            line.ReqRate = reqRate;
            line.LineaReq = lineaReq;
            line.Total = net;   // Total 保持折后净额
        }

        /// <summary>
        /// Reloads the line's extras from the database, then sets price, discount and REQ rate for
        /// the current client. It does not recompute Total or LineaReq, so RecalcCartLine has to
        /// run afterwards for them to reflect the new values.
        /// </summary>
        private void ApplyClientToCartLine(VirtualCartLine line)
        {
            if (line == null) return;
            SalesCart.LoadLineExtras(_connStr, line);
            bool p2 = line.PriceManualEdited == 1;
            bool d2 = line.DiscountManualEdited == 1;
            // The VIP price needs a selected client, the VIP flag, a price not edited by hand and
            // a positive Price2. Otherwise a positive Price1 is used, and if neither applies the
            // price stays as it is.
            if (_currentClientId > 0 && _clientUseVipPrice && !p2 && line.Price2 > 0m)
                line.Price = line.Price2;
            else if (!p2 && line.Price1 > 0m)
                line.Price = line.Price1;
            // NoDiscount wins over everything, and a manually edited discount is kept; otherwise
            // the client rate is used when set, and the product's own discount when not.
            if (line.NoDiscount == 1)
                line.Discount = 0m;
            else if (!d2)
            {
                if (_currentClientId > 0 && _clientDiscountRate > 0m)
                    line.Discount = _clientDiscountRate;
                else
                    line.Discount = line.ProductDiscount;
            }
            // The rate is reset on every call, so switching to a client without REQ clears it to
            // 0.
            line.ReqRate = (_clientFacturaConIVA && _clientFacturaConREQ) ? GetReqRateByIva(line.Tax) : 0m;
        }

        /// <summary>
        /// Only mode 0 with a positive rate applies. It skips NoDiscount and manually edited lines,
        /// and when called after ApplyClientToCartLine it replaces the client or product discount.
        /// </summary>
        private void ApplyGlobalDiscountToCartLine(VirtualCartLine line)
        {
            if (line == null) return;
            if (!_enableGlobalDiscount || _globalDiscountRate <= 0m) return;
            if (_globalDiscountMode != 0) return; // 仅 FromNowOn 生效
            if (line.NoDiscount == 1) return;
            if (line.DiscountManualEdited == 1) return;
            line.Discount = _globalDiscountRate;
        }

        #region 工具方法

        /// <summary>获取当前购物车选中行的索引</summary>
        private int CurrentCartRowIndex()
        {
            try
            {
                if (dgvCart == null || dgvCart.CurrentCell == null)
                    return -1;
                return dgvCart.CurrentCell.RowIndex;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Converts numeric boxed types directly. Strings are tried with the current culture, then
        /// the invariant culture, then the invariant culture again with commas replaced by dots.
        /// Null, DBNull, blank text, unparsable text and any exception give 0.
        /// </summary>
        private decimal ParseDec(object v)
        {
            try
            {
                if (v == null || v == DBNull.Value) return 0m;
                if (v is decimal) return (decimal)v;
                if (v is int) return Convert.ToDecimal((int)v);
                if (v is long) return Convert.ToDecimal((long)v);
                if (v is double) return Convert.ToDecimal((double)v);
                if (v is float) return Convert.ToDecimal((float)v);

                string s = Convert.ToString(v);
                if (string.IsNullOrWhiteSpace(s)) return 0m;

                decimal d;
                // NumberStyles.Any allows group separators, so in a culture whose group separator
                // is ',' a value like "1,5" already parses here as 15.
                if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out d)) return d;
                if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return d;

                s = s.Replace(',', '.');
                if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return d;

                return 0m;
            }
            catch
            {
                return 0m;
            }
        }

        /// <summary>
        /// Returns the grid row for the first line whose barcode matches exactly, case-sensitively.
        /// This relies on grid rows and _cartLines sharing indexes, and it returns null if the grid
        /// has fewer rows than the list.
        /// </summary>
        private System.Windows.Forms.DataGridViewRow FindPromoRowByBarcode(string barcode)
        {
            if (string.IsNullOrEmpty(barcode)) return null;
            for (int i = 0; i < _cartLines.Count; i++)
            {
                if (string.Equals(_cartLines[i].Barcode, barcode, StringComparison.Ordinal))
                {
                    if (dgvCart == null || i >= dgvCart.RowCount) return null;
                    return dgvCart.Rows[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Registers F11 on the form's window handle, which is created here if it does not exist
        /// yet; Windows then posts WM_HOTKEY with this id to the form.
        /// </summary>
        private void RegisterGlobalF11Hotkey()
        {
            if (_f11HotkeyRegistered) return;
            _f11HotkeyRegistered = RegisterHotKey(this.Handle, HOTKEY_ID_F11, MOD_NOREPEAT, (uint)Keys.F11);
        }

        /// <summary>
        /// Clears the flag only after unregistering, and swallows errors, for example when the
        /// handle is already gone.
        /// </summary>
        private void UnregisterGlobalF11Hotkey()
        {
            try
            {
                if (_f11HotkeyRegistered)
                {
                    UnregisterHotKey(this.Handle, HOTKEY_ID_F11);
                    _f11HotkeyRegistered = false;
                }
            }
            catch { }
        }

        #endregion
    }
}
