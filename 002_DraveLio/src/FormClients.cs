/*
 * Client list dialog with two modes fixed at construction. In select mode it lists only active
 * clients and returns the chosen row through SelectedClientId and SelectedClientName with
 * DialogResult.OK. In manage mode a double-click opens the editor, and the paste-import and
 * balance tools are shown. LoadData runs one filtered query per search, per F5 and after each
 * child dialog that returns OK, and every rebind fires ConfigureGridColumns. Shortcuts and buttons
 * share the same handlers, so the permission checks inside them cover both.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// 客户列表：选择模式下双击/“选择”返回所选客户（收银界面用），否则为客户管理
    /// </summary>
    public class FormClients : Form
    {
        private readonly string _connStr;
        /// <summary>
        /// Decides the title, which buttons show, what double-click and Enter do, and whether
        /// inactive clients are listed.
        /// </summary>
        private readonly bool _selectMode;

        private readonly Color _bgColor = Color.FromArgb(242, 242, 247);
        private readonly Color _cardColor = Color.White;
        private readonly Color _primaryColor = Color.FromArgb(0, 122, 255);
        private readonly Color _borderColor = Color.FromArgb(220, 220, 225);
        private readonly Color _selectionColor = Color.FromArgb(220, 237, 255);

        private TextBox txtSearch;
        private Button btnSearch;
        private Button btnSelect;
        private Button btnNew;
        private Button btnEdit;
        private Button btnPasteImport;
        private Button btnBalance;
        private Button btnClose;
        private DataGridView dgv;

        /// <summary>选中的客户（DialogResult.OK 时有效）</summary>
        public int SelectedClientId { get; private set; }
        /// <summary>
        /// Filled together with SelectedClientId from the NombreES cell of the selected row.
        /// </summary>
        public string SelectedClientName { get; private set; }

        public FormClients(string connStr, bool selectMode)
        {
            _connStr = connStr;
            _selectMode = selectMode;
            // BuildUI must run before LoadData, which reads txtSearch and binds dgv; data is
            // loaded in the constructor, before the form is shown.
            BuildUI();
            this.Icon = new Icon(new MemoryStream(DraveLio.Properties.Resources.logo));

            this.Shown += (s, e) => { txtSearch.Focus(); };
            // With KeyPreview the form's KeyDown sees keys before the focused control, so Esc and
            // the F keys work from the search box and the grid alike. Enter is not handled here
            // and passes on to the control handlers.
            this.KeyPreview = true;
            this.KeyDown += FormClients_KeyDown;

            LoadData();
        }

        private void FormClients_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Escape:
                    this.Close();
                    e.Handled = true;
                    break;
                case Keys.F2:
                    BtnNew_Click(sender, EventArgs.Empty);
                    e.Handled = true;
                    break;
                case Keys.F7:
                    BtnEdit_Click(sender, EventArgs.Empty);
                    e.Handled = true;
                    break;
                case Keys.F5:
                    LoadData();
                    e.Handled = true;
                    break;
            }
        }

        private Button CreateToolButton(string text)
        {
            Button b = new Button
            {
                Text = text,
                Width = 110,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = _primaryColor,
                Margin = new Padding(4, 0, 0, 0)
            };
            b.FlatAppearance.BorderColor = _borderColor;
            return b;
        }

        private void BuildUI()
        {
            this.Text = _selectMode ? Lang.TMulti("clients.title_select", "选择客户") : Lang.TMulti("clients.title", "客户管理");
            this.StartPosition = FormStartPosition.CenterParent;
            this.Size = new Size(1100, 650);
            this.MinimizeBox = false;
            this.Font = new Font("Microsoft YaHei", 9F);
            this.BackColor = _bgColor;

            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                BackgroundColor = _cardColor,
                BorderStyle = BorderStyle.None,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            dgv.RowTemplate.Height = 30;
            dgv.DefaultCellStyle.SelectionBackColor = _selectionColor;
            dgv.DefaultCellStyle.SelectionForeColor = Color.FromArgb(28, 28, 30);
            // Handling DataError with ThrowException false keeps bad cell values from raising an
            // error.
            dgv.DataError += (s, e) => { e.ThrowException = false; };
            // 列在绑定完成后才生成
            dgv.DataBindingComplete += (s, e) => ConfigureGridColumns();
            dgv.CellDoubleClick += (s, e) =>
            {
                // Double-clicks on the header row give RowIndex -1 and are ignored.
                if (e.RowIndex < 0) return;
                if (_selectMode) BtnSelect_Click(s, EventArgs.Empty);
                else BtnEdit_Click(s, EventArgs.Empty);
            };
            dgv.KeyDown += (s, e) =>
            {
                if (_selectMode && e.KeyCode == Keys.Return)
                {
                    BtnSelect_Click(s, EventArgs.Empty);
                    e.Handled = true;
                }
            };

            FlowLayoutPanel top = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 56,
                BackColor = _cardColor,
                Padding = new Padding(12, 12, 12, 8),
                WrapContents = false
            };

            Label lblSearch = new Label
            {
                Text = Lang.TMulti("clients.search_label", "名称/NIF/电话/会员卡："),
                AutoSize = true,
                Margin = new Padding(0, 6, 4, 0)
            };
            txtSearch = new TextBox { Width = 200, Margin = new Padding(0, 3, 8, 0) };
            txtSearch.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    LoadData();
                    e.Handled = true;
                    // SuppressKeyPress also drops the KeyPress that follows, so the TextBox gets
                    // no Enter character after the search runs.
                    e.SuppressKeyPress = true;
                }
            };

            btnSearch = CreateToolButton(Lang.TMulti("clients.btn_search", "查询 (Enter)"));
            btnSearch.Click += (s, e) => { LoadData(); };
            btnSelect = CreateToolButton(Lang.TMulti("clients.btn_select", "选择"));
            btnSelect.Click += BtnSelect_Click;
            btnSelect.Visible = _selectMode;
            btnNew = CreateToolButton(Lang.TMulti("clients.btn_new", "新增 (F2)"));
            btnNew.Click += BtnNew_Click;
            btnEdit = CreateToolButton(Lang.TMulti("clients.btn_edit", "编辑 (F7)"));
            btnEdit.Click += BtnEdit_Click;
            btnPasteImport = CreateToolButton(Lang.TMulti("clients.btn_paste_import", "批量录入"));
            btnPasteImport.Click += (s, e) => OpenAndReload(new FormClientPasteImport(_connStr));
            btnBalance = CreateToolButton(Lang.TMulti("clients.btn_balance", "余额统计"));
            btnBalance.Click += (s, e) => OpenAndReload(new FormClientBalanceStats(_connStr));
            btnClose = CreateToolButton(Lang.TMulti("clients.btn_close", "关闭 (Esc)"));
            btnClose.Click += (s, e) => { this.Close(); };

            // 选择模式下只有有“客户编辑”权限才能新增/编辑
            bool canEdit = !_selectMode || CurrentUser.Perm_ClientEdit;
            // Example: in manage mode canEdit is true whatever the permission. In select mode, a
            // user without Perm_ClientEdit sees New and Edit disabled, and F2 and F7 do nothing.
            btnNew.Enabled = canEdit;
            btnEdit.Enabled = canEdit;
            // Import and balance exist only in manage mode, so their child dialogs never open
            // while selecting.
            btnPasteImport.Visible = !_selectMode;
            btnBalance.Visible = !_selectMode;

            top.Controls.AddRange(new Control[] { lblSearch, txtSearch, btnSearch, btnSelect, btnNew, btnEdit, btnPasteImport, btnBalance, btnClose });

            // The Fill grid is added before the top bar, so the bar is docked first and the grid
            // takes the remaining space.
            this.Controls.Add(dgv);
            this.Controls.Add(top);
        }

        private void LoadData()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // An empty search returns every row; otherwise it matches a substring of name,
                    // NIF, phone or card. Because the text goes into LIKE, any % or _ the user
                    // types acts as a wildcard. ISNULL(IsActive, 1) counts a NULL flag as active
                    // in select mode.
                    string sql = @"
SELECT ClientID, NombreES, CIF, Telefono, Email, Poblacion, TarjetaSocioID, Descuento, Puntos, IsActive
FROM Clients
WHERE (@q = ''
       OR NombreES LIKE '%' + @q + '%'
       OR CIF LIKE '%' + @q + '%'
       OR Telefono LIKE '%' + @q + '%'
       OR TarjetaSocioID LIKE '%' + @q + '%')
  AND (@onlyActive = 0 OR ISNULL(IsActive, 1) = 1)
ORDER BY ClientID ASC;";
                    SqlCommand cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@q", txtSearch.Text.Trim());
                    // 选择客户时只列出启用的客户
                    cmd.Parameters.AddWithValue("@onlyActive", _selectMode ? 1 : 0);

                    DataTable dt = new DataTable();
                    new SqlDataAdapter(cmd).Fill(dt);
                    dgv.DataSource = dt;
                }
            }
            catch (Exception ex)
            {
                // On failure a message is shown and the grid keeps its previous rows.
                MessageBox.Show(string.Format(Lang.TMulti("clients.load_fail", "加载客户失败：\n{0}"), ex.Message), Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// FillWeight is relative under Fill sizing: the name column at 200 gets four times the
        /// width of the ID column at 50.
        /// </summary>
        private void ConfigureGridColumns()
        {
            SetHeader("ClientID", Lang.TMulti("clients.col_id", "ID"), 50);
            SetHeader("NombreES", Lang.TMulti("clients.col_name", "名称"), 200);
            SetHeader("CIF", Lang.TMulti("clients.col_cif", "NIF/CIF"), 100);
            SetHeader("Telefono", Lang.TMulti("clients.col_phone", "电话"), 100);
            SetHeader("Email", Lang.TMulti("clients.col_email", "邮箱"), 150);
            SetHeader("Poblacion", Lang.TMulti("clients.col_city", "城市"), 100);
            SetHeader("TarjetaSocioID", Lang.TMulti("clients.col_card", "会员卡"), 100);
            SetHeader("Descuento", Lang.TMulti("clients.col_discount", "折扣%"), 60);
            SetHeader("Puntos", Lang.TMulti("clients.col_points", "积分"), 60);
            SetHeader("IsActive", Lang.TMulti("clients.col_active", "启用"), 50);
        }

        private void SetHeader(string col, string text, int weight)
        {
            // Columns missing from the result are skipped, so a changed query cannot throw here.
            if (!dgv.Columns.Contains(col)) return;
            dgv.Columns[col].HeaderText = text;
            dgv.Columns[col].FillWeight = weight;
        }

        private int? GetCurrentClientId()
        {
            // Returns null when no row is current, when no ClientID column exists (nothing bound
            // yet) or when the cell is DBNull.
            if (dgv.CurrentRow == null || !dgv.Columns.Contains("ClientID")) return null;
            object val = dgv.CurrentRow.Cells["ClientID"].Value;
            if (val == null || val == DBNull.Value) return null;
            return Convert.ToInt32(val);
        }

        private void BtnSelect_Click(object sender, EventArgs e)
        {
            int? id = GetCurrentClientId();
            if (!id.HasValue)
            {
                MessageBox.Show(Lang.TMulti("clients.select_first", "请先选择客户。"), Lang.TMulti("common.info", "提示"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Both properties are set before DialogResult closes the modal dialog; the caller
            // reads them after ShowDialog returns OK.
            SelectedClientId = id.Value;
            SelectedClientName = Convert.ToString(dgv.CurrentRow.Cells["NombreES"].Value);
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void BtnNew_Click(object sender, EventArgs e)
        {
            // F2 and F7 call this and BtnEdit_Click directly from the form's KeyDown, so this
            // Enabled test is what enforces the edit permission for shortcuts.
            if (!btnNew.Enabled) return;
            OpenAndReload(new FormClientEdit(_connStr, null));
        }

        private void BtnEdit_Click(object sender, EventArgs e)
        {
            if (!btnEdit.Enabled) return;
            int? id = GetCurrentClientId();
            if (!id.HasValue)
            {
                MessageBox.Show(Lang.TMulti("clients.select_first", "请先选择客户。"), Lang.TMulti("common.info", "提示"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            OpenAndReload(new FormClientEdit(_connStr, id.Value));
        }

        private void OpenAndReload(Form dlg)
        {
            // The child dialog is disposed once closed. The list reloads only when it returns OK,
            // reusing the current search text as the filter.
            using (dlg)
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    LoadData();
                }
            }
        }
    }
}
