/*
 * Helpers around a full save of the shop info form: one builds and loads every page first and
 * tells the caller whether to abort, the other reloads only the pages whose data was already
 * loaded.
 */
using System;
using System.Windows.Forms;

namespace DraveLio
{
    public partial class FormShopInfo : Form
    {
        /// <summary>
        /// 完整保存会读取每一页的控件，未建立的页面会被当作空值写回，所以先建好并载入全部页面。
        /// 失败时提示并返回 true，放弃本次保存。
        /// </summary>
        private bool SaveCurrentPageLite()
        {
            try
            {
                EnsureAllPagesBuiltAndLoaded();
                // False lets the caller go on with the save.
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    string.Format(Lang.TMulti("shopinfo.msg_save_fail", "保存失败\r\n{0}"), ex.Message),
                    Lang.TMulti("common.error", "错误"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                return true;
            }
        }

        /// <summary>保存后重新读取已载入页面的数据。</summary>
        private void LoadShopInfo()
        {
            for (int i = 0; i < _pageDataLoaded.Length; i++)
                if (_pageDataLoaded[i]) LoadPageData(i);
        }
    }
}
