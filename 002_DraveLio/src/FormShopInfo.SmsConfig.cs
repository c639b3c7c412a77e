/*
 * Edits and stores the shop's SMS settings and also holds layout, logo, license-lock and
 * receipt-language helpers for the shop info form. Five SMS scenes share one template editor and
 * one enabled checkbox, while each scene keeps its real values in its own template box and
 * checkbox, which act as the backing store. SwitchSmsTab and SaveCurrentSmsSceneToBacking copy
 * between the editor and those backing controls, keyed by _smsTab. LoadSmsConfig fills the backing
 * controls from the database and then pushes the current scene into the editor. SaveSmsConfig
 * flushes the editor first and then writes one settings row, creating the table on first use.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DraveLio
{
    public partial class FormShopInfo : Form
    {
        /// <summary>
        /// Moves the shared editor to another scene. force re-applies even when tab equals _smsTab,
        /// and skipSave stops the editor's current contents from being written into the backing
        /// controls.
        /// </summary>
        private void SwitchSmsTab(SmsSceneTab tab, bool force = false, bool skipSave = false)
        {
            // Without force, clicking the tab that is already shown changes nothing and saves
            // nothing.
            if (!force && _smsTab == tab)
                return;
            // The save must run while _smsTab still names the old scene, because
            // SaveCurrentSmsSceneToBacking picks its target from _smsTab; assigning _smsTab first
            // would copy the old scene's text into the new scene.
            if (!skipSave)
                SaveCurrentSmsSceneToBacking();
            _smsTab = tab;
            // Each button gets true only when it matches tab, so one of the five is styled as
            // selected and the others as unselected.
            ApplyTabStyle(btnSmsTabSale, tab == SmsSceneTab.Sale);
            ApplyTabStyle(btnSmsTabPoints, tab == SmsSceneTab.Points);
            ApplyTabStyle(btnSmsTabBooking, tab == SmsSceneTab.Booking);
            ApplyTabStyle(btnSmsTabMarketing, tab == SmsSceneTab.Marketing);
            ApplyTabStyle(btnSmsTabBudgetPrint, tab == SmsSceneTab.BudgetPrint);
            RefreshSmsVariables(tab);
            // Loads the new scene's backing checkbox and template into the shared editor; a tab
            // value outside the five cases leaves the editor as it was.
            switch (tab)
            {
                default:
                    break;
                case SmsSceneTab.Sale:
                    chkSmsSceneEnabled.Checked = chkSmsSaleEnabled.Checked;
                    txtSmsTemplateEditor.Text = txtSmsTemplateSale.Text;
                    break;
                case SmsSceneTab.Points:
                    chkSmsSceneEnabled.Checked = chkSmsPointsEnabled.Checked;
                    txtSmsTemplateEditor.Text = txtSmsTemplatePoints.Text;
                    break;
                case SmsSceneTab.Booking:
                    chkSmsSceneEnabled.Checked = chkSmsBookingEnabled.Checked;
                    txtSmsTemplateEditor.Text = txtSmsTemplateBooking.Text;
                    break;
                case SmsSceneTab.Marketing:
                    chkSmsSceneEnabled.Checked = chkSmsMarketingEnabled.Checked;
                    txtSmsTemplateEditor.Text = txtSmsTemplateMarketing.Text;
                    break;
                case SmsSceneTab.BudgetPrint:
                    chkSmsSceneEnabled.Checked = chkSmsBudgetPrintEnabled.Checked;
                    txtSmsTemplateEditor.Text = txtSmsTemplateBudgetPrint.Text;
                    break;
            }
        }

        /// <summary>
        /// Copies the shared editor's text and checkbox into the backing pair of the scene in
        /// _smsTab. When the editor or checkbox is null, for example before the controls exist, it
        /// returns without writing anything. Each backing control is also null-checked on its own.
        /// </summary>
        private void SaveCurrentSmsSceneToBacking()
        {
            if (txtSmsTemplateEditor == null || chkSmsSceneEnabled == null)
                return;
            // A null editor text is stored as an empty string, so backing templates never receive
            // null from here.
            string text = txtSmsTemplateEditor.Text ?? "";
            bool @checked = chkSmsSceneEnabled.Checked;
            switch (_smsTab)
            {
                default:
                    break;
                case SmsSceneTab.Sale:
                    if (txtSmsTemplateSale != null)
                        txtSmsTemplateSale.Text = text;
                    if (chkSmsSaleEnabled != null)
                        chkSmsSaleEnabled.Checked = @checked;
                    break;
                case SmsSceneTab.Points:
                    if (txtSmsTemplatePoints != null)
                        txtSmsTemplatePoints.Text = text;
                    if (chkSmsPointsEnabled != null)
                        chkSmsPointsEnabled.Checked = @checked;
                    break;
                case SmsSceneTab.Booking:
                    if (txtSmsTemplateBooking != null)
                        txtSmsTemplateBooking.Text = text;
                    if (chkSmsBookingEnabled != null)
                        chkSmsBookingEnabled.Checked = @checked;
                    break;
                case SmsSceneTab.Marketing:
                    if (txtSmsTemplateMarketing != null)
                        txtSmsTemplateMarketing.Text = text;
                    if (chkSmsMarketingEnabled != null)
                        chkSmsMarketingEnabled.Checked = @checked;
                    break;
                case SmsSceneTab.BudgetPrint:
                    if (txtSmsTemplateBudgetPrint != null)
                        txtSmsTemplateBudgetPrint.Text = text;
                    if (chkSmsBudgetPrintEnabled != null)
                        chkSmsBudgetPrintEnabled.Checked = @checked;
                    break;
            }
        }

        /// <summary>
        /// Sends a fixed test message to the default phone using the gateway fields as currently
        /// typed, so unsaved edits can be tried before saving. Any exception is reported by showing
        /// its message.
        /// </summary>
        private void BtnSmsTest_Click(object sender, EventArgs e)
        {
            try
            {
                // Flushes the current scene's editor into its backing controls so they match what
                // is on screen.
                SaveCurrentSmsSceneToBacking();

                // Each field is trimmed, and a missing control counts as empty. Only the phone is
                // checked here; an empty gateway URL or credentials are passed on unchanged.
                string phone = txtSmsDefaultPhone == null ? "" : (txtSmsDefaultPhone.Text ?? "").Trim();
                string gatewayUrl = txtSmsGatewayUrl == null ? "" : (txtSmsGatewayUrl.Text ?? "").Trim();
                string authUser = txtSmsAuthUser == null ? "" : (txtSmsAuthUser.Text ?? "").Trim();
                string authPassword = txtSmsAuthPassword == null ? "" : (txtSmsAuthPassword.Text ?? "").Trim();
                // Matches the 5000 written to TimeoutMs by SaveSmsConfig.
                int timeoutMs = 5000;

                if (string.IsNullOrWhiteSpace(phone))
                {
                    MessageBox.Show(Lang.TMulti("shopinfo.sms.msg_phone_required", "请先填写预设号码"));
                    return;
                }

                string msg;
                // SendSms reports success through its return value and puts detail text in msg,
                // which is shown under the failure heading on a new line.
                bool ok = SmsGatewayHelper.SendSms(
                    gatewayUrl,
                    authUser,
                    authPassword,
                    phone,
                    Lang.TMulti("shopinfo.sms.test_message", "OBSAREN 测试短信"),
                    timeoutMs,
                    out msg);

                MessageBox.Show(
                    ok
                        ? Lang.TMulti("shopinfo.sms.send_ok", "发送成功")
                        : Lang.TMulti("shopinfo.sms.send_fail", "发送失败") + "\r\n" + msg,
                    Lang.TMulti("common.tip", "提示"),
                    MessageBoxButtons.OK,
                    ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Reads the SMS settings into the backing controls and then refreshes the editor.
        /// </summary>
        private void LoadSmsConfig()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // When dbo.SmsConfig does not exist yet, the query returns one row of
                    // defaults, all flags off, empty strings and 5000, so the same reading code
                    // runs either way. Otherwise it takes the row with the lowest Id. An existing
                    // but empty table returns no row, and the controls keep their values.
                    string sql = @"
IF OBJECT_ID('dbo.SmsConfig', 'U') IS NULL
    SELECT CAST(0 AS bit) AS Enabled, '' AS GatewayUrl, '' AS AuthUser, '' AS AuthPassword, 5000 AS TimeoutMs, '' AS DefaultPhone,
           CAST(0 AS bit) AS SaleEnabled, '' AS SaleTemplate,
           CAST(0 AS bit) AS PointsEnabled, '' AS PointsTemplate,
           CAST(0 AS bit) AS BookingEnabled, '' AS BookingTemplate,
           CAST(0 AS bit) AS MarketingEnabled, '' AS MarketingTemplate,
           CAST(0 AS bit) AS BudgetPrintEnabled, '' AS BudgetPrintTemplate
ELSE
    SELECT TOP 1
           Enabled, GatewayUrl, AuthUser, AuthPassword, TimeoutMs, DefaultPhone,
           SaleEnabled, SaleTemplate,
           PointsEnabled, PointsTemplate,
           BookingEnabled, BookingTemplate,
           MarketingEnabled, MarketingTemplate,
           BudgetPrintEnabled, BudgetPrintTemplate
    FROM dbo.SmsConfig
    ORDER BY Id ASC;";

                    using (SqlCommand cmd = new SqlCommand(sql, conn))
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        // A DBNull flag reads as unchecked and a DBNull text reads as an empty
                        // string. Each control is null-checked, so a partly built form still loads
                        // the rest.
                        if (rd.Read())
                        {
                            if (chkSmsEnabled != null) chkSmsEnabled.Checked = rd["Enabled"] != DBNull.Value && Convert.ToBoolean(rd["Enabled"]);
                            if (txtSmsGatewayUrl != null) txtSmsGatewayUrl.Text = rd["GatewayUrl"] == DBNull.Value ? "" : rd["GatewayUrl"].ToString();
                            if (txtSmsAuthUser != null) txtSmsAuthUser.Text = rd["AuthUser"] == DBNull.Value ? "" : rd["AuthUser"].ToString();
                            if (txtSmsAuthPassword != null) txtSmsAuthPassword.Text = rd["AuthPassword"] == DBNull.Value ? "" : rd["AuthPassword"].ToString();
                            if (txtSmsDefaultPhone != null) txtSmsDefaultPhone.Text = rd["DefaultPhone"] == DBNull.Value ? "" : rd["DefaultPhone"].ToString();
                            if (chkSmsSaleEnabled != null) chkSmsSaleEnabled.Checked = rd["SaleEnabled"] != DBNull.Value && Convert.ToBoolean(rd["SaleEnabled"]);
                            if (txtSmsTemplateSale != null) txtSmsTemplateSale.Text = rd["SaleTemplate"] == DBNull.Value ? "" : rd["SaleTemplate"].ToString();
                            if (chkSmsPointsEnabled != null) chkSmsPointsEnabled.Checked = rd["PointsEnabled"] != DBNull.Value && Convert.ToBoolean(rd["PointsEnabled"]);
                            if (txtSmsTemplatePoints != null) txtSmsTemplatePoints.Text = rd["PointsTemplate"] == DBNull.Value ? "" : rd["PointsTemplate"].ToString();
                            if (chkSmsBookingEnabled != null) chkSmsBookingEnabled.Checked = rd["BookingEnabled"] != DBNull.Value && Convert.ToBoolean(rd["BookingEnabled"]);
                            if (txtSmsTemplateBooking != null) txtSmsTemplateBooking.Text = rd["BookingTemplate"] == DBNull.Value ? "" : rd["BookingTemplate"].ToString();
                            if (chkSmsMarketingEnabled != null) chkSmsMarketingEnabled.Checked = rd["MarketingEnabled"] != DBNull.Value && Convert.ToBoolean(rd["MarketingEnabled"]);
                            if (txtSmsTemplateMarketing != null) txtSmsTemplateMarketing.Text = rd["MarketingTemplate"] == DBNull.Value ? "" : rd["MarketingTemplate"].ToString();
                            if (chkSmsBudgetPrintEnabled != null) chkSmsBudgetPrintEnabled.Checked = rd["BudgetPrintEnabled"] != DBNull.Value && Convert.ToBoolean(rd["BudgetPrintEnabled"]);
                            if (txtSmsTemplateBudgetPrint != null) txtSmsTemplateBudgetPrint.Text = rd["BudgetPrintTemplate"] == DBNull.Value ? "" : rd["BudgetPrintTemplate"].ToString();
                        }
                    }
                }

                // force is needed because _smsTab has not changed. skipSave is needed because the
                // editor still holds text from before the load, and saving it would overwrite the
                // backing values just read for that scene.
                SwitchSmsTab(_smsTab, true, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the SMS settings on the caller's open connection. The editor is flushed first so
        /// edits on the visible scene reach the backing controls the parameters read.
        /// </summary>
        private void SaveSmsConfig(SqlConnection conn)
        {
            SaveCurrentSmsSceneToBacking();
            // Creates the table on first save. The UPDATE has no WHERE, so it rewrites every row,
            // and the INSERT runs only when the table is empty. Writes made only through this
            // method therefore keep exactly one row, the one LoadSmsConfig reads back.
            string sql = @"
IF OBJECT_ID('dbo.SmsConfig', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.SmsConfig (
        Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        Enabled BIT NOT NULL DEFAULT 0,
        GatewayUrl NVARCHAR(255) NULL,
        AuthUser NVARCHAR(100) NULL,
        AuthPassword NVARCHAR(255) NULL,
        TimeoutMs INT NOT NULL DEFAULT 5000,
        DefaultPhone NVARCHAR(50) NULL,
        SaleEnabled BIT NOT NULL DEFAULT 0,
        SaleTemplate NVARCHAR(500) NULL,
        PointsEnabled BIT NOT NULL DEFAULT 0,
        PointsTemplate NVARCHAR(500) NULL,
        BookingEnabled BIT NOT NULL DEFAULT 0,
        BookingTemplate NVARCHAR(500) NULL,
        MarketingEnabled BIT NOT NULL DEFAULT 0,
        MarketingTemplate NVARCHAR(500) NULL,
        BudgetPrintEnabled BIT NOT NULL DEFAULT 0,
        BudgetPrintTemplate NVARCHAR(500) NULL,
        AddTime DATETIME NOT NULL DEFAULT GETDATE(),
        UpdateTime DATETIME NOT NULL DEFAULT GETDATE()
    );
END

IF EXISTS (SELECT 1 FROM dbo.SmsConfig)
BEGIN
    UPDATE dbo.SmsConfig SET
        Enabled = @Enabled,
        GatewayUrl = @GatewayUrl,
        AuthUser = @AuthUser,
        AuthPassword = @AuthPassword,
        TimeoutMs = @TimeoutMs,
        DefaultPhone = @DefaultPhone,
        SaleEnabled = @SaleEnabled,
        SaleTemplate = @SaleTemplate,
        PointsEnabled = @PointsEnabled,
        PointsTemplate = @PointsTemplate,
        BookingEnabled = @BookingEnabled,
        BookingTemplate = @BookingTemplate,
        MarketingEnabled = @MarketingEnabled,
        MarketingTemplate = @MarketingTemplate,
        BudgetPrintEnabled = @BudgetPrintEnabled,
        BudgetPrintTemplate = @BudgetPrintTemplate,
        UpdateTime = GETDATE();
END
ELSE
BEGIN
    INSERT INTO dbo.SmsConfig
    (
        Enabled, GatewayUrl, AuthUser, AuthPassword, TimeoutMs, DefaultPhone,
        SaleEnabled, SaleTemplate,
        PointsEnabled, PointsTemplate,
        BookingEnabled, BookingTemplate,
        MarketingEnabled, MarketingTemplate,
        BudgetPrintEnabled, BudgetPrintTemplate,
        AddTime, UpdateTime
    )
    VALUES
    (
        @Enabled, @GatewayUrl, @AuthUser, @AuthPassword, @TimeoutMs, @DefaultPhone,
        @SaleEnabled, @SaleTemplate,
        @PointsEnabled, @PointsTemplate,
        @BookingEnabled, @BookingTemplate,
        @MarketingEnabled, @MarketingTemplate,
        @BudgetPrintEnabled, @BudgetPrintTemplate,
        GETDATE(), GETDATE()
    );
END";

            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                // A flag is false when its control is null. Text fields that are null, empty or
                // whitespace are stored as NULL, and the others are trimmed: "  600123 " is stored
                // as "600123", and "   " is stored as NULL.
                cmd.Parameters.AddWithValue("@Enabled", chkSmsEnabled != null && chkSmsEnabled.Checked);
                cmd.Parameters.AddWithValue("@GatewayUrl", string.IsNullOrWhiteSpace(txtSmsGatewayUrl == null ? "" : txtSmsGatewayUrl.Text) ? (object)DBNull.Value : txtSmsGatewayUrl.Text.Trim());
                cmd.Parameters.AddWithValue("@AuthUser", string.IsNullOrWhiteSpace(txtSmsAuthUser == null ? "" : txtSmsAuthUser.Text) ? (object)DBNull.Value : txtSmsAuthUser.Text.Trim());
                cmd.Parameters.AddWithValue("@AuthPassword", string.IsNullOrWhiteSpace(txtSmsAuthPassword == null ? "" : txtSmsAuthPassword.Text) ? (object)DBNull.Value : txtSmsAuthPassword.Text.Trim());
                // The timeout is always written as 5000, whatever was loaded.
                cmd.Parameters.AddWithValue("@TimeoutMs", 5000);
                cmd.Parameters.AddWithValue("@DefaultPhone", string.IsNullOrWhiteSpace(txtSmsDefaultPhone == null ? "" : txtSmsDefaultPhone.Text) ? (object)DBNull.Value : txtSmsDefaultPhone.Text.Trim());
                cmd.Parameters.AddWithValue("@SaleEnabled", chkSmsSaleEnabled != null && chkSmsSaleEnabled.Checked);
                cmd.Parameters.AddWithValue("@SaleTemplate", string.IsNullOrWhiteSpace(txtSmsTemplateSale == null ? "" : txtSmsTemplateSale.Text) ? (object)DBNull.Value : txtSmsTemplateSale.Text.Trim());
                cmd.Parameters.AddWithValue("@PointsEnabled", chkSmsPointsEnabled != null && chkSmsPointsEnabled.Checked);
                cmd.Parameters.AddWithValue("@PointsTemplate", string.IsNullOrWhiteSpace(txtSmsTemplatePoints == null ? "" : txtSmsTemplatePoints.Text) ? (object)DBNull.Value : txtSmsTemplatePoints.Text.Trim());
                cmd.Parameters.AddWithValue("@BookingEnabled", chkSmsBookingEnabled != null && chkSmsBookingEnabled.Checked);
                cmd.Parameters.AddWithValue("@BookingTemplate", string.IsNullOrWhiteSpace(txtSmsTemplateBooking == null ? "" : txtSmsTemplateBooking.Text) ? (object)DBNull.Value : txtSmsTemplateBooking.Text.Trim());
                cmd.Parameters.AddWithValue("@MarketingEnabled", chkSmsMarketingEnabled != null && chkSmsMarketingEnabled.Checked);
                cmd.Parameters.AddWithValue("@MarketingTemplate", string.IsNullOrWhiteSpace(txtSmsTemplateMarketing == null ? "" : txtSmsTemplateMarketing.Text) ? (object)DBNull.Value : txtSmsTemplateMarketing.Text.Trim());
                cmd.Parameters.AddWithValue("@BudgetPrintEnabled", chkSmsBudgetPrintEnabled != null && chkSmsBudgetPrintEnabled.Checked);
                cmd.Parameters.AddWithValue("@BudgetPrintTemplate", string.IsNullOrWhiteSpace(txtSmsTemplateBudgetPrint == null ? "" : txtSmsTemplateBudgetPrint.Text) ? (object)DBNull.Value : txtSmsTemplateBudgetPrint.Text.Trim());
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The discount rate and mode controls are enabled only when the license is activated and
        /// the global discount checkbox is checked. Either condition failing disables all three.
        /// </summary>
        private void ApplyGlobalDiscountEnabledUI()
        {
            bool allow = LicenseState.IsActivated() && chkGlobalDiscountEnabled != null && chkGlobalDiscountEnabled.Checked;
            if (nudGlobalDiscountRate != null)
                nudGlobalDiscountRate.Enabled = allow;
            if (rbGlobalDiscountDirect != null)
                rbGlobalDiscountDirect.Enabled = allow;
            if (rbGlobalDiscountVale != null)
                rbGlobalDiscountVale.Enabled = allow;
        }

        /// <summary>
        /// Builds a bordered card panel with a bottom margin of 10. Its width is the content area's
        /// inner width minus 20, capped at 650. For example, ClientSize.Width 600 with 20 padding
        /// on each side gives 600 - 40 - 20 = 540, and a width of 900 gives 650.
        /// </summary>
        private Panel CreateCardPanel(int height)
        {
            return new Panel
            {
                BackColor = CCard,
                BorderStyle = BorderStyle.FixedSingle,
                Height = height,
                Width = Math.Min(650, contentPanel.ClientSize.Width - contentPanel.Padding.Left - contentPanel.Padding.Right - 20),
                Padding = new Padding(18),
                Margin = new Padding(0, 0, 0, 10),
                Tag = "CARD"
            };
        }

        /// <summary>
        /// Places a right-anchored label in column 0 and a fill-docked text box in column 1 of the
        /// given row, and returns the text box through tb. Only multiline boxes get a vertical
        /// scroll bar.
        /// </summary>
        private void AddPrintRow(TableLayoutPanel tlp, int row, string label, out TextBox tb, bool multiline)
        {
            Label lbl = new Label
            {
                Text = label,
                Anchor = AnchorStyles.Right,
                AutoSize = true,
                Margin = new Padding(3, 4, 3, 3)
            };
            tlp.Controls.Add(lbl, 0, row);
            tb = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = multiline,
                ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None
            };
            tlp.Controls.Add(tb, 1, row);
        }

        /// <summary>
        /// Adds a right-anchored label in the form's label font and text color at the given cell.
        /// </summary>
        private void AddLabel(TableLayoutPanel tlp, string text, int col, int row)
        {
            tlp.Controls.Add(new Label
            {
                Text = text,
                Font = FLabel,
                ForeColor = CText,
                Anchor = AnchorStyles.Right,
                AutoSize = true,
                Margin = new Padding(3, 4, 3, 3)
            }, col, row);
        }

        /// <summary>
        /// Adds a text box anchored left and right so it stretches with its column, and returns it
        /// so the caller can keep a reference.
        /// </summary>
        private TextBox AddTextBox(TableLayoutPanel tlp, int col, int row)
        {
            TextBox tb = new TextBox
            {
                Font = FInput,
                ForeColor = CText,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Margin = new Padding(3, 3, 3, 4)
            };
            tlp.Controls.Add(tb, col, row);
            return tb;
        }

        /// <summary>
        /// Lets the user pick an image, stores the bytes returned by CompressToMaxKB in _logoBytes
        /// and shows them in picLogo. Cancelling the dialog changes nothing.
        /// </summary>
        private void BtnSelectLogo_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = Lang.TMulti("shopinfo.logo.dialog", "选择票据Logo");
                ofd.Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.gif|所有文件|*.*";
                if (ofd.ShowDialog(this) != DialogResult.OK)
                    return;
                try
                {
                    byte[] raw = File.ReadAllBytes(ofd.FileName);
                    _logoBytes = CompressToMaxKB(raw, 50, 600);
                    using (MemoryStream ms = new MemoryStream(_logoBytes))
                    {
                        // The previous preview image is disposed before it is replaced, so each
                        // pick does not keep the old image alive.
                        if (picLogo.Image != null)
                        {
                            picLogo.Image.Dispose();
                            picLogo.Image = null;
                        }
                        picLogo.Image = Image.FromStream(ms);
                    }
                }
                catch (Exception ex)
                {
                    // Read, compress or decode errors are reported in an error box with the
                    // exception text inserted into the localized format.
                    MessageBox.Show(string.Format(Lang.TMulti("shopinfo.logo.load_fail", "加载Logo失败：\n{0}"), ex.Message), Lang.TMulti("common.error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Clears both the stored logo bytes and the preview, disposing the old image.
        /// </summary>
        private void BtnClearLogo_Click(object sender, EventArgs e)
        {
            _logoBytes = null;
            if (picLogo.Image != null)
            {
                picLogo.Image.Dispose();
                picLogo.Image = null;
            }
        }

        /// <summary>
        /// Locks or unlocks the form according to license activation. Save and logo buttons are
        /// enabled directly, and every non-null page panel is walked recursively.
        /// </summary>
        private void ApplyLicenseLock()
        {
            bool activated = LicenseState.IsActivated();
            if (btnSave != null) btnSave.Enabled = activated;
            if (btnSelectLogo != null) btnSelectLogo.Enabled = activated;
            if (btnClearLogo != null) btnClearLogo.Enabled = activated;
            if (pages != null)
            {
                foreach (Panel p in pages)
                {
                    if (p == null)
                        continue;
                    SetControlsEnabledForReadonly(p, activated);
                }
            }
            // These run after the recursive walk because the walk enables controls wholesale. The
            // discount rule, for example, must disable its fields again when the discount checkbox
            // is off. Whatever the fiscal UI sets afterwards likewise takes precedence.
            ApplyGlobalDiscountEnabledUI();
            ApplyFiscalReadOnlyUi();
        }

        /// <summary>
        /// Walks root's controls depth first. Text boxes become read-only rather than disabled.
        /// Combo boxes and numeric fields are disabled, and all three get white or light gray
        /// backgrounds. Every other control, containers included, just has Enabled set. Recursion
        /// also reaches controls nested inside any container.
        /// </summary>
        private void SetControlsEnabledForReadonly(Control root, bool enabled)
        {
            foreach (Control c in root.Controls)
            {
                TextBox tb = c as TextBox;
                if (tb != null)
                {
                    tb.ReadOnly = !enabled;
                    tb.BackColor = enabled ? Color.White : Color.FromArgb(245, 245, 247);
                }
                else
                {
                    ComboBox cb = c as ComboBox;
                    if (cb != null)
                    {
                        cb.Enabled = enabled;
                        cb.BackColor = enabled ? Color.White : Color.FromArgb(245, 245, 247);
                    }
                    else
                    {
                        NumericUpDown nud = c as NumericUpDown;
                        if (nud != null)
                        {
                            nud.Enabled = enabled;
                            nud.BackColor = enabled ? Color.White : Color.FromArgb(245, 245, 247);
                        }
                        else
                            c.Enabled = enabled;
                    }
                }

                if (c.HasChildren)
                    SetControlsEnabledForReadonly(c, enabled);
            }
        }

        /// <summary>
        /// Refills the receipt-language list with eleven code/name pairs, with "es" first, and
        /// selects "es". Clearing first keeps repeated calls from adding duplicates.
        /// </summary>
        private void FillReceiptLanguageCombo()
        {
            if (cmbReceiptLanguage == null)
                return;

            cmbReceiptLanguage.Items.Clear();
            cmbReceiptLanguage.Items.Add(new ReceiptLanguageItem("es", "Español"));
            cmbReceiptLanguage.Items.Add(new ReceiptLanguageItem("ca", "Català"));
            cmbReceiptLanguage.Items.Add(new ReceiptLanguageItem("eu", "Euskera"));
            cmbReceiptLanguage.Items.Add(new ReceiptLanguageItem("gl", "Galego"));
            cmbReceiptLanguage.Items.Add(new ReceiptLanguageItem("va", "Valencià"));
            cmbReceiptLanguage.Items.Add(new ReceiptLanguageItem("en", "English"));
            cmbReceiptLanguage.Items.Add(new ReceiptLanguageItem("fr", "Français"));
            cmbReceiptLanguage.Items.Add(new ReceiptLanguageItem("de", "Deutsch"));
            cmbReceiptLanguage.Items.Add(new ReceiptLanguageItem("it", "Italiano"));
            cmbReceiptLanguage.Items.Add(new ReceiptLanguageItem("pt", "Português"));
            cmbReceiptLanguage.Items.Add(new ReceiptLanguageItem("zh", "中文"));

            SetReceiptLanguageSelection("es");
        }

        /// <summary>
        /// Normalizes the code before matching: null becomes "es", it is trimmed and lower-cased,
        /// and blank becomes "es". For example, " CA " becomes "ca" and selects index 1 after
        /// FillReceiptLanguageCombo.
        /// </summary>
        private void SetReceiptLanguageSelection(string code)
        {
            if (cmbReceiptLanguage == null)
                return;

            code = (code ?? "es").Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(code))
                code = "es";

            for (int i = 0; i < cmbReceiptLanguage.Items.Count; i++)
            {
                ReceiptLanguageItem it = cmbReceiptLanguage.Items[i] as ReceiptLanguageItem;
                if (it != null && string.Equals(it.Code, code, StringComparison.OrdinalIgnoreCase))
                {
                    cmbReceiptLanguage.SelectedIndex = i;
                    return;
                }
            }

            // An unknown code selects the first item, which is "es" after
            // FillReceiptLanguageCombo. An empty list leaves nothing selected.
            cmbReceiptLanguage.SelectedIndex = cmbReceiptLanguage.Items.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Returns the selected item's code, trimmed and lower-cased. It falls back to "es" when
        /// the combo is missing, nothing is selected, or the code is null or blank.
        /// </summary>
        private string GetReceiptLanguageCode()
        {
            ReceiptLanguageItem item = cmbReceiptLanguage == null ? null : cmbReceiptLanguage.SelectedItem as ReceiptLanguageItem;
            string code = item == null ? "es" : (item.Code ?? "es").Trim().ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(code))
                return code;
            return "es";
        }

        /// <summary>
        /// Case-insensitive scan of the reader's column names, so callers can test for an optional
        /// column before reading it by name.
        /// </summary>
        private bool HasColumn(IDataRecord rd, string columnName)
        {
            for (int i = 0; i < rd.FieldCount; i++)
            {
                if (string.Equals(rd.GetName(i), columnName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Makes sure _shopId refers to a ShopInfo row. It returns at once when _shopId is already
        /// positive. Otherwise it adopts the lowest existing ShopID, or inserts a row with a
        /// default store name when the table is empty.
        /// </summary>
        private void EnsureShopInfoRow(SqlConnection conn)
        {
            if (_shopId > 0)
                return;
            const string qTop = "SELECT TOP 1 ShopID FROM ShopInfo ORDER BY ShopID;";
            using (SqlCommand cmd = new SqlCommand(qTop, conn))
            {
                object o = cmd.ExecuteScalar();
                if (o != null && o != DBNull.Value)
                {
                    _shopId = Convert.ToInt32(o);
                    return;
                }
            }
            const string ins = "INSERT INTO ShopInfo (StoreName, CreateTime, UpdateTime) VALUES (@StoreName, GETDATE(), GETDATE()); SELECT SCOPE_IDENTITY();";
            using (SqlCommand cmd = new SqlCommand(ins, conn))
            {
                cmd.Parameters.AddWithValue("@StoreName", "OBSAREN");
                // SCOPE_IDENTITY comes back as a numeric value that Convert.ToInt32 turns into the
                // new ID. If no value comes back, _shopId keeps its old value.
                object o = cmd.ExecuteScalar();
                if (o != null && o != DBNull.Value)
                    _shopId = Convert.ToInt32(o);
            }
        }
    }
}
