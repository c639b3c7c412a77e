/*
 * Builds the main form's product grid and the touch-screen ("tactil") layout around it. Category
 * buttons and the barcode spotlight both set the shared state (_currentCategoryId,
 * _barcodeSpotlightMode, _barcodeSpotlightProductId, _productPageIndex) and then call
 * LoadProducts. LoadProducts reads the articulo table and rebuilds panelProducts. It shows either
 * one spotlighted product or one page of a category's HomeShow products, padded with blank
 * placeholders and ending in a pager card when there is more than one page. Settings from the
 * "TactilConfig" section of LocalSettings decide card counts, cart column visibility and cart font
 * sizes. The file also has helpers for opening the sales list form by reflection, reading stock
 * and building a large single-product card.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using QRCoder;

namespace DraveLio
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Highlights the clicked category button, resets every other button in categoryTable to
        /// the neutral grey, and reloads the grid from page one of that category.
        /// </summary>
        private void Category_Click(object sender, EventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null) return;

            foreach (Control c in categoryTable.Controls)
            {
                Button b = c as Button;
                if (b != null)
                {
                    b.BackColor = Color.FromArgb(245, 245, 247);
                    b.ForeColor = _darkColor;
                    b.FlatAppearance.MouseOverBackColor = Color.FromArgb(245, 245, 247);
                    b.FlatAppearance.MouseDownBackColor = Color.FromArgb(245, 245, 247);
                }
            }

            btn.BackColor = Color.FromArgb(0, 122, 255);
            btn.ForeColor = Color.White;
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 122, 255);
            btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 122, 255);

            // The cast unboxes Tag, so every category button must carry a boxed int; any other Tag
            // value throws here.
            _currentCategoryId = (int)btn.Tag;
            // Clearing the spotlight is needed because LoadProducts checks it first and would
            // otherwise keep showing the single scanned product instead of the category.
            _barcodeSpotlightMode = false;
            _barcodeSpotlightProductId = 0;
            _productPageIndex = 0;
            LoadProducts();

            txtBarcodeInput.Focus();
        }

        /// <summary>
        /// Touch mode is on only when "Modopantalla" in the "Default" section parses to exactly 1.
        /// A value that isn't an integer leaves mode at 0, and any exception from the settings read
        /// also gives false.
        /// </summary>
        private bool IsTactilMode()
        {
            try
            {
                int mode = 0;
                int.TryParse(LocalSettings.Get("Default", "Modopantalla", ""), out mode);
                return mode == 1;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only for a stored integer 1 and false for any other integer. When the
        /// stored text isn't an integer or the read throws, it returns defaultValue, so a missing
        /// key keeps the default rather than turning the option off.
        /// </summary>
        private bool GetTactilBool(string key, bool defaultValue)
        {
            try
            {
                int v;
                if (int.TryParse(LocalSettings.Get("TactilConfig", key, ""), out v))
                    return v == 1;
            }
            catch { }
            return defaultValue;
        }

        /// <summary>
        /// Same lookup as GetTactilBool but returns the parsed integer as is. No range check is
        /// done here; callers such as GetTactilCardsPerRow clamp the value.
        /// </summary>
        private int GetTactilInt(string key, int defaultValue)
        {
            try
            {
                int v;
                if (int.TryParse(LocalSettings.Get("TactilConfig", key, ""), out v))
                    return v;
            }
            catch { }
            return defaultValue;
        }

        /// <summary>
        /// Shows or hides the cart's optional columns and scales its font and row height to use the
        /// space the hidden columns free up.
        /// </summary>
        private void ApplyTactilCartSettings()
        {
            if (dgvCart == null) return;
            bool tactil = IsTactilMode();

            // Outside touch mode every column is shown; inside it, each column follows its
            // TactilConfig flag, defaulting to visible.
            bool showBarcode = !tactil || GetTactilBool("CartShowBarcode", true);
            bool showPrice = !tactil || GetTactilBool("CartShowUnitPrice", true);
            bool showDiscount = !tactil || GetTactilBool("CartShowDiscount", true);
            bool showTax = !tactil || GetTactilBool("CartShowIva", true);

            if (dgvCart.Columns.Contains("Barcode")) dgvCart.Columns["Barcode"].Visible = showBarcode;
            if (dgvCart.Columns.Contains("Price")) dgvCart.Columns["Price"].Visible = showPrice;
            if (dgvCart.Columns.Contains("Discount")) dgvCart.Columns["Discount"].Visible = showDiscount;
            if (dgvCart.Columns.Contains("Tax")) dgvCart.Columns["Tax"].Visible = showTax;

            SetCartColumnAlignment("Barcode", DataGridViewContentAlignment.MiddleLeft);
            SetCartColumnAlignment("ProductName", DataGridViewContentAlignment.MiddleLeft);
            SetCartColumnAlignment("Qty", DataGridViewContentAlignment.MiddleCenter);
            SetCartColumnAlignment("Discount", DataGridViewContentAlignment.MiddleCenter);
            SetCartColumnAlignment("Tax", DataGridViewContentAlignment.MiddleCenter);
            SetCartColumnAlignment("Price", DataGridViewContentAlignment.MiddleRight);
            SetCartColumnAlignment("Total", DataGridViewContentAlignment.MiddleRight);

            // Font growth example: with the barcode and price hidden, isSmallView adds 2 and
            // hiddenCount is 1, so cells use base+3 pt and headers 11 pt.
            float baseFont = _fontBold != null ? _fontBold.Size : 8F;
            float baseHeaderFont = 8F;
            int hiddenCount = 0;
            // Hiding the barcode counts as the "small view" and weighs double, because that column
            // carries the largest fill weight (22).
            bool isSmallView = !showBarcode;
            if (!showPrice) hiddenCount = hiddenCount + 1;
            if (!showDiscount) hiddenCount = hiddenCount + 1;
            if (!showTax) hiddenCount = hiddenCount + 1;

            float cartFont = baseFont;
            float headerFont = baseHeaderFont;
            if (isSmallView)
            {
                cartFont = cartFont + 2F;
                headerFont = headerFont + 2F;
            }
            cartFont = cartFont + hiddenCount;
            headerFont = headerFont + hiddenCount;

            dgvCart.DefaultCellStyle.Font = new Font("Segoe UI", cartFont, FontStyle.Bold);
            dgvCart.RowsDefaultCellStyle.Font = new Font("Segoe UI", cartFont, FontStyle.Bold);
            dgvCart.AlternatingRowsDefaultCellStyle.Font = new Font("Segoe UI", cartFont, FontStyle.Bold);
            dgvCart.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", headerFont, FontStyle.Bold);

            // With the barcode and one other column hidden, verticalIncrease is 1+2=3, giving rows
            // of 38+18=56 px and a header of 40+12=52 px.
            int rowHeight = 38;
            int headerHeight = 40;
            int verticalIncrease = hiddenCount + (isSmallView ? 2 : 0);
            dgvCart.RowTemplate.Height = rowHeight + verticalIncrease * 6;
            dgvCart.ColumnHeadersHeight = headerHeight + verticalIncrease * 4;

            // The base weights add up to 88. They are reset on every call so that repeated calls
            // don't keep adding the extra share computed below.
            SetFillWeight("Barcode", 22F);
            SetFillWeight("ProductName", 30F);
            SetFillWeight("Qty", 8F);
            SetFillWeight("Price", 8F);
            SetFillWeight("Discount", 6F);
            SetFillWeight("Tax", 5F);
            SetFillWeight("Total", 9F);

            // The shortfall below 100 is split evenly among the visible columns. With all seven
            // visible, 12/7 ≈ 1.71 is added to each; with only the barcode hidden, 34/6 ≈ 5.67 is
            // added to each of the six.
            List<string> visibleColumns = new List<string>();
            string[] orderedColumns = new string[] { "Barcode", "ProductName", "Qty", "Price", "Discount", "Tax", "Total" };
            foreach (var colName in orderedColumns)
            {
                if (dgvCart.Columns.Contains(colName) && dgvCart.Columns[colName].Visible)
                    visibleColumns.Add(colName);
            }

            if (visibleColumns.Count > 0)
            {
                float totalWeight = 0F;
                foreach (var colName in visibleColumns)
                    totalWeight = totalWeight + dgvCart.Columns[colName].FillWeight;

                // If the visible weights already reach 100 or more, they are left unchanged.
                float remaining = 100F - totalWeight;
                if (remaining > 0F)
                {
                    float extra = remaining / visibleColumns.Count;
                    foreach (var colName in visibleColumns)
                        dgvCart.Columns[colName].FillWeight = dgvCart.Columns[colName].FillWeight + extra;
                }
            }

            // Rows that already exist keep their old height after RowTemplate changes, so they are
            // resized to the new font here before repainting.
            dgvCart.AutoResizeRows(DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders);
            dgvCart.Invalidate();
            dgvCart.Refresh();
        }

        /// <summary>
        /// Sets the header and cell alignment together. A missing grid or column name is silently
        /// skipped, so the list of names above may include columns the grid doesn't have.
        /// </summary>
        private void SetCartColumnAlignment(string columnName, DataGridViewContentAlignment align)
        {
            if (dgvCart == null) return;
            if (!dgvCart.Columns.Contains(columnName)) return;
            dgvCart.Columns[columnName].HeaderCell.Style.Alignment = align;
            dgvCart.Columns[columnName].DefaultCellStyle.Alignment = align;
        }

        /// <summary>
        /// Silently skips a missing grid or column, like SetCartColumnAlignment.
        /// </summary>
        private void SetFillWeight(string columnName, float fillWeight)
        {
            if (dgvCart == null) return;
            if (!dgvCart.Columns.Contains(columnName)) return;
            dgvCart.Columns[columnName].FillWeight = fillWeight;
        }

        /// <summary>
        /// The maximum number of HomeShow products a category shows in touch mode; zero or negative
        /// settings fall back to 20.
        /// </summary>
        private int GetTactilCategoryProductCount()
        {
            int value = GetTactilInt("CategoryProductCount", 20);
            if (value <= 0) value = 20;
            return value;
        }

        /// <summary>
        /// Clamped to 1..4. Zero or negative falls back to 4, and anything above 4 is capped at 4.
        /// </summary>
        private int GetTactilCardsPerRow()
        {
            int value = GetTactilInt("ProductCardsPerRow", 4);
            if (value <= 0) value = 4;
            if (value > 4) value = 4;
            return value;
        }

        /// <summary>
        /// Outside touch mode the barcode spotlight is always allowed; in touch mode it follows
        /// "ShowInputProduct", defaulting to on.
        /// </summary>
        private bool GetTactilShowInputProduct()
        {
            return !IsTactilMode() || GetTactilBool("ShowInputProduct", true);
        }

        /// <summary>
        /// Computes one card's pixel size from the products panel's width and the configured cards
        /// per row, and returns a matching text scale through uiScale.
        /// </summary>
        private Size GetDynamicProductCardSize(bool isBarcodeSpotlightCard, out decimal uiScale)
        {
            int cardsPerRow = GetTactilCardsPerRow();
            if (cardsPerRow < 1) cardsPerRow = 1;
            if (cardsPerRow > 4) cardsPerRow = 4;

            // A spotlight card takes the whole row, so it is sized as a one-per-row card with a
            // wider margin.
            int visibleCardsPerRow = isBarcodeSpotlightCard ? 1 : cardsPerRow;
            int panelWidth = panelProducts != null ? panelProducts.ClientSize.Width : 800;
            int panelPadH = panelProducts != null ? panelProducts.Padding.Horizontal : 0;
            // When the panel doesn't exist yet, 800 px is assumed, and the width never drops below
            // 200. Example: width 800, no padding, 4 per row gives (800-16)/4 = 196 px per card.
            int availableWidth = Math.Max(200, panelWidth - panelPadH);
            int defaultHorizontalMargin = 4;
            int horizontalMargin = isBarcodeSpotlightCard ? 12 : defaultHorizontalMargin;
            int dynamicWidth = (availableWidth - (visibleCardsPerRow * horizontalMargin)) / visibleCardsPerRow;

            uiScale = 1M;
            int dynamicHeight;
            // Height and scale are picked from fixed values per row count. A spotlight card starts
            // from the one-per-row case (100 px, 1.35) and is doubled below to 200 px and 1.62.
            if (visibleCardsPerRow >= 4)
            {
                uiScale = 1.0M;
                dynamicHeight = 72;
            }
            else if (visibleCardsPerRow == 3)
            {
                uiScale = 1.08M;
                dynamicHeight = 92;
            }
            else if (visibleCardsPerRow == 2)
            {
                uiScale = 1.2M;
                dynamicHeight = 128;
            }
            else
            {
                uiScale = 1.35M;
                dynamicHeight = 100;
            }

            if (isBarcodeSpotlightCard)
            {
                dynamicHeight = dynamicHeight * 2;
                uiScale = uiScale * 1.2M;
            }

            return new Size(dynamicWidth, dynamicHeight);
        }

        /// <summary>
        /// Returns how many cards fit on one page: rows that fit vertically times cards per row,
        /// and never less than one full row.
        /// </summary>
        private int CalculateTactilProductsPerPage()
        {
            int cardsPerRow = GetTactilCardsPerRow();
            if (cardsPerRow < 1) cardsPerRow = 1;
            if (cardsPerRow > 4) cardsPerRow = 4;

            decimal dummyScale;
            Size cardSize = GetDynamicProductCardSize(false, out dummyScale);
            int panelHeight = panelProducts != null ? panelProducts.ClientSize.Height : 0;
            int panelPadV = panelProducts != null ? panelProducts.Padding.Vertical : 0;
            // Each row takes the card height plus 4 px of margin. Example: panel height 400 and
            // card height 72 give 400/76 = 5 rows, so 5×4 = 20 cards.
            int availableHeight = Math.Max(cardSize.Height, panelHeight - panelPadV);
            int rowHeight = Math.Max(1, cardSize.Height + 4);
            int rowsPerPage = Math.Max(1, availableHeight / rowHeight);

            // A panel with no height (for example one not yet laid out) still yields one row.
            return Math.Max(cardsPerRow, rowsPerPage * cardsPerRow);
        }

        /// <summary>
        /// Keeps panelProductPager hidden whichever mode is passed. Paging is done by the pager
        /// card that LoadProducts adds to the grid itself.
        /// </summary>
        private void UpdateProductPagerUi(bool barcodeSpotlight)
        {
            try
            {
                if (panelProductPager != null) panelProductPager.Visible = false;
            }
            catch { }
        }

        /// <summary>
        /// Builds a blank, disabled panel the size of a normal card. LoadProducts uses it to fill a
        /// short last page so the pager card always lands in the same final slot.
        /// </summary>
        private Control BuildProductPagerPlaceholder()
        {
            decimal pagerScale;
            Size pagerSize = GetDynamicProductCardSize(false, out pagerScale);

            return new Panel
            {
                Width = pagerSize.Width,
                Height = pagerSize.Height,
                Margin = new Padding(2),
                BackColor = _whiteColor,
                BorderStyle = BorderStyle.None,
                Enabled = false
            };
        }

        /// <summary>
        /// Builds the in-grid pager card: previous button, "page / total" label and next button.
        /// Its state is taken from _productPageIndex and _productTotalPages when it is built, and
        /// the whole grid is rebuilt on every page change.
        /// </summary>
        private Control BuildProductPagerCard()
        {
            decimal pagerScale;
            Size pagerSize = GetDynamicProductCardSize(false, out pagerScale);

            Panel pagerCard = new Panel
            {
                Width = pagerSize.Width,
                Height = pagerSize.Height,
                Margin = new Padding(2),
                BackColor = _whiteColor,
                BorderStyle = BorderStyle.None
            };

            TableLayoutPanel inner = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = _whiteColor,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            // Splits the card 30/40/30 so the arrows sit on either side of a wider centre label.
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            pagerCard.Controls.Add(inner);

            // The previous arrow is enabled and coloured only when a page before this one exists;
            // otherwise it is greyed, and its hover colours are set so it doesn't react.
            Button btnPrev = new Button
            {
                Text = "‹",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 18F, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                BackColor = _productPageIndex > 0 ? _primaryColor : _whiteColor,
                ForeColor = _productPageIndex > 0 ? _whiteColor : Color.FromArgb(175, 175, 180),
                Cursor = _productPageIndex > 0 ? Cursors.Hand : Cursors.Default,
                TabStop = false,
                Enabled = _productPageIndex > 0
            };
            btnPrev.FlatAppearance.BorderSize = 0;
            btnPrev.FlatAppearance.MouseOverBackColor = _productPageIndex > 0 ? _primaryColor : _whiteColor;
            btnPrev.FlatAppearance.MouseDownBackColor = _productPageIndex > 0 ? _primaryColor : _whiteColor;
            // The guards repeat the enabled check and also ignore clicks while a spotlight is
            // shown, because LoadProducts would then reload the single product and not a page.
            btnPrev.Click += new EventHandler(delegate (object s, EventArgs e)
            {
                if (_barcodeSpotlightMode) return;
                if (_productPageIndex <= 0) return;
                _productPageIndex--;
                LoadProducts();
            });
            inner.Controls.Add(btnPrev, 0, 0);

            // Shows a 1-based page number. For example, index 1 of 2 pages reads "2 / 2".
            Label lblInfo = new Label
            {
                Text = (_productPageIndex + 1).ToString() + " / " + _productTotalPages.ToString(),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = _darkColor,
                BackColor = Color.Transparent
            };
            inner.Controls.Add(lblInfo, 1, 0);

            // The next arrow is enabled only while the index is below the last page
            // (_productTotalPages - 1).
            Button btnNext = new Button
            {
                Text = "›",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 18F, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                BackColor = _productPageIndex < _productTotalPages - 1 ? _primaryColor : _whiteColor,
                ForeColor = _productPageIndex < _productTotalPages - 1 ? _whiteColor : Color.FromArgb(175, 175, 180),
                Cursor = _productPageIndex < _productTotalPages - 1 ? Cursors.Hand : Cursors.Default,
                TabStop = false,
                Enabled = _productPageIndex < _productTotalPages - 1
            };
            btnNext.FlatAppearance.BorderSize = 0;
            btnNext.FlatAppearance.MouseOverBackColor = _productPageIndex < _productTotalPages - 1 ? _primaryColor : _whiteColor;
            btnNext.FlatAppearance.MouseDownBackColor = _productPageIndex < _productTotalPages - 1 ? _primaryColor : _whiteColor;
            btnNext.Click += new EventHandler(delegate (object s, EventArgs e)
            {
                if (_barcodeSpotlightMode) return;
                if (_productPageIndex >= _productTotalPages - 1) return;
                _productPageIndex++;
                LoadProducts();
            });
            inner.Controls.Add(btnNext, 2, 0);

            return pagerCard;
        }

        /// <summary>
        /// Rebuilds panelProducts. It clears the old cards, queries either the spotlight product or
        /// the current category page, adds one card per row, and in paged mode pads with
        /// placeholders before appending the pager card. Errors are shown in a message box, and
        /// layout and the loading flag are always restored in finally.
        /// </summary>
        private void LoadProducts()
        {
            if (panelProducts == null || panelProducts.IsDisposed) return;

            // _isLoadingProducts stays true for the whole rebuild and is cleared only in finally.
            // SuspendLayout keeps the panel from re-laying out after each card is added.
            _isLoadingProducts = true;
            panelProducts.SuspendLayout();
            // The cards are copied out before Clear so they can still be disposed after they leave
            // the panel.
            Control[] oldCards = panelProducts.Controls.Cast<Control>().ToArray();
            panelProducts.Controls.Clear();
            // The old cards are disposed, deferred so a pager button that started this reload
            // is not disposed inside its own Click.
            if (IsHandleCreated)
                BeginInvoke(new Action(() => { foreach (Control old in oldCards) old.Dispose(); }));
            else
                foreach (Control old in oldCards) old.Dispose();

            try
            {
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // Runs on the open connection before both queries, which read the UserCode
                    // column.
                    EnsureUserCodeStorageColumns(conn, null);

                    SqlCommand cmd;
                    int pageCardCount = 0;
                    bool showPager = false;

                    // Spotlight mode needs a positive product id. It queries that one product and
                    // leaves pageCardCount at 0 and showPager false, so no placeholders or pager
                    // card are added. A discontinued product gives an empty grid.
                    if (_barcodeSpotlightMode && _barcodeSpotlightProductId > 0)
                    {
                        UpdateProductPagerUi(true);
                        cmd = new SqlCommand(@"
                SELECT TOP 1 ProductID, BarCode, ProductName, UnitPrice, Image, Tax, HomeShow, UserCode
                FROM articulo
                WHERE ProductID = @pid
                  AND Discontinued = 0", conn);
                        cmd.Parameters.AddWithValue("@pid", _barcodeSpotlightProductId);
                    }
                    else
                    {
                        // Paging works in three steps: count the category's visible products, cap
                        // the count at the configured maximum, and reserve one slot on each page
                        // for the pager card when paging is needed.
                        int configuredDisplayCount = GetTactilCategoryProductCount();

                        // The page size is recomputed on every load, so it follows changes to the
                        // panel's size or the cards-per-row setting.
                        _productPageSize = CalculateTactilProductsPerPage();

                        if (_productPageSize <= 0) _productPageSize = GetTactilCardsPerRow();

                        int totalHomeShowCount = 0;
                        // Counts only products in this category that are not discontinued and have
                        // HomeShow = 1, the same filter the page query uses.
                        using (SqlCommand cmdCount = new SqlCommand(@"
                SELECT COUNT(1)
                FROM articulo
                WHERE CategoryID = @cid
                  AND Discontinued = 0
                  AND HomeShow = 1", conn))
                        {
                            cmdCount.Parameters.AddWithValue("@cid", _currentCategoryId);
                            object oCount = cmdCount.ExecuteScalar();
                            if (oCount != null && oCount != DBNull.Value) totalHomeShowCount = Convert.ToInt32(oCount);
                        }

                        // Example: 30 visible products with a configured maximum of 50 gives 30 to
                        // show.
                        int maxDisplayCount = Math.Min(totalHomeShowCount, configuredDisplayCount);

                        int pageSize = _productPageSize;
                        if (pageSize <= 0) pageSize = GetTactilCardsPerRow();
                        pageCardCount = pageSize;
                        // Paging is needed only when more products exist than fit on one page.
                        // With 20 slots and exactly 20 products, all 20 show with no pager.
                        showPager = maxDisplayCount > pageSize;

                        // With a pager, one slot goes to the pager card. For example, 20 slots
                        // hold 19 products per page, and 30 products then give ceil(30/19) = 2
                        // pages.
                        if (showPager)
                            _productPageSize = Math.Max(1, pageSize - 1);
                        else
                            _productPageSize = Math.Max(1, pageSize);

                        // Always at least one page, even for an empty category.
                        _productTotalPages = Math.Max(1, (int)Math.Ceiling(maxDisplayCount / (double)_productPageSize));

                        // The index is clamped because the product count or page size may have
                        // shrunk since the last load. On page 2 of the example, the offset is 19
                        // and the fetch is min(19, 11) = 11.
                        if (_productPageIndex < 0) _productPageIndex = 0;
                        if (_productPageIndex > (_productTotalPages - 1)) _productPageIndex = _productTotalPages - 1;

                        int displayedOffset = _productPageIndex * _productPageSize;
                        int remaining = Math.Max(0, maxDisplayCount - displayedOffset);
                        int displayedFetchCount = Math.Max(0, Math.Min(_productPageSize, remaining));

                        // When no rows remain (for example an empty category), the fetch count
                        // falls back to the page size so FETCH NEXT gets a positive value. The
                        // query then simply returns no rows.
                        if (displayedFetchCount <= 0) displayedFetchCount = _productPageSize;

                        UpdateProductPagerUi(false);

                        // The inner TOP keeps the first products by name up to the configured
                        // count. The outer ORDER BY with OFFSET/FETCH then takes the current page
                        // from that list.
                        cmd = new SqlCommand(@"
                SELECT ProductID, BarCode, ProductName, UnitPrice, Image, Tax, HomeShow, UserCode
                FROM
                (
                    SELECT TOP (@maxDisplayCount) ProductID, BarCode, ProductName, UnitPrice, Image, Tax, HomeShow, UserCode
                    FROM articulo
                    WHERE CategoryID = @cid
                      AND Discontinued = 0
                      AND HomeShow = 1
                    ORDER BY ProductName
                ) AS T
                ORDER BY ProductName
                OFFSET @offset ROWS FETCH NEXT @fetchCount ROWS ONLY", conn);
                        cmd.Parameters.AddWithValue("@cid", _currentCategoryId);
                        // The inner TOP gets the configured count. The page arithmetic above uses
                        // the smaller of that count and the counted total.
                        cmd.Parameters.AddWithValue("@maxDisplayCount", configuredDisplayCount);
                        cmd.Parameters.AddWithValue("@offset", displayedOffset);
                        cmd.Parameters.AddWithValue("@fetchCount", displayedFetchCount);
                    }

                    int addedCount = 0;
                    using (SqlDataReader reader = cmd.ExecuteReader())
                        while (reader.Read())
                        {
                            // Columns read by position (0, 2, 3, 5) depend on the SELECT order
                            // above. GetString and GetDecimal throw on a NULL name, price or tax,
                            // which ends the loop and goes to the error message with only the
                            // cards added so far.
                            int id = reader.GetInt32(0);
                            string barcode = reader["BarCode"].ToString();
                            string userCode = reader["UserCode"] == DBNull.Value ? "" : Convert.ToString(reader["UserCode"]);
                            string name = reader.GetString(2);
                            decimal price = reader.GetDecimal(3);
                            byte[] img = reader["Image"] as byte[];
                            decimal tax = reader.GetDecimal(5);

                            panelProducts.Controls.Add(BuildProductButton(id, barcode, name, price, img, tax, userCode));
                            addedCount++;
                        }

                    // Padding example: on page 2 with 20 slots and 11 products, fill is 19, so 8
                    // placeholders are added and then the pager card as the 20th control.
                    if (!_barcodeSpotlightMode && showPager && _productTotalPages > 1)
                    {
                        for (int fill = Math.Max(0, pageCardCount - 1); addedCount < fill; addedCount++)
                            panelProducts.Controls.Add(BuildProductPagerPlaceholder());

                        panelProducts.Controls.Add(BuildProductPagerCard());
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("main_078", "加载商品失败") + ex.Message);
            }
            finally
            {
                // Stores the client size the cards were just laid out for; a failure reading it is
                // ignored so layout is still resumed.
                try
                {
                    _lastProductPanelClientWidth = panelProducts.ClientSize.Width;
                    _lastProductPanelClientHeight = panelProducts.ClientSize.Height;
                }
                catch { }
                panelProducts.ResumeLayout(true);
                _isLoadingProducts = false;
            }

            txtBarcodeInput.Focus();
        }

        /// <summary>
        /// Switches the grid to show a single scanned product and highlights its category button,
        /// unless touch mode has the input-product display turned off. In that case the spotlight
        /// is cleared and the grid is left as it is.
        /// </summary>
        private void ActivateBarcodeSpotlight(int productId, int categoryId)
        {
            if (!GetTactilShowInputProduct())
            {
                _barcodeSpotlightMode = false;
                _barcodeSpotlightProductId = 0;
                return;
            }

            _barcodeSpotlightMode = true;
            _barcodeSpotlightProductId = productId;
            _currentCategoryId = categoryId;

            if (categoryTable != null)
            {
                foreach (Control c in categoryTable.Controls)
                {
                    Button b = c as Button;
                    if (b == null) continue;

                    bool isTarget = false;
                    // Convert and catch are used here instead of a cast, so a button whose Tag
                    // isn't numeric simply counts as not the target.
                    try { isTarget = Convert.ToInt32(b.Tag) == categoryId; } catch { }

                    if (isTarget)
                    {
                        b.BackColor = Color.FromArgb(0, 122, 255);
                        b.ForeColor = Color.White;
                        b.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 122, 255);
                        b.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 122, 255);
                    }
                    else
                    {
                        b.BackColor = Color.FromArgb(245, 245, 247);
                        b.ForeColor = _darkColor;
                        b.FlatAppearance.MouseOverBackColor = Color.FromArgb(245, 245, 247);
                        b.FlatAppearance.MouseDownBackColor = Color.FromArgb(245, 245, 247);
                    }
                }
            }

            LoadProducts();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.I))
            {
                try { ShowCheckoutPrintDefaultDialog(); } catch { }
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Opens the sales list as a modal dialog by finding its type by name and choosing a
        /// constructor by parameter types. It tries (string, int, string, string) first, then
        /// (string, int), then (string), then none, and passes the values that match.
        /// </summary>
        internal static void OpenSalesList(IWin32Window owner, string _connStr, int _userId, string _fullName, string _role)
        {
            try
            {
                // A namespace-qualified name without an assembly is looked up only in the calling
                // assembly and the core library, so the form must live in this assembly.
                Type t = Type.GetType("DraveLio.FormSalesList");
                if (t == null)
                {
                    MessageBox.Show(Lang.TMulti("main_079", "未找到订单列表页面：FormSalesList"), Lang.TMulti("main_002", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Form f = null;
                var ctors = t.GetConstructors();

                // Parameter types must match exactly. A constructor with the same count but other
                // types is skipped and the next shorter form is tried.
                var c4 = ctors.FirstOrDefault(c =>
                {
                    var ps = c.GetParameters();
                    return ps.Length == 4 &&
                           ps[0].ParameterType == typeof(string) &&
                           ps[1].ParameterType == typeof(int) &&
                           ps[2].ParameterType == typeof(string) &&
                           ps[3].ParameterType == typeof(string);
                });
                if (c4 != null)
                {
                    f = (Form)c4.Invoke(new object[] { _connStr, _userId, _fullName, _role });
                }

                if (f == null)
                {
                    var c2 = ctors.FirstOrDefault(c =>
                    {
                        var ps = c.GetParameters();
                        return ps.Length == 2 &&
                               ps[0].ParameterType == typeof(string) &&
                               ps[1].ParameterType == typeof(int);
                    });
                    if (c2 != null)
                    {
                        f = (Form)c2.Invoke(new object[] { _connStr, _userId });
                    }
                }

                if (f == null)
                {
                    var c1 = ctors.FirstOrDefault(c =>
                    {
                        var ps = c.GetParameters();
                        return ps.Length == 1 && ps[0].ParameterType == typeof(string);
                    });
                    if (c1 != null)
                    {
                        f = (Form)c1.Invoke(new object[] { _connStr });
                    }
                }

                if (f == null)
                {
                    var c0 = ctors.FirstOrDefault(c => c.GetParameters().Length == 0);
                    if (c0 != null)
                    {
                        f = (Form)c0.Invoke((object[])null);
                    }
                }

                // Reached when no constructor matched; the user is informed and nothing opens.
                // Exceptions thrown inside the chosen constructor end up in the catch below.
                if (f == null)
                {
                    MessageBox.Show(Lang.TMulti("main_080", "FormSalesList 构造函数不匹配，无法打开。"), Lang.TMulti("main_002", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                f.StartPosition = FormStartPosition.CenterParent;
                f.ShowDialog(owner);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("main_081", "打开订单列表失败：") + ex.Message, Lang.TMulti("main_004", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Attaches Product_Click to a control and, recursively, to all its children, so clicking a
        /// card's picture or labels works like clicking the card.
        /// </summary>
        private void BindProductClick(Control ctrl)
        {
            if (ctrl == null) return;

            // Removing the handler first means a control bound twice still raises Product_Click
            // only once per click.
            ctrl.Click -= Product_Click;
            ctrl.Click += Product_Click;
            ctrl.Cursor = Cursors.Hand;

            foreach (Control child in ctrl.Controls)
                BindProductClick(child);
        }

        /// <summary>
        /// Reads the stock from dbo.Inventario on its own connection. It returns 0 for a
        /// non-positive id, a missing row, a NULL value or any database error, so 0 also covers
        /// those failures.
        /// </summary>
        private decimal GetProductStockFromInventario(int productId)
        {
            if (productId <= 0) return 0M;

            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 ISNULL(UnitsInStock, 0) FROM dbo.Inventario WHERE ProductID = @ProductID", conn))
                {
                    conn.Open();
                    cmd.Parameters.AddWithValue("@ProductID", productId);
                    object v = cmd.ExecuteScalar();
                    if (v == null || v == DBNull.Value) return 0M;
                    return Convert.ToDecimal(v);
                }
            }
            catch
            {
                return 0M;
            }
        }

        /// <summary>
        /// Uses up to three decimals and the invariant culture, for example 12.5 → "12.5", 3 → "3",
        /// 1.23456 → "1.235".
        /// </summary>
        private string FormatStockForDisplay(decimal stock)
        {
            try
            {
                return stock.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return "0";
            }
        }

        /// <summary>
        /// Builds a large, row-wide card for one product with picture, name, barcode, current stock
        /// and price. Its size comes from GetDynamicProductCardSize in spotlight mode, and its
        /// child controls are placed at fixed pixel positions.
        /// </summary>
        private Panel BuildBarcodeSpotlightCard(int id, string barcode, string name, decimal price, byte[] imgBytes, decimal tax, string userCode = "")
        {
            decimal spotlightScale;
            Size spotlightSize = GetDynamicProductCardSize(true, out spotlightScale);
            int w = spotlightSize.Width;
            int h = spotlightSize.Height;

            Panel card = new Panel
            {
                Width = w,
                Height = h,
                Margin = new Padding(6),
                BackColor = Color.FromArgb(245, 245, 247),
                Cursor = Cursors.Hand,
                BorderStyle = BorderStyle.None
            };

            PictureBox pic = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                BorderStyle = BorderStyle.None
            };
            // Images that are empty or can't be decoded leave the picture box blank instead of
            // failing the card.
            if (imgBytes != null && imgBytes.Length > 0)
            {
                try { using (MemoryStream ms = new MemoryStream(imgBytes)) pic.Image = Image.FromStream(ms); } catch { }
            }
            card.Controls.Add(pic);

            Label lblName = new Label
            {
                Text = name,
                ForeColor = Color.FromArgb(50, 50, 50),
                TextAlign = ContentAlignment.TopLeft,
                AutoEllipsis = false
            };
            card.Controls.Add(lblName);

            Label lblBarcode = new Label
            {
                Text = barcode,
                ForeColor = Color.FromArgb(130, 130, 130),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = false
            };
            card.Controls.Add(lblBarcode);

            // Stock is queried once when the card is built and isn't refreshed afterwards.
            Label lblStock = new Label
            {
                Text = "Stock: " + FormatStockForDisplay(GetProductStockFromInventario(id)),
                ForeColor = Color.FromArgb(90, 90, 90),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                BackColor = Color.Transparent
            };
            card.Controls.Add(lblStock);

            Label lblPrice = new Label
            {
                Text = price.ToString("0.00"),
                ForeColor = Color.FromArgb(255, 149, 0),
                TextAlign = ContentAlignment.MiddleRight
            };
            card.Controls.Add(lblPrice);

            // Text starts after the 160 px icon, at 20+160+28 = 208. On a 788 px card the text
            // width is 788-208-20 = 560, and it never drops below 220.
            int iconSize = 160;
            int iconLeft = 20;
            int iconTop = 18;
            pic.Location = new Point(iconLeft, iconTop);
            pic.Size = new Size(iconSize, iconSize);

            const int iconTextGap = 28;
            const int rightMargin = 20;
            const int priceWidth = 170;

            int textLeft = iconLeft + iconSize + iconTextGap;
            int textWidth = Math.Max(220, w - textLeft - rightMargin);

            lblName.Location = new Point(textLeft, 18);
            lblName.Size = new Size(textWidth, 98);
            lblName.Font = new Font("Segoe UI", 24, FontStyle.Bold);

            lblBarcode.Location = new Point(textLeft, 118);
            lblBarcode.Size = new Size(textWidth, 32);
            lblBarcode.Font = new Font("Segoe UI", 20);

            // Stock and price are anchored to the bottom of the card. With h = 200, the stock sits
            // at y = 158 and is max(160, 560-180) = 380 px wide, and the price box starts at x =
            // 788-170-20 = 598, y = 135.
            lblStock.Location = new Point(textLeft, h - 42);
            lblStock.Size = new Size(Math.Max(160, textWidth - priceWidth - 10), 28);
            lblStock.Font = new Font("Segoe UI", 14, FontStyle.Bold);

            lblPrice.Location = new Point(w - priceWidth - rightMargin, h - 65);
            lblPrice.Size = new Size(priceWidth, 48);
            lblPrice.Font = new Font("Segoe UI", 30, FontStyle.Bold);

            // The Tag tuple carries id, barcode, name, price, tax and user code in that order,
            // with a null user code stored as an empty string.
            card.Tag = new Tuple<int, string, string, decimal, decimal, string>(id, barcode, name, price, tax, userCode ?? "");

            BindProductClick(card);

            return card;
        }

    }
}
