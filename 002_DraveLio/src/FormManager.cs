/*
 * Builds the back-office launcher window as a flow of buttons, one per maintenance window or
 * database action. Each button's enabled state comes from a CurrentUser permission flag, and
 * disabled buttons are still shown. Window buttons go through OpenForm, which builds a fresh form
 * on each click and shows it modally. Backup, restore and base-data export and import go through
 * RunWithMessage, which shows a success or error box and handles the wait cursor. The connection
 * string given to the constructor is passed unchanged to every child form and helper.
 */
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// 后台维护（F1）：每个后台窗口一个按钮，按当前登录用户的权限启用
    /// </summary>
    public class FormManager : Form
    {
        /// <summary>
        /// The connection string, user and role are fixed for the window's lifetime; only the
        /// connection string and full name reach the child windows.
        /// </summary>
        private readonly string _connStr;
        private readonly int _userId;
        private readonly string _fullName;
        private readonly string _role;

        /// <summary>
        /// Light background, blue text for normal buttons, red for the one dangerous action, and a
        /// grey flat border.
        /// </summary>
        private readonly Color _bgColor = Color.FromArgb(242, 242, 247);
        private readonly Color _primaryColor = Color.FromArgb(0, 122, 255);
        private readonly Color _dangerColor = Color.FromArgb(255, 59, 48);
        private readonly Color _borderColor = Color.FromArgb(220, 220, 225);

        private FlowLayoutPanel panelButtons;

        public FormManager(string connStr, int userId, string fullName, string role)
        {
            _connStr = connStr;
            _userId = userId;
            _fullName = fullName;
            _role = role;

            // Null name or role becomes an empty string, so the title still builds.
            this.Text = Lang.TMulti("manager.title", "后台维护") + " - " + (_fullName ?? "") + " (" + (_role ?? "") + ")";
            this.Size = new Size(900, 620);
            this.MinimumSize = new Size(700, 480);
            this.Font = new Font("Microsoft YaHei", 10F);
            this.BackColor = _bgColor;
            this.KeyPreview = true;
            // KeyPreview lets the form see Escape even while a button has focus.
            this.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) this.Close(); };
            // The window icon is read from the embedded logo bytes.
            this.Icon = new Icon(new MemoryStream(DraveLio.Properties.Resources.logo));

            // The panel fills the window and wraps buttons into rows, scrolling when the window is
            // too small for all of them.
            panelButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(16)
            };
            this.Controls.Add(panelButtons);

            // Must run after panelButtons exists, because AddButton adds each button to it.
            BuildButtons();
        }

        /// <summary>
        /// The call order sets the button order in the flow panel, grouped as products, purchasing,
        /// clients, daily business, settings, imports and database.
        /// </summary>
        private void BuildButtons()
        {
            // 商品
            AddButton("btnArticulo", Lang.TMulti("manager.btn_products", "商品管理"), CurrentUser.Perm_ProductEdit, () => new FormArticulo(_connStr));
            AddButton("btnCondiment", Lang.TMulti("manager.btn_condiment", "配料管理"), CurrentUser.Perm_ProductEdit, () => new FormCondiment(_connStr, ""));
            AddButton("btnTax", Lang.TMulti("manager.btn_tax", "税率管理"), CurrentUser.Perm_Maintenance, () => new FormTaxManager(_connStr));

            // 进货
            AddButton("btnSuppliers", Lang.TMulti("manager.btn_suppliers", "供应商管理"), CurrentUser.Perm_StockIn, () => new FormSuppliers(_connStr));
            AddButton("btnStockIn", Lang.TMulti("manager.btn_stockin", "进货单"), CurrentUser.Perm_StockIn, () => new FormStockInList(_connStr));

            // 客户
            AddButton("btnClients", Lang.TMulti("manager.btn_clients", "客户管理"), CurrentUser.Perm_ClientEdit, () => new FormClients(_connStr, false));
            AddButton("btnClientBalance", Lang.TMulti("manager.btn_client_balance", "客户余额统计"), CurrentUser.Perm_ClientEdit, () => new FormClientBalanceStats(_connStr));

            // 营业
            AddButton("btnDailySummary", Lang.TMulti("manager.btn_daily_summary", "日结汇总"), CurrentUser.Perm_DailyClose, () => new FormDailySummary(_connStr));
            AddButton("btnVale", Lang.TMulti("manager.btn_vale", "VALE 管理"), CurrentUser.Perm_NewVale, () => new FormValeManage(_connStr));
            // The memo button is enabled for every user.
            AddButton("btnNota", Lang.TMulti("manager.btn_nota", "备忘录"), true, () => new FormNota(_connStr, _fullName));

            // 设置
            AddButton("btnUsers", Lang.TMulti("manager.btn_users", "用户与权限"), CurrentUser.Perm_Maintenance, () => new FormUsers(_connStr));
            AddButton("btnShopInfo", Lang.TMulti("manager.btn_shopinfo", "店铺资料"), CurrentUser.Perm_Maintenance, () => new FormShopInfo(_connStr));
            AddButton("btnLocalSettings", Lang.TMulti("manager.btn_local_settings", "本机设置"), CurrentUser.Perm_Maintenance, () => new FormLocalSettings());
            AddButton("btnCashDro", Lang.TMulti("manager.btn_cashdro", "CashDro 管理"), CurrentUser.Perm_Maintenance, () => new FormCashDroGestion());
            AddButton("btnRedsys", Lang.TMulti("manager.btn_redsys", "Redsys 刷卡"), CurrentUser.Perm_Maintenance, () => new FormRedsysStatus());

            // 导入
            AddButton("btnImport", Lang.TMulti("manager.btn_import", "导入 (MySQL)"), CurrentUser.Perm_Maintenance, () => new FormImport(_connStr));
            AddButton("btnImportBH297", Lang.TMulti("manager.btn_import_bh297", "导入 (BH297)"), CurrentUser.Perm_Maintenance, () => new FormImportBH297(_connStr));
            AddButton("btnImportDensen", Lang.TMulti("manager.btn_import_densen", "导入 (Densen)"), CurrentUser.Perm_Maintenance, () => new FormImportDensen(_connStr));
            AddButton("btnImportTCLY", Lang.TMulti("manager.btn_import_tcly", "导入 (TCLY)"), CurrentUser.Perm_Maintenance, () => new FormImportTCLY(_connStr));

            // 数据库
            AddButton("btnBackup", Lang.TMulti("manager.btn_backup", "备份数据库"), CurrentUser.Perm_Maintenance, DoBackup);
            AddButton("btnRestore", Lang.TMulti("manager.btn_restore", "恢复数据库"), CurrentUser.Perm_Maintenance, DoRestore);
            AddButton("btnExportBase", Lang.TMulti("manager.btn_export_base", "导出基础数据"), CurrentUser.Perm_Maintenance, DoExportBaseData);
            AddButton("btnImportBase", Lang.TMulti("manager.btn_import_base", "导入基础数据"), CurrentUser.Perm_Maintenance, DoImportBaseData);
            // Only system initialization is marked dangerous and drawn in the danger colour.
            AddButton("btnInitialize", Lang.TMulti("dbbackup.btn_init", "系统初始化"), CurrentUser.Perm_Maintenance, () => new FormInitialize(_connStr), true);
        }

        /// <summary>
        /// Lambdas that return a Form pick this overload; it wraps the factory in OpenForm so the
        /// form is built only when clicked, and again on each click.
        /// </summary>
        private Button AddButton(string name, string text, bool enabled, Func<Form> create, bool isDanger = false)
        {
            return AddButton(name, text, enabled, () => OpenForm(create), isDanger);
        }

        /// <summary>
        /// Every button has the same size and flat style; only the text colour and enabled state
        /// vary.
        /// </summary>
        private Button AddButton(string name, string text, bool enabled, Action onClick, bool isDanger = false)
        {
            Button btn = new Button
            {
                Name = name,
                Text = text,
                Width = 190,
                Height = 64,
                Margin = new Padding(8),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = isDanger ? _dangerColor : _primaryColor,
                Enabled = enabled
            };
            btn.FlatAppearance.BorderColor = _borderColor;
            // The click handler captures onClick, so each button runs its own action.
            btn.Click += (s, e) => onClick();
            panelButtons.Controls.Add(btn);
            return btn;
        }

        /// <summary>
        /// 以模态方式打开后台窗口；构造或显示时出错只提示，不影响维护窗口
        /// </summary>
        private void OpenForm(Func<Form> create)
        {
            try
            {
                using (Form f = create())
                {
                    f.StartPosition = FormStartPosition.CenterParent;
                    f.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Lang.TMulti("manager.open_fail", "打开窗口失败：\n{0}"), ex.Message), Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The default file name is the database name followed by a yyyyMMdd_HHmmss timestamp and
        /// .bak, in the helper's default backup folder. Cancelling the dialog returns before
        /// anything runs.
        /// </summary>
        private void DoBackup()
        {
            string dbName = BackupHelper.GetDatabaseName(_connStr);
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = "SQL Server backup (*.bak)|*.bak";
                dlg.InitialDirectory = BackupHelper.GetDefaultBackupFolder();
                dlg.FileName = dbName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bak";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                RunWithMessage(() => BackupHelper.BackupDatabase(_connStr, dbName, dlg.FileName),
                    Lang.TMulti("manager.backup_ok", "备份完成：") + "\n" + dlg.FileName);
            }
        }

        /// <summary>
        /// Two gates come before the restore: choosing a .bak file, then confirming the overwrite
        /// with Yes. Any other answer returns with the database untouched.
        /// </summary>
        private void DoRestore()
        {
            string dbName = BackupHelper.GetDatabaseName(_connStr);
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "SQL Server backup (*.bak)|*.bak";
                dlg.InitialDirectory = BackupHelper.GetDefaultBackupFolder();
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                if (MessageBox.Show(string.Format(Lang.TMulti("manager.restore_confirm", "用备份文件覆盖数据库 {0}？\n当前数据将全部被替换。"), dbName),
                    Lang.TMulti("common.confirm", "确认"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return;
                }

                RunWithMessage(() =>
                {
                    BackupHelper.RestoreDatabase(_connStr, dbName, dlg.FileName);
                    // 恢复时其他会话被断开，连接池里的旧连接不能再用
                    SqlConnection.ClearAllPools();
                }, Lang.TMulti("manager.restore_ok", "数据库已恢复。"));
            }
        }

        /// <summary>
        /// The whole export script is built in memory as one string, then written as UTF-8 with a
        /// byte-order mark.
        /// </summary>
        private void DoExportBaseData()
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = "SQL (*.sql)|*.sql";
                dlg.FileName = "BaseData_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".sql";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                RunWithMessage(() => File.WriteAllText(dlg.FileName, BaseDataTransferHelper.BuildBaseDataExportSql(_connStr), new UTF8Encoding(true)),
                    Lang.TMulti("manager.export_ok", "基础数据已导出：") + "\n" + dlg.FileName);
            }
        }

        /// <summary>
        /// After the file is chosen, the user must confirm that existing data will be wiped. The
        /// progress window is sized for 8 steps and shown modeless with this form as owner before
        /// the import starts.
        /// </summary>
        private void DoImportBaseData()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "SQL (*.sql)|*.sql";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                if (MessageBox.Show(Lang.TMulti("manager.import_base_confirm", "导入会清空现有的商品、分类、税率、客户、供应商以及全部营业记录，然后写入文件中的数据。继续？"),
                    Lang.TMulti("common.confirm", "确认"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return;
                }

                using (FormStepProgress progress = new FormStepProgress(Lang.TMulti("manager.btn_import_base", "导入基础数据"), 8))
                {
                    progress.Show(this);
                    // The import runs on the UI thread inside RunWithMessage, so its success or
                    // error box appears while the progress window is still open.
                    RunWithMessage(() => BaseDataTransferHelper.ImportBaseDataSql(_connStr, File.ReadAllText(dlg.FileName), new StepReporter(progress)),
                        Lang.TMulti("dbbackup.import_detail_done", "基础数据已成功导入。"));
                    // Close and the using block's dispose both run after the message box, whether
                    // the import succeeded or failed.
                    progress.Close();
                }
            }
        }

        /// <summary>
        /// Catches every exception from work, so callers never see one. The cursor is reset to
        /// Default on both paths before any message box appears.
        /// </summary>
        private void RunWithMessage(Action work, string okText)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                work();
                Cursor = Cursors.Default;
                MessageBox.Show(okText, Lang.TMulti("common.success", "成功"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                MessageBox.Show(ex.Message, Lang.TMulti("common.error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 导入在界面线程上执行，步骤直接写到进度窗口（FormStepProgress 自己会刷新界面）
        /// </summary>
        private sealed class StepReporter : IProgress<ImportProgressInfo>
        {
            /// <summary>
            /// The progress window this reporter writes to; it is shown and closed by
            /// DoImportBaseData.
            /// </summary>
            private readonly FormStepProgress _form;

            public StepReporter(FormStepProgress form)
            {
                _form = form;
            }

            public void Report(ImportProgressInfo value)
            {
                // Each report first moves the step indicator, then adds the detail text to the
                // log.
                _form.SetStep(value.StepIndex, value.Message);
                _form.AddLog(value.Detail);
            }
        }
    }
}
