/*
 * Modal dialog for the kitchen-ticket print settings: the constructor copies a PrintSettings into
 * one drop-down and three check boxes, and the OK handler builds a new PrintSettings from them. If
 * the dialog is cancelled or closed, Settings stays the object that was passed in, or a default
 * one when null was passed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrintService
{
    internal class PrintSettingsForm : Form
    {
        private readonly ComboBox _cbSortMode;
        private readonly CheckBox _chkMerge;
        private readonly CheckBox _chkSplit;
        private readonly CheckBox _chkAddress;

        /// <summary>
        /// The edited values; filled when the dialog closes with OK.
        /// </summary>
        public PrintSettings Settings { get; private set; }

        public PrintSettingsForm(PrintSettings settings)
        {
            // The passed object is only shown and never edited; only BtnOk_Click replaces it.
            Settings = settings ?? new PrintSettings();

            Text = "打印参数设置";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(380, 200);

            var lblSort = new Label { Text = "厨房单排序：", Location = new Point(15, 18), AutoSize = true };
            _cbSortMode = new ComboBox { Name = "cbSortMode", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(120, 14), Width = 240 };
            // Index + 1 is the stored KitchenSortMode.
            _cbSortMode.Items.AddRange(new object[] { "1 - 按点菜顺序", "2 - 按菜品名称", "3 - 按菜品分类" });
            // Only modes 2 and 3 map to their own entries. Any other stored value, such as 0 or 7,
            // shows entry 0 and is saved back as 1 if OK is pressed.
            _cbSortMode.SelectedIndex = Settings.KitchenSortMode == 2 || Settings.KitchenSortMode == 3 ? Settings.KitchenSortMode - 1 : 0;

            _chkMerge = new CheckBox { Name = "chkMerge", Text = "合并相同菜品", Location = new Point(15, 50), AutoSize = true, Checked = Settings.MergeSameKitchenItems };
            _chkSplit = new CheckBox { Name = "chkSplit", Text = "按数量拆分菜品", Location = new Point(15, 78), AutoSize = true, Checked = Settings.SplitKitchenItemsByQty };
            _chkAddress = new CheckBox { Name = "chkAddress", Text = "厨房单打印外卖地址", Location = new Point(15, 106), AutoSize = true, Checked = Settings.PrintDomicilioAddressOnKitchenTicket };

            var btnOk = new Button { Name = "btnOk", Text = "保存", Location = new Point(194, 155), Size = new Size(80, 28) };
            // Its DialogResult closes the modal dialog as Cancel without a handler. The OK button
            // has no DialogResult, so BtnOk_Click sets the result itself.
            var btnCancel = new Button { Name = "btnCancel", Text = "取消", Location = new Point(280, 155), Size = new Size(80, 28), DialogResult = DialogResult.Cancel };
            btnOk.Click += BtnOk_Click;

            Controls.AddRange(new Control[] { lblSort, _cbSortMode, _chkMerge, _chkSplit, _chkAddress, btnOk, btnCancel });
            // Enter triggers BtnOk_Click and Escape presses Cancel.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            // This is a new instance, so the object the caller passed in is not changed.
            Settings = new PrintSettings
            {
                KitchenSortMode = _cbSortMode.SelectedIndex + 1,
                MergeSameKitchenItems = _chkMerge.Checked,
                SplitKitchenItemsByQty = _chkSplit.Checked,
                PrintDomicilioAddressOnKitchenTicket = _chkAddress.Checked
            };
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
