/*
 * Reads a tax identifier from a PFX signing certificate and checks it against the tax id shown in
 * txtCloudNif before the certificate is accepted into the shop settings form.
 * ImportFiscalCertificate and ValidateFiscalCertificateTaxIdAgainstApi both go through
 * ExtractCertificateTaxId, which parses the subject distinguished name with
 * ExtractCertificateTaxIdFromDn and ExtractBestTaxIdCandidate; AreTaxIdsEquivalent then compares
 * that result with the API value. The certificate bytes, its raw password, its stored encrypted
 * password, a changed flag and the extracted tax id are shared fields. Import fills them,
 * ClearFiscalCertificateUi resets them, and GetFiscalCertificatePasswordEncForSave reads them to
 * build the password value that gets saved. The remaining members are helpers: a DPAPI round trip
 * for the password, reflection lookups over cloud info objects, a history row insert, key masking
 * and read-only text boxes.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Reflection;

namespace DraveLio
{
    public partial class FormShopInfo : Form
    {
        /// <summary>
        /// Reduces a tax id to a single token for comparison. The normalized input is scanned for
        /// every tax-id-shaped run and the last run wins, so ESB12345678 yields B12345678 and
        /// "A1234567B 12345678Z" yields 12345678Z. Blank input returns an empty string. When
        /// nothing matches, the last 9 or 8 characters are tried against anchored forms; failing
        /// those, the whole normalized value is returned.
        /// </summary>
        private string ExtractComparableTaxId(string taxId)
        {
            // Normalizing first means the scan and suffix checks below work on the same form that
            // AreTaxIdsEquivalent passes in.
            string normalized = NormalizeTaxId(taxId);
            if (string.IsNullOrWhiteSpace(normalized)) return "";

            // The try guards only the regex scan; an exception drops through to the suffix checks
            // below instead of failing the comparison.
            try
            {
                // Compare the standardized tax-id token after
                // stripping platform or certificate prefixes.
                MatchCollection taxMatches = Regex.Matches(
                    normalized,
                    @"([A-Z]\d{7}[A-Z0-9]|[XYZ]\d{7}[A-Z]|\d{7,8}[A-Z])",
                    RegexOptions.IgnoreCase
                );

                if (taxMatches != null && taxMatches.Count > 0)
                {
                    // A prefix such as a country code sits before the id, so the final match is
                    // the one taken.
                    return NormalizeTaxId(taxMatches[taxMatches.Count - 1].Value);
                }
            }
            catch
            {
            }

            // The suffix fallbacks run only when the scan found nothing or threw. The 9-character
            // check accepts the same three shapes as the scan, but anchored, so for a value ending
            // in B12345678 only that tail is tested.
            if (normalized.Length >= 9)
            {
                string last9 = normalized.Substring(normalized.Length - 9);

                if (Regex.IsMatch(
                    last9,
                    @"^(?:[A-Z]\d{7}[A-Z0-9]|[XYZ]\d{7}[A-Z]|\d{8}[A-Z])$",
                    RegexOptions.IgnoreCase))
                {
                    return last9;
                }
            }

            // Eight characters cover a seven-digit number plus a letter, such as 1234567Z, which
            // the 9-character check cannot match.
            if (normalized.Length >= 8)
            {
                string last8 = normalized.Substring(normalized.Length - 8);

                if (Regex.IsMatch(
                    last8,
                    @"^\d{7}[A-Z]$",
                    RegexOptions.IgnoreCase))
                {
                    return last8;
                }
            }

            // With no recognizable token, the normalized text itself is returned, so two unusual
            // ids can still compare equal exactly.
            return normalized;
        }

        /// <summary>
        /// Decides whether two tax ids refer to the same entity for the certificate check. It
        /// accepts, in this order: equal normalized strings ignoring case, either normalized string
        /// containing the other, equal extracted tokens, or either token containing the other. If
        /// either side is blank after normalization the result is false, so an empty id never
        /// matches, not even another empty one.
        /// </summary>
        private bool AreTaxIdsEquivalent(string left, string right)
        {
            string a = NormalizeTaxId(left);
            string b = NormalizeTaxId(right);

            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;

            // Containment lets a prefixed id such as ESB12345678 match B12345678 before any regex
            // work is done.
            if (a.Contains(b) || b.Contains(a)) return true;

            string ca = ExtractComparableTaxId(a);
            string cb = ExtractComparableTaxId(b);

            // Both extracted tokens must be non-blank before they are compared.
            if (!string.IsNullOrWhiteSpace(ca) && !string.IsNullOrWhiteSpace(cb))
            {
                if (string.Equals(ca, cb, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (ca.Contains(cb) || cb.Contains(ca))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the tax id found in the certificate subject. A null certificate, or a subject in
        /// which neither form yields an id, gives an empty string. Subject is parsed first and
        /// SubjectName.Name second, both with the same parser.
        /// </summary>
        private string ExtractCertificateTaxId(X509Certificate2 cert)
        {
            if (cert == null) return "";

            string tax = ExtractCertificateTaxIdFromDn(cert.Subject);
            if (!string.IsNullOrWhiteSpace(tax)) return tax;

            tax = ExtractCertificateTaxIdFromDn(cert.SubjectName == null ? "" : cert.SubjectName.Name);
            if (!string.IsNullOrWhiteSpace(tax)) return tax;

            return "";
        }

        /// <summary>
        /// Pulls a tax id out of a distinguished-name string in three passes and returns the first
        /// non-blank result. First comes a parenthesized "(R|CIF|NIF|VAT: id)" marker, then
        /// attribute values under serial-number or VAT-like keys, then a scan of the whole string.
        /// Each pass has its own catch, so a failure moves on to the next pass.
        /// </summary>
        private string ExtractCertificateTaxIdFromDn(string dn)
        {
            if (string.IsNullOrWhiteSpace(dn)) return "";

            try
            {
                // Representative certificates carry the entity tax id as "(R: <tax id>)".
                Match fnmtMatch = Regex.Match(
                    dn,
                    @"\(\s*(?:R|CIF|NIF|VAT)\s*:\s*([A-Z]\d{7}[A-Z0-9]|[XYZ]\d{7}[A-Z]|\d{8}[A-Z])\s*\)",
                    RegexOptions.IgnoreCase
                );
                // For a subject containing "CN=... (R: B12345678)", group 1 is B12345678. An id
                // inside this marker wins over any other id elsewhere in the name.
                if (fnmtMatch.Success)
                {
                    return NormalizeTaxId(fnmtMatch.Groups[1].Value);
                }
            }
            catch
            {
            }

            try
            {
                // RFC2253-like subject even when split by comma.
                string[] parts = dn.Split(',');
                for (int i = 0; i < parts.Length; i++)
                {
                    string p = (parts[i] ?? "").Trim();
                    int idx = p.IndexOf('=');
                    if (idx <= 0) continue;

                    string key = p.Substring(0, idx).Trim().ToUpperInvariant();
                    string val = p.Substring(idx + 1).Trim();

                    if (key == "SERIALNUMBER" || key == "2.5.4.5" || key == "NIF" || key == "CIF" || key == "VATNUMBER" || key == "VAT")
                    {
                        string extracted = ExtractBestTaxIdCandidate(val);
                        if (!string.IsNullOrWhiteSpace(extracted)) return extracted;
                    }
                }
            }
            catch
            {
            }

            try
            {
                // As a last resort, any id-shaped run anywhere in the name is taken, chosen by the
                // same preference order.
                string extracted = ExtractBestTaxIdCandidate(dn);
                if (!string.IsNullOrWhiteSpace(extracted)) return extracted;
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Picks one tax id out of free text. The text is trimmed and upper-cased and every
        /// id-shaped run is collected. The first run of the most preferred kind is returned: a
        /// letter from the listed set plus seven digits and a check character, then an X/Y/Z form,
        /// then eight digits plus a letter. For "12345678Z B87654321" the second run wins because
        /// of its leading letter. If no run fits a preferred kind, the last run is returned, so
        /// K1234567A comes back only through that fallback.
        /// </summary>
        private string ExtractBestTaxIdCandidate(string text)
        {
            string t = (text ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(t)) return "";

            try
            {
                MatchCollection all = Regex.Matches(
                    t,
                    @"([A-Z]\d{7}[A-Z0-9]|[XYZ]\d{7}[A-Z]|\d{8}[A-Z])",
                    RegexOptions.IgnoreCase
                );

                // No id-shaped run gives an empty result, which lets ExtractCertificateTaxIdFromDn
                // try its next pass.
                if (all == null || all.Count == 0) return "";

                // Prefer legal entity IDs, then foreigner IDs, then personal IDs.
                foreach (Match m in all)
                {
                    string v = NormalizeTaxId(m.Value);
                    if (Regex.IsMatch(v, @"^[ABCDEFGHJNPQRSUVW]\d{7}[A-Z0-9]$", RegexOptions.IgnoreCase))
                        return v;
                }

                foreach (Match m in all)
                {
                    string v = NormalizeTaxId(m.Value);
                    if (Regex.IsMatch(v, @"^[XYZ]\d{7}[A-Z]$", RegexOptions.IgnoreCase))
                        return v;
                }

                foreach (Match m in all)
                {
                    string v = NormalizeTaxId(m.Value);
                    if (Regex.IsMatch(v, @"^\d{8}[A-Z]$", RegexOptions.IgnoreCase))
                        return v;
                }

                return NormalizeTaxId(all[all.Count - 1].Value);
            }
            catch
            {
                // On any exception, the whole input is returned normalized rather than as an empty
                // string.
                return NormalizeTaxId(text);
            }
        }

        /// <summary>
        /// Reverses EncryptFiscalPassword. The stored value is Base64-decoded, unprotected with
        /// DPAPI in the current Windows user's scope, and read as UTF-8 text. Blank input returns
        /// an empty string.
        /// </summary>
        private string DecryptFiscalPassword(string enc)
        {
            if (string.IsNullOrWhiteSpace(enc)) return "";
            try
            {
                byte[] bytes = ProtectedData.Unprotect(Convert.FromBase64String(enc), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return enc;
            }
        }

        /// <summary>
        /// Opens the PFX held in _fiscalCertificatePfx and extracts its tax id. Both out values
        /// start empty. It returns false with errorMessage set when nothing is imported, when the
        /// certificate cannot be opened, or when no tax id is found. When the certificate cannot be
        /// opened, for example because of a wrong password, the exception message is passed
        /// through.
        /// </summary>
        private bool TryGetCurrentFiscalCertificateTaxId(out string certTaxId, out string errorMessage)
        {
            certTaxId = "";
            errorMessage = "";

            try
            {
                if (_fiscalCertificatePfx == null || _fiscalCertificatePfx.Length == 0)
                {
                    errorMessage = Lang.TMulti("shopinfo.tax.cert_not_imported", "未导入");
                    return false;
                }

                // A freshly entered raw password, trimmed, takes precedence. The stored encrypted
                // password is decrypted only when the raw one is blank.
                string pwd = (_fiscalCertificatePasswordRaw ?? "").Trim();
                if (string.IsNullOrWhiteSpace(pwd))
                {
                    pwd = DecryptFiscalPassword(_fiscalCertificatePasswordEncExisting);
                }

                // Opening the PFX here re-checks that the held bytes and password still belong
                // together; a mismatch throws and lands in the catch below.
                X509Certificate2 cert = new X509Certificate2(
                    _fiscalCertificatePfx,
                    pwd,
                    X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet
                );

                certTaxId = ExtractCertificateTaxId(cert);

                if (string.IsNullOrWhiteSpace(certTaxId))
                {
                    errorMessage = Lang.TMulti("shopinfo.tax.cert_taxid_empty", "无法从电子签名证书中识别税号。");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns true without any check unless _currentFiscalMode is 3 or 4 and a certificate is
        /// loaded. Otherwise three things must hold: the tax id in txtCloudNif is non-blank, the
        /// certificate yields a tax id, and AreTaxIdsEquivalent accepts the pair. Each failure
        /// returns false, and a warning is shown only when showMessage is set.
        /// </summary>
        private bool ValidateFiscalCertificateTaxIdAgainstApi(bool showMessage)
        {
            if (_currentFiscalMode != 3 && _currentFiscalMode != 4) return true;
            if (_fiscalCertificatePfx == null || _fiscalCertificatePfx.Length == 0) return true;

            string apiTax = NormalizeTaxId(txtCloudNif == null ? "" : txtCloudNif.Text);

            if (string.IsNullOrWhiteSpace(apiTax))
            {
                if (showMessage)
                {
                    MessageBox.Show(
                        Lang.TMulti("shopinfo.tax.cert_api_taxid_empty", "API未返回税号，不能导入或保存电子签名证书。"),
                        Lang.TMulti("common.error", "错误"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                }
                return false;
            }

            string certTaxId;
            string err;
            if (!TryGetCurrentFiscalCertificateTaxId(out certTaxId, out err))
            {
                if (showMessage)
                {
                    MessageBox.Show(
                        Lang.TMulti("shopinfo.tax.cert_read_taxid_fail", "读取电子签名证书税号失败：") + err,
                        Lang.TMulti("common.error", "错误"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                }
                return false;
            }

            // The extracted id is cached before the comparison, so it is stored even when the
            // comparison then fails.
            _fiscalCertificateTaxId = certTaxId;

            if (!AreTaxIdsEquivalent(certTaxId, apiTax))
            {
                if (showMessage)
                {
                    // Both values are appended to the message so the user can see exactly which
                    // ids were compared.
                    MessageBox.Show(
                        Lang.TMulti("shopinfo.tax.cert_taxid_mismatch", "电子签名证书税号与API返回税号不一致，禁止导入或保存。")
                        + "\r\nAPI: " + apiTax
                        + "\r\nCERT: " + certTaxId,
                        Lang.TMulti("common.error", "错误"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Forgets the loaded certificate and both passwords, and empties every certificate display
        /// box. Setting _fiscalCertificateChanged while the raw password is blank makes
        /// GetFiscalCertificatePasswordEncForSave return DBNull instead of the old encrypted value.
        /// The null checks allow this to run before the controls exist.
        /// </summary>
        private void ClearFiscalCertificateUi()
        {
            _fiscalCertificatePfx = null;
            _fiscalCertificatePasswordRaw = "";
            _fiscalCertificatePasswordEncExisting = "";
            _fiscalCertificateChanged = true;
            _fiscalCertificateTaxId = "";

            if (txtFiscalCertStatus != null) txtFiscalCertStatus.Text = Lang.TMulti("shopinfo.tax.cert_not_imported", "未导入");
            if (txtFiscalCertName != null) txtFiscalCertName.Text = "";
            if (txtFiscalCertThumbprint != null) txtFiscalCertThumbprint.Text = "";
            if (txtFiscalCertSerial != null) txtFiscalCertSerial.Text = "";
            if (txtFiscalCertIssuer != null) txtFiscalCertIssuer.Text = "";
            if (txtFiscalCertValidFrom != null) txtFiscalCertValidFrom.Text = "";
            if (txtFiscalCertValidTo != null) txtFiscalCertValidTo.Text = "";
            if (txtFiscalCertUpdateTime != null) txtFiscalCertUpdateTime.Text = "";
        }

        /// <summary>
        /// Shows a small modal dialog with one text box, centered on this form. It returns the
        /// typed text, possibly empty, on OK, and null on Cancel or when the dialog is closed, so
        /// callers can tell an empty answer from a cancelled one. password masks the input with the
        /// system password character.
        /// </summary>
        private string PromptText(string title, string label, bool password)
        {
            using (Form f = new Form())
            {
                f.Text = title;
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                f.ClientSize = new Size(360, 120);

                Label lb = new Label() { Left = 15, Top = 15, Width = 320, Text = label };
                TextBox tb = new TextBox() { Left = 15, Top = 40, Width = 320, UseSystemPasswordChar = password };
                Button ok = new Button() { Text = Lang.TMulti("common.ok", "确定"), Left = 180, Width = 75, Top = 78, DialogResult = DialogResult.OK };
                Button cancel = new Button() { Text = Lang.TMulti("common.cancel", "取消"), Left = 260, Width = 75, Top = 78, DialogResult = DialogResult.Cancel };

                f.Controls.AddRange(new Control[] { lb, tb, ok, cancel });
                // AcceptButton and CancelButton map Enter and Esc to the two buttons, whose
                // DialogResult values close the form.
                f.AcceptButton = ok;
                f.CancelButton = cancel;

                return f.ShowDialog(this) == DialogResult.OK ? (tb.Text ?? "") : null;
            }
        }

        /// <summary>
        /// Imports a PFX/P12 chosen by the user. The steps run in order: pick the file, ask for the
        /// password, open the certificate, reject it if expired, require a tax id in txtCloudNif,
        /// then extract the certificate tax id and require AreTaxIdsEquivalent to accept it. Any
        /// failure returns before the shared fields are touched; only after every check passes are
        /// the bytes, raw password and tax id stored and the display boxes filled. Exceptions,
        /// including a wrong password, are shown in an error box.
        /// </summary>
        private void ImportFiscalCertificate()
        {
            try
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Title = Lang.TMulti("shopinfo.tax.cert_select", "选择税务证书");
                    ofd.Filter = "PFX/P12|*.pfx;*.p12|All Files|*.*";

                    if (ofd.ShowDialog(this) != DialogResult.OK) return;

                    string pwd = PromptText(
                        Lang.TMulti("shopinfo.tax.cert_password_title", "证书密码"),
                        Lang.TMulti("shopinfo.tax.cert_password", "请输入证书密码"),
                        true
                    );

                    // null means the password prompt was cancelled; an empty string is still tried
                    // as the password.
                    if (pwd == null) return;

                    byte[] bytes = File.ReadAllBytes(ofd.FileName);
                    X509Certificate2 cert = new X509Certificate2(
                        bytes,
                        pwd,
                        X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet
                    );

                    // Only dates are compared, so a certificate whose NotAfter falls today is
                    // still accepted, and one that ended yesterday is rejected.
                    if (cert.NotAfter.Date < DateTime.Now.Date)
                    {
                        MessageBox.Show(
                            Lang.TMulti("shopinfo.tax.cert_expired_import_block", "证书已过期，不能导入，请更换有效证书。"),
                            Lang.TMulti("common.error", "错误"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning
                        );
                        return;
                    }

                    string apiTax = NormalizeTaxId(txtCloudNif == null ? "" : txtCloudNif.Text);

                    if (string.IsNullOrWhiteSpace(apiTax))
                    {
                        MessageBox.Show(
                            Lang.TMulti("shopinfo.tax.cert_api_taxid_empty", "API未返回税号，不能导入电子签名证书。"),
                            Lang.TMulti("common.error", "错误"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning
                        );
                        return;
                    }

                    string certTaxId = ExtractCertificateTaxId(cert);

                    if (string.IsNullOrWhiteSpace(certTaxId))
                    {
                        MessageBox.Show(
                            Lang.TMulti("shopinfo.tax.cert_taxid_empty", "无法从电子签名证书中识别税号。"),
                            Lang.TMulti("common.error", "错误"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning
                        );
                        return;
                    }

                    if (!AreTaxIdsEquivalent(certTaxId, apiTax))
                    {
                        MessageBox.Show(
                            Lang.TMulti("shopinfo.tax.cert_taxid_mismatch", "电子签名证书税号与API返回税号不一致，禁止导入或保存。")
                            + "\r\nAPI: " + apiTax
                            + "\r\nCERT: " + certTaxId,
                            Lang.TMulti("common.error", "错误"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning
                        );
                        return;
                    }

                    _fiscalCertificatePfx = bytes;
                    _fiscalCertificatePasswordRaw = pwd;
                    // Clearing the old encrypted password keeps it from being paired with the new
                    // certificate. With _fiscalCertificateChanged set, the save path encrypts the
                    // new raw password.
                    _fiscalCertificatePasswordEncExisting = "";
                    _fiscalCertificateChanged = true;
                    _fiscalCertificateTaxId = certTaxId;

                    if (txtFiscalCertName != null) txtFiscalCertName.Text = GetFiscalCertificateDisplayName(cert);
                    if (txtFiscalCertThumbprint != null) txtFiscalCertThumbprint.Text = cert.Thumbprint ?? "";
                    if (txtFiscalCertSerial != null) txtFiscalCertSerial.Text = cert.SerialNumber ?? "";
                    if (txtFiscalCertIssuer != null) txtFiscalCertIssuer.Text = cert.Issuer ?? "";
                    // Dates are written as yyyy-MM-dd, and SaveFiscalConfigHistory parses them
                    // back from these boxes.
                    if (txtFiscalCertValidFrom != null) txtFiscalCertValidFrom.Text = cert.NotBefore.ToString("yyyy-MM-dd");
                    if (txtFiscalCertValidTo != null) txtFiscalCertValidTo.Text = cert.NotAfter.ToString("yyyy-MM-dd");
                    if (txtFiscalCertUpdateTime != null) txtFiscalCertUpdateTime.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    if (txtFiscalCertStatus != null) txtFiscalCertStatus.Text = GetFiscalCertificateStatusText();
                    // The installation id is filled only when its box is empty, so an existing
                    // value is left as it is.
                    if (txtFiscalInstallId != null && string.IsNullOrWhiteSpace(txtFiscalInstallId.Text))
                    {
                        txtFiscalInstallId.Text = GetCurrentFiscalInstallationId();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Lang.TMulti("common.error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Protects a password for storage: its UTF-8 bytes are encrypted with DPAPI in the
        /// current-user scope and then Base64-encoded. The return type is object so that a blank
        /// password can come back as DBNull.Value and go straight into a SQL parameter.
        /// </summary>
        private object EncryptFiscalPassword(string plain)
        {
            if (string.IsNullOrWhiteSpace(plain)) return DBNull.Value;
            try
            {
                return Convert.ToBase64String(
                    ProtectedData.Protect(
                        Encoding.UTF8.GetBytes(plain),
                        null,
                        DataProtectionScope.CurrentUser
                    )
                );
            }
            catch
            {
                return plain;
            }
        }

        /// <summary>
        /// Chooses the password value to save. A disabled certificate gives DBNull. After an import
        /// or a clear (changed flag set), the new raw password is encrypted, or DBNull is returned
        /// if there is none. Otherwise the existing encrypted value is reused unchanged, and a raw
        /// password is encrypted only if that value is blank. For example, a form loaded with an
        /// encrypted password and no import returns that same string.
        /// </summary>
        private object GetFiscalCertificatePasswordEncForSave(bool fiscalCertEnabled)
        {
            if (!fiscalCertEnabled) return DBNull.Value;

            if (_fiscalCertificateChanged)
            {
                if (string.IsNullOrWhiteSpace(_fiscalCertificatePasswordRaw))
                    return DBNull.Value;
                return EncryptFiscalPassword(_fiscalCertificatePasswordRaw);
            }

            if (!string.IsNullOrWhiteSpace(_fiscalCertificatePasswordEncExisting))
                return _fiscalCertificatePasswordEncExisting;

            if (!string.IsNullOrWhiteSpace(_fiscalCertificatePasswordRaw))
                return EncryptFiscalPassword(_fiscalCertificatePasswordRaw);

            return DBNull.Value;
        }

        /// <summary>
        /// Takes the device id from LicenseState and trims it; null or an exception gives an empty
        /// string.
        /// </summary>
        private string GetCurrentFiscalInstallationId()
        {
            try
            {
                return (LicenseState.GetDeviceUuid() ?? "").Trim();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Parses the trimmed text with DateTime.TryParse under the current culture and drops the
        /// time part. Blank or unparsable text gives null.
        /// </summary>
        private DateTime? ParseNullableDate(string text)
        {
            DateTime dt;
            if (!DateTime.TryParse((text ?? "").Trim(), out dt)) return null;
            return dt.Date;
        }

        /// <summary>
        /// Same parse, but the time of day is kept.
        /// </summary>
        private DateTime? ParseNullableDateTime(string text)
        {
            DateTime dt;
            if (!DateTime.TryParse((text ?? "").Trim(), out dt)) return null;
            return dt;
        }

        /// <summary>
        /// Returns the first non-blank public property value from an object whose shape is not
        /// fixed, trying the given names in order. For each name, an exact-case lookup runs first,
        /// then a case-insensitive scan of all properties, so "nif" also finds a property named
        /// Nif. Values are converted with Convert.ToString and trimmed, and a blank value moves on
        /// to the next name. A null object, a null or empty name list, or no hit returns an empty
        /// string.
        /// </summary>
        private static string GetCloudInfoStringValue(object info, params string[] names)
        {
            if (info == null || names == null || names.Length == 0) return "";
            try
            {
                Type t = info.GetType();
                foreach (string rawName in names)
                {
                    string name = (rawName ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    try
                    {
                        // GetProperty throws AmbiguousMatchException when several properties share
                        // the name. The inner catch still lets the case-insensitive scan below
                        // run.
                        PropertyInfo pi = t.GetProperty(name);
                        if (pi != null)
                        {
                            object v = pi.GetValue(info, null);
                            string s = v == null ? "" : Convert.ToString(v);
                            if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
                        }
                    }
                    catch
                    {
                    }

                    foreach (PropertyInfo pi in t.GetProperties())
                    {
                        try
                        {
                            if (!string.Equals(pi.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                            object v = pi.GetValue(info, null);
                            string s = v == null ? "" : Convert.ToString(v);
                            if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// The names are in priority order: nombre_empresa is used before CompanyName when both are
        /// set.
        /// </summary>
        private static string GetCloudFiscalProducerName(TaxCloudInfo info)
        {
            return GetCloudInfoStringValue(info,
                "nombre_empresa", "ProducerName", "FiscalProducerName", "CompanyName", "company_name");
        }

        /// <summary>
        /// Earlier names win, so a non-blank nif hides a TaxId on the same object.
        /// </summary>
        private static string GetCloudFiscalProducerTaxId(TaxCloudInfo info)
        {
            return GetCloudInfoStringValue(info,
                "nif", "Nif", "NIF", "ProducerTaxID", "ProducerTaxId", "FiscalProducerTaxID", "FiscalProducerTaxId",
                "TaxId", "TaxID", "CompanyTaxID", "CompanyTaxId", "nif_empresa");
        }

        /// <summary>
        /// Store number lookup with the same priority rule; a numeric property comes back as its
        /// string form.
        /// </summary>
        private static string GetCloudFiscalStoreNo(TaxCloudInfo info)
        {
            return GetCloudInfoStringValue(info,
                "numero_tienda", "NumeroTienda", "StoreNo", "FiscalStoreNo", "StoreNumber", "ShopNo", "ShopNumber");
        }

        /// <summary>
        /// Date variant of the same lookup. A DateTime property is returned as is, and any other
        /// non-null value is parsed with DateTime.TryParse; a value that fails to parse moves on to
        /// the next name. The time part is kept, and no hit or a null object returns null.
        /// </summary>
        private static DateTime? GetCloudFiscalOpenDate(TaxCloudInfo info)
        {
            if (info == null) return null;
            try
            {
                Type t = info.GetType();
                foreach (string rawName in new string[]
                {
                    "ActiveOpenDate", "OpenDate", "FiscalOpenDate", "active_fecha_alta", "fecha_alta", "FechaAlta"
                })
                {
                    string name = (rawName ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    try
                    {
                        PropertyInfo pi = t.GetProperty(name);
                        if (pi != null)
                        {
                            object v = pi.GetValue(info, null);
                            if (v is DateTime) return (DateTime)v;
                            DateTime dt;
                            if (v != null && DateTime.TryParse(Convert.ToString(v), out dt)) return dt;
                        }
                    }
                    catch
                    {
                    }

                    foreach (PropertyInfo pi in t.GetProperties())
                    {
                        try
                        {
                            if (!string.Equals(pi.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                            object v = pi.GetValue(info, null);
                            if (v is DateTime) return (DateTime)v;
                            DateTime dt;
                            if (v != null && DateTime.TryParse(Convert.ToString(v), out dt)) return dt;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Appends one row to FiscalConfigHistory describing the current fiscal settings, using the
        /// connection passed in. The SQL checks OBJECT_ID first, so on a database without that
        /// table the command runs and inserts nothing. Certificate details come from the display
        /// boxes, not from the PFX bytes.
        /// </summary>
        private void SaveFiscalConfigHistory(SqlConnection conn, string changeType, string note)
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand(
                    @"IF OBJECT_ID('dbo.FiscalConfigHistory','U') IS NOT NULL
INSERT INTO FiscalConfigHistory
(
    ShopID, ShopUUID, InstallationID, FiscalMode,
    CertificateEnabled, CertificateName, CertificateThumbprint, CertificateSerialNumber,
    CertificateIssuer, CertificateValidFrom, CertificateValidTo,
    ProducerName, ProducerTaxID, SoftwareName, SoftwareVersion,
    ChangeType, ChangeNote, ChangedBy
)
VALUES
(
    @ShopID, @ShopUUID, @InstallationID, @FiscalMode,
    @CertificateEnabled, @CertificateName, @CertificateThumbprint, @CertificateSerialNumber,
    @CertificateIssuer, @CertificateValidFrom, @CertificateValidTo,
    @ProducerName, @ProducerTaxID, @SoftwareName, @SoftwareVersion,
    @ChangeType, @ChangeNote, @ChangedBy
)", conn))
                {
                    cmd.Parameters.AddWithValue("@ShopID", _shopId);
                    cmd.Parameters.AddWithValue("@ShopUUID", !string.IsNullOrWhiteSpace(txtShopUUID == null ? "" : txtShopUUID.Text) ? (object)txtShopUUID.Text.Trim() : (object)DBNull.Value);

                    // This overwrites the installation id box, and empties it when
                    // _currentFiscalMode is 0 or less.
                    string installId = _currentFiscalMode > 0 ? GetCurrentFiscalInstallationId() : "";
                    if (txtFiscalInstallId != null) txtFiscalInstallId.Text = installId;
                    cmd.Parameters.AddWithValue("@InstallationID", !string.IsNullOrWhiteSpace(installId) ? (object)installId : (object)DBNull.Value);

                    cmd.Parameters.AddWithValue("@FiscalMode", _currentFiscalMode);
                    // CertificateEnabled is 1 whenever PFX bytes are held, whatever the status box
                    // shows.
                    cmd.Parameters.AddWithValue("@CertificateEnabled", (_fiscalCertificatePfx != null && _fiscalCertificatePfx.Length > 0) ? 1 : 0);
                    cmd.Parameters.AddWithValue("@CertificateName", !string.IsNullOrWhiteSpace(txtFiscalCertName == null ? "" : txtFiscalCertName.Text) ? (object)txtFiscalCertName.Text.Trim() : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@CertificateThumbprint", !string.IsNullOrWhiteSpace(txtFiscalCertThumbprint == null ? "" : txtFiscalCertThumbprint.Text) ? (object)txtFiscalCertThumbprint.Text.Trim() : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@CertificateSerialNumber", !string.IsNullOrWhiteSpace(txtFiscalCertSerial == null ? "" : txtFiscalCertSerial.Text) ? (object)txtFiscalCertSerial.Text.Trim() : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@CertificateIssuer", !string.IsNullOrWhiteSpace(txtFiscalCertIssuer == null ? "" : txtFiscalCertIssuer.Text) ? (object)txtFiscalCertIssuer.Text.Trim() : (object)DBNull.Value);

                    DateTime? validFrom = ParseNullableDate(txtFiscalCertValidFrom == null ? "" : txtFiscalCertValidFrom.Text);
                    DateTime? validTo = ParseNullableDate(txtFiscalCertValidTo == null ? "" : txtFiscalCertValidTo.Text);
                    cmd.Parameters.AddWithValue("@CertificateValidFrom", validFrom.HasValue ? (object)validFrom.Value : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@CertificateValidTo", validTo.HasValue ? (object)validTo.Value : (object)DBNull.Value);
                    // Producer name, producer tax id and software name are fixed literals here,
                    // not the values read by the GetCloudFiscal helpers.
                    cmd.Parameters.AddWithValue("@ProducerName", "GARVANEX TECH SOCIEDAD LIMITADA");
                    cmd.Parameters.AddWithValue("@ProducerTaxID", "B00000000");
                    cmd.Parameters.AddWithValue("@SoftwareName", "DraveLio");
                    cmd.Parameters.AddWithValue("@SoftwareVersion", Application.ProductVersion ?? "");
                    // A null changeType is recorded as UPDATE, and a null note as an empty string.
                    cmd.Parameters.AddWithValue("@ChangeType", changeType ?? "UPDATE");
                    cmd.Parameters.AddWithValue("@ChangeNote", note ?? "");
                    cmd.Parameters.AddWithValue("@ChangedBy", Environment.UserName ?? "");
                    // ExecuteNonQuery needs conn to be open; any failure, including a closed
                    // connection, is swallowed by the catch below.
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
                // 历史表不可用时不影响基本设置保存
            }
        }

        /// <summary>
        /// Trims the input and masks every character but the last four, so ABCDEFGH becomes
        /// ****EFGH. Input of four characters or fewer is returned unmasked, and null becomes an
        /// empty string.
        /// </summary>
        private string MaskKeyKeepLast4(string raw)
        {
            raw = (raw ?? "").Trim();
            if (string.IsNullOrEmpty(raw)) return "";
            if (raw.Length <= 4) return raw;
            return new string('*', raw.Length - 4) + raw.Substring(raw.Length - 4);
        }

        /// <summary>
        /// Places a text box through AddTextBox and makes it read-only with a light grey
        /// background, for showing masked keys.
        /// </summary>
        private TextBox AddMaskedReadOnlyKeyTextBox(TableLayoutPanel tlp, int col, int row)
        {
            TextBox tb = AddTextBox(tlp, col, row);
            tb.ReadOnly = true;
            tb.BackColor = Color.FromArgb(245, 245, 247);
            return tb;
        }

        /// <summary>
        /// Same read-only styling, with options to mask the text and to disable the box.
        /// </summary>
        private TextBox AddReadOnlyTextBox(TableLayoutPanel tlp, int col, int row, bool password = false, bool enabled = true)
        {
            TextBox tb = AddTextBox(tlp, col, row);
            tb.ReadOnly = true;
            tb.Enabled = enabled;
            tb.BackColor = Color.FromArgb(245, 245, 247);
            if (password) tb.UseSystemPasswordChar = true;
            return tb;
        }
    }
}
