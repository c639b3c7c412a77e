using System;
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>
    /// 可拦截按键的对话框：OnKey 返回 true 表示该键已处理（方向键选择按钮、回车确认等）。
    /// </summary>
    public class KeyForm : Form
    {
        public Func<Keys, bool> OnKey;

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Runs before the dialog's own arrow/Enter handling, so the caller decides first.
            if (OnKey != null && OnKey(keyData)) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
