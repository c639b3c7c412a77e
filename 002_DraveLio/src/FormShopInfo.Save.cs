/*
 * Validates the shop form and writes it as a single ShopInfo row, inserting when no shop id is
 * known and updating otherwise, then reloads the form. Before any database work, the save handler
 * checks device activation and the store name, then refreshes the tax-cloud record for the shop
 * UUID. An empty UUID, an expired record, a not-found answer or an expired local authorization
 * sets one flag, and that flag blanks the fiscal columns and forces the fiscal mode to 0. When the
 * flag is clear, the cloud service name decides which VeriFactu, TicketBAI and certificate columns
 * are filled. Form fields such as _shopId, _currentFiscalMode, the certificate bytes and the raw
 * passwords carry state between this handler and the form's loaders. A separate helper shrinks an
 * image to a width limit and lowers JPEG quality until the result fits a byte budget.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using QRCoder;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DraveLio
{
    public partial class FormShopInfo : Form
    {
        /// <summary>保存商店信息到数据库。</summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            // If SaveCurrentPageLite returns true, the handler stops here, so none of the checks
            // or database writes below run.
            if (SaveCurrentPageLite()) return;
            SaveCurrentFooterToBacking();
            // Activation is checked before any field validation, so an unactivated device only
            // sees the warning and nothing is written.
            if (!LicenseState.IsActivated())
            {
                MessageBox.Show(
                    Lang.TMulti("shopinfo_need_activate_msg", "当前设备未注册，禁止修改商店信息。\r\n请到【本机参数设置 → 注册】完成激活。"),
                    Lang.TMulti("shopinfo_need_activate_title", "需要注册"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                return;
            }
            // Only the store name is required, and a whitespace-only name counts as empty; focus
            // returns to the box so it can be corrected.
            if (string.IsNullOrWhiteSpace(txtStoreName.Text))
            {
                MessageBox.Show(
                    Lang.TMulti("shopinfo.msg_store_required", "店名不能为空！"),
                    Lang.TMulti("common.tip", "提示"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                txtStoreName.Focus();
                return;
            }

            // A missing text box and null text both become an empty UUID, which the first branch
            // below treats as having no fiscal service.
            string shopUuid = txtShopUUID == null ? "" : (txtShopUUID.Text ?? "").Trim();
            TaxCloudInfo refreshedCloudInfo = null;
            // This flag is the single switch that later empties the fiscal columns and saves
            // FiscalMode 0; only the branches below set it, and each branch that sets it also sets
            // _currentFiscalMode to 0.
            bool forceFiscalDisabled = false;
            bool cloudVerified = false;
            string cloudLookupError = "";
            // With no UUID there is no cloud lookup at all: the fiscal mode drops to 0 and the
            // renewal QR is cleared.
            if (string.IsNullOrWhiteSpace(shopUuid))
            {
                _currentFiscalMode = 0;
                forceFiscalDisabled = true;
                ClearRenewQr();
            }
            else if (TaxCloudSync.TryFetchByUuid(shopUuid, out refreshedCloudInfo, out cloudLookupError, out cloudVerified))
            {
                // A successful lookup can still return an expired record; the fiscal controls are
                // then cleared while the UUID text stays, so the UUID is still saved.
                if (refreshedCloudInfo != null && refreshedCloudInfo.IsExpired)
                {
                    forceFiscalDisabled = true;
                    _currentFiscalMode = 0;
                    ClearFiscalUiKeepUuid();
                    MessageBox.Show(
                        Lang.TMulti("shopinfo.tax.expired_with_date", "税务授权已过期。"),
                        Lang.TMulti("common.tip", "提示"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                }
                else if (refreshedCloudInfo != null)
                {
                    // For a live record, the cloud values are applied to the form controls, and
                    // fiscal data stays enabled for this save.
                    ApplyCloudFiscalInfoToControls(shopUuid, refreshedCloudInfo);
                }
            }
            else if (!cloudVerified)
            {
                // 网络异常时不做强校验，沿用当前页面UUID与授权状态。
                // 仅在离线模式下，本地授权到期需强制禁用。
                if (string.Equals((cloudLookupError ?? "").Trim(), "not_found", StringComparison.OrdinalIgnoreCase) ||
                    (refreshedCloudInfo != null && refreshedCloudInfo.IsNotFound))
                {
                    // Not-found is recognised either by the error text "not_found" (trimmed,
                    // case-insensitive) or by the record's IsNotFound flag, and it disables fiscal
                    // data just like an expired record.
                    forceFiscalDisabled = true;
                    _currentFiscalMode = 0;
                    ClearFiscalUiKeepUuid();
                    ClearRenewQr();
                    MessageBox.Show(
                        Lang.TMulti("shopinfo.tax.uuid_not_found_contact", "UUID不存在，请联系技术员：600000000"),
                        Lang.TMulti("common.tip", "提示"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                }
                // This runs whenever the lookup failed without cloud verification, whether or not
                // the not-found case hit. A failed lookup that reports cloudVerified true falls
                // through every branch and leaves the current state as it is.
                if (IsLocalFiscalExpired())
                {
                    forceFiscalDisabled = true;
                    _currentFiscalMode = 0;
                    ClearFiscalUiKeepUuid();
                }
            }

            try
            {
                // The installation id is read before the connection opens; it is shown and saved
                // only when the fiscal mode stays active and a VeriFactu service applies.
                string fiscalInstallationId = GetCurrentFiscalInstallationId();
                string cloudProducerName = forceFiscalDisabled ? "" : GetCloudFiscalProducerName(refreshedCloudInfo);
                string cloudProducerTaxId = forceFiscalDisabled ? "" : GetCloudFiscalProducerTaxId(refreshedCloudInfo);
                string cloudStoreNo = forceFiscalDisabled ? "" : GetCloudFiscalStoreNo(refreshedCloudInfo);
                // The service name is trimmed and lower-cased so the comparisons below ignore
                // case. It is empty when fiscal data is forced off or no cloud record came back,
                // which makes all four flags false.
                string cloudService = forceFiscalDisabled || refreshedCloudInfo == null ? "" : (refreshedCloudInfo.ActiveService ?? "").Trim().ToLowerInvariant();
                // The code maps services as follows: "verifactudirecto" and "noverifactu" set
                // isVeriFactu, which gates the software, producer and certificate columns, and
                // "verifactudirecto" alone also sets isVeriFactuDirect. "tkbai" or "ticketbai" set
                // isTicketBai, while "verifactu" sets isNoVeriFactu, which later becomes
                // VerifactuEnabled.
                bool isVeriFactu = !forceFiscalDisabled && (cloudService == "verifactudirecto" || cloudService == "noverifactu");
                bool isVeriFactuDirect = !forceFiscalDisabled && cloudService == "verifactudirecto";
                bool isTicketBai = !forceFiscalDisabled && (cloudService == "tkbai" || cloudService == "ticketbai");
                bool isNoVeriFactu = !forceFiscalDisabled && cloudService == "verifactu";

                // The using block disposes the connection on every exit, including the validation
                // returns further down that leave before any command executes.
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    SqlCommand cmd;

                    // 不再做 IsLite 限制，只按 ShopID 更新
                    if (_shopId == 0)
                    {
                        // Insert path for a form with no known shop id; both timestamps come from
                        // the server clock through GETDATE(), and the column list must match the
                        // value list one to one.
                        cmd = new SqlCommand(@"
INSERT INTO ShopInfo
(StoreName, StoreName2, CIF, City, Province, PostCode,
 Address, Phone, Email,
 FooterTicket, FooterInvoice, FooterVale, FooterQuotation, CurrencySymbol, TaxName, VipPrefix, SalesDocType, ReceiptLanguage, BudgetMode,
 PrintTicketA4TwoCopies, PrintInvoiceA4TwoCopies, PrintQuotationA4TwoCopies,
 EnableGlobalDiscount, GlobalDiscountRate, GlobalDiscountMode,
 VerifactuEnabled, VerifactuUser, VerifactuPassword,
 TicketBAIEnabled, TicketBAIUser, TicketBAIPassword,
 ShopUUID, FiscalExpirationDate, FiscalOpenDate, FiscalAnnualFee,
 FiscalMode, FiscalInstallationID, FiscalSoftwareName, FiscalSoftwareVersion, FiscalProducerName, FiscalProducerTaxID,
 FiscalCertificateEnabled, FiscalCertificateName, FiscalCertificateThumbprint, FiscalCertificateSerialNumber,
 FiscalCertificateIssuer, FiscalCertificateValidFrom, FiscalCertificateValidTo, FiscalCertificatePfx,
 FiscalCertificatePasswordEnc, FiscalCertificateUpdateTime,
 FoodBarcodeMode, FiscalStoreNo,
 Logo,
 CreateTime, UpdateTime)
VALUES
(@StoreName, @StoreName2, @CIF, @City, @Province, @PostCode,
 @Address, @Phone, @Email,
 @FooterTicket, @FooterInvoice, @FooterVale, @FooterQuotation, @CurrencySymbol, @TaxName, @VipPrefix, @SalesDocType, @ReceiptLanguage, @BudgetMode,
 @PrintTicketA4TwoCopies, @PrintInvoiceA4TwoCopies, @PrintQuotationA4TwoCopies,
 @EnableGlobalDiscount, @GlobalDiscountRate, @GlobalDiscountMode,
 @VerifactuEnabled, @VerifactuUser, @VerifactuPassword,
 @TicketBAIEnabled, @TicketBAIUser, @TicketBAIPassword,
 @ShopUUID, @FiscalExpirationDate, @FiscalOpenDate, @FiscalAnnualFee,
 @FiscalMode, @FiscalInstallationID, @FiscalSoftwareName, @FiscalSoftwareVersion, @FiscalProducerName, @FiscalProducerTaxID,
 @FiscalCertificateEnabled, @FiscalCertificateName, @FiscalCertificateThumbprint, @FiscalCertificateSerialNumber,
 @FiscalCertificateIssuer, @FiscalCertificateValidFrom, @FiscalCertificateValidTo, @FiscalCertificatePfx,
 @FiscalCertificatePasswordEnc, @FiscalCertificateUpdateTime,
 @FoodBarcodeMode, @FiscalStoreNo,
 @Logo,
 GETDATE(), GETDATE());", conn);
                    }
                    else
                    {
                        // Update path: only UpdateTime is refreshed and CreateTime keeps its
                        // stored value. Both statements share the parameter code below, so a
                        // column added to one must be added to the other.
                        cmd = new SqlCommand(@"
UPDATE ShopInfo SET
 StoreName = @StoreName,
 StoreName2 = @StoreName2,
 CIF = @CIF,
 City = @City,
 Province = @Province,
 PostCode = @PostCode,
 Address = @Address,
 Phone = @Phone,
 Email = @Email,
 FooterTicket = @FooterTicket,
 FooterInvoice = @FooterInvoice,
 FooterVale = @FooterVale,
 FooterQuotation = @FooterQuotation,
 CurrencySymbol = @CurrencySymbol,
 TaxName = @TaxName,
 VipPrefix = @VipPrefix,
 SalesDocType = @SalesDocType,
 ReceiptLanguage = @ReceiptLanguage,
 BudgetMode = @BudgetMode,
 PrintTicketA4TwoCopies = @PrintTicketA4TwoCopies,
 PrintInvoiceA4TwoCopies = @PrintInvoiceA4TwoCopies,
 PrintQuotationA4TwoCopies = @PrintQuotationA4TwoCopies,
 EnableGlobalDiscount = @EnableGlobalDiscount,
 GlobalDiscountRate = @GlobalDiscountRate,
 GlobalDiscountMode = @GlobalDiscountMode,
 VerifactuEnabled = @VerifactuEnabled,
 VerifactuUser = @VerifactuUser,
 VerifactuPassword = @VerifactuPassword,
 TicketBAIEnabled = @TicketBAIEnabled,
 TicketBAIUser = @TicketBAIUser,
 TicketBAIPassword = @TicketBAIPassword,
 ShopUUID = @ShopUUID,
 FiscalExpirationDate = @FiscalExpirationDate,
 FiscalOpenDate = @FiscalOpenDate,
 FiscalAnnualFee = @FiscalAnnualFee,
 FiscalMode = @FiscalMode,
 FiscalInstallationID = @FiscalInstallationID,
 FiscalSoftwareName = @FiscalSoftwareName,
 FiscalSoftwareVersion = @FiscalSoftwareVersion,
 FiscalProducerName = @FiscalProducerName,
 FiscalProducerTaxID = @FiscalProducerTaxID,
 FiscalCertificateEnabled = @FiscalCertificateEnabled,
 FiscalCertificateName = @FiscalCertificateName,
 FiscalCertificateThumbprint = @FiscalCertificateThumbprint,
 FiscalCertificateSerialNumber = @FiscalCertificateSerialNumber,
 FiscalCertificateIssuer = @FiscalCertificateIssuer,
 FiscalCertificateValidFrom = @FiscalCertificateValidFrom,
 FiscalCertificateValidTo = @FiscalCertificateValidTo,
 FiscalCertificatePfx = @FiscalCertificatePfx,
 FiscalCertificatePasswordEnc = @FiscalCertificatePasswordEnc,
 FiscalCertificateUpdateTime = @FiscalCertificateUpdateTime,
 FoodBarcodeMode = @FoodBarcodeMode,
 FiscalStoreNo = @FiscalStoreNo,
 Logo = @Logo,
 UpdateTime = GETDATE()
WHERE ShopID = @ShopID;", conn);

                        // @ShopID is added only for the update, because the insert text has no
                        // such placeholder.
                        cmd.Parameters.AddWithValue("@ShopID", _shopId);
                    }

                    // Address fields are trimmed and stored as typed, so an empty box saves an
                    // empty string rather than NULL.
                    cmd.Parameters.AddWithValue("@StoreName", txtStoreName.Text.Trim());
                    cmd.Parameters.AddWithValue("@StoreName2", txtStoreName2.Text.Trim());
                    cmd.Parameters.AddWithValue("@CIF", txtCIF.Text.Trim());
                    cmd.Parameters.AddWithValue("@City", txtCity.Text.Trim());
                    cmd.Parameters.AddWithValue("@Province", txtProvince.Text.Trim());
                    cmd.Parameters.AddWithValue("@PostCode", txtPostCode.Text.Trim());
                    cmd.Parameters.AddWithValue("@Address", txtAddress.Text.Trim());
                    cmd.Parameters.AddWithValue("@Phone", txtPhone.Text.Trim());
                    cmd.Parameters.AddWithValue("@Email", txtEmail.Text.Trim());
                    cmd.Parameters.AddWithValue("@FooterTicket", (txtFooterTicket.Text ?? "").Trim());
                    cmd.Parameters.AddWithValue("@FooterInvoice", (txtFooterInvoice.Text ?? "").Trim());
                    cmd.Parameters.AddWithValue("@FooterVale", (txtFooterVale.Text ?? "").Trim());
                    cmd.Parameters.AddWithValue("@FooterQuotation", (txtFooterQuotation.Text ?? "").Trim());
                    // A missing combo or no selection gives an empty currency, which the next line
                    // stores as NULL.
                    string selectedCurrency = cmbCurrencySymbol == null || cmbCurrencySymbol.SelectedItem == null
                        ? ""
                        : (cmbCurrencySymbol.SelectedItem.ToString() ?? "").Trim();
                    cmd.Parameters.AddWithValue("@CurrencySymbol", string.IsNullOrWhiteSpace(selectedCurrency) ? (object)DBNull.Value : selectedCurrency);
                    // The tax name falls back to "IVA" when the combo is missing, when nothing is
                    // selected, or when the selected text is blank after trimming, which the
                    // following check catches.
                    string selectedTax = cmbTaxName == null || cmbTaxName.SelectedItem == null
                        ? "IVA"
                        : (cmbTaxName.SelectedItem.ToString() ?? "IVA").Trim();
                    if (string.IsNullOrWhiteSpace(selectedTax)) selectedTax = "IVA";
                    cmd.Parameters.AddWithValue("@TaxName", selectedTax);
                    // A blank VIP prefix is stored as NULL rather than as an empty string.
                    string vipPrefix = (txtVipPrefix == null ? "" : txtVipPrefix.Text ?? "").Trim();
                    cmd.Parameters.AddWithValue("@VipPrefix", string.IsNullOrWhiteSpace(vipPrefix) ? (object)DBNull.Value : vipPrefix);
                    // Only the second entry, index 1, saves 1; any other index, including -1 for
                    // no selection, saves 0.
                    cmd.Parameters.AddWithValue("@SalesDocType", cmbSalesDocType != null && cmbSalesDocType.SelectedIndex == 1 ? 1 : 0);
                    cmd.Parameters.AddWithValue("@ReceiptLanguage", GetReceiptLanguageCode());
                    // The quotation full-format box is stored as the integer BudgetMode, while the
                    // three two-copy flags below go in as booleans.
                    cmd.Parameters.AddWithValue("@BudgetMode", chkQuotationFullFormat != null && chkQuotationFullFormat.Checked ? 1 : 0);
                    cmd.Parameters.AddWithValue("@PrintTicketA4TwoCopies", chkTicketA4TwoCopies != null && chkTicketA4TwoCopies.Checked);
                    cmd.Parameters.AddWithValue("@PrintInvoiceA4TwoCopies", chkInvoiceA4TwoCopies != null && chkInvoiceA4TwoCopies.Checked);
                    cmd.Parameters.AddWithValue("@PrintQuotationA4TwoCopies", chkQuotationA4TwoCopies != null && chkQuotationA4TwoCopies.Checked);
                    // With the global discount off, rate and mode are both reset to 0 so values
                    // left in the controls are not stored. For example, a rate of 15 with the box
                    // unchecked saves 0 and 0, while checked with the vale option selected it
                    // saves 15 and mode 1.
                    bool globalDiscountEnabled = chkGlobalDiscountEnabled != null && chkGlobalDiscountEnabled.Checked;
                    decimal globalDiscountRate = globalDiscountEnabled && nudGlobalDiscountRate != null ? nudGlobalDiscountRate.Value : 0m;
                    int globalDiscountMode = globalDiscountEnabled && rbGlobalDiscountVale != null && rbGlobalDiscountVale.Checked ? 1 : 0;
                    cmd.Parameters.AddWithValue("@EnableGlobalDiscount", globalDiscountEnabled);
                    cmd.Parameters.AddWithValue("@GlobalDiscountRate", globalDiscountRate);
                    cmd.Parameters.AddWithValue("@GlobalDiscountMode", globalDiscountMode);
                    // The two enabled flags come from the cloud service, not from a checkbox; user
                    // names and passwords are kept only for the enabled service, and blank ones
                    // are stored as NULL.
                    bool verifactuEnabled = isNoVeriFactu;
                    bool ticketBaiEnabled = isTicketBai;
                    string verifactuUser = verifactuEnabled ? (txtVerifactuUser == null ? "" : txtVerifactuUser.Text ?? "").Trim() : "";
                    // The passwords come from the raw-value fields rather than from text boxes,
                    // are trimmed, and become empty when their service is off.
                    string verifactuPassword = verifactuEnabled ? (_verifactuPasswordRaw ?? "").Trim() : "";
                    string ticketBaiUser = ticketBaiEnabled ? (txtTicketBAIUser == null ? "" : txtTicketBAIUser.Text ?? "").Trim() : "";
                    string ticketBaiPassword = ticketBaiEnabled ? (_ticketBaiPasswordRaw ?? "").Trim() : "";
                    cmd.Parameters.AddWithValue("@VerifactuEnabled", verifactuEnabled);
                    cmd.Parameters.AddWithValue("@VerifactuUser", string.IsNullOrWhiteSpace(verifactuUser) ? (object)DBNull.Value : verifactuUser);
                    cmd.Parameters.AddWithValue("@VerifactuPassword", string.IsNullOrWhiteSpace(verifactuPassword) ? (object)DBNull.Value : verifactuPassword);
                    cmd.Parameters.AddWithValue("@TicketBAIEnabled", ticketBaiEnabled);
                    cmd.Parameters.AddWithValue("@TicketBAIUser", string.IsNullOrWhiteSpace(ticketBaiUser) ? (object)DBNull.Value : ticketBaiUser);
                    cmd.Parameters.AddWithValue("@TicketBAIPassword", string.IsNullOrWhiteSpace(ticketBaiPassword) ? (object)DBNull.Value : ticketBaiPassword);
                    // The saved UUID is the trimmed value read at the start, and it is kept even
                    // when fiscal data is forced off; only a blank UUID is stored as NULL.
                    cmd.Parameters.AddWithValue("@ShopUUID", string.IsNullOrWhiteSpace(shopUuid) ? (object)DBNull.Value : shopUuid);
                    // The expiration date is parsed from the form and the open date comes from the
                    // cloud record; both are NULL when fiscal data is forced off.
                    DateTime? fiscalExpiration = forceFiscalDisabled ? (DateTime?)null : ParseFiscalExpirationFromUi();
                    cmd.Parameters.AddWithValue("@FiscalExpirationDate", fiscalExpiration.HasValue ? (object)fiscalExpiration.Value : DBNull.Value);
                    DateTime? fiscalOpenDate = forceFiscalDisabled ? (DateTime?)null : GetCloudFiscalOpenDate(refreshedCloudInfo);
                    cmd.Parameters.AddWithValue("@FiscalOpenDate", fiscalOpenDate.HasValue ? (object)fiscalOpenDate.Value : DBNull.Value);
                    // The annual fee stays 0 when the text does not parse, and decimal.TryParse
                    // follows the current culture's number format; when fiscal data is forced off,
                    // NULL is saved instead of 0.
                    decimal cloudAnnualFeeValue = 0m;
                    if (!forceFiscalDisabled && txtCloudAnnualFee != null)
                    {
                        decimal.TryParse((txtCloudAnnualFee.Text ?? "").Trim(), out cloudAnnualFeeValue);
                    }
                    cmd.Parameters.AddWithValue("@FiscalAnnualFee", forceFiscalDisabled ? (object)DBNull.Value : cloudAnnualFeeValue);
                    // Any resolved mode above 0 counts as active, and in every forced-off case
                    // this is already 0.
                    int fiscalModeResolved = forceFiscalDisabled ? 0 : _currentFiscalMode;
                    bool fiscalModeActive = fiscalModeResolved > 0;
                    // The installation id box is rewritten here, before the validation checks
                    // below, so it changes even when the save is then refused.
                    if (txtFiscalInstallId != null)
                    {
                        txtFiscalInstallId.Text = fiscalModeActive ? fiscalInstallationId : "";
                    }
                    // A certificate counts as configured only in fiscal modes 3 and 4 with PFX
                    // bytes loaded; an empty array counts as no certificate.
                    bool certificateConfigured = (fiscalModeResolved == 3 || fiscalModeResolved == 4)
                        && _fiscalCertificatePfx != null
                        && _fiscalCertificatePfx.Length > 0;
                    // VerifactuDirecto needs producer name, tax id and store number from the
                    // cloud. If any of them is blank, the save stops here, after the connection
                    // opened but before any command executed, so nothing is written.
                    if (isVeriFactuDirect && (string.IsNullOrWhiteSpace(cloudProducerName) || string.IsNullOrWhiteSpace(cloudProducerTaxId) || string.IsNullOrWhiteSpace(cloudStoreNo)))
                    {
                        MessageBox.Show(
                            Lang.TMulti("shopinfo.tax.vfdirect_missing_api_fields", "云端未返回完整的 VerifactuDirecto 生产者信息或门店编号，禁止保存。"),
                            Lang.TMulti("common.error", "错误"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning
                        );
                        return;
                    }
                    // 启用证书防密钥不匹配规则时，禁止保存错误的证书私钥或密码。
                    if (!forceFiscalDisabled && (fiscalModeResolved == 3 || fiscalModeResolved == 4) && certificateConfigured)
                    {
                        // With a configured certificate, the tax id check must pass first; when it
                        // fails, this handler returns without a message of its own and nothing is
                        // written.
                        if (!ValidateFiscalCertificateTaxIdAgainstApi(true))
                        {
                            return;
                        }
                        // A newly imported certificate needs a new raw password, while an
                        // unchanged one is accepted with either the stored encrypted password or a
                        // raw one.
                        bool hasPassword = _fiscalCertificateChanged
                            ? !string.IsNullOrWhiteSpace(_fiscalCertificatePasswordRaw)
                            : !string.IsNullOrWhiteSpace(_fiscalCertificatePasswordEncExisting) ||
                              !string.IsNullOrWhiteSpace(_fiscalCertificatePasswordRaw);
                        if (!hasPassword)
                        {
                            MessageBox.Show(
                                Lang.TMulti("shopinfo.tax.cert_password_missing", "证书密码未保存，请重新导入证书后再保存。"),
                                Lang.TMulti("common.error", "错误"),
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning
                            );
                            return;
                        }
                    }
                    // fiscalModeResolved is already 0 when fiscal data is forced off, so this test
                    // only repeats that rule.
                    cmd.Parameters.AddWithValue("@FiscalMode", forceFiscalDisabled ? 0 : fiscalModeResolved);
                    // From here on, each fiscal column is filled only while isVeriFactu holds;
                    // otherwise it is NULL, and the certificate flag is 0.
                    cmd.Parameters.AddWithValue("@FiscalInstallationID", (isVeriFactu && !String.IsNullOrWhiteSpace(fiscalInstallationId)) ? (object)fiscalInstallationId : DBNull.Value);
                    // The software name is fixed, and the version is the running application's
                    // ProductVersion, which becomes an empty string if it is null.
                    cmd.Parameters.AddWithValue("@FiscalSoftwareName", isVeriFactu ? (object)"DraveLio" : DBNull.Value);
                    cmd.Parameters.AddWithValue("@FiscalSoftwareVersion", isVeriFactu ? (object)(Application.ProductVersion ?? "") : DBNull.Value);
                    cmd.Parameters.AddWithValue("@FiscalProducerName", (isVeriFactu && !string.IsNullOrWhiteSpace(cloudProducerName)) ? (object)cloudProducerName : DBNull.Value);
                    cmd.Parameters.AddWithValue("@FiscalProducerTaxID", (isVeriFactu && !string.IsNullOrWhiteSpace(cloudProducerTaxId)) ? (object)cloudProducerTaxId : DBNull.Value);
                    cmd.Parameters.AddWithValue("@FiscalCertificateEnabled", (isVeriFactu && certificateConfigured) ? 1 : 0);
                    cmd.Parameters.AddWithValue("@FiscalCertificateName", (isVeriFactu && !string.IsNullOrWhiteSpace(txtFiscalCertName == null ? "" : txtFiscalCertName.Text)) ? (object)txtFiscalCertName.Text.Trim() : DBNull.Value);
                    cmd.Parameters.AddWithValue("@FiscalCertificateThumbprint", (isVeriFactu && !string.IsNullOrWhiteSpace(txtFiscalCertThumbprint == null ? "" : txtFiscalCertThumbprint.Text)) ? (object)txtFiscalCertThumbprint.Text.Trim() : DBNull.Value);
                    cmd.Parameters.AddWithValue("@FiscalCertificateSerialNumber", (isVeriFactu && !string.IsNullOrWhiteSpace(txtFiscalCertSerial == null ? "" : txtFiscalCertSerial.Text)) ? (object)txtFiscalCertSerial.Text.Trim() : DBNull.Value);
                    cmd.Parameters.AddWithValue("@FiscalCertificateIssuer", (isVeriFactu && !string.IsNullOrWhiteSpace(txtFiscalCertIssuer == null ? "" : txtFiscalCertIssuer.Text)) ? (object)txtFiscalCertIssuer.Text.Trim() : DBNull.Value);
                    // The certificate dates are parsed from the text boxes for every service; only
                    // the isVeriFactu test decides whether they are stored.
                    DateTime? certValidFrom = ParseNullableDate(txtFiscalCertValidFrom == null ? "" : txtFiscalCertValidFrom.Text);
                    DateTime? certValidTo = ParseNullableDate(txtFiscalCertValidTo == null ? "" : txtFiscalCertValidTo.Text);
                    DateTime? certUpdateTime = ParseNullableDateTime(txtFiscalCertUpdateTime == null ? "" : txtFiscalCertUpdateTime.Text);
                    cmd.Parameters.AddWithValue("@FiscalCertificateValidFrom", (isVeriFactu && certValidFrom.HasValue) ? (object)certValidFrom.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@FiscalCertificateValidTo", (isVeriFactu && certValidTo.HasValue) ? (object)certValidTo.Value : DBNull.Value);
                    // PFX and logo get an explicit VarBinary type, so DBNull still goes out as a
                    // binary parameter instead of the type AddWithValue would infer from the
                    // value.
                    cmd.Parameters.Add("@FiscalCertificatePfx", SqlDbType.VarBinary).Value = (isVeriFactu && _fiscalCertificatePfx != null && _fiscalCertificatePfx.Length > 0) ? (object)_fiscalCertificatePfx : DBNull.Value;
                    // GetFiscalCertificatePasswordEncForSave receives the configured flag, and
                    // whatever it returns is stored unchanged.
                    cmd.Parameters.AddWithValue("@FiscalCertificatePasswordEnc", isVeriFactu ? GetFiscalCertificatePasswordEncForSave(certificateConfigured) : DBNull.Value);
                    cmd.Parameters.AddWithValue("@FiscalCertificateUpdateTime", (isVeriFactu && certUpdateTime.HasValue) ? (object)certUpdateTime.Value : DBNull.Value);
                    // The food barcode mode is the combo's selected index; it is 0 when nothing is
                    // selected or when fiscal data is forced off.
                    int foodBarcodeMode = 0;
                    if (!forceFiscalDisabled && cmbFoodBarcodeMode != null && cmbFoodBarcodeMode.SelectedIndex >= 0)
                    {
                        foodBarcodeMode = cmbFoodBarcodeMode.SelectedIndex;
                    }
                    cmd.Parameters.AddWithValue("@FoodBarcodeMode", foodBarcodeMode);
                    // The store number is saved only for VerifactuDirecto and gets a "T" prefix;
                    // for example, a cloud number "12" is stored as "T12".
                    cmd.Parameters.AddWithValue("@FiscalStoreNo", (isVeriFactuDirect && !string.IsNullOrWhiteSpace(cloudStoreNo)) ? (object)("T" + cloudStoreNo.Trim()) : DBNull.Value);
                    cmd.Parameters.Add("@Logo", SqlDbType.VarBinary).Value =
                        (_logoBytes != null && _logoBytes.Length > 0)
                            ? (object)_logoBytes
                            : DBNull.Value;

                    // The main row is written first, and the SMS settings and fiscal history then
                    // reuse the same open connection; an exception from any of them goes to the
                    // catch at the end.
                    cmd.ExecuteNonQuery();
                    SaveSmsConfig(conn);
                    // The history action text is "UPDATE" on both the insert and the update path;
                    // the note depends only on whether the cloud reported itself verified.
                    SaveFiscalConfigHistory(conn, "UPDATE", cloudVerified ? "save_with_local_config" : "save");

                    // 获取刚插入的 ShopID
                    if (_shopId == 0)
                    {
                        // After an insert, the new id is taken as the highest ShopID in the table
                        // and kept in _shopId, so the next save takes the update path.
                        using (var getIdCmd = new SqlCommand(
                            "SELECT TOP 1 ShopID FROM ShopInfo ORDER BY ShopID DESC;", conn))
                        {
                            var result = getIdCmd.ExecuteScalar();
                            // A NULL or empty result leaves _shopId at 0, which also skips the
                            // column cleanup below.
                            if (result != null && result != DBNull.Value)
                            {
                                _shopId = Convert.ToInt32(result);
                            }
                        }
                    }

                    // For every service other than VerifactuDirecto, vfmaxfs and vfmaxfc are set
                    // to NULL; the COL_LENGTH guards let this run on databases where those columns
                    // do not exist.
                    if (_shopId > 0 && !isVeriFactuDirect)
                    {
                        using (var cleanupCmd = new SqlCommand(@"
IF COL_LENGTH('dbo.ShopInfo', 'vfmaxfs') IS NOT NULL
    UPDATE dbo.ShopInfo SET vfmaxfs = NULL WHERE ShopID = @ShopID;
IF COL_LENGTH('dbo.ShopInfo', 'vfmaxfc') IS NOT NULL
    UPDATE dbo.ShopInfo SET vfmaxfc = NULL WHERE ShopID = @ShopID;
", conn))
                        {
                            cleanupCmd.Parameters.AddWithValue("@ShopID", _shopId);
                            cleanupCmd.ExecuteNonQuery();
                        }
                    }

                    // The form is reloaded from the database after the write, so the controls show
                    // what was actually stored.
                    LoadShopInfo();
                    // A failure in the cloud display refresh is swallowed, so it cannot turn a
                    // completed save into an error message.
                    try
                    {
                        LoadCloudFiscalInfoForDisplay();
                    }
                    catch
                    {
                    }
                    MessageBox.Show(
                        Lang.TMulti("shopinfo.msg_save_success", "保存成功！"),
                        Lang.TMulti("common.success", "成功"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information
                    );
                }
            }
            catch (Exception ex)
            {
                // Errors from the database, from building parameters or from the reload end here,
                // with ex.Message placed into the localised template.
                MessageBox.Show(
                    string.Format(Lang.TMulti("shopinfo.msg_save_fail", "保存失败\r\n{0}"), ex.Message),
                    Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        /// <summary>
        /// 将原始图片压缩到 maxKB 以内，返回压缩后的字节数组。
        /// </summary>
        private byte[] CompressToMaxKB(byte[] originalBytes, int maxKB, int maxWidth = 600)
        {
            // The image is decoded from the bytes, scaled down to maxWidth with its aspect ratio
            // kept, then JPEG-encoded at falling quality until it fits maxKB. Bytes that do not
            // decode as an image make Image.FromStream throw.
            using (var inputStream = new MemoryStream(originalBytes))
            using (var image = Image.FromStream(inputStream))
            {
                // 先按最大宽度缩放
                int newWidth = image.Width;
                int newHeight = image.Height;

                // Images no wider than maxWidth keep their size, and nothing is upscaled. For
                // example, 1200×800 with maxWidth 600 becomes 600×400, because 800 / 1200 × 600 =
                // 400.
                if (image.Width > maxWidth)
                {
                    newWidth = maxWidth;
                    newHeight = (int)((double)image.Height / image.Width * newWidth);
                    // A very wide, thin image can round its height down to 0: 3000×2 at width 600
                    // gives 0.4, which truncates to 0, so the height is clamped to 1, the smallest
                    // size Bitmap accepts.
                    if (newHeight <= 0) newHeight = 1;
                }

                // The scaled copy is drawn once onto a new bitmap with high-quality settings, and
                // every encoding below starts from this bitmap.
                using (Bitmap resized = new Bitmap(newWidth, newHeight))
                using (Graphics g = Graphics.FromImage(resized))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.DrawImage(image, 0, 0, newWidth, newHeight);

                    // 找到 JPEG 编码器
                    ImageCodecInfo jpegCodec = GetEncoder(ImageFormat.Jpeg);
                    // Without a JPEG codec, the scaled image is saved once as PNG with no size
                    // check, so the result may exceed maxKB.
                    if (jpegCodec == null)
                    {
                        // 如果没有 JPEG，就用 PNG 存（理论上几乎不会走到这）
                        using (var outStream = new MemoryStream())
                        {
                            resized.Save(outStream, ImageFormat.Png);
                            return outStream.ToArray();
                        }
                    }

                    // The budget is in bytes, so maxKB 100 gives 102400; the long literal keeps
                    // the multiplication in 64-bit arithmetic.
                    long targetSize = maxKB * 1024L;
                    // Quality goes 90, 80, and so on down to 10, so there are at most nine
                    // encodings, and the loop stops at the first one that fits.
                    long quality = 90L;           // 初始质量
                    byte[] bestResult = null;

                    // 外层循环：降低质量逐步压缩
                    while (true)
                    {
                        // A fresh parameter set carrying only the current quality is built on each
                        // pass.
                        EncoderParameters encParams = new EncoderParameters(1);
                        encParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);

                        using (var outStream = new MemoryStream())
                        {
                            resized.Save(outStream, jpegCodec, encParams);
                            bestResult = outStream.ToArray();
                        }

                        // 如果已经小于等于目标，或者质量太低就停止
                        if (bestResult.Length <= targetSize || quality <= 10L)
                            break;

                        // 降低质量再试一次
                        quality -= 10L;
                    }

                    // If even quality 10 exceeds the budget, that last, oversized encoding is
                    // returned rather than an error.
                    return bestResult;
                }
            }
        }

        private ImageCodecInfo GetEncoder(ImageFormat format)
        {
            // Array.Find returns the first codec whose FormatID equals the format's Guid, or null
            // when none matches, which the caller treats as the PNG case.
            return Array.Find(ImageCodecInfo.GetImageDecoders(),
                codec => codec.FormatID == format.Guid);
        }

        private static partial class LicenseStateMini
        {
            private const string SECTION = "License";
        }
    }
}
