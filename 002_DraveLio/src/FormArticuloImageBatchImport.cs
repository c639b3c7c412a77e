/*
 * Imports product pictures from a ZIP archive. Each entry with an image extension is read into
 * memory and test-decoded as an image. Its file name without the extension then becomes the code
 * for an UPDATE on articulo that matches BarCode or UserCode. The import button runs the whole
 * pass over one open connection, logs one line per image entry and ends with a summary. Matched
 * entries from successful runs add up in _matched, which the close button turns into OK or Cancel
 * for the caller.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// 图片批量匹配：ZIP 里的图片按文件名（不含扩展名）匹配商品条码或编码，写入 articulo.Image
    /// </summary>
    public class FormArticuloImageBatchImport : Form
    {
        /// <summary>
        /// Compared against the lower-cased extension, so .JPG or .Png also qualify; any other
        /// entry is ignored and not counted in the total.
        /// </summary>
        private static readonly string[] ImageExts = { ".jpg", ".jpeg", ".png", ".bmp", ".gif" };

        private readonly string _connStr;

        private TextBox txtZip;
        private Button btnBrowse, btnImport, btnClose;
        private CheckBox chkOverwrite;
        private ListBox lstLog;
        /// <summary>
        /// Grows by the matched count of every run that finishes without an exception; a run that
        /// throws adds nothing.
        /// </summary>
        private int _matched;

        public FormArticuloImageBatchImport(string connStr)
        {
            _connStr = connStr;

            this.Text = Lang.TMulti("articulo_image.title", "批量导入图片（ZIP）");
            this.Size = new Size(680, 480);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Font = new Font("Microsoft YaHei", 10);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(242, 242, 247);

            this.Controls.Add(new Label { Text = Lang.TMulti("articulo_image.hint", "ZIP 内图片文件名 = 商品条码或编码，例如 8412345678901.jpg"), AutoSize = true, Location = new Point(16, 16) });
            txtZip = new TextBox { Location = new Point(16, 48), Width = 500, BorderStyle = BorderStyle.FixedSingle };
            btnBrowse = new Button { Text = Lang.TMulti("common.browse", "浏览"), Location = new Point(526, 46), Size = new Size(120, 30) };
            btnBrowse.Click += (s, e) =>
            {
                using (OpenFileDialog dlg = new OpenFileDialog { Filter = "ZIP (*.zip)|*.zip" })
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK) txtZip.Text = dlg.FileName;
                }
            };
            chkOverwrite = new CheckBox { Text = Lang.TMulti("articulo_image.overwrite", "覆盖已有图片"), AutoSize = true, Location = new Point(16, 86) };
            lstLog = new ListBox { Location = new Point(16, 118), Size = new Size(630, 250) };
            btnImport = new Button { Text = Lang.TMulti("articulo_image.btn_import", "开始导入"), Location = new Point(406, 384), Size = new Size(120, 36) };
            btnImport.Click += BtnImport_Click;
            btnClose = new Button { Text = Lang.TMulti("common.close", "关闭"), Location = new Point(526, 384), Size = new Size(120, 36) };
            // 导入过图片时返回 OK，商品列表刷新
            btnClose.Click += (s, e) => { this.DialogResult = _matched > 0 ? DialogResult.OK : DialogResult.Cancel; this.Close(); };
            this.Controls.AddRange(new Control[] { txtZip, btnBrowse, chkOverwrite, lstLog, btnImport, btnClose });
        }

        private void BtnImport_Click(object sender, EventArgs e)
        {
            string zip = txtZip.Text.Trim();
            if (zip.Length == 0 || !File.Exists(zip))
            {
                MessageBox.Show(Lang.TMulti("articulo_image.zip_required", "请先选择 ZIP 文件。"), Lang.TMulti("articulo_044", "提示"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int total = 0, matched = 0, skipped = 0;
            lstLog.Items.Clear();
            try
            {
                Cursor = Cursors.WaitCursor;
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string ext = Path.GetExtension(entry.Name).ToLowerInvariant();
                        // Directory entries have an empty Name and are skipped. Only entries
                        // passing this check add to total, so total counts broken and valid images
                        // alike.
                        if (entry.Name.Length == 0 || Array.IndexOf(ImageExts, ext) < 0) continue;
                        total++;

                        // The entry is copied whole into a byte array because it is used twice:
                        // once for the decode check and once as the VarBinary value.
                        byte[] bytes;
                        using (Stream s = entry.Open())
                        using (MemoryStream ms = new MemoryStream())
                        {
                            s.CopyTo(ms);
                            bytes = ms.ToArray();
                        }

                        // 不是有效图片就跳过
                        try { using (Image.FromStream(new MemoryStream(bytes))) { } }
                        catch { lstLog.Items.Add(entry.FullName + "  ×  " + Lang.TMulti("articulo_image.bad_image", "不是有效图片")); skipped++; continue; }

                        // Name excludes the folder path, so pics/8412345678901.jpg and
                        // 8412345678901.jpg both give code 8412345678901; surrounding spaces are
                        // trimmed.
                        string code = Path.GetFileNameWithoutExtension(entry.Name).Trim();
                        // With overwrite off, only products whose Image is NULL take the picture.
                        // Two entries with the same code then differ: the first fills the image
                        // and the second finds it set and is skipped. With overwrite on, the later
                        // entry wins.
                        SqlCommand cmd = new SqlCommand(@"
UPDATE articulo SET Image=@img, UpdateTime=GETDATE()
WHERE (BarCode=@code OR UserCode=@code) AND (@overwrite=1 OR Image IS NULL);", conn);
                        // Size -1 makes the parameter varbinary(max), so images of any length are
                        // passed whole.
                        cmd.Parameters.Add("@img", System.Data.SqlDbType.VarBinary, -1).Value = bytes;
                        cmd.Parameters.AddWithValue("@code", code);
                        cmd.Parameters.AddWithValue("@overwrite", chkOverwrite.Checked ? 1 : 0);
                        int rows = cmd.ExecuteNonQuery();
                        // Counts entries, not rows. A code that hits one product's BarCode and
                        // another's UserCode updates two rows but adds one to matched; the log
                        // line shows the row count.
                        if (rows > 0) matched++; else skipped++;
                        lstLog.Items.Add(entry.FullName + (rows > 0 ? "  √  " + rows : "  ×  " + Lang.TMulti("articulo_image.no_match", "无匹配商品或已有图片")));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, whether from opening the archive, the connection or a single
                // update, ends the whole run. Updates already executed stay in the database, since
                // no transaction wraps them.
                Cursor = Cursors.Default;
                MessageBox.Show(Lang.TMulti("articulo_image.fail", "导入失败：") + "\n" + ex.Message, Lang.TMulti("articulo_006", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Cursor = Cursors.Default;
            _matched += matched;

            MessageBox.Show(string.Format(Lang.TMulti("articulo_image.done", "图片 {0} 张：导入 {1}，跳过 {2}。"), total, matched, skipped), Lang.TMulti("articulo_050", "成功"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
