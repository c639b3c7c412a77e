/*
 * Checks three start-up pieces of the program: language lookup from an ini file in the lang
 * folder, the connection string DbConfig builds from what FormConfig saved, and that a second
 * process exits once the first one's named pipe answers. Each test writes its files beside the
 * test binaries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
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
            // The ini holds only login_btn, so the exit_btn lookup must return the fallback text
            // passed in.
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
            // Deleted first, so the assertion can pass only on what the Save click writes.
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

            // StartsWith leaves room for whatever the connection string adds after these four
            // parts.
            Assert.StartsWith("Server=127.0.0.1,14330;Database=PosTest;User Id=sa;Password=Sa12345;", DbConfig.GetConnectionString());
        }

        /// <summary>DraveLio.exe started twice from its folder: the second start signals the first through its pipe and exits.</summary>
        [Fact]
        public void SecondStartLeavesOneProgram()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            Func<Process> start = () => Process.Start(new ProcessStartInfo("mono", "DraveLio.exe") { WorkingDirectory = dir, UseShellExecute = false });
            using (var first = start())
            {
                try
                {
                    // Polls up to 100 times at 200 ms, about 20 s, for the first process's pipe;
                    // the second start is made after that.
                    for (int i = 0; i < 100 && !PipeAnswers(); i++) System.Threading.Thread.Sleep(200);
                    using (var second = start())
                        Assert.True(second.WaitForExit(20000), "the second start is still running");
                    Assert.False(first.HasExited);
                }
                finally { first.Kill(); first.WaitForExit(5000); }
            }
        }

        static bool PipeAnswers()
        {
            // A connection within 200 ms counts as an answer; any failure, including a timeout,
            // gives false.
            try { using (var c = new NamedPipeClientStream(".", "DraveLio_ActivatePipe_v2", PipeDirection.Out)) c.Connect(200); return true; }
            catch { return false; }
        }

        static Control Control(Form f, string name) =>
            (Control)typeof(FormConfig).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);
    }
}
