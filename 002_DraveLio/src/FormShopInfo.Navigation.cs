/*
 * Fills the shop settings controls from the ShopInfo table one page at a time, and runs the
 * clickable navigation that switches between those pages. CreateNavItem builds one clickable panel
 * per page and stores the page index in its Tag. A click on the panel or either of its labels
 * calls SwitchPage, which builds the page, shows only that page, restyles every navigation item,
 * resets scrolling and then calls EnsurePageBuiltAndLoaded. LoadPageData reads the first ShopInfo
 * row and copies only the requested page's columns into its controls. It also keeps _shopId, the
 * raw passwords and the certificate data in fields. GetCurrentPageIndex works out the active page
 * from whichever page panel is visible, and the hover handlers use it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace DraveLio
{
    public partial class FormShopInfo : Form
    {
        /// <summary>
        /// Page index selects which controls get filled, and page 5 is handed to LoadSmsConfig
        /// instead. Every control is null-checked, so a control that does not exist is simply
        /// skipped. Any exception, SQL failures included, ends up in a localized error box instead
        /// of propagating to the caller.
        /// </summary>
        private void LoadPageData(int index)
        {
            try
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    // The connection is opened before the page 5 check, so an unreachable database
                    // shows the load error even for the SMS page, and LoadSmsConfig is never
                    // reached.
                    conn.Open();
                    if (index == 5)
                    {
                        LoadSmsConfig();
                        return;
                    }

                    // One query selects every column for all pages. TOP 1 with ORDER BY ShopID
                    // picks the lowest ShopID when more than one row exists.
                    string sql = @"
SELECT TOP 1
       ShopID, StoreName, StoreName2, CIF, City, Province, PostCode,
       Address, Phone, Email,
       FooterTicket, FooterInvoice, FooterVale, FooterQuotation, CurrencySymbol, TaxName, VipPrefix, SalesDocType, ReceiptLanguage, BudgetMode,
       PrintTicketA4TwoCopies, PrintInvoiceA4TwoCopies, PrintQuotationA4TwoCopies,
       EnableGlobalDiscount, GlobalDiscountRate, GlobalDiscountMode,
       VerifactuEnabled, VerifactuUser, VerifactuPassword,
       TicketBAIEnabled, TicketBAIUser, TicketBAIPassword,
       ShopUUID, FiscalExpirationDate, FiscalAnnualFee,
       FiscalMode, FiscalInstallationID,
       FiscalCertificateEnabled, FiscalCertificateName, FiscalCertificateThumbprint,
       FiscalCertificateSerialNumber, FiscalCertificateIssuer, FiscalCertificateValidFrom,
       FiscalCertificateValidTo, FiscalCertificatePfx, FiscalCertificatePasswordEnc,
       FiscalCertificateUpdateTime,
       FoodBarcodeMode,
       Logo
FROM ShopInfo
ORDER BY ShopID;";

                    using (var cmd = new SqlCommand(sql, conn))
                    using (var rd = cmd.ExecuteReader())
                    {
                        // With no row, pages 0, 3 and 4 are reset to defaults. Pages 1 and 2 keep
                        // their current values, and _shopId is not changed.
                        if (!rd.Read())
                        {
                            if (index == 0)
                            {
                                if (txtVipPrefix != null) txtVipPrefix.Text = "";
                                if (cmbSalesDocType != null) cmbSalesDocType.SelectedIndex = 0;
                                SetReceiptLanguageSelection("es");
                                if (cmbCurrencySymbol != null) cmbCurrencySymbol.SelectedIndex = -1;
                                if (cmbTaxName != null) cmbTaxName.SelectedItem = "IVA";
                            }
                            else if (index == 3)
                            {
                                if (chkGlobalDiscountEnabled != null) chkGlobalDiscountEnabled.Checked = false;
                                if (nudGlobalDiscountRate != null) nudGlobalDiscountRate.Value = 0;
                                // Direct is the default discount mode, which matches mode 0 in
                                // case 3.
                                if (rbGlobalDiscountDirect != null) rbGlobalDiscountDirect.Checked = true;
                                if (rbGlobalDiscountVale != null) rbGlobalDiscountVale.Checked = false;
                            }
                            else if (index == 4)
                            {
                                if (cmbFoodBarcodeMode != null) cmbFoodBarcodeMode.SelectedIndex = 0;
                            }
                            return;
                        }

                        // _shopId is refreshed on every successful read, whichever page is being
                        // loaded.
                        _shopId = Convert.ToInt32(rd["ShopID"]);

                        // Only the requested page's columns are copied, and the other pages keep
                        // whatever their controls already hold.
                        switch (index)
                        {
                            case 0:
                                if (txtStoreName != null) txtStoreName.Text = rd["StoreName"] == DBNull.Value ? "" : rd["StoreName"].ToString();
                                if (txtStoreName2 != null) txtStoreName2.Text = rd["StoreName2"] == DBNull.Value ? "" : rd["StoreName2"].ToString();
                                if (txtCIF != null) txtCIF.Text = rd["CIF"] == DBNull.Value ? "" : rd["CIF"].ToString();
                                if (txtCity != null) txtCity.Text = rd["City"] == DBNull.Value ? "" : rd["City"].ToString();
                                if (txtProvince != null) txtProvince.Text = rd["Province"] == DBNull.Value ? "" : rd["Province"].ToString();
                                if (txtPostCode != null) txtPostCode.Text = rd["PostCode"] == DBNull.Value ? "" : rd["PostCode"].ToString();
                                if (txtAddress != null) txtAddress.Text = rd["Address"] == DBNull.Value ? "" : rd["Address"].ToString();
                                if (txtPhone != null) txtPhone.Text = rd["Phone"] == DBNull.Value ? "" : rd["Phone"].ToString();
                                if (txtEmail != null) txtEmail.Text = rd["Email"] == DBNull.Value ? "" : rd["Email"].ToString();
                                if (txtVipPrefix != null) txtVipPrefix.Text = rd["VipPrefix"] == DBNull.Value ? "" : rd["VipPrefix"].ToString();
                                if (cmbSalesDocType != null)
                                {
                                    // A stored value outside the item range falls back to 0. For
                                    // example, 5 with three items selects index 0, and so does a
                                    // negative value.
                                    int t = rd["SalesDocType"] == DBNull.Value ? 0 : Convert.ToInt32(rd["SalesDocType"]);
                                    if (t < 0 || t >= cmbSalesDocType.Items.Count) t = 0;
                                    cmbSalesDocType.SelectedIndex = t;
                                }
                                // A null language gets the same "es" default used when no row
                                // exists.
                                SetReceiptLanguageSelection(rd["ReceiptLanguage"] == DBNull.Value ? "es" : rd["ReceiptLanguage"].ToString());

                                // The symbol is trimmed, and a stored symbol missing from the list
                                // is appended so it can still be selected. For example, " CHF "
                                // becomes "CHF" and is added, then selected. A blank value clears
                                // the selection with -1.
                                string cur = rd["CurrencySymbol"] == DBNull.Value ? "" : (rd["CurrencySymbol"].ToString() ?? "").Trim();
                                if (cmbCurrencySymbol != null)
                                {
                                    if (!string.IsNullOrWhiteSpace(cur) && !cmbCurrencySymbol.Items.Contains(cur))
                                        cmbCurrencySymbol.Items.Add(cur);
                                    if (string.IsNullOrWhiteSpace(cur)) cmbCurrencySymbol.SelectedIndex = -1;
                                    else cmbCurrencySymbol.SelectedItem = cur;
                                }

                                // A null or blank tax name becomes "IVA". Any other name is added
                                // to the list if missing before it is selected, so a stored name
                                // outside the list is kept.
                                string tax = rd["TaxName"] == DBNull.Value ? "IVA" : (rd["TaxName"].ToString() ?? "IVA").Trim();
                                if (string.IsNullOrWhiteSpace(tax)) tax = "IVA";
                                if (cmbTaxName != null)
                                {
                                    if (!cmbTaxName.Items.Contains(tax)) cmbTaxName.Items.Add(tax);
                                    cmbTaxName.SelectedItem = tax;
                                }
                                break;

                            case 1:
                                if (chkVerifactuEnabled != null) chkVerifactuEnabled.Checked = rd["VerifactuEnabled"] != DBNull.Value ? Convert.ToBoolean(rd["VerifactuEnabled"]) : false;
                                if (txtVerifactuUser != null) txtVerifactuUser.Text = rd["VerifactuUser"] == DBNull.Value ? "" : rd["VerifactuUser"].ToString();
                                // The raw credential is kept in a field and the text box only
                                // receives the MaskKeyKeepLast4 form of it. The cloud key box
                                // below is filled from the same field.
                                _verifactuPasswordRaw = rd["VerifactuPassword"] == DBNull.Value ? "" : rd["VerifactuPassword"].ToString();
                                if (txtVerifactuPassword != null) txtVerifactuPassword.Text = MaskKeyKeepLast4(_verifactuPasswordRaw);

                                if (chkTicketBAIEnabled != null) chkTicketBAIEnabled.Checked = rd["TicketBAIEnabled"] != DBNull.Value ? Convert.ToBoolean(rd["TicketBAIEnabled"]) : false;
                                if (txtTicketBAIUser != null) txtTicketBAIUser.Text = rd["TicketBAIUser"] == DBNull.Value ? "" : rd["TicketBAIUser"].ToString();
                                _ticketBaiPasswordRaw = rd["TicketBAIPassword"] == DBNull.Value ? "" : rd["TicketBAIPassword"].ToString();
                                if (txtTicketBAIPassword != null) txtTicketBAIPassword.Text = MaskKeyKeepLast4(_ticketBaiPasswordRaw);

                                if (txtShopUUID != null) txtShopUUID.Text = rd["ShopUUID"] == DBNull.Value ? "" : rd["ShopUUID"].ToString();
                                // Dates are shown as yyyy-MM-dd, and the time of day is dropped.
                                if (txtFiscalExpirationDate != null) txtFiscalExpirationDate.Text = rd["FiscalExpirationDate"] == DBNull.Value ? "" : Convert.ToDateTime(rd["FiscalExpirationDate"]).ToString("yyyy-MM-dd");

                                // The format "0.##" drops trailing zeros, so 120.50 shows as
                                // "120.5" and 99 shows as "99".
                                if (txtCloudAnnualFee != null) txtCloudAnnualFee.Text = rd["FiscalAnnualFee"] == DBNull.Value ? "" : Convert.ToDecimal(rd["FiscalAnnualFee"]).ToString("0.##");

                                if (txtCloudDaysLeft != null)
                                {
                                    // The date is formatted as yyyy-MM-dd and parsed back to strip
                                    // the time, and then today's date is subtracted in whole days.
                                    // An expiry ten days ahead shows 10, and one three days past
                                    // shows -3.
                                    txtCloudDaysLeft.Text = rd["FiscalExpirationDate"] == DBNull.Value ? "" :
                                        (DateTime.TryParse(Convert.ToDateTime(rd["FiscalExpirationDate"]).ToString("yyyy-MM-dd"), out var __d)
                                            ? (__d.Date - DateTime.Today).Days.ToString()
                                            : "");
                                }

                                // A null FiscalMode counts as 0. The install-id branch below uses
                                // this stored value, before the mode is inferred from the
                                // checkboxes.
                                _currentFiscalMode = rd["FiscalMode"] == DBNull.Value ? 0 : Convert.ToInt32(rd["FiscalMode"]);

                                // Keep install id for cloud mode; clear for local-only modes
                                if (txtFiscalInstallId != null)
                                {
                                    string iid = rd["FiscalInstallationID"] == DBNull.Value ? "" : rd["FiscalInstallationID"].ToString();
                                    if (_currentFiscalMode > 0)
                                    {
                                        // When the stored mode is positive but no id is saved,
                                        // GetCurrentFiscalInstallationId supplies one. A stored 0
                                        // later inferred as 1 or 2 still shows an empty id.
                                        if (string.IsNullOrWhiteSpace(iid)) iid = GetCurrentFiscalInstallationId();
                                    }
                                    else
                                    {
                                        iid = "";
                                    }
                                    txtFiscalInstallId.Text = iid;
                                }

                                // The certificate blob and its encrypted password are kept in
                                // fields. The raw password is emptied and the change flag is
                                // reset, so the loaded certificate starts out marked as unchanged.
                                _fiscalCertificatePfx = rd["FiscalCertificatePfx"] == DBNull.Value ? null : (byte[])rd["FiscalCertificatePfx"];
                                _fiscalCertificatePasswordEncExisting = rd["FiscalCertificatePasswordEnc"] == DBNull.Value ? "" : Convert.ToString(rd["FiscalCertificatePasswordEnc"]);
                                _fiscalCertificatePasswordRaw = "";
                                _fiscalCertificateChanged = false;

                                if (txtFiscalCertName != null) txtFiscalCertName.Text = rd["FiscalCertificateName"] == DBNull.Value ? "" : rd["FiscalCertificateName"].ToString();
                                if (txtFiscalCertThumbprint != null) txtFiscalCertThumbprint.Text = rd["FiscalCertificateThumbprint"] == DBNull.Value ? "" : rd["FiscalCertificateThumbprint"].ToString();
                                if (txtFiscalCertSerial != null) txtFiscalCertSerial.Text = rd["FiscalCertificateSerialNumber"] == DBNull.Value ? "" : rd["FiscalCertificateSerialNumber"].ToString();
                                if (txtFiscalCertIssuer != null) txtFiscalCertIssuer.Text = rd["FiscalCertificateIssuer"] == DBNull.Value ? "" : rd["FiscalCertificateIssuer"].ToString();
                                if (txtFiscalCertValidFrom != null) txtFiscalCertValidFrom.Text = rd["FiscalCertificateValidFrom"] == DBNull.Value ? "" : Convert.ToDateTime(rd["FiscalCertificateValidFrom"]).ToString("yyyy-MM-dd");
                                if (txtFiscalCertValidTo != null) txtFiscalCertValidTo.Text = rd["FiscalCertificateValidTo"] == DBNull.Value ? "" : Convert.ToDateTime(rd["FiscalCertificateValidTo"]).ToString("yyyy-MM-dd");
                                // The update time keeps hours, minutes and seconds, unlike the
                                // other certificate dates.
                                if (txtFiscalCertUpdateTime != null) txtFiscalCertUpdateTime.Text = rd["FiscalCertificateUpdateTime"] == DBNull.Value ? "" : Convert.ToDateTime(rd["FiscalCertificateUpdateTime"]).ToString("yyyy-MM-dd HH:mm:ss");

                                // With no stored mode, the mode is inferred from the checkboxes,
                                // and Verifactu takes priority when both are checked.
                                if (_currentFiscalMode == 0)
                                {
                                    if (chkVerifactuEnabled != null && chkVerifactuEnabled.Checked) _currentFiscalMode = 1;
                                    else if (chkTicketBAIEnabled != null && chkTicketBAIEnabled.Checked) _currentFiscalMode = 2;
                                }

                                // The cloud NIF and masked key follow the mode. Mode 1 uses the
                                // Verifactu user and key, and mode 2 uses the TicketBAI ones.
                                // Modes 3 and 4 use the page 0 CIF text with no key, and any other
                                // value clears both boxes.
                                if (_currentFiscalMode == 1)
                                {
                                    if (txtCloudNif != null) txtCloudNif.Text = txtVerifactuUser != null ? (txtVerifactuUser.Text ?? "").Trim() : "";
                                    if (txtCloudKeyMasked != null) txtCloudKeyMasked.Text = MaskKeyKeepLast4(_verifactuPasswordRaw);
                                }
                                else if (_currentFiscalMode == 2)
                                {
                                    if (txtCloudNif != null) txtCloudNif.Text = txtTicketBAIUser != null ? (txtTicketBAIUser.Text ?? "").Trim() : "";
                                    if (txtCloudKeyMasked != null) txtCloudKeyMasked.Text = MaskKeyKeepLast4(_ticketBaiPasswordRaw);
                                }
                                else if (_currentFiscalMode == 3 || _currentFiscalMode == 4)
                                {
                                    // txtCIF belongs to page 0, so this shows whatever that page
                                    // last loaded, or an empty string if the control does not
                                    // exist.
                                    if (txtCloudNif != null) txtCloudNif.Text = txtCIF != null ? (txtCIF.Text ?? "").Trim() : "";
                                    if (txtCloudKeyMasked != null) txtCloudKeyMasked.Text = "";
                                }
                                else
                                {
                                    if (txtCloudNif != null) txtCloudNif.Text = "";
                                    if (txtCloudKeyMasked != null) txtCloudKeyMasked.Text = "";
                                }

                                // These helpers run only after every field and control above has
                                // been set. RefreshFiscalContentByMode is told whether a ShopUUID
                                // is present. A failure in LoadCloudFiscalInfoForDisplay is
                                // swallowed, so it cannot skip ApplyFiscalReadOnlyUi or raise the
                                // load error.
                                FillLocalFiscalCertificateUiFromCurrentState();
                                UpdateTaxSummaryUi();
                                RefreshFiscalContentByMode(_currentFiscalMode, false, !string.IsNullOrWhiteSpace(txtShopUUID != null ? txtShopUUID.Text : ""));
                                try { LoadCloudFiscalInfoForDisplay(); } catch { }

                                ApplyFiscalReadOnlyUi();
                                break;

                            case 2:
                                if (txtFooterTicket != null) txtFooterTicket.Text = rd["FooterTicket"] == DBNull.Value ? "" : rd["FooterTicket"].ToString();
                                if (txtFooterInvoice != null) txtFooterInvoice.Text = rd["FooterInvoice"] == DBNull.Value ? "" : rd["FooterInvoice"].ToString();
                                if (txtFooterVale != null) txtFooterVale.Text = rd["FooterVale"] == DBNull.Value ? "" : rd["FooterVale"].ToString();
                                if (txtFooterQuotation != null) txtFooterQuotation.Text = rd["FooterQuotation"] == DBNull.Value ? "" : rd["FooterQuotation"].ToString();

                                if (chkQuotationFullFormat != null)
                                {
                                    // Only BudgetMode 1 checks the full quotation format, and null
                                    // or any other value leaves it unchecked.
                                    int bm = rd["BudgetMode"] == DBNull.Value ? 0 : Convert.ToInt32(rd["BudgetMode"]);
                                    chkQuotationFullFormat.Checked = (bm == 1);
                                }
                                // A null flag counts as false for each of the three A4 two-copy
                                // boxes.
                                if (chkTicketA4TwoCopies != null) chkTicketA4TwoCopies.Checked = rd["PrintTicketA4TwoCopies"] != DBNull.Value && Convert.ToBoolean(rd["PrintTicketA4TwoCopies"]);
                                if (chkInvoiceA4TwoCopies != null) chkInvoiceA4TwoCopies.Checked = rd["PrintInvoiceA4TwoCopies"] != DBNull.Value && Convert.ToBoolean(rd["PrintInvoiceA4TwoCopies"]);
                                if (chkQuotationA4TwoCopies != null) chkQuotationA4TwoCopies.Checked = rd["PrintQuotationA4TwoCopies"] != DBNull.Value && Convert.ToBoolean(rd["PrintQuotationA4TwoCopies"]);
                                // The previous image is disposed before it is replaced. An empty
                                // non-null blob leaves both _logoBytes and the shown image as they
                                // were.
                                if (rd["Logo"] != DBNull.Value)
                                {
                                    byte[] bytes = (byte[])rd["Logo"];
                                    if (bytes != null && bytes.Length > 0)
                                    {
                                        _logoBytes = bytes;
                                        using (MemoryStream ms = new MemoryStream(bytes))
                                        {
                                            if (picLogo.Image != null)
                                            {
                                                picLogo.Image.Dispose();
                                                picLogo.Image = null;
                                            }
                                            picLogo.Image = Image.FromStream(ms);
                                        }
                                    }
                                }
                                else
                                {
                                    // A null Logo clears the stored bytes and disposes the shown
                                    // image.
                                    _logoBytes = null;
                                    if (picLogo.Image != null)
                                    {
                                        picLogo.Image.Dispose();
                                        picLogo.Image = null;
                                    }
                                }

                                // When the footer editor exists, the current print tab is applied
                                // again with force and skipSave set, so the editor shows the
                                // footers just read.
                                if (txtFooterEditor != null) SwitchPrintTab(_printTab, force: true, skipSave: true);
                                break;

                            case 3:
                                if (chkGlobalDiscountEnabled != null) chkGlobalDiscountEnabled.Checked = rd["EnableGlobalDiscount"] != DBNull.Value && Convert.ToBoolean(rd["EnableGlobalDiscount"]);
                                if (nudGlobalDiscountRate != null)
                                {
                                    // The rate is clamped to the control's range because setting
                                    // Value outside Minimum and Maximum throws. For example, a
                                    // stored 150 with a maximum of 100 becomes 100.
                                    decimal rate = rd["GlobalDiscountRate"] == DBNull.Value ? 0 : Convert.ToDecimal(rd["GlobalDiscountRate"]);
                                    if (rate < nudGlobalDiscountRate.Minimum) rate = nudGlobalDiscountRate.Minimum;
                                    if (rate > nudGlobalDiscountRate.Maximum) rate = nudGlobalDiscountRate.Maximum;
                                    nudGlobalDiscountRate.Value = rate;
                                }
                                if (rbGlobalDiscountDirect != null && rbGlobalDiscountVale != null)
                                {
                                    // Mode 0 selects direct and 1 selects vale. Any other stored
                                    // number leaves both radio buttons unchecked.
                                    int m = rd["GlobalDiscountMode"] == DBNull.Value ? 0 : Convert.ToInt32(rd["GlobalDiscountMode"]);
                                    rbGlobalDiscountDirect.Checked = (m == 0);
                                    rbGlobalDiscountVale.Checked = (m == 1);
                                }
                                // The enabled state of the discount controls is applied only after
                                // the checkbox and values are loaded.
                                ApplyGlobalDiscountEnabledUI();
                                break;

                            case 4:
                                if (cmbFoodBarcodeMode != null)
                                {
                                    int mode = rd["FoodBarcodeMode"] == DBNull.Value ? 0 : Convert.ToInt32(rd["FoodBarcodeMode"]);
                                    // An out-of-range barcode mode falls back to the first item,
                                    // the same as when no row exists.
                                    if (mode < 0 || mode >= cmbFoodBarcodeMode.Items.Count) mode = 0;
                                    cmbFoodBarcodeMode.SelectedIndex = mode;
                                }
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The message and title come from Lang.TMulti with the given fallback text, and
                // the exception message is put into {0}.
                MessageBox.Show(string.Format(Lang.TMulti("shopinfo.msg_load_fail", "读取商店信息失败\r\n{0}"), ex.Message),
                    Lang.TMulti("common.error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds a 200x50 item whose Tag holds the page index that SwitchPage and the leave
        /// handler compare against. The icon label is added before the text label, and SwitchPage
        /// relies on that order when it takes labels[0] as the icon and labels[1] as the text.
        /// </summary>
        private Panel CreateNavItem(string text, string icon, int index)
        {
            Panel p = new Panel
            {
                Size = new Size(200, 50),
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand,
                Tag = index,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };

            Label lblIcon = new Label
            {
                Text = icon,
                AutoSize = false,
                Location = new Point(20, 0),
                Size = new Size(30, 50),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Emoji", 14f, FontStyle.Regular),
                ForeColor = CTextSecondary
            };

            Label lblText = new Label
            {
                Text = text,
                AutoSize = false,
                Location = new Point(60, 0),
                Size = new Size(130, 50),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = FLabel,
                ForeColor = CTextSecondary
            };

            // Hovering tints only transparent items, so the selected item keeps its CHover color.
            EventHandler enter = (s, e) =>
            {
                if (p.BackColor == Color.Transparent)
                    p.BackColor = Color.FromArgb(248, 248, 248);
            };
            EventHandler leave = (s, e) =>
            {
                // Leaving the item restores transparency unless this item is the current page,
                // which is found from visibility through GetCurrentPageIndex.
                if ((int)p.Tag != GetCurrentPageIndex())
                    p.BackColor = Color.Transparent;
            };

            // The labels cover the whole panel, so they get the same enter, leave and click
            // handlers as the panel. Otherwise hover and clicks over the labels would never reach
            // the panel.
            p.MouseEnter += enter;
            p.MouseLeave += leave;
            lblIcon.MouseEnter += enter;
            lblIcon.MouseLeave += leave;
            lblText.MouseEnter += enter;
            lblText.MouseLeave += leave;

            p.Click += (s, e) => SwitchPage(index);
            lblIcon.Click += (s, e) => SwitchPage(index);
            lblText.Click += (s, e) => SwitchPage(index);

            p.Controls.Add(lblIcon);
            p.Controls.Add(lblText);

            return p;
        }

        private void SwitchPage(int index)
        {
            // Without built page panels there is nothing to show or restyle.
            if (pages == null || pages.Length == 0) return;
            // The page is built before the visibility loop so it exists when shown. An
            // out-of-range index leaves every page hidden.
            EnsurePageBuilt(index);
            for (int i = 0; i < pages.Length; i++) pages[i].Visible = false;
            if (index >= 0 && index < pages.Length) pages[index].Visible = true;

            // Only panels with an int Tag and at least two labels count as navigation items, and
            // any other control in navPanel is left alone.
            foreach (Control c in navPanel.Controls)
            {
                if (!(c is Panel)) continue;
                if (!(c.Tag is int)) continue;
                int tag = (int)c.Tag;

                var labels = c.Controls.OfType<Label>().ToList();
                if (labels.Count < 2) continue;

                Label icon = labels[0];
                Label txt = labels[1];

                if (tag == index)
                {
                    c.BackColor = CHover;
                    icon.ForeColor = CText;
                    txt.ForeColor = CText;
                    // A new bold font is created on each selection, while unselected items go back
                    // to the shared FLabel.
                    txt.Font = new Font(FLabel.FontFamily, FLabel.Size, FontStyle.Bold);
                }
                else
                {
                    c.BackColor = Color.Transparent;
                    icon.ForeColor = CTextSecondary;
                    txt.ForeColor = CTextSecondary;
                    txt.Font = FLabel;
                }
            }

            // The content panel scrolls back to the top so a newly shown page starts at its
            // beginning.
            contentPanel.AutoScrollPosition = new Point(0, 0);

            // Failures while building and loading the page are swallowed, so the QR refresh below
            // still runs.
            try { EnsurePageBuiltAndLoaded(index); } catch { }

            // Page 1 also refreshes the renewal QR each time it is shown.
            if (index == 1) RefreshRenewQr();
        }

        /// <summary>
        /// Returns the first visible page. When none is visible, as after an out-of-range
        /// SwitchPage, it returns 0.
        /// </summary>
        private int GetCurrentPageIndex()
        {
            for (int i = 0; i < pages.Length; i++)
                if (pages[i].Visible) return i;
            return 0;
        }
    }
}
