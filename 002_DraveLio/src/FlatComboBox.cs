/*
 * Combo box that draws with the flat style, set once when constructed.
 */
using System.Windows.Forms;

namespace DraveLio
{
    /// <summary>扁平样式下拉框（登录页用户 / 语言选择）</summary>
    public class FlatComboBox : ComboBox
    {
        public FlatComboBox()
        {
            FlatStyle = FlatStyle.Flat;
        }
    }
}
