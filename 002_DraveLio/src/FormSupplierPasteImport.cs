/*
 * Lets a user paste tab-separated supplier rows from the clipboard into a grid, check and edit
 * them, then upsert them into the Suppliers table by exact name. Pasting and manual edits both
 * feed UpdateStats, which recounts rows with and without a name. DoImportUpsert copies the grid
 * into ImportPayload objects and runs all database work on a pool thread over one open connection.
 * ImportProgress reports flow back through Progress so the UI thread can mark each row and advance
 * the bar. Controls stay locked while importing, and the form closes with DialogResult.OK only
 * when no row failed.
 */
#nullable disable
namespace DraveLio
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;
    using System.Data.SqlClient;
    using System.Threading.Tasks;

    public class FormSupplierPasteImport : Form
    {
        /// <summary>
        /// Each import opens its own SqlConnection from this string and disposes it when the import
        /// ends.
        /// </summary>
        private readonly string _connStr;

        /// <summary>
        /// Column 0 is the read-only Flag marker and columns 1 to 6 hold the supplier fields in
        /// paste order A to F. Paste, stats and import all find cells by these column names.
        /// </summary>
        private DataGridView dgv;
        private Button btnPaste, btnClear, btnImport, btnClose;
        private Label lblStats;
        private ProgressBar pbImport;

        // 颜色（你现在用的苹系）
        private readonly Color _bg = Color.FromArgb(242, 242, 247);
        private readonly Color _card = Color.White;
        private readonly Color _primary = Color.FromArgb(0, 122, 255);
        private readonly Color _ok = Color.FromArgb(52, 199, 89);
        private readonly Color _danger = Color.FromArgb(255, 59, 48);
        private readonly Color _border = Color.FromArgb(220, 220, 225);
        private readonly Color _dark = Color.FromArgb(28, 28, 30);
        /// <summary>
        /// These fonts are shared by the grid, the buttons and the status label.
        /// </summary>
        private readonly Font _font = new Font("Microsoft YaHei", 9f);
        private readonly Font _fontBold = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold);

        public FormSupplierPasteImport(string connStr)
        {
            _connStr = connStr;

            this.Text = Lang.TMulti("supplierpaste.title", "供应商批量录入（新增 / 更新）");
            this.StartPosition = FormStartPosition.CenterParent;
            this.Size = new Size(1220, 700);
            this.BackColor = _bg;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            // KeyPreview lets the form see Escape before the focused control does, so Escape
            // closes the dialog even while the grid has focus.
            this.KeyPreview = true;

            InitializeUI();

            this.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape) { Close(); e.Handled = true; }
            };
        }

        private void InitializeUI()
        {
            var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = _bg };
            Controls.Add(root);

            var top = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = _card, Padding = new Padding(10, 6, 10, 6) };
            root.Controls.Add(top);

            var lblTitle = new Label
            {
                Dock = DockStyle.Left,
                Width = 320,
                Text = Lang.TMulti("supplierpaste.title.short", "供应商批量录入（新增/更新）"),
                Font = new Font(_fontBold.FontFamily, 11f, FontStyle.Bold),
                ForeColor = _dark,
                TextAlign = ContentAlignment.MiddleLeft
            };
            top.Controls.Add(lblTitle);

            // With right-to-left flow, the first button added sits at the right edge. Adding
            // Close, Import, Clear, Paste therefore shows Paste, Clear, Import, Close from left to
            // right.
            var right = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                Width = 720,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = _card
            };
            top.Controls.Add(right);

            btnClose = CreateBtn(Lang.TMulti("common.close_esc", "关闭 (ESC)"), _border, _dark, 120);
            btnClose.Click += (s, e) => Close();
            right.Controls.Add(btnClose);

            btnImport = CreateBtn(Lang.TMulti("supplierpaste.btn.import", "开始导入"), _ok, Color.White, 120);
            btnImport.Click += (s, e) => DoImportUpsert();
            right.Controls.Add(btnImport);

            btnClear = CreateBtn(Lang.TMulti("common.clear", "清空"), _border, _dark, 100);
            // Clearing leaves only the new-row placeholder, so the recount shows zero rows.
            btnClear.Click += (s, e) => { dgv.Rows.Clear(); UpdateStats(); };
            right.Controls.Add(btnClear);

            btnPaste = CreateBtn(Lang.TMulti("common.paste_ctrlv", "粘贴 (Ctrl+V)"), _primary, Color.White, 140);
            btnPaste.Click += (s, e) => PasteFromClipboard();
            right.Controls.Add(btnPaste);

            var card = new Panel { Dock = DockStyle.Fill, BackColor = _card, Padding = new Padding(10) };
            root.Controls.Add(card);

            // AllowUserToAddRows keeps a trailing placeholder row, and every loop below skips it
            // through IsNewRow. Copying out of the grid is turned off.
            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                Font = _font,
                BackgroundColor = _card,
                BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                GridColor = _border,
                RowTemplate = { Height = 30 },
                AllowUserToAddRows = true,
                AllowUserToDeleteRows = true,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                EnableHeadersVisualStyles = false,
                ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable
            };

            dgv.ColumnHeadersHeight = 34;
            dgv.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(245, 245, 247),
                ForeColor = _dark,
                Font = _fontBold,
                Alignment = DataGridViewContentAlignment.MiddleLeft
            };
            dgv.DefaultCellStyle = new DataGridViewCellStyle
            {
                Font = _font,
                SelectionBackColor = Color.FromArgb(220, 235, 255),
                SelectionForeColor = _dark
            };

            // The Flag cell is blank after a paste and shows the import result once MarkRowOk or
            // MarkRowFail has run.
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Flag", HeaderText = "", Width = 26, ReadOnly = true });

            // 供应商列： A 名称（必填） B 联系人 C 电话 D 邮箱 E 地址 F 备注
            dgv.Columns.Add(MkCol("SupplierName", "A-" + Lang.TMulti("supplierpaste.col.name", "名称*"), 200));
            dgv.Columns.Add(MkCol("ContactName", "B-" + Lang.TMulti("supplierpaste.col.contact", "联系人"), 150));
            dgv.Columns.Add(MkCol("Phone", "C-" + Lang.TMulti("supplierpaste.col.phone", "电话"), 130));
            dgv.Columns.Add(MkCol("Email", "D-" + Lang.TMulti("supplierpaste.col.email", "邮箱"), 180));
            dgv.Columns.Add(MkCol("Address", "E-" + Lang.TMulti("supplierpaste.col.address", "地址"), 260));
            dgv.Columns.Add(MkCol("Note", "F-" + Lang.TMulti("supplierpaste.col.note", "备注"), 260));

            // Adds, removals and committed edits all refresh the counts. During a paste, RowsAdded
            // fires before the new cells are filled, so PasteFromClipboard recounts again at its
            // end.
            dgv.RowsAdded += (s, e) => UpdateStats();
            dgv.RowsRemoved += (s, e) => UpdateStats();
            dgv.CellEndEdit += (s, e) => UpdateStats();
            dgv.KeyDown += Dgv_KeyDown;

            card.Controls.Add(dgv);

            var status = new Panel { Dock = DockStyle.Bottom, Height = 34, BackColor = _card, Padding = new Padding(10, 6, 10, 6) };
            var statusProgressWrap = new Panel { Dock = DockStyle.Right, Width = 300, BackColor = _card, Padding = new Padding(10, 9, 10, 9) };
            pbImport = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Visible = false,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Style = ProgressBarStyle.Continuous
            };
            statusProgressWrap.Controls.Add(pbImport);
            status.Controls.Add(statusProgressWrap);

            lblStats = new Label { Dock = DockStyle.Fill, Font = _font, ForeColor = _dark, TextAlign = ContentAlignment.MiddleLeft };
            status.Controls.Add(lblStats);

            root.Controls.Add(status);
            // Docked controls are laid out from the highest child index down. Top and status claim
            // their edges first, and the Fill card at index 0 takes the space left between them.
            root.Controls.SetChildIndex(card, 0);
            root.Controls.SetChildIndex(status, 1);
            root.Controls.SetChildIndex(top, 2);

            UpdateStats();
        }

        private Button CreateBtn(string text, Color back, Color fore, int width)
        {
            return new Button
            {
                Text = text,
                Font = _fontBold,
                Height = 34,
                Width = width,
                BackColor = back,
                ForeColor = fore,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Margin = new Padding(8, 6, 0, 6),
                FlatAppearance = { BorderSize = 0 }
            };
        }

        private DataGridViewTextBoxColumn MkCol(string name, string header, int width)
        {
            return new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                Width = width,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
        }

        /// <summary>
        /// Ctrl+V goes to the tab-aware paste. Delete removes the whole current row instead of
        /// clearing the cell, except on the placeholder row. Both keys are marked handled so the
        /// grid does not also process them.
        /// </summary>
        private void Dgv_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.V)
            {
                PasteFromClipboard();
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.Delete)
            {
                if (dgv.CurrentCell != null && dgv.CurrentCell.RowIndex >= 0 && !dgv.Rows[dgv.CurrentCell.RowIndex].IsNewRow)
                {
                    dgv.Rows.RemoveAt(dgv.CurrentCell.RowIndex);
                    UpdateStats();
                }
                e.Handled = true;
            }
        }

        private void PasteFromClipboard()
        {
            string cb = null;
            // Reading the clipboard can throw while another process holds it; that case is treated
            // like an empty clipboard.
            try { cb = Clipboard.GetText(); } catch { cb = null; }

            if (string.IsNullOrWhiteSpace(cb))
            {
                MessageBox.Show(Lang.TMulti("supplierpaste.clipboard_empty", "剪贴板没有内容。"), Lang.TMulti("common.tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Line endings are normalised before splitting, so CRLF, CR and LF text all split the
            // same way. Empty lines are dropped, but a line made only of tabs still fills a row.
            var lines = cb.Replace("\r\n", "\n").Replace("\r", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) return;

            // Pasting is anchored at the current cell. For example, with the cursor on row 2 in
            // column 3 (Phone), each line fills Phone, Email, Address and Note, since visibleCols
            // is 7 - 3 = 4, and any further fields are dropped. An anchor on Flag is moved to
            // SupplierName.
            int startRow = dgv.CurrentCell != null ? dgv.CurrentCell.RowIndex : 0;
            int startCol = dgv.CurrentCell != null ? Math.Max(1, dgv.CurrentCell.ColumnIndex) : 1; // 从名称列开始（跳过 Flag）
            int visibleCols = dgv.Columns.Count - startCol;
            if (visibleCols <= 0) return;

            // Layout is suspended so that adding many rows does not re-layout the grid each time.
            dgv.SuspendLayout();
            try
            {
                int r = startRow;
                foreach (var line in lines)
                {
                    var parts = line.Split('\t');

                    // These steps make sure index r is a real row. When r lands on the
                    // placeholder, Rows.Add inserts a committed row before it, so r now points at
                    // the fresh row. Existing rows below the anchor are overwritten, not pushed
                    // down.
                    if (r >= dgv.Rows.Count) dgv.Rows.Add();
                    if (dgv.Rows[r].IsNewRow) dgv.Rows.Add();

                    // Clears any ✓ or ! left by an earlier import on an overwritten row.
                    dgv.Rows[r].Cells["Flag"].Value = "";

                    for (int i = 0; i < Math.Min(parts.Length, visibleCols); i++)
                    {
                        int colIndex = startCol + i;
                        if (colIndex == 0) continue; // Flag 不粘贴
                        dgv.Rows[r].Cells[colIndex].Value = (parts[i] ?? "").Trim();
                    }

                    r++;
                }
            }
            finally
            {
                dgv.ResumeLayout();
            }
            UpdateStats();
        }

        /// <summary>
        /// A row counts as valid only when its trimmed SupplierName is non-blank; the other columns
        /// are not checked.
        /// </summary>
        private void UpdateStats()
        {
            int total = 0, valid = 0, bad = 0;
            foreach (DataGridViewRow r in dgv.Rows)
            {
                if (r.IsNewRow) continue;
                total++;

                string name = (r.Cells["SupplierName"].Value ?? "").ToString().Trim();
                if (string.IsNullOrWhiteSpace(name)) bad++;
                else valid++;
            }

            lblStats.Text = string.Format(Lang.TMulti("supplierpaste.stats", "行数：{0}    有效：{1}    无效：{2}"), total, valid, bad);
        }

        private async void DoImportUpsert()
        {
            // EndEdit commits a cell still in edit mode, so its typed value is included in the
            // payloads below.
            dgv.EndEdit();

            var payloads = new List<ImportPayload>();
            for (int i = 0; i < dgv.Rows.Count; i++)
            {
                var r = dgv.Rows[i];
                // Rows with a blank name are still collected, so the import can report them as
                // failed against their own grid rows.
                if (r == null || r.IsNewRow) continue;

                payloads.Add(new ImportPayload
                {
                    RowIndex = i,
                    SupplierName = (r.Cells["SupplierName"].Value ?? "").ToString().Trim(),
                    ContactName = (r.Cells["ContactName"].Value ?? "").ToString().Trim(),
                    Phone = (r.Cells["Phone"].Value ?? "").ToString().Trim(),
                    Email = (r.Cells["Email"].Value ?? "").ToString().Trim(),
                    Address = (r.Cells["Address"].Value ?? "").ToString().Trim(),
                    Note = (r.Cells["Note"].Value ?? "").ToString().Trim()
                });
            }

            if (payloads.Count == 0)
            {
                MessageBox.Show(Lang.TMulti("supplierpaste.no_data", "没有可导入的数据。"), Lang.TMulti("common.tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // ready is used only for the count in the confirmation message.
            int ready = 0;
            foreach (var p in payloads)
            {
                if (string.IsNullOrWhiteSpace(p.SupplierName)) continue;
                ready++;
            }
            if (ready == 0)
            {
                MessageBox.Show(Lang.TMulti("supplierpaste.no_valid", "没有有效行（名称不能为空）。"), Lang.TMulti("common.tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (MessageBox.Show(
                string.Format(Lang.TMulti("supplierpaste.confirm", "确认导入 {0} 条供应商？\n（同名更新，不存在则新增）"), ready),
                Lang.TMulti("common.confirm", "确认"),
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Question) != DialogResult.OK)
            {
                return;
            }

            SetImportUiState(true);
            pbImport.Visible = true;
            pbImport.Style = ProgressBarStyle.Continuous;
            pbImport.Minimum = 0;
            // The bar's maximum counts every payload, including blank-name rows. For example, 5
            // rows with 1 blank name: the prompt says 4, the bar runs to 5, and the blank row adds
            // 1 to failed.
            pbImport.Maximum = payloads.Count;
            pbImport.Value = 0;

            int success = 0;
            int failed = 0;

            // The Progress object is created on the UI thread, so its callback runs there and may
            // touch controls while the worker thread keeps running. Any exception inside the
            // callback is discarded.
            IProgress<ImportProgress> progress = new Progress<ImportProgress>(p =>
            {
                try
                {
                    if (p.Total > 0)
                    {
                        pbImport.Maximum = p.Total;
                        pbImport.Value = Math.Min(p.Processed, pbImport.Maximum);
                    }

                    // RowIndex is checked against the current row count before it is used to reach
                    // a row.
                    if (p.RowIndex >= 0 && p.RowIndex < dgv.Rows.Count)
                    {
                        var r = dgv.Rows[p.RowIndex];
                        if (r != null && !r.IsNewRow)
                        {
                            if (p.Success) MarkRowOk(r, p.Message);
                            else MarkRowFail(r, p.Message);
                        }
                    }

                    // The label shows the usual counts followed by the running processed/total
                    // figure.
                    lblStats.Text = string.Format(Lang.TMulti("supplierpaste.stats", "行数：{0}    有效：{1}    无效：{2}"), GetTotalRows(), GetValidRows(), GetInvalidRows())
                                    + string.Format(Lang.TMulti("supplierpaste.progress", "    导入进度：{0}/{1}"), p.Processed, p.Total);
                }
                catch { }
            });

            try
            {
                // The loop runs on a pool thread so the form stays responsive. Inside it, only the
                // payload list and the progress reporter are used, never the grid.
                var counts = await Task.Run(() =>
                {
                    int s = 0;
                    int f = 0;
                    int processed = 0;

                    using (var conn = new SqlConnection(_connStr))
                    {
                        // If Open throws, the exception reaches the outer catch below; no row is
                        // marked and the error message is shown.
                        conn.Open();

                        // Payloads are processed in grid order. When the same name appears twice
                        // in one paste, the first row inserts and the later row finds that record
                        // and updates it, so the later row's fields win.
                        foreach (var p in payloads)
                        {
                            processed++;

                            if (string.IsNullOrWhiteSpace(p.SupplierName))
                            {
                                f++;
                                progress.Report(new ImportProgress
                                {
                                    Processed = processed,
                                    Total = payloads.Count,
                                    RowIndex = p.RowIndex,
                                    Success = false,
                                    Message = Lang.TMulti("supplierpaste.err_name_required", "名称不能为空")
                                });
                                continue;
                            }

                            // Each row has its own try, so a failing statement marks only that row
                            // and the loop goes on with the next one.
                            try
                            {
                                object existsId = null;
                                // Suppliers are matched by exact name. When several records share
                                // a name, the lowest SupplierID is updated; case and accent
                                // matching follow the column's collation.
                                using (var chk = new SqlCommand("SELECT TOP 1 SupplierID FROM Suppliers WHERE SupplierName = @SupplierName ORDER BY SupplierID ASC;", conn))
                                {
                                    chk.Parameters.AddWithValue("@SupplierName", p.SupplierName);
                                    existsId = chk.ExecuteScalar();
                                }

                                if (existsId != null && existsId != DBNull.Value)
                                {
                                    // The update keeps the existing name and IsActive and
                                    // overwrites all five detail fields. A blank pasted field
                                    // becomes NULL through ToDbValue, so it clears any stored
                                    // value.
                                    using (var up = new SqlCommand(@"
UPDATE Suppliers SET
    ContactName = @ContactName,
    Phone = @Phone,
    Email = @Email,
    Address = @Address,
    Note = @Note,
    UpdateTime = GETDATE()
WHERE SupplierID = @SupplierID;", conn))
                                    {
                                        up.Parameters.AddWithValue("@SupplierID", Convert.ToInt32(existsId));
                                        up.Parameters.AddWithValue("@ContactName", ToDbValue(p.ContactName));
                                        up.Parameters.AddWithValue("@Phone", ToDbValue(p.Phone));
                                        up.Parameters.AddWithValue("@Email", ToDbValue(p.Email));
                                        up.Parameters.AddWithValue("@Address", ToDbValue(p.Address));
                                        up.Parameters.AddWithValue("@Note", ToDbValue(p.Note));
                                        up.ExecuteNonQuery();
                                    }
                                }
                                else
                                {
                                    // A new supplier is stored as active, with both timestamps
                                    // taken from the server clock.
                                    using (var ins = new SqlCommand(@"
INSERT INTO Suppliers (
    SupplierName, ContactName, Phone, Email, Address, Note, IsActive, CreateTime, UpdateTime
) VALUES (
    @SupplierName, @ContactName, @Phone, @Email, @Address, @Note, 1, GETDATE(), GETDATE()
);", conn))
                                    {
                                        ins.Parameters.AddWithValue("@SupplierName", p.SupplierName);
                                        ins.Parameters.AddWithValue("@ContactName", ToDbValue(p.ContactName));
                                        ins.Parameters.AddWithValue("@Phone", ToDbValue(p.Phone));
                                        ins.Parameters.AddWithValue("@Email", ToDbValue(p.Email));
                                        ins.Parameters.AddWithValue("@Address", ToDbValue(p.Address));
                                        ins.Parameters.AddWithValue("@Note", ToDbValue(p.Note));
                                        ins.ExecuteNonQuery();
                                    }
                                }

                                s++;
                                progress.Report(new ImportProgress
                                {
                                    Processed = processed,
                                    Total = payloads.Count,
                                    RowIndex = p.RowIndex,
                                    Success = true,
                                    Message = Lang.TMulti("supplierpaste.row_ok", "已导入")
                                });
                            }
                            catch (Exception ex)
                            {
                                f++;
                                progress.Report(new ImportProgress
                                {
                                    Processed = processed,
                                    Total = payloads.Count,
                                    RowIndex = p.RowIndex,
                                    Success = false,
                                    Message = ex.Message
                                });
                            }
                        }
                    }

                    // The success and failure counts are handed back to the UI thread when the
                    // await resumes.
                    return Tuple.Create(s, f);
                });

                success = counts.Item1;
                failed = counts.Item2;

                UpdateStats();
                MessageBox.Show(string.Format(Lang.TMulti("supplierpaste.done", "完成：成功导入 {0} 条，失败 {1} 条。"), success, failed),
                    Lang.TMulti("common.done", "完成"), MessageBoxButtons.OK, MessageBoxIcon.Information);

                // The dialog closes only when every row succeeded, blank-name rows included.
                // Otherwise it stays open with failed rows marked so they can be fixed and
                // imported again.
                if (failed == 0) { this.DialogResult = DialogResult.OK; Close(); }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("supplierpaste.import_fail", "导入失败：\n") + ex.Message, Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on both success and error, so the controls are always unlocked and the
                // counts refreshed.
                pbImport.Visible = false;
                SetImportUiState(false);
                UpdateStats();
            }
        }

        /// <summary>
        /// Disabling the grid also stops edits and row deletions that would shift the row indexes
        /// carried by ImportProgress.RowIndex.
        /// </summary>
        private void SetImportUiState(bool importing)
        {
            try
            {
                btnPaste.Enabled = !importing;
                btnClear.Enabled = !importing;
                btnImport.Enabled = !importing;
                btnClose.Enabled = !importing;
                dgv.Enabled = !importing;
                this.UseWaitCursor = importing;
            }
            catch { }
        }

        /// <summary>
        /// These three counters apply the same rules as UpdateStats, so the progress callback can
        /// rebuild the label at each step.
        /// </summary>
        private int GetTotalRows()
        {
            int total = 0;
            foreach (DataGridViewRow r in dgv.Rows)
            {
                if (r.IsNewRow) continue;
                total++;
            }
            return total;
        }

        private int GetValidRows()
        {
            int valid = 0;
            foreach (DataGridViewRow r in dgv.Rows)
            {
                if (r.IsNewRow) continue;
                string name = (r.Cells["SupplierName"].Value ?? "").ToString().Trim();
                if (!string.IsNullOrWhiteSpace(name)) valid++;
            }
            return valid;
        }

        private int GetInvalidRows()
        {
            int bad = 0;
            foreach (DataGridViewRow r in dgv.Rows)
            {
                if (r.IsNewRow) continue;
                string name = (r.Cells["SupplierName"].Value ?? "").ToString().Trim();
                if (string.IsNullOrWhiteSpace(name)) bad++;
            }
            return bad;
        }

        /// <summary>
        /// Tints the row green, shows ✓ in Flag, and puts the message in that cell's tooltip.
        /// </summary>
        private void MarkRowOk(DataGridViewRow r, string msg)
        {
            try
            {
                r.DefaultCellStyle.BackColor = Color.FromArgb(236, 253, 245);
                r.Cells["Flag"].Style.ForeColor = _ok;
                r.Cells["Flag"].Value = "✓";
                r.Cells["Flag"].ToolTipText = msg;
            }
            catch { }
        }

        /// <summary>
        /// Tints the row red and shows !. The tooltip holds either the name-required text or the
        /// database exception message.
        /// </summary>
        private void MarkRowFail(DataGridViewRow r, string msg)
        {
            try
            {
                r.DefaultCellStyle.BackColor = Color.FromArgb(255, 235, 238);
                r.Cells["Flag"].Style.ForeColor = _danger;
                r.Cells["Flag"].Value = "!";
                r.Cells["Flag"].ToolTipText = msg;
            }
            catch { }
        }

        /// <summary>
        /// Blank or whitespace-only text becomes DBNull.Value, so the column stores NULL rather
        /// than an empty string; any other text is stored trimmed.
        /// </summary>
        private object ToDbValue(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return DBNull.Value;
            return text.Trim();
        }

        /// <summary>
        /// A copy of one grid row taken on the UI thread, so the worker never reads the grid.
        /// RowIndex maps results back to the row.
        /// </summary>
        private class ImportPayload
        {
            public int RowIndex;
            public string SupplierName;
            public string ContactName;
            public string Phone;
            public string Email;
            public string Address;
            public string Note;
        }

        /// <summary>
        /// One report is sent per processed payload. Processed is the running count starting at 1,
        /// and Total is the payload count.
        /// </summary>
        private class ImportProgress
        {
            public int Processed;
            public int Total;
            public int RowIndex;
            public bool Success;
            public string Message;
        }
    }
}
