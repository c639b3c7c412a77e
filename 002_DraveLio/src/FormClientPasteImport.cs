/*
 * Lets the user paste client records from the clipboard as tab-separated lines into a grid, check
 * them, and insert them as new rows in the Clients table. A paste writes each line's tab fields
 * into consecutive columns, starting at the current cell, and grid events keep the status line's
 * row counts current. An import first copies every committed grid row into a plain payload on the
 * UI thread and asks for confirmation. It then runs one parameterised INSERT per row on a
 * background task. Each row's outcome comes back through a Progress callback that colours that row
 * and advances the progress bar, and the controls stay disabled until the task ends.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DraveLio
{
    /// <summary>
    /// All working data lives in the grid itself; rows are stored nowhere until an import runs, so
    /// closing the dialog discards them.
    /// </summary>
    public class FormClientPasteImport : Form
    {
        /// <summary>
        /// Read only inside the background import task, where each import opens its own connection
        /// with it.
        /// </summary>
        private readonly string _connStr;

        /// <summary>
        /// Colours shared by the controls: _ok and _danger also colour the Flag mark after an
        /// import, and _border serves as both the grid line colour and the grey background of the
        /// Clear and Close buttons.
        /// </summary>
        private readonly Color _bg = Color.FromArgb(242, 242, 247);
        private readonly Color _card = Color.White;
        private readonly Color _primary = Color.FromArgb(0, 122, 255);
        private readonly Color _ok = Color.FromArgb(52, 199, 89);
        private readonly Color _danger = Color.FromArgb(255, 59, 48);
        private readonly Color _border = Color.FromArgb(220, 220, 225);
        private readonly Color _dark = Color.FromArgb(28, 28, 30);

        /// <summary>
        /// Created once and reused by every button, header and cell style.
        /// </summary>
        private readonly Font _font = new Font("Microsoft YaHei", 9f);
        private readonly Font _fontBold = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold);

        private DataGridView dgv;
        private Button btnPaste, btnClear, btnImport, btnClose;
        private Label lblStats;
        private ProgressBar pbImport;

        /// <summary>
        /// Takes only a connection string; the grid starts empty apart from its placeholder new
        /// row.
        /// </summary>
        public FormClientPasteImport(string connStr)
        {
            _connStr = connStr;

            Text = Lang.TMulti("clientpaste.title", "客户批量录入（仅新增）");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1220, 700);
            BackColor = _bg;

            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // KeyPreview lets the form see Escape before the focused grid or button does, so the
            // handler below closes the dialog whichever control has focus.
            KeyPreview = true;

            InitializeUI();

            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    Close();
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Builds three docked bands inside a padded main panel: a top bar with the title and
        /// buttons, the entry grid, and a status bar with the counts and a progress bar.
        /// </summary>
        private void InitializeUI()
        {
            var panelMain = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = _bg };
            Controls.Add(panelMain);

            var panelTop = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = _card, Padding = new Padding(10, 6, 10, 6) };
            panelMain.Controls.Add(panelTop);

            var lblTitle = new Label
            {
                Dock = DockStyle.Left,
                Width = 320,
                Text = Lang.TMulti("clientpaste.title.short", "客户批量录入（只新增）"),
                Font = new Font(_fontBold.FontFamily, 11f, FontStyle.Bold),
                ForeColor = _dark,
                TextAlign = ContentAlignment.MiddleLeft
            };
            panelTop.Controls.Add(lblTitle);

            // A right-to-left flow puts the first button added at the far right, so the visible
            // order from left to right is Paste, Clear, Import, Close.
            var panelBtns = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                Width = 720,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = _card
            };
            panelTop.Controls.Add(panelBtns);

            btnClose = CreateBtn(Lang.TMulti("common.close_esc", "关闭 (ESC)"), _border, _dark, 120);
            btnClose.Click += (s, e) => Close();
            panelBtns.Controls.Add(btnClose);

            btnImport = CreateBtn(Lang.TMulti("clientpaste.btn.import", "开始新增"), _ok, Color.White, 120);
            btnImport.Click += (s, e) => DoImportInsertOnly();
            panelBtns.Controls.Add(btnImport);

            btnClear = CreateBtn(Lang.TMulti("common.clear", "清空"), _border, _dark, 100);
            // Removes all committed rows; the placeholder new row stays because AllowUserToAddRows
            // is on.
            btnClear.Click += (s, e) => { dgv.Rows.Clear(); UpdateStats(); };
            panelBtns.Controls.Add(btnClear);

            btnPaste = CreateBtn(Lang.TMulti("common.paste_ctrlv", "粘贴 (Ctrl+V)"), _primary, Color.White, 140);
            btnPaste.Click += (s, e) => PasteFromClipboard();
            panelBtns.Controls.Add(btnPaste);

            var panelGrid = new Panel { Dock = DockStyle.Fill, BackColor = _card, Padding = new Padding(10) };
            panelMain.Controls.Add(panelGrid);

            // AllowUserToAddRows keeps a trailing placeholder row, and every counter and loop
            // below skips it through IsNewRow. The grid's built-in clipboard copy is disabled, and
            // Ctrl+V is handled by Dgv_KeyDown instead.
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

            // Column 0 is a read-only status marker filled by MarkRowOk and MarkRowFail; the
            // eleven data columns follow at indexes 1 to 11, and the import reads them by name.
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Flag", HeaderText = "", Width = 26, ReadOnly = true });

            // The letter prefixes A to K give the order in which tab-separated fields land when a
            // paste starts at the name column: the first field goes to A, the eleventh to K. Only
            // the name in A is needed for a row to count as valid.
            dgv.Columns.Add(MkCol("NombreES", "A-" + Lang.TMulti("clientpaste.col.name", "名称*"), 180));
            dgv.Columns.Add(MkCol("CIF", "B-" + Lang.TMulti("clientpaste.col.cif", "税号"), 120));
            dgv.Columns.Add(MkCol("Domicilio", "C-" + Lang.TMulti("clientpaste.col.address", "地址"), 220));
            dgv.Columns.Add(MkCol("CodigoPostal", "D-" + Lang.TMulti("clientpaste.col.zip", "邮编"), 70));
            dgv.Columns.Add(MkCol("Poblacion", "E-" + Lang.TMulti("clientpaste.col.city", "城市"), 110));
            dgv.Columns.Add(MkCol("Provincia", "F-" + Lang.TMulti("clientpaste.col.province", "省份"), 110));
            dgv.Columns.Add(MkCol("Telefono", "G-" + Lang.TMulti("clientpaste.col.phone", "电话"), 110));
            dgv.Columns.Add(MkCol("Email", "H-" + Lang.TMulti("clientpaste.col.email", "邮箱"), 160));
            dgv.Columns.Add(MkCol("Descuento", "I-" + Lang.TMulti("clientpaste.col.discount", "折扣(%)"), 80));
            dgv.Columns.Add(MkCol("TarjetaSocioID", "J-" + Lang.TMulti("clientpaste.col.card", "会员卡号"), 110));
            dgv.Columns.Add(MkCol("Observacion", "K-" + Lang.TMulti("clientpaste.col.remark", "备注"), 220));

            // The grid reuses one TextBox editing control across columns. The discount filter is
            // therefore detached before it is attached again, so handlers do not stack, and it is
            // detached outright when any other column is edited.
            dgv.EditingControlShowing += (s, e) =>
            {
                if (dgv.CurrentCell == null) return;
                if (dgv.Columns[dgv.CurrentCell.ColumnIndex].Name == "Descuento")
                {
                    var tb = e.Control as TextBox;
                    if (tb != null)
                    {
                        tb.KeyPress -= Discount_KeyPress;
                        tb.KeyPress += Discount_KeyPress;
                    }
                }
                else
                {
                    var tb = e.Control as TextBox;
                    if (tb != null) tb.KeyPress -= Discount_KeyPress;
                }
            };

            // Counts refresh when rows are added or removed or an edit is committed; typing in a
            // cell does not change them until the edit ends.
            dgv.RowsAdded += (s, e) => UpdateStats();
            dgv.RowsRemoved += (s, e) => UpdateStats();
            dgv.CellEndEdit += (s, e) => UpdateStats();

            dgv.KeyDown += Dgv_KeyDown;

            panelGrid.Controls.Add(dgv);

            var panelStatus = new Panel { Dock = DockStyle.Bottom, Height = 34, BackColor = _card, Padding = new Padding(10, 6, 10, 6) };

            var right = new Panel { Dock = DockStyle.Right, Width = 300, BackColor = _card, Padding = new Padding(10, 9, 10, 9) };
            pbImport = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Visible = false,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Style = ProgressBarStyle.Continuous
            };
            right.Controls.Add(pbImport);
            panelStatus.Controls.Add(right);

            lblStats = new Label
            {
                Dock = DockStyle.Fill,
                Font = _font,
                ForeColor = _dark,
                TextAlign = ContentAlignment.MiddleLeft
            };
            panelStatus.Controls.Add(lblStats);

            panelMain.Controls.Add(panelStatus);

            // WinForms docks children from the highest index down: the top bar at index 2 takes
            // the top edge first, the status bar at index 1 takes the bottom, and the grid at
            // index 0 fills what is left.
            panelMain.Controls.SetChildIndex(panelGrid, 0);
            panelMain.Controls.SetChildIndex(panelStatus, 1);
            panelMain.Controls.SetChildIndex(panelTop, 2);

            UpdateStats();
        }

        /// <summary>
        /// Makes a flat, borderless button of fixed height; the margins space the buttons apart
        /// inside the right-to-left flow panel.
        /// </summary>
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

        /// <summary>
        /// Sorting is turned off, so rows keep the order in which they were pasted or typed.
        /// </summary>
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
        /// Filters keys typed into a discount cell: control keys, digits, '.', ',' and '-' pass,
        /// and anything else is swallowed by setting Handled. It only sees typing, so
        /// PasteFromClipboard can still put any text in the cell, and ParseDecimal later turns
        /// unreadable text into 0.
        /// </summary>
        private void Discount_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (char.IsControl(e.KeyChar)) return;
            if (char.IsDigit(e.KeyChar)) return;
            if (e.KeyChar == '.' || e.KeyChar == ',' || e.KeyChar == '-') return;
            e.Handled = true;
        }

        /// <summary>
        /// Ctrl+V goes through PasteFromClipboard instead of the grid's own handling. Delete
        /// removes the whole current row rather than clearing the cell, and the key is marked
        /// handled even on the placeholder row, where nothing is removed.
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
                if (dgv.CurrentCell != null && dgv.CurrentCell.RowIndex >= 0)
                {
                    if (!dgv.Rows[dgv.CurrentCell.RowIndex].IsNewRow)
                    {
                        dgv.Rows.RemoveAt(dgv.CurrentCell.RowIndex);
                        UpdateStats();
                    }
                }
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Spreads clipboard text over the grid from the current cell: each line becomes one row
        /// moving downward, and each tab-separated field fills the next column to the right.
        /// Existing rows are overwritten in place, and new rows are added once the placeholder row
        /// is reached.
        /// </summary>
        private void PasteFromClipboard()
        {
            string text = null;
            // Reading the clipboard can throw, for example while another process holds it open;
            // that case is treated like an empty clipboard.
            try
            {
                text = Clipboard.GetText();
            }
            catch { text = null; }

            if (string.IsNullOrWhiteSpace(text))
            {
                MessageBox.Show(Lang.TMulti("clientpaste.clipboard_empty", "剪贴板没有内容。"), Lang.TMulti("common.tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Line endings are normalised to \n before splitting. Blank lines are dropped, but a
            // line holding only tabs or spaces is kept and produces a row of empty cells.
            var lines = text.Replace("\r\n", "\n").Replace("\r", "\n")
                            .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            if (lines.Length == 0) return;

            // With no current cell, the paste starts at row 0 and column 1, the name column.
            // Example: with the cursor on the city column (index 5), maxCols is 12 - 5 = 7, so at
            // most seven fields per line are used and any extra fields are ignored.
            int startRow = dgv.CurrentCell != null ? dgv.CurrentCell.RowIndex : 0;
            int startCol = dgv.CurrentCell != null ? dgv.CurrentCell.ColumnIndex : 1;
            int maxCols = dgv.Columns.Count - startCol;
            if (maxCols <= 0) return;

            dgv.SuspendLayout();
            try
            {
                int r = startRow;
                foreach (var lineRaw in lines)
                {
                    var parts = lineRaw.Split(new[] { '\t' });

                    // These two checks make sure index r is a committed row; adding while r points
                    // at the placeholder inserts a real row at r and pushes the placeholder down.
                    // Example: with two data rows, the placeholder at index 2 and a three-line
                    // paste from row 1, line one overwrites row 1, and lines two and three each
                    // add a row at indexes 2 and 3.
                    if (r >= dgv.Rows.Count)
                        dgv.Rows.Add();

                    if (dgv.Rows[r].IsNewRow)
                        dgv.Rows.Add();

                    // Clears any ✓ or ! mark left on this row by an earlier import.
                    dgv.Rows[r].Cells["Flag"].Value = "";

                    for (int c = 0; c < Math.Min(parts.Length, maxCols); c++)
                    {
                        int colIndex = startCol + c;
                        // If the paste starts on the Flag column, the first field of each line is
                        // dropped instead of being written into the marker, and the second field
                        // lands in the name column.
                        if (colIndex == 0) continue;
                        // Each field is trimmed; cells to the right of a line's last field keep
                        // whatever they held before.
                        dgv.Rows[r].Cells[colIndex].Value = (parts[c] ?? "").Trim();
                    }

                    r++;
                }
            }
            finally { dgv.ResumeLayout(); }

            // Overwriting cell values in code raises no row or end-edit event, so the counts are
            // recalculated here.
            UpdateStats();
        }

        /// <summary>
        /// Recounts committed rows; a row is valid only when its trimmed name cell is non-empty,
        /// and no other column is checked. GetValidRows, GetInvalidRows and the import's own
        /// per-row check apply the same rule.
        /// </summary>
        private void UpdateStats()
        {
            int total = 0, ok = 0, bad = 0;

            foreach (DataGridViewRow r in dgv.Rows)
            {
                if (r.IsNewRow) continue;
                total++;

                var name = ((r.Cells["NombreES"].Value ?? "").ToString() ?? "").Trim();
                if (string.IsNullOrWhiteSpace(name)) bad++;
                else ok++;
            }

            lblStats.Text = string.Format(Lang.TMulti("clientpaste.stats", "行数：{0}    有效：{1}    无效：{2}"), total, ok, bad);
        }

        /// <summary>
        /// Runs the whole import from the button click. Being async void lets the handler await the
        /// background task while the UI thread keeps processing messages; exceptions from inside
        /// the awaited task are caught below.
        /// </summary>
        private async void DoImportInsertOnly()
        {
            // Commits a cell still being edited, so its typed value is in the grid before the rows
            // are read.
            dgv.EndEdit();

            // The grid is copied into plain objects here on the UI thread because the background
            // task must not touch controls. Rows with an empty name are included and later
            // reported as failures, so every committed row gets a mark.
            var payloads = new List<ImportPayload>();
            for (int i = 0; i < dgv.Rows.Count; i++)
            {
                var row = dgv.Rows[i];
                if (row == null || row.IsNewRow) continue;

                // RowIndex records the grid row so that progress reports can colour it later. The
                // text fields are trimmed here, while the discount text stays raw and is trimmed
                // inside ParseDecimal.
                payloads.Add(new ImportPayload
                {
                    RowIndex = i,
                    NombreES = (row.Cells["NombreES"].Value ?? "").ToString()?.Trim(),
                    CIF = (row.Cells["CIF"].Value ?? "").ToString()?.Trim(),
                    Domicilio = (row.Cells["Domicilio"].Value ?? "").ToString()?.Trim(),
                    CodigoPostal = (row.Cells["CodigoPostal"].Value ?? "").ToString()?.Trim(),
                    Poblacion = (row.Cells["Poblacion"].Value ?? "").ToString()?.Trim(),
                    Provincia = (row.Cells["Provincia"].Value ?? "").ToString()?.Trim(),
                    Telefono = (row.Cells["Telefono"].Value ?? "").ToString()?.Trim(),
                    Email = (row.Cells["Email"].Value ?? "").ToString()?.Trim(),
                    TarjetaSocioID = (row.Cells["TarjetaSocioID"].Value ?? "").ToString()?.Trim(),
                    Observacion = (row.Cells["Observacion"].Value ?? "").ToString()?.Trim(),
                    DescuentoText = (row.Cells["Descuento"].Value ?? "").ToString()
                });
            }

            if (payloads.Count == 0)
            {
                MessageBox.Show(Lang.TMulti("clientpaste.no_data", "没有可导入的数据。"), Lang.TMulti("common.tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // validCount only feeds the prompts; the insert loop applies the same non-blank-name
            // rule on its own.
            int validCount = 0;
            foreach (var p in payloads)
                if (!string.IsNullOrWhiteSpace(p.NombreES)) validCount++;

            if (validCount == 0)
            {
                MessageBox.Show(Lang.TMulti("clientpaste.no_valid", "没有有效行（名称不能为空）。"), Lang.TMulti("common.tip", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The prompt shows only the valid count; Cancel, or closing the box, leaves the grid
            // untouched.
            var ok = MessageBox.Show(
                string.Format(Lang.TMulti("clientpaste.confirm", "确认新增 {0} 条客户？\n（只新增，不更新，不查重）"), validCount),
                Lang.TMulti("common.confirm", "确认"),
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Question);
            if (ok != DialogResult.OK) return;

            // ✅ 锁 UI
            SetImportUiState(importing: true);

            pbImport.Visible = true;
            pbImport.Style = ProgressBarStyle.Continuous;
            pbImport.Minimum = 0;
            // The maximum counts all payloads, invalid ones included, because each payload
            // produces exactly one progress report.
            pbImport.Maximum = payloads.Count;
            pbImport.Value = 0;

            // Hold the totals returned by the task for the final message.
            int success = 0, fail = 0;

            // Progress<T> is created on the UI thread, so each Report from the background task is
            // posted back to that thread and this callback may touch controls. Reports arrive
            // after the worker has moved on, so the callback relies only on the values carried in
            // each report.
            IProgress<ImportProgress> progress = new Progress<ImportProgress>(p =>
            {
                try
                {
                    if (p.Total > 0)
                    {
                        // Maximum is set from the report and Value is clamped to it, because a
                        // Value above Maximum would throw.
                        pbImport.Maximum = p.Total;
                        pbImport.Value = Math.Min(p.Processed, pbImport.Maximum);
                    }

                    // 行标色
                    if (p.RowIndex >= 0 && p.RowIndex < dgv.Rows.Count)
                    {
                        // The bounds and IsNewRow checks make sure only a committed row is
                        // coloured.
                        var r = dgv.Rows[p.RowIndex];
                        if (!r.IsNewRow)
                        {
                            if (p.Success) MarkRowOk(r, p.Message);
                            else MarkRowFail(r, p.Message);
                        }
                    }

                    // 状态栏显示进度
                    lblStats.Text =
                        string.Format(Lang.TMulti("clientpaste.stats", "行数：{0}    有效：{1}    无效：{2}"), GetTotalRows(), GetValidRows(), GetInvalidRows())
                        + string.Format(Lang.TMulti("clientpaste.progress", "    导入进度：{0}/{1}"), p.Processed, p.Total);
                }
                catch
                {
                    // 不影响主流程
                }
            });

            // A failure outside the per-row try, such as a failed connection open, lands in the
            // outer catch and ends the whole import. Rows already inserted stay, since each INSERT
            // runs on its own with no transaction.
            try
            {
                // ✅ SQL线程慢：UI不受影响（因为用Task.Run）
                var drTuple = await Task.Run(() =>
                {
                    // The counters live inside the task, so only the worker thread writes them;
                    // their final values come back as a tuple.
                    int doneSuccess = 0, doneFail = 0;
                    int processed = 0;

                    // One connection and one command serve the whole run; the parameters are
                    // declared once and only their values change per row.
                    using (var conn = new SqlConnection(_connStr))
                    {
                        conn.Open();

                        // ✅ 纯新增：不查重、不更新
                        string sql = @"
INSERT INTO Clients (
    NombreES, CIF, Domicilio, CodigoPostal,
    Poblacion, Provincia, Pais, CountryID,
    Cumpleano, Telefono, Email,
    Descuento, SerSocio, TarjetaSocioID,
    facturaconiva, precioconiva, facturaconReq, Verifatuverificado,
    IsActive, Observacion,
    CreateTime, UpdateTime
) VALUES (
    @NombreES, @CIF, @Domicilio, @CodigoPostal,
    @Poblacion, @Provincia, @Pais, @CountryID,
    @Cumpleano, @Telefono, @Email,
    @Descuento, @SerSocio, @TarjetaSocioID,
    @facturaconiva, @precioconiva, @facturaconReq, @Verifatuverificado,
    @IsActive, @Observacion,
    GETDATE(), GETDATE()
);";

                        using (var cmd = new SqlCommand(sql, conn))
                        {
                            // Each text parameter has a fixed size, and SqlClient sends at most
                            // that many characters of a longer value.
                            cmd.Parameters.Add("@NombreES", SqlDbType.NVarChar, 200);
                            cmd.Parameters.Add("@CIF", SqlDbType.NVarChar, 50);
                            cmd.Parameters.Add("@Domicilio", SqlDbType.NVarChar, 300);
                            cmd.Parameters.Add("@CodigoPostal", SqlDbType.NVarChar, 20);

                            cmd.Parameters.Add("@Poblacion", SqlDbType.NVarChar, 100);
                            cmd.Parameters.Add("@Provincia", SqlDbType.NVarChar, 100);
                            cmd.Parameters.Add("@Pais", SqlDbType.NVarChar, 50);
                            cmd.Parameters.Add("@CountryID", SqlDbType.NVarChar, 10);

                            cmd.Parameters.Add("@Cumpleano", SqlDbType.DateTime);
                            cmd.Parameters.Add("@Telefono", SqlDbType.NVarChar, 50);
                            cmd.Parameters.Add("@Email", SqlDbType.NVarChar, 120);

                            // Discount goes as decimal with precision 18 and scale 2; ParseDecimal
                            // supplies it, using 0 for blank or unreadable text.
                            cmd.Parameters.Add("@Descuento", SqlDbType.Decimal).Precision = 18;
                            cmd.Parameters["@Descuento"].Scale = 2;

                            cmd.Parameters.Add("@SerSocio", SqlDbType.Bit);
                            cmd.Parameters.Add("@TarjetaSocioID", SqlDbType.NVarChar, 80);

                            cmd.Parameters.Add("@facturaconiva", SqlDbType.Bit);
                            cmd.Parameters.Add("@precioconiva", SqlDbType.Bit);
                            cmd.Parameters.Add("@facturaconReq", SqlDbType.Bit);
                            cmd.Parameters.Add("@Verifatuverificado", SqlDbType.Bit);

                            cmd.Parameters.Add("@IsActive", SqlDbType.Bit);
                            cmd.Parameters.Add("@Observacion", SqlDbType.NVarChar, 500);

                            // Each payload produces exactly one report, whether skipped, inserted
                            // or failed, so processed reaches payloads.Count by the end.
                            foreach (var item in payloads)
                            {
                                processed++;

                                // A blank name counts as a failure, and nothing is sent to the
                                // database for it.
                                if (string.IsNullOrWhiteSpace(item.NombreES))
                                {
                                    doneFail++;
                                    progress.Report(new ImportProgress
                                    {
                                        Processed = processed,
                                        Total = payloads.Count,
                                        RowIndex = item.RowIndex,
                                        Success = false,
                                        Message = Lang.TMulti("clientpaste.err_name_required", "名称不能为空")
                                    });
                                    continue;
                                }

                                // Example: a discount cell holding "12,5" becomes 12.5, and an
                                // empty or unreadable one becomes 0.
                                decimal disc = ParseDecimal(item.DescuentoText, 0m);

                                cmd.Parameters["@NombreES"].Value = item.NombreES;
                                // Blank optional text is stored as NULL rather than an empty
                                // string.
                                cmd.Parameters["@CIF"].Value = string.IsNullOrWhiteSpace(item.CIF) ? (object)DBNull.Value : item.CIF;
                                cmd.Parameters["@Domicilio"].Value = string.IsNullOrWhiteSpace(item.Domicilio) ? (object)DBNull.Value : item.Domicilio;
                                cmd.Parameters["@CodigoPostal"].Value = string.IsNullOrWhiteSpace(item.CodigoPostal) ? (object)DBNull.Value : item.CodigoPostal;

                                cmd.Parameters["@Poblacion"].Value = string.IsNullOrWhiteSpace(item.Poblacion) ? (object)DBNull.Value : item.Poblacion;
                                cmd.Parameters["@Provincia"].Value = string.IsNullOrWhiteSpace(item.Provincia) ? (object)DBNull.Value : item.Provincia;
                                // Country, birthday, membership, invoicing and active fields have
                                // no grid column, so every imported client gets the same fixed
                                // values for them.
                                cmd.Parameters["@Pais"].Value = "España";
                                cmd.Parameters["@CountryID"].Value = "ES";

                                cmd.Parameters["@Cumpleano"].Value = DBNull.Value;
                                cmd.Parameters["@Telefono"].Value = string.IsNullOrWhiteSpace(item.Telefono) ? (object)DBNull.Value : item.Telefono;
                                cmd.Parameters["@Email"].Value = string.IsNullOrWhiteSpace(item.Email) ? (object)DBNull.Value : item.Email;

                                cmd.Parameters["@Descuento"].Value = disc;
                                cmd.Parameters["@SerSocio"].Value = false;
                                cmd.Parameters["@TarjetaSocioID"].Value = string.IsNullOrWhiteSpace(item.TarjetaSocioID) ? (object)DBNull.Value : item.TarjetaSocioID;

                                cmd.Parameters["@facturaconiva"].Value = true;
                                cmd.Parameters["@precioconiva"].Value = true;
                                cmd.Parameters["@facturaconReq"].Value = false;
                                cmd.Parameters["@Verifatuverificado"].Value = false;

                                cmd.Parameters["@IsActive"].Value = true;
                                cmd.Parameters["@Observacion"].Value = string.IsNullOrWhiteSpace(item.Observacion) ? (object)DBNull.Value : item.Observacion;

                                // A failing row is reported with the exception message, which
                                // becomes its Flag tooltip, and the loop goes on to the next row
                                // on the same connection.
                                try
                                {
                                    cmd.ExecuteNonQuery();
                                    doneSuccess++;

                                    progress.Report(new ImportProgress
                                    {
                                        Processed = processed,
                                        Total = payloads.Count,
                                        RowIndex = item.RowIndex,
                                        Success = true,
                                        Message = Lang.TMulti("clientpaste.row_ok", "已新增")
                                    });
                                }
                                catch (Exception exRow)
                                {
                                    doneFail++;

                                    progress.Report(new ImportProgress
                                    {
                                        Processed = processed,
                                        Total = payloads.Count,
                                        RowIndex = item.RowIndex,
                                        Success = false,
                                        Message = exRow.Message
                                    });
                                }
                            }
                        }
                    }

                    // Item1 holds the inserted count and Item2 the failed count, which includes
                    // the skipped blank names.
                    return Tuple.Create(doneSuccess, doneFail);
                });

                success = drTuple.Item1;
                fail = drTuple.Item2;

                // Restores the status line to plain counts, without the progress text appended by
                // the callback.
                UpdateStats();

                MessageBox.Show(
                    string.Format(Lang.TMulti("clientpaste.done", "完成：成功新增 {0} 条，失败 {1} 条。"), success, fail),
                    Lang.TMulti("common.done", "完成"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("clientpaste.import_fail", "新增失败：\n") + ex.Message, Lang.TMulti("common.error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs whether the import finished or threw, so the bar is hidden and the controls
                // are re-enabled in both cases.
                pbImport.Visible = false;

                // ✅ 解锁 UI
                SetImportUiState(importing: false);

                UpdateStats();
            }
        }

        // =========================
        // ✅ 关键UI状态管理
        // =========================
        private void SetImportUiState(bool importing)
        {
            // Disables every button, Close included, and the grid while importing; disabling the
            // grid also blocks paste, delete and edits while results are still being mapped back
            // to rows by index.
            try
            {
                btnPaste.Enabled = !importing;
                btnClear.Enabled = !importing;
                btnImport.Enabled = !importing;
                btnClose.Enabled = !importing;

                dgv.Enabled = !importing;

                this.UseWaitCursor = importing;
            }
            catch
            {
                // 不影响功能
            }
        }

        /// <summary>
        /// Counts committed rows for the progress callback, which shows the same three figures as
        /// UpdateStats.
        /// </summary>
        private int GetTotalRows()
        {
            int total = 0;
            foreach (DataGridViewRow r in dgv.Rows)
                if (!r.IsNewRow) total++;
            return total;
        }

        /// <summary>
        /// Counts committed rows whose trimmed name is non-empty.
        /// </summary>
        private int GetValidRows()
        {
            int ok = 0;
            foreach (DataGridViewRow r in dgv.Rows)
            {
                if (r.IsNewRow) continue;
                var name = ((r.Cells["NombreES"].Value ?? "").ToString() ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(name)) ok++;
            }
            return ok;
        }

        /// <summary>
        /// Counts committed rows whose name is empty or whitespace.
        /// </summary>
        private int GetInvalidRows()
        {
            int bad = 0;
            foreach (DataGridViewRow r in dgv.Rows)
            {
                if (r.IsNewRow) continue;
                var name = ((r.Cells["NombreES"].Value ?? "").ToString() ?? "").Trim();
                if (string.IsNullOrWhiteSpace(name)) bad++;
            }
            return bad;
        }

        /// <summary>
        /// Tints the whole row light green and puts a green ✓ in the Flag cell, with the message as
        /// its tooltip.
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
        /// Tints the whole row light red and puts a red ! in the Flag cell, with the failure
        /// message as its tooltip.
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
        /// Accepts either decimal separator: commas become dots, then an invariant-culture parse
        /// with NumberStyles.Any is tried, then a current-culture parse, and def is returned if
        /// both fail. Example: "12,5" gives 12.5, "-3" gives -3, and "abc" gives def.
        /// </summary>
        private decimal ParseDecimal(string s, decimal def)
        {
            if (string.IsNullOrWhiteSpace(s)) return def;
            s = s.Trim().Replace(",", ".");

            decimal tmp;
            if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out tmp)) return tmp;
            if (decimal.TryParse(s, out tmp)) return tmp;
            return def;
        }

        /// <summary>
        /// A plain copy of one grid row, filled on the UI thread and only read by the background
        /// task.
        /// </summary>
        private class ImportPayload
        {
            public int RowIndex;
            public string NombreES;
            public string CIF;
            public string Domicilio;
            public string CodigoPostal;
            public string Poblacion;
            public string Provincia;
            public string Telefono;
            public string Email;
            public string TarjetaSocioID;
            public string Observacion;
            public string DescuentoText;
        }

        /// <summary>
        /// One report per processed payload: Processed counts up to Total, RowIndex points back at
        /// the grid row, and Message becomes the Flag tooltip.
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
