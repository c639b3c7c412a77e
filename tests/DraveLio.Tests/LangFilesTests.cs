/*
 * Loads each shipped language file into the static Lang table and checks one translated key per
 * screen. An unknown key must come back as the default text the caller supplied.
 */
using DraveLio;
using Xunit;

// Lang 是静态的，各测试类轮流跑，免得互相切换语言
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraveLio.Tests
{
    public class LangFilesTests
    {
        // 随程序发布的 lang\es.ini、lang\en.ini：登录、销售界面、订单列表各取一个 key；文件里没有的 key 用默认文字
        [Theory]
        [InlineData("es", "Entrar", "Cobrar (PgDn)", "Exportar Excel")]
        [InlineData("en", "Log in", "Checkout (PgDn)", "Export Excel")]
        public void ShippedLanguageFilesTranslateEachScreen(string code, string login, string sales, string salesList)
        {
            // Load replaces the shared static table, so every assert below reads the file named by
            // code.
            Lang.Load(code);

            Assert.Equal(login, Lang.TMulti("login_btn", "登录"));
            // This key goes through T while the others go through TMulti; both lookups must read
            // the same loaded file.
            Assert.Equal(sales, Lang.T("main_026", "结账 (PgDn)"));
            Assert.Equal(salesList, Lang.TMulti("SalesList.Title.ExportExcel", "导出Excel"));
            Assert.Equal("没有这个key", Lang.TMulti("no_such_key", "没有这个key"));
        }
    }
}
