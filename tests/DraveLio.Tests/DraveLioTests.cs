using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using DraveLio;
using QuareMex;
using RenlaVex;
using Xunit;

namespace DraveLio.Tests
{
    public class DraveLioTests
    {
        [Fact]
        public void LangReturnsCurrentLanguageTextAndFallsBackOnMissingKey()
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "xx.ini"), "; test\n[Login]\nlogin_btn = Log in\n", new UTF8Encoding(false));

            Lang.Load("xx");

            Assert.Equal("Log in", Lang.TMulti("login_btn", "登录"));
            Assert.Equal("退出系统", Lang.TMulti("exit_btn", "退出系统"));
        }

        [Fact]
        public void DbConfigReadsWhatFormConfigSaved()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dbconfig");
            File.Delete(path);
            using (var f = new FormConfig())
            {
                f.Show();
                Control(f, "txtServer").Text = "127.0.0.1,14330";
                Control(f, "txtDatabase").Text = "PosTest";
                Control(f, "txtUser").Text = "sa";
                Control(f, "txtPassword").Text = "Sa12345";
                ((Button)Control(f, "btnSave")).PerformClick();
            }

            Assert.StartsWith("Server=127.0.0.1,14330;Database=PosTest;User Id=sa;Password=Sa12345;", DbConfig.GetConnectionString());
        }

        static Control Control(Form f, string name) =>
            (Control)typeof(FormConfig).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);
    }
}
