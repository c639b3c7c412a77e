/*
 * Builds and drives the product-management window: a top panel with a search box, three filter
 * combos and two rows of tool buttons, a grid in the middle, a stats bar at the bottom, and a
 * full-window loading overlay with a progress bar. Search, Enter, filter changes and View All all
 * end in LoadDataInternalAsync, and _loadedAll decides whether the query is capped at 300 rows.
 * The filter combos are filled from the database off the UI thread. The _filtersLoaded flag stops
 * their selection changes from triggering reloads while they are rebuilt. Both label-print
 * handlers follow one sequence: pick products, ask a quantity, confirm, then print each product on
 * a worker thread while ShowLoading reports progress, with HideLoading and FocusSearchBox in
 * finally restoring the form.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DraveLio
{
    public partial class FormArticulo : Form
    {
        // =========================
        // 打印价签：80×40
        // =========================
        private async void BtnPrintTag_Click(object sender, EventArgs e)
        {
            // When no product is selected, or the helper returns null, the handler returns before
            // the overlay is ever shown.
            var products = GetSelectedPrintProducts();
            if (products == null || products.Count == 0) return;

            // A null options result ends the handler; of the options object, only Quantity is read
            // here.
            var printOptions = AskTagPrintOptions(
                Lang.TMulti("articulo_001", "打印价签（80×40）"),
                Lang.TMulti("articulo_002", "请输入价签打印数量：")
            );
            if (printOptions == null) return;

            var qty = printOptions.Quantity;
            // A zero or negative quantity is treated as nothing to print.
            if (qty <= 0) return;

            // Confirmation receives both the product count and the per-product quantity before
            // anything is sent to the printer.
            if (!ConfirmBatchLabelPrint(products.Count, qty))
                return;

            // From here until HideLoading in finally, the overlay covers the form and the grid,
            // search box and main buttons are disabled.
            ShowLoading(Lang.TMulti("articulo_003", "正在价签打印…"), 0);

            try
            {
                // done counts finished products, not labels, so the progress bar moves once per
                // product whatever the quantity.
                int done = 0;
                int total = products.Count;

                foreach (var p in products)
                {
                    // Each selected row is copied into LabelPrint's own PrintProduct shape; only
                    // name, barcode, price and remark are passed on.
                    var pp = new LabelPrint.PrintProduct
                    {
                        Name = p.Name,
                        Barcode = p.Barcode,
                        Price = p.Price,
                        Remark = p.Remark
                    };

                    // The print call runs on a thread-pool thread so the UI thread can keep
                    // repainting the overlay; await resumes on the UI thread, so the ShowLoading
                    // calls below run there.
                    var r = await Task.Run(() => LabelPrint.Instance.PrintPriceTag(pp, qty));
                    // The first failed product stops the whole batch: products already printed
                    // stay printed, later ones are skipped, and the product name is prefixed to
                    // the message shown by the catch.
                    if (!r.Success)
                        throw new Exception(p.Name + "：" + r.Message);

                    done++;
                    // The percentage uses a long multiply, so done*100 is not computed in int, and
                    // it is capped at 100; with 3 products, 1 done gives 100/3 = 33 and 3 done
                    // gives 100.
                    ShowLoading(
                        string.Format(
                            Lang.TMulti("articulo_batch_label_printing", "正在批量打印标签… {0}/{1}"),
                            done, total),
                        (int)Math.Min(100, (done * 100L / total)));
                }

                // The summary total is products times quantity, e.g. 4 products at 3 each reports
                // 12 labels.
                ShowLoading(
                    string.Format(
                        Lang.TMulti("articulo_batch_label_done", "标签打印完成：{0} 个产品，共 {1} 张"),
                        products.Count, products.Count * qty),
                    100);
                // A short pause keeps the completion text on screen before finally hides the
                // overlay.
                await Task.Delay(200);
            }
            catch (Exception ex)
            {
                // Runs for a failed print result and for any exception from the printer call; the
                // overlay is still up behind the message box because finally runs afterwards.
                MessageBox.Show(
                    Lang.TMulti("articulo_005", "价签打印失败：") + "\n" + ex.Message,
                    Lang.TMulti("articulo_006", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Once the overlay has been shown, this runs on success and failure alike, so the
                // controls are re-enabled and focus goes back to the search box.
                HideLoading();
                FocusSearchBox();
            }
        }

        // =========================
        // 打印贴纸：40×25
        // =========================
        private async void BtnPrintSticker_Click(object sender, EventArgs e)
        {
            var products = GetSelectedPrintProducts();
            if (products == null || products.Count == 0) return;

            // Unlike the price-tag path, the sticker path asks for a bare quantity instead of an
            // options object.
            var qty = AskPrintQuantity(
                Lang.TMulti("articulo_007", "打印贴纸（40×25）"),
                Lang.TMulti("articulo_008", "请输入贴纸打印数量：")
            );
            if (qty <= 0) return;

            // Same confirmation step as the price-tag handler, with product count and per-product
            // quantity.
            if (!ConfirmBatchLabelPrint(products.Count, qty))
                return;

            ShowLoading(Lang.TMulti("articulo_009", "正在贴纸打印…"), 0);

            try
            {
                int done = 0;
                int total = products.Count;

                foreach (var p in products)
                {
                    var pp = new LabelPrint.PrintProduct
                    {
                        Name = p.Name,
                        Barcode = p.Barcode,
                        Price = p.Price,
                        Remark = p.Remark
                    };

                    // Same per-product loop as the price-tag handler, but calls PrintSticker; the
                    // first failed product ends the batch.
                    var r = await Task.Run(() => LabelPrint.Instance.PrintSticker(pp, qty));
                    if (!r.Success)
                        throw new Exception(p.Name + "：" + r.Message);

                    done++;
                    ShowLoading(
                        string.Format(
                            Lang.TMulti("articulo_batch_label_printing", "正在批量打印标签… {0}/{1}"),
                            done, total),
                        (int)Math.Min(100, (done * 100L / total)));
                }

                // Reports products times quantity, e.g. 2 products at 5 stickers each gives 10.
                ShowLoading(
                    string.Format(
                        Lang.TMulti("articulo_batch_label_done", "标签打印完成：{0} 个产品，共 {1} 张"),
                        products.Count, products.Count * qty),
                    100);
                await Task.Delay(200);
            }
            catch (Exception ex)
            {
                // Same error handling as the price-tag path, with the sticker failure caption;
                // finally still restores the form.
                MessageBox.Show(
                    Lang.TMulti("articulo_011", "贴纸打印失败：") + "\n" + ex.Message,
                    Lang.TMulti("articulo_006", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                HideLoading();
                FocusSearchBox();
            }
        }

        // =========================
        // 图片批量匹配（ZIP）
        // =========================
        private void BtnBatchImportImage_Click(object sender, EventArgs e)
        {
            // The import dialog is modal and disposed by the using block; only an OK result
            // reloads the grid.
            using (var f = new FormArticuloImageBatchImport(_connStr))
            {
                f.StartPosition = FormStartPosition.CenterParent;
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        // Clearing _loadedAll makes this reload go back to the 300-row cap.
                        _loadedAll = false;
                        LoadDataAsync();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Control.DoubleBuffered is protected, so it is set through reflection; any failure,
        /// including the property not being found, is swallowed and the control keeps its default.
        /// </summary>
        private static void SetDoubleBuffered(Control c, bool enabled)
        {
            try
            {
                var pi = typeof(Control).GetProperty(
                    "DoubleBuffered",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic
                );
                if (pi != null) pi.SetValue(c, enabled, null);
            }
            catch { }
        }

        /// <summary>
        /// Creates controls in this order: bottom bar, grid, top panel, the table that hosts all
        /// three, then the loading overlay, which is added last so it can cover the table.
        /// </summary>
        private void BuildUI()
        {
            Text = Lang.TMulti("articulo_012", "产品管理");
            StartPosition = FormStartPosition.CenterParent;
            // MinimumSize equals the starting size, so the window can grow but not shrink below
            // 1220×700.
            Size = new Size(1220, 700);
            MinimumSize = new Size(1220, 700);
            MaximizeBox = true;
            FormBorderStyle = FormBorderStyle.Sizable;
            BackColor = _bgColor;
            Font = _fontRegular;

            // =================== Bottom ===================
            panelBottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = BottomAreaHeight,
                BackColor = _cardColor,
                Padding = new Padding(16, 8, 16, 8)
            };

            btnViewAll = new Button
            {
                Text = Lang.TMulti("articulo_013", "查看所有产品"),
                AutoSize = true,
                Dock = DockStyle.Right,
                FlatStyle = FlatStyle.Flat,
                BackColor = _cardColor,
                ForeColor = _primaryColor,
                Font = _fontRegular,
                Cursor = Cursors.Hand,
                Visible = true
            };
            btnViewAll.FlatAppearance.BorderSize = 0;
            // View All sets the flag and calls LoadDataInternalAsync directly with a null limit,
            // so the search text and all three filters still apply but no row cap does.
            btnViewAll.Click += async (s, e) =>
            {
                // The flag stays true for later loads until a search, filter change or image
                // import clears it again.
                _loadedAll = true;
                await LoadDataInternalAsync((txtSearch.Text ?? "").Trim(), null, GetSelectedCategoryId(), GetSelectedSupplierId(), GetSelectedTax());
            };
            panelBottom.Controls.Add(btnViewAll);

            // Starts with zero counts; the text is only a placeholder until data is loaded.
            lblStats = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = _darkColor,
                Font = _fontRegular,
                Text = Lang.TMulti("articulo_014", "显示：0 / 总数：0    库存数量：0    库存金额：0.00")
            };
            panelBottom.Controls.Add(lblStats);

            // =================== Grid ===================
            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = _cardColor,
                BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                GridColor = _borderColor,
                RowTemplate = { Height = 32 },
                MultiSelect = true,
                EnableHeadersVisualStyles = false,
                AutoGenerateColumns = true
            };

            // Header height starts at 36, and the user may drag to resize it.
            dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            dgv.ColumnHeadersHeight = 36;
            dgv.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;

            dgv.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                Font = _fontMedium,
                BackColor = Color.FromArgb(248, 248, 252),
                ForeColor = _darkColor,
                Alignment = DataGridViewContentAlignment.MiddleCenter,
                WrapMode = DataGridViewTriState.False
            };

            dgv.DefaultCellStyle.Font = _fontRegular;
            dgv.DefaultCellStyle.BackColor = _cardColor;
            dgv.DefaultCellStyle.ForeColor = _darkColor;
            dgv.DefaultCellStyle.SelectionBackColor = Color.FromArgb(220, 237, 255);
            dgv.DefaultCellStyle.SelectionForeColor = _darkColor;
            dgv.DefaultCellStyle.Padding = new Padding(4);
            dgv.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(249, 249, 252);

            // Setting ThrowException to false means a grid data error is not rethrown as an
            // exception when a cell value cannot be shown or parsed.
            dgv.DataError += (s, e) => { e.ThrowException = false; };

            // Double buffering on the grid reduces flicker when its rows are repainted.
            SetDoubleBuffered(dgv, true);

            // =================== Top ===================
            var panelTop = new Panel { Dock = DockStyle.Top, Height = TopAreaHeight, BackColor = _cardColor, Padding = new Padding(16, 10, 16, 10) };

            // Pixel layout inside panelTop: row 1 at y=12 holds the search box and first button
            // row, row 2 at y=46 holds the combos and second button row; layoutTop captures these
            // locals.
            int leftX = 10;
            int row1Y = 12;
            int row2Y = 46;
            int comboH = 28;
            int gap = 8;

            txtSearch = new TextBox
            {
                Height = 26,
                BorderStyle = BorderStyle.FixedSingle,
                Font = _fontRegular,
                BackColor = Color.FromArgb(242, 242, 247),
                ForeColor = _darkColor,
                Width = 320
            };
            panelTop.Controls.Add(txtSearch);

            // Enter in the search box behaves like the Search button: it clears the cap flag and
            // reloads.
            txtSearch.KeyDown += async (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    _loadedAll = false;
                    await LoadDataAsync();
                    e.Handled = true;
                }
            };

            btnSearch = CreateToolButton(Lang.TMulti("articulo_016", "搜索 (Enter)"));
            btnSearch.Width = 110;
            btnSearch.Click += async (s, e) =>
            {
                _loadedAll = false;
                await LoadDataAsync();
            };
            panelTop.Controls.Add(btnSearch);

            // The combos share the search row's width: 320 + 8 + 110 = 438, minus two gaps is 422,
            // divided by 3 gives 140 each, with 110 as the floor.
            int searchRowWidth = txtSearch.Width + gap + btnSearch.Width;
            int comboWidth = Math.Max(110, (searchRowWidth - gap * 2) / 3);

            // Each call returns the hosting panel and hands back the inner ComboBox through the
            // out parameter.
            var pnlCat = CreateComboBoxLikeTextBox(out cboCategory, comboWidth, comboH);
            var pnlSup = CreateComboBoxLikeTextBox(out cboSupplier, comboWidth, comboH);
            var pnlTax = CreateComboBoxLikeTextBox(out cboTax, comboWidth, comboH);

            panelTop.Controls.Add(pnlCat);
            panelTop.Controls.Add(pnlSup);
            panelTop.Controls.Add(pnlTax);

            // While LoadFilterCombosAsync refills the lists, _filtersLoaded is false, so its
            // SelectedIndex changes do not reload; user changes afterwards clear the cap and
            // reload.
            cboCategory.SelectedIndexChanged += async (s, e) =>
            {
                if (_filtersLoaded) { _loadedAll = false; await LoadDataAsync(); }
            };
            cboSupplier.SelectedIndexChanged += async (s, e) =>
            {
                if (_filtersLoaded) { _loadedAll = false; await LoadDataAsync(); }
            };
            cboTax.SelectedIndexChanged += async (s, e) =>
            {
                if (_filtersLoaded) { _loadedAll = false; await LoadDataAsync(); }
            };

            // All eight right-hand buttons share this width, and layoutTop relies on it to size
            // the right block.
            int btnW = 130;

            btnNew = CreateToolButton(Lang.TMulti("articulo_017", "新增 (F2)"));
            btnNew.Width = btnW;
            btnNew.Click += BtnNew_Click;
            panelTop.Controls.Add(btnNew);

            btnEdit = CreateToolButton(Lang.TMulti("articulo_018", "编辑 (F7)"));
            btnEdit.Width = btnW;
            btnEdit.Click += BtnEdit_Click;
            panelTop.Controls.Add(btnEdit);

            btnDelete = CreateToolButton(Lang.TMulti("articulo_019", "删除 (Del)"));
            btnDelete.Width = btnW;
            btnDelete.Click += BtnDelete_Click;
            panelTop.Controls.Add(btnDelete);

            // 批量导入图片
            btnRefresh = CreateToolButton(Lang.TMulti("articulo_imgbatch_001", "批量导入图片"));
            // This button is wired to the batch image import, not to a data reload.
            btnRefresh.Width = btnW;
            btnRefresh.Click += BtnBatchImportImage_Click;
            panelTop.Controls.Add(btnRefresh);

            // 打印批发价格标签（80×60）
            btnPrintWholesaleTag = CreateToolButton(Lang.TMulti("articulo_print_wholesale_btn", "批发价签(80×60)"));
            btnPrintWholesaleTag.Width = btnW;
            btnPrintWholesaleTag.Click += BtnPrintWholesaleTag_Click;
            panelTop.Controls.Add(btnPrintWholesaleTag);

            // 打印按钮
            btnPrintTag = CreateToolButton(Lang.TMulti("articulo_022", "打印价签(80×40)"));
            btnPrintTag.Width = btnW;
            btnPrintTag.Click += BtnPrintTag_Click;
            panelTop.Controls.Add(btnPrintTag);

            btnPrintSticker = CreateToolButton(Lang.TMulti("articulo_023", "打印贴纸(40×25)"));
            btnPrintSticker.Width = btnW;
            btnPrintSticker.Click += BtnPrintSticker_Click;
            panelTop.Controls.Add(btnPrintSticker);

            btnExportExcel = CreateToolButton(Lang.TMulti("articulo_export", "批量导出Excel"));
            btnExportExcel.Width = btnW;
            btnExportExcel.Click += BtnExportExcel_Click;
            panelTop.Controls.Add(btnExportExcel);

            // The left block sits at fixed offsets; the right block of four buttons per row is
            // right-aligned: 4*130 + 3*8 = 544, so it starts at client width - 10 - 544, e.g. 1188
            // wide gives x = 634.
            Action layoutTop = () =>
            {
                txtSearch.Location = new Point(leftX, row1Y + 2);

                btnSearch.Location = new Point(leftX + txtSearch.Width + gap, row1Y);

                pnlCat.Location = new Point(leftX, row2Y);
                pnlSup.Location = new Point(leftX + comboWidth + gap, row2Y);
                pnlTax.Location = new Point(leftX + (comboWidth + gap) * 2, row2Y);

                int rightTotal = (btnW * 4) + gap * 3;
                int startBtnX = panelTop.ClientSize.Width - 10 - rightTotal;

                // 第一行：新增 编辑 删除 批量导入图片
                int row1BtnLeft = startBtnX;
                btnSearch.BringToFront();
                btnNew.Location = new Point(row1BtnLeft, row1Y);
                btnEdit.Location = new Point(row1BtnLeft + btnW + gap, row1Y);
                btnDelete.Location = new Point(row1BtnLeft + (btnW + gap) * 2, row1Y);
                btnRefresh.Location = new Point(row1BtnLeft + (btnW + gap) * 3, row1Y);

                // 第二行：批发价签(80×60) 打印价签 打印贴纸 批量导出Excel
                int row2BtnLeft = startBtnX;
                btnPrintWholesaleTag.Location = new Point(row2BtnLeft, row2Y);
                btnPrintTag.Location = new Point(row2BtnLeft + btnW + gap, row2Y);
                btnPrintSticker.Location = new Point(row2BtnLeft + (btnW + gap) * 2, row2Y);
                btnExportExcel.Location = new Point(row2BtnLeft + (btnW + gap) * 3, row2Y);

                // 确保按钮在最上层
                btnNew.BringToFront();
                btnEdit.BringToFront();
                btnDelete.BringToFront();
                btnRefresh.BringToFront();
                btnPrintWholesaleTag.BringToFront();
                btnPrintTag.BringToFront();
                btnPrintSticker.BringToFront();
                btnExportExcel.BringToFront();
            };

            // Re-running the layout on every resize keeps the right block pinned to the panel's
            // right edge.
            panelTop.Resize += (s, e) => { layoutTop(); };
            // Runs once now so the controls have positions before the first resize event.
            layoutTop();

            // =================== Layout ===================
            var tableRoot = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = BackColor,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            tableRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The top and bottom rows are fixed to the panel heights read here; the grid row takes
            // all remaining height.
            tableRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, panelTop.Height));
            tableRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, panelBottom.Height));

            // Each part is re-docked to Fill so it fills its table cell, replacing the Top/Bottom
            // docking set when the panels were created.
            panelTop.Dock = DockStyle.Fill;
            dgv.Dock = DockStyle.Fill;
            panelBottom.Dock = DockStyle.Fill;
            tableRoot.Controls.Add(panelTop, 0, 0);
            tableRoot.Controls.Add(dgv, 0, 1);
            tableRoot.Controls.Add(panelBottom, 0, 2);

            Controls.Add(tableRoot);
            // Brought to front so the table sits above anything else already on the form.
            tableRoot.BringToFront();

            // =================== Loading ===================
            panelLoading = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(245, 245, 247),
                Visible = false
            };
            // The overlay is a sibling of tableRoot, added after it and brought to front, so when
            // visible it covers the whole client area.
            Controls.Add(panelLoading);
            panelLoading.BringToFront();

            var loadingCard = new Panel
            {
                Size = new Size(380, 130),
                BackColor = _cardColor
            };
            panelLoading.Controls.Add(loadingCard);

            // Keeps the card centred whenever the overlay changes size with the form.
            panelLoading.Resize += (s, e) =>
            {
                loadingCard.Left = (panelLoading.ClientSize.Width - loadingCard.Width) / 2;
                loadingCard.Top = (panelLoading.ClientSize.Height - loadingCard.Height) / 2;
            };
            // Centred once now as well, since no Resize event may fire before the overlay first
            // appears.
            loadingCard.Left = (panelLoading.ClientSize.Width - loadingCard.Width) / 2;
            loadingCard.Top = (panelLoading.ClientSize.Height - loadingCard.Height) / 2;

            lblLoading = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 70,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = _fontMedium,
                ForeColor = _darkColor,
                Text = Lang.TMulti("articulo_024", "正在加载…")
            };
            loadingCard.Controls.Add(lblLoading);

            pbLoading = new ProgressBar
            {
                Dock = DockStyle.Bottom,
                Height = 18,
                Style = ProgressBarStyle.Continuous,
                Minimum = 0,
                Maximum = 100,
                Value = 0
            };
            loadingCard.Controls.Add(pbLoading);
        }

        // =========================
        // Loading / Focus helpers
        // =========================
        private void ShowLoading(string text, int percent)
        {
            // ProgressBar.Value throws outside Minimum..Maximum, so the value is clamped first,
            // e.g. 150 shows as 100 and -5 as 0.
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;

            panelLoading.Visible = true;
            panelLoading.BringToFront();

            lblLoading.Text = text;
            pbLoading.Style = ProgressBarStyle.Continuous;
            pbLoading.Value = percent;

            // Locks the grid and the main inputs so no second load or action starts while one is
            // running.
            dgv.Enabled = false;
            btnSearch.Enabled = false;
            btnNew.Enabled = false;
            btnEdit.Enabled = false;
            btnDelete.Enabled = false;
            btnRefresh.Enabled = false;
            // btnBatch and btnExportExcel are null-checked, and the other controls are not.
            if (btnBatch != null) btnBatch.Enabled = false;
            if (btnExportExcel != null) btnExportExcel.Enabled = false;
            txtSearch.Enabled = false;
            btnViewAll.Enabled = false;

            // Refresh paints the overlay at once, so it appears even if the UI thread stays busy
            // right after this call.
            panelLoading.Refresh();
        }

        /// <summary>
        /// Reverses ShowLoading's enabling; the progress value is left as it is, because the next
        /// ShowLoading sets it again.
        /// </summary>
        private void HideLoading()
        {
            panelLoading.Visible = false;
            dgv.Enabled = true;
            btnSearch.Enabled = true;
            btnNew.Enabled = true;
            btnEdit.Enabled = true;
            btnDelete.Enabled = true;
            btnRefresh.Enabled = true;
            if (btnBatch != null) btnBatch.Enabled = true;
            if (btnExportExcel != null) btnExportExcel.Enabled = true;
            txtSearch.Enabled = true;
            btnViewAll.Enabled = true;
        }

        private void FocusSearchBox()
        {
            // BeginInvoke queues the focus change to run after the current event handling
            // finishes, and errors inside it are swallowed.
            BeginInvoke(new Action(() =>
            {
                try
                {
                    txtSearch.Focus();
                    txtSearch.SelectAll();
                }
                catch { }
            }));
        }

        // =========================
        // ComboBox 筛选
        // =========================
        private int? GetSelectedCategoryId()
        {
            // Returns null for no filter: combo not built, nothing selected, the all-entry whose
            // Value is null, or a value that fails to convert.
            try
            {
                if (cboCategory == null) return null;
                var it = cboCategory.SelectedItem as ComboItem;
                if (it == null || it.Value == null) return null;
                return Convert.ToInt32(it.Value);
            }
            catch { return null; }
        }

        private int? GetSelectedSupplierId()
        {
            try
            {
                if (cboSupplier == null) return null;
                var it = cboSupplier.SelectedItem as ComboItem;
                if (it == null || it.Value == null) return null;
                return Convert.ToInt32(it.Value);
            }
            catch { return null; }
        }

        /// <summary>
        /// Same rules as the id getters, but converts to decimal so fractional tax rates survive.
        /// </summary>
        private decimal? GetSelectedTax()
        {
            try
            {
                if (cboTax == null) return null;
                var it = cboTax.SelectedItem as ComboItem;
                if (it == null || it.Value == null) return null;
                return Convert.ToDecimal(it.Value);
            }
            catch { return null; }
        }

        /// <summary>
        /// Runs three queries on a worker thread over one connection, then refills the combos on
        /// the UI thread, each starting with an all-entry whose Value is null.
        /// </summary>
        private async Task LoadFilterCombosAsync()
        {
            // Before BuildUI has created the combos there is nothing to fill.
            if (cboCategory == null || cboSupplier == null || cboTax == null) return;

            // Cleared before refilling so that Items.Clear and SelectedIndex changes below do not
            // trigger reloads; finally sets it back even after a failure.
            _filtersLoaded = false;

            try
            {
                var result = await Task.Run(() =>
                {
                    var catList = new List<ComboItem>();
                    var supList = new List<ComboItem>();
                    var taxList = new List<ComboItem>();

                    // Only plain lists are built on the worker thread; the combos are touched only
                    // after the await, back on the UI thread.
                    using (var conn = new SqlConnection(_connStr))
                    {
                        conn.Open();

                        using (var cmd = new SqlCommand("SELECT ClaseID, ClaseName FROM Articuloclase ORDER BY ClaseName;", conn))
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                catList.Add(new ComboItem
                                {
                                    Text = Convert.ToString(rd["ClaseName"]) ?? "",
                                    Value = (rd["ClaseID"] == DBNull.Value ? null : (object)Convert.ToInt32(rd["ClaseID"]))
                                });
                            }
                        }

                        using (var cmd = new SqlCommand("SELECT SupplierID, SupplierName FROM Suppliers ORDER BY SupplierName;", conn))
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                supList.Add(new ComboItem
                                {
                                    Text = Convert.ToString(rd["SupplierName"]) ?? "",
                                    Value = (rd["SupplierID"] == DBNull.Value ? null : (object)Convert.ToInt32(rd["SupplierID"]))
                                });
                            }
                        }

                        // Tax choices come from the distinct values actually stored on articulo
                        // rows, so only rates in use are listed.
                        using (var cmd = new SqlCommand("SELECT DISTINCT Tax FROM articulo WHERE Tax IS NOT NULL ORDER BY Tax;", conn))
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                if (rd["Tax"] != DBNull.Value)
                                {
                                    var t = Convert.ToDecimal(rd["Tax"]);
                                    // Only the shown text is shortened, e.g. 21.00 shows as "21"
                                    // and 10.567 as "10.57"; Value keeps the full decimal used for
                                    // filtering.
                                    taxList.Add(new ComboItem { Text = t.ToString("0.##"), Value = t });
                                }
                            }
                        }
                    }

                    // The three lists go back to the UI thread together in one anonymous object.
                    return new { categories = catList, suppliers = supList, taxes = taxList };
                });

                // BeginUpdate holds back redraws while all three lists are cleared and refilled.
                cboCategory.BeginUpdate();
                cboSupplier.BeginUpdate();
                cboTax.BeginUpdate();

                cboCategory.Items.Clear();
                cboSupplier.Items.Clear();
                cboTax.Items.Clear();

                cboCategory.Items.Add(new ComboItem { Text = Lang.TMulti("articulo_filter_allcat", "所有分类"), Value = null });
                foreach (var c in result.categories) cboCategory.Items.Add(c);
                // The all-entry makes Count at least 1, so index 0, the no-filter choice, is
                // selected here.
                if (cboCategory.Items.Count > 0) cboCategory.SelectedIndex = 0;

                cboSupplier.Items.Add(new ComboItem { Text = Lang.TMulti("articulo_filter_allsup", "所有供应商"), Value = null });
                foreach (var s in result.suppliers) cboSupplier.Items.Add(s);
                if (cboSupplier.Items.Count > 0) cboSupplier.SelectedIndex = 0;

                cboTax.Items.Add(new ComboItem { Text = Lang.TMulti("articulo_filter_alltax", "全部税率"), Value = null });
                foreach (var t in result.taxes) cboTax.Items.Add(t);
                if (cboTax.Items.Count > 0) cboTax.SelectedIndex = 0;
            }
            catch
            {
                // 下拉加载失败时仍保证至少有一个可选项且 SelectedIndex 有效，避免查询时 SelectedItem 为 null
                try
                {
                    // If the query fails, the existing items stay, because clearing happens only
                    // after the worker returns; these checks matter when the combos are still
                    // empty.
                    if (cboCategory.Items.Count == 0)
                        cboCategory.Items.Add(new ComboItem { Text = Lang.TMulti("articulo_filter_allcat", "所有分类"), Value = null });
                    if (cboCategory.Items.Count > 0 && cboCategory.SelectedIndex < 0)
                        cboCategory.SelectedIndex = 0;
                    if (cboSupplier.Items.Count == 0)
                        cboSupplier.Items.Add(new ComboItem { Text = Lang.TMulti("articulo_filter_allsup", "所有供应商"), Value = null });
                    if (cboSupplier.Items.Count > 0 && cboSupplier.SelectedIndex < 0)
                        cboSupplier.SelectedIndex = 0;
                    if (cboTax.Items.Count == 0)
                        cboTax.Items.Add(new ComboItem { Text = Lang.TMulti("articulo_filter_alltax", "全部税率"), Value = null });
                    if (cboTax.Items.Count > 0 && cboTax.SelectedIndex < 0)
                        cboTax.SelectedIndex = 0;
                }
                catch { }
            }
            finally
            {
                // Each EndUpdate is wrapped on its own so a failure on one combo does not skip the
                // others or the flag below.
                try { cboCategory.EndUpdate(); } catch { }
                try { cboSupplier.EndUpdate(); } catch { }
                try { cboTax.EndUpdate(); } catch { }
                // From here on, user selection changes reload the grid.
                _filtersLoaded = true;
            }
        }

        /// <summary>
        /// 绑定数据前移除自定义列（选择列、图片标记列）。
        /// </summary>
        private void ResetCustomColumnsBeforeBind()
        {
            // The Contains check avoids removing a column that is not there, and any removal error
            // is ignored.
            if (dgv.Columns.Contains(COL_SEL))
            {
                try { dgv.Columns.Remove(COL_SEL); } catch { }
            }

            if (dgv.Columns.Contains(COL_HAS_IMAGE))
            {
                try { dgv.Columns.Remove(COL_HAS_IMAGE); } catch { }
            }
        }

        private async Task LoadDataAsync()
        {
            // A null Text is treated as empty, and surrounding spaces are trimmed before
            // searching.
            string kw = (txtSearch.Text ?? "").Trim();
            // Normal loads are capped at 300 rows; only when _loadedAll is true is the limit null.
            int? limit = _loadedAll ? (int?)null : (int?)300;
            await LoadDataInternalAsync(kw, limit, GetSelectedCategoryId(), GetSelectedSupplierId(), GetSelectedTax());
        }
    }
}
