/*
 * Provides an administrator dialog that wipes chosen groups of business tables from a SQL Server
 * database. The user ticks entries in a checklist, types the confirmation code and accepts a final
 * Yes/No prompt. Only then does the click handler open a connection, start one transaction and
 * call ExecuteInitialization once for each ticked entry, passing that entry's list index.
 * ExecuteInitialization maps the index to a fixed sequence of DELETE, identity reseed and
 * default-row INSERT statements. Either everything commits together, or any failure rolls all of
 * it back and leaves the dialog open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Data.SqlClient;

namespace DraveLio
{
    /// <summary>
    /// 系統初始化 -- 顯示表選單讓 Admin 確認後清空數據，但需要輸入確認碼 1688
    /// </summary>
    public class FormInitialize : Form
    {
        /// <summary>
        /// Connection string supplied by the caller. A new SqlConnection is built from it on each
        /// initialize click, so the form keeps no connection open between clicks.
        /// </summary>
        private readonly string _connStr;
        /// <summary>
        /// Item positions 0 through 9 are the option indexes passed to ExecuteInitialization, so
        /// the order in which items are added must match the switch cases.
        /// </summary>
        private CheckedListBox chkListTables;
        private Button btnSelectAll, btnUnselectAll;
        private TextBox txtConfirmCode;
        private Button btnInitialize, btnCancel;

        /// <summary>
        /// BuildUI runs first so that every control exists before the window title and the fixed,
        /// non-resizable dialog size are applied. The form opens centred on its parent.
        /// </summary>
        public FormInitialize(string connStr)
        {
            _connStr = connStr;
            BuildUI();
            this.Text = Lang.TMulti("dbbackup.btn_init", "系统初始化");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(500, 470);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
        }

        /// <summary>
        /// Places every control at absolute pixel positions and wires the button handlers. The
        /// layout assumes the 500x470 size set in the constructor.
        /// </summary>
        private void BuildUI()
        {
            // 表标題
            Label lblTitle = new Label()
            {
                Text = Lang.TMulti("init.select_tables", "选择要清空的数据表："),
                AutoSize = true,
                Location = new Point(20, 20),
                Font = new Font("Microsoft YaHei", 10, FontStyle.Bold)
            };
            this.Controls.Add(lblTitle);

            // 多選框列表
            chkListTables = new CheckedListBox()
            {
                Location = new Point(20, 50),
                Size = new Size(450, 200),
                CheckOnClick = true
            };
            this.Controls.Add(chkListTables);

            // 初始化表選單
            chkListTables.Items.Add(Lang.TMulti("init.opt.1", "1: 清空商品"), false);
            chkListTables.Items.Add(Lang.TMulti("init.opt.2", "2: 清空账单"), false);
            chkListTables.Items.Add(Lang.TMulti("init.opt.3", "3: 清空产品分类"), false);
            chkListTables.Items.Add(Lang.TMulti("init.opt.4", "4: 清空挂单"), false);
            chkListTables.Items.Add(Lang.TMulti("init.opt.5", "5: 清空供应商"), false);
            chkListTables.Items.Add(Lang.TMulti("init.opt.6", "6: 清空用户"), false);
            chkListTables.Items.Add(Lang.TMulti("init.opt.7", "7: 清空客户"), false);
            chkListTables.Items.Add(Lang.TMulti("init.opt.8", "8: 清空库存"), false);
            chkListTables.Items.Add(Lang.TMulti("init.opt.9", "9: 清空Vale"), false);
            chkListTables.Items.Add(Lang.TMulti("init.opt.10", "10: 清空备忘录"), false);

            // 全選按鈕
            btnSelectAll = new Button()
            {
                Text = Lang.TMulti("init.select_all", "全选"),
                Size = new Size(80, 30),
                Location = new Point(20, 260)
            };
            // Ticks every item in turn; with the ten items added above this covers indexes 0
            // through 9.
            btnSelectAll.Click += (s, e) =>
            {
                for (int i = 0; i < chkListTables.Items.Count; i++)
                {
                    chkListTables.SetItemChecked(i, true);
                }
            };
            this.Controls.Add(btnSelectAll);

            // 取消全選按鈕
            btnUnselectAll = new Button()
            {
                Text = Lang.TMulti("init.unselect_all", "取消全选"),
                Size = new Size(80, 30),
                Location = new Point(110, 260)
            };
            // Unticking mirrors the select-all loop and leaves the confirmation code box
            // untouched.
            btnUnselectAll.Click += (s, e) =>
            {
                for (int i = 0; i < chkListTables.Items.Count; i++)
                {
                    chkListTables.SetItemChecked(i, false);
                }
            };
            this.Controls.Add(btnUnselectAll);

            // 確認碼輸入
            Label lblConfirm = new Label()
            {
                Text = Lang.TMulti("init.confirm_code", "请输入确认码 1688："),
                AutoSize = true,
                Location = new Point(20, 300)
            };
            this.Controls.Add(lblConfirm);

            // PasswordChar only masks the typed code on screen; the handler still compares the
            // plain Text.
            txtConfirmCode = new TextBox()
            {
                Location = new Point(20, 325),
                Size = new Size(200, 30),
                PasswordChar = '*'
            };
            this.Controls.Add(txtConfirmCode);

            // 危險警告
            Label lblWarning = new Label()
            {
                Text = Lang.TMulti("init.warning", "警告：此操作将清空所选数据，不可恢复！\n请确保已经做好数据备份。"),
                AutoSize = true,
                Location = new Point(20, 360),
                ForeColor = Color.Red,
                Font = new Font("Microsoft YaHei", 9, FontStyle.Bold)
            };
            this.Controls.Add(lblWarning);

            // 確認按鈕
            btnInitialize = new Button()
            {
                Text = Lang.TMulti("init.btn_confirm", "确认初始化"),
                Size = new Size(100, 35),
                Location = new Point(280, 380),
                BackColor = Color.LightCoral
            };
            // This handler is the only route to any database work in the dialog.
            btnInitialize.Click += BtnInitialize_Click;
            this.Controls.Add(btnInitialize);

            // 取消按鈕
            btnCancel = new Button()
            {
                Text = Lang.TMulti("common.cancel", "取消"),
                Size = new Size(80, 35),
                Location = new Point(390, 380)
            };
            // Closes the dialog without touching the database.
            btnCancel.Click += (s, e) => { this.Close(); };
            this.Controls.Add(btnCancel);
        }

        /// <summary>
        /// Runs three gates in order: the confirmation code, at least one ticked item, and Yes on a
        /// warning prompt. It returns at the first gate that fails, before any connection is
        /// opened. Example: the correct code with nothing ticked shows the information box and
        /// stops.
        /// </summary>
        private void BtnInitialize_Click(object sender, EventArgs e)
        {
            // 驗證確認碼
            if (txtConfirmCode.Text.Trim() != "1688")
            {
                // Reached when the trimmed text differs from the required code. Leading and
                // trailing spaces are tolerated; any other difference stops here.
                MessageBox.Show(Lang.TMulti("init.msg_code_error", "确认码错误！请输入正确的确认码：1688"), Lang.TMulti("common.error", "错误"), 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // 檢查是否至少選中一個表
            bool hasSelection = false;
            // Stops at the first ticked item, because only existence matters here. The full
            // per-item scan happens later, inside the transaction.
            for (int i = 0; i < chkListTables.Items.Count; i++)
            {
                if (chkListTables.GetItemChecked(i))
                {
                    hasSelection = true;
                    break;
                }
            }

            if (!hasSelection)
            {
                MessageBox.Show(Lang.TMulti("init.msg_none_selected", "请至少选择一个要清空的数据表！"), Lang.TMulti("common.tip", "提示"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 最終確認
            DialogResult result = MessageBox.Show(Lang.TMulti("init.msg_confirm", "确定要清空所选数据吗？此操作不可恢复！请确保已经做好数据备份。"), 
                Lang.TMulti("init.msg_confirm_title", "确认初始化"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            // Any answer other than Yes, including closing the prompt, abandons the operation.
            if (result != DialogResult.Yes)
                return;

            // 執行清空
            try
            {
                // The outer catch only sees failures the inner one does not handle: opening the
                // connection, starting the transaction, or an exception thrown by Rollback or by
                // the inner error box.
                using (var conn = new SqlConnection(_connStr))
                {
                    conn.Open();
                    // One transaction spans every selected option, so clearing is all-or-nothing
                    // across the whole selection rather than per option.
                    var transaction = conn.BeginTransaction();

                    try
                    {
                        // Options run in ascending index order, whatever order they were ticked
                        // in. Each test reads the checked state directly from the list.
                        if (chkListTables.GetItemChecked(0)) // 清空商品
                        {
                            ExecuteInitialization(conn, transaction, 0);
                        }
                        if (chkListTables.GetItemChecked(1)) // 清空账单
                        {
                            ExecuteInitialization(conn, transaction, 1);
                        }
                        if (chkListTables.GetItemChecked(2)) // 清空产品分类
                        {
                            ExecuteInitialization(conn, transaction, 2);
                        }
                        if (chkListTables.GetItemChecked(3)) // 清空挂单
                        {
                            ExecuteInitialization(conn, transaction, 3);
                        }
                        if (chkListTables.GetItemChecked(4)) // 清空供应商
                        {
                            ExecuteInitialization(conn, transaction, 4);
                        }
                        if (chkListTables.GetItemChecked(5)) // 清空用户
                        {
                            ExecuteInitialization(conn, transaction, 5);
                        }
                        if (chkListTables.GetItemChecked(6)) // 清空客户
                        {
                            ExecuteInitialization(conn, transaction, 6);
                        }
                        if (chkListTables.GetItemChecked(7)) // 清空库存
                        {
                            ExecuteInitialization(conn, transaction, 7);
                        }
                        if (chkListTables.GetItemChecked(8)) // 清空Vale
                        {
                            ExecuteInitialization(conn, transaction, 8);
                        }
                        if (chkListTables.GetItemChecked(9)) // 清空备忘录
                        {
                            ExecuteInitialization(conn, transaction, 9);
                        }

                        // Reached only if every selected option finished without an exception;
                        // only at this point do the deletes become permanent.
                        transaction.Commit();
                        MessageBox.Show(Lang.TMulti("init.msg_success", "系统初始化完成！"), Lang.TMulti("common.success", "成功"),
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // The dialog closes only after success. On failure it stays open with the
                        // user's ticks and code still in place, so the attempt can be repeated.
                        this.Close();
                    }
                    catch (Exception ex)
                    {
                        // Undoes every statement run so far in this click, including those of
                        // options that had already finished, then shows the exception message. The
                        // using block then disposes the connection.
                        transaction.Rollback();
                        MessageBox.Show(Lang.TMulti("init.msg_fail", "初始化失败：") + ex.Message, Lang.TMulti("common.error", "错误"),
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.TMulti("init.msg_db_fail", "连接数据库失败：") + ex.Message, Lang.TMulti("common.error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs the fixed statement list for one option on the caller's connection and transaction.
        /// It never commits, so its effects depend on the caller's Commit or Rollback. One
        /// SqlCommand is reused by changing CommandText between executions. An index outside 0-9
        /// matches no case and does nothing. DBCC CHECKIDENT with RESEED resets a table's identity
        /// counter so that new rows are numbered from the start again.
        /// </summary>
        private void ExecuteInitialization(SqlConnection conn, SqlTransaction transaction, int optionIndex)
        {
            using (var cmd = new SqlCommand("", conn, transaction))
            {
                switch (optionIndex)
                {
                    // The two rule tables are emptied before Articulo, so any of their rows that
                    // refer to an Articulo row are gone before that row is deleted. Only Articulo
                    // is reseeded.
                    case 0: // 清空商品
                        cmd.CommandText = "DELETE FROM dbo.ArticuloBuyXGetY";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "DELETE FROM dbo.ArticuloQtyPriceRule";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "DELETE FROM dbo.Articulo";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "DBCC CHECKIDENT ('dbo.Articulo', RESEED, 0)";
                        cmd.ExecuteNonQuery();
                        break;

                    // Clears sales and stock-in records together. The three fiscal tables go
                    // first, then sales payments and details before their headers, then stock-in
                    // details before their headers. Each table is reseeded right after its delete.
                    case 1: // 清空账单
                        // 先清空 Fiscal 相關的帳單表
                        cmd.CommandText = "DELETE FROM dbo.FiscalEventLog";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "DBCC CHECKIDENT ('dbo.FiscalEventLog', RESEED, 0)";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = "DELETE FROM dbo.FiscalInvoiceRecord";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "DBCC CHECKIDENT ('dbo.FiscalInvoiceRecord', RESEED, 0)";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = "DELETE FROM dbo.FiscalConfigHistory";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "DBCC CHECKIDENT ('dbo.FiscalConfigHistory', RESEED, 0)";
                        cmd.ExecuteNonQuery();

                        // 再清空 POS 相關的帳單表
                        cmd.CommandText = "DELETE FROM dbo.SalesPayment";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "DBCC CHECKIDENT ('dbo.SalesPayment', RESEED, 0)";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = "DELETE FROM dbo.SalesDetail";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "DBCC CHECKIDENT ('dbo.SalesDetail', RESEED, 0)";
                        cmd.ExecuteNonQuery();

                        // Headers are deleted only after SalesPayment and SalesDetail, so no
                        // remaining rows in those tables can still point at a header being
                        // removed.
                        cmd.CommandText = "DELETE FROM dbo.SalesHeader";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "DBCC CHECKIDENT ('dbo.SalesHeader', RESEED, 0)";
                        cmd.ExecuteNonQuery();

                        // 清空库存入账单
                        cmd.CommandText = "DELETE FROM dbo.StockInDetail";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "DBCC CHECKIDENT ('dbo.StockInDetail', RESEED, 0)";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = "DELETE FROM dbo.StockInHeader";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "DBCC CHECKIDENT ('dbo.StockInHeader', RESEED, 0)";
                        cmd.ExecuteNonQuery();
                        break;

                    // After the table is emptied and reseeded, one default category row is
                    // inserted so the table is never left empty. Because of the reseed, that row
                    // takes the first identity number.
                    case 2: // 清空产品分类
                        cmd.CommandText = "DELETE FROM dbo.Articuloclase";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "DBCC CHECKIDENT ('dbo.Articuloclase', RESEED, 0)";
                        cmd.ExecuteNonQuery();

                        // The column list leaves out the identity key, so the reseeded counter
                        // assigns it.
                        cmd.CommandText = @"INSERT INTO dbo.Articuloclase 
                                        (ClaseName, Orden, Activo, HomeShow) 
                                        VALUES ('Varios', 1, 1, 1)";
                        cmd.ExecuteNonQuery();
                        break;

                    // HoldDetail is cleared before HoldHeader, the same detail-before-header order
                    // used for sales.
                    case 3: // 清空挂单
                        cmd.CommandText = "DELETE FROM dbo.HoldDetail";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "DBCC CHECKIDENT ('dbo.HoldDetail', RESEED, 0)";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = "DELETE FROM dbo.HoldHeader";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "DBCC CHECKIDENT ('dbo.HoldHeader', RESEED, 0)";
                        cmd.ExecuteNonQuery();
                        break;

                    case 4: // 清空供应商
                        cmd.CommandText = "DELETE FROM dbo.Suppliers";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "DBCC CHECKIDENT ('dbo.Suppliers', RESEED, 0)";
                        cmd.ExecuteNonQuery();
                        break;

                    // Keeps the row with Userid 1, deletes every other user, and then overwrites
                    // that row's PasswordHash with a fixed literal. Reseeding to 1 rather than 0
                    // makes the next new user number come after the kept row instead of colliding
                    // with it.
                    case 5: // 清空用户
                        cmd.CommandText = @"DELETE FROM dbo.Users 
                                         WHERE Userid != 1";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = @"UPDATE dbo.Users 
                                         SET PasswordHash = '1111' 
                                         WHERE Userid = 1";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = "DBCC CHECKIDENT ('dbo.Users', RESEED, 1)";
                        cmd.ExecuteNonQuery();
                        break;

                    // PuntosLog is deleted before Clients, and both reseeds run only after both
                    // deletes.
                    case 6: // 清空客户
                        cmd.CommandText = "DELETE FROM dbo.PuntosLog";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = "DELETE FROM dbo.Clients";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = "DBCC CHECKIDENT ('dbo.Clients', RESEED, 0)";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "DBCC CHECKIDENT ('dbo.PuntosLog', RESEED, 0)";
                        cmd.ExecuteNonQuery();
                        break;

                    // The only case that deletes without reseeding.
                    case 7: // 清空库存
                        cmd.CommandText = "DELETE FROM dbo.Inventario";
                        cmd.ExecuteNonQuery();
                        break;

                    case 8: // 清空Vale
                        cmd.CommandText = "DELETE FROM dbo.Vale";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "DBCC CHECKIDENT ('dbo.Vale', RESEED, 0)";
                        cmd.ExecuteNonQuery();
                        break;

                    // Items are deleted before categories. The final INSERT is guarded by IF NOT
                    // EXISTS. Because the categories were just deleted in the same transaction,
                    // the guard passes and three default categories are added with Sort values 10,
                    // 20 and 30.
                    case 9: // 清空备忘录
                        cmd.CommandText = "DELETE FROM dbo.NotaItem";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "DBCC CHECKIDENT ('dbo.NotaItem', RESEED, 0)";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = "DELETE FROM dbo.NotaCategory";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "DBCC CHECKIDENT ('dbo.NotaCategory', RESEED, 0)";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = @"IF NOT EXISTS(SELECT 1 FROM dbo.NotaCategory)
INSERT INTO dbo.NotaCategory (Name, Sort, IsActive)
VALUES (N'支出', 10, 1), (N'备忘录', 20, 1), (N'预约', 30, 1);";
                        cmd.ExecuteNonQuery();
                        break;
                }
            }
        }
    }
}
