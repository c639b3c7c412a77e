using System.IO;
using System.Windows.Forms;
using DraveLio;
using Xunit;

namespace DraveLio.Tests
{
    /// <summary>FormLogin as Program.Main opens it, on the schema's administrator (admin / admin).</summary>
    public class LoginTests : IClassFixture<SalesScreenDb>
    {
        public LoginTests(SalesScreenDb db)
        {
            // Each test starts without a CartTemp.xml left next to the binaries by an earlier run.
            File.Delete(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "CartTemp.xml"));
            // CurrentUser is static. Clearing it makes the UserID checks, 1 after logging in and 0
            // after a refusal, depend on this test alone.
            CurrentUser.Clear();
        }

        static void LogIn(FormLogin login, string password, params System.Action<Form>[] steps)
        {
            login.Show();
            ((TextBox)Ui.Get(login, "txtPassword")).Text = password;
            Ui.Modal(() => ((Button)Ui.Get(login, "btnLogin")).PerformClick(), steps);
        }

        [Fact]
        public void AdministratorLogsInAndTheSalesScreenOpens()
        {
            using (var login = new FormLogin())
                LogIn(login, "admin", main => { Assert.IsType<FormMain>(main); main.Close(); });
            Assert.Equal(1, CurrentUser.UserID);
            Assert.True(CurrentUser.Perm_Maintenance);
        }

        [Fact]
        public void WrongPasswordIsRefusedAndCleared()
        {
            using (var login = new FormLogin())
            {
                LogIn(login, "wrong");
                // A refused login empties the password box and leaves the login form shown.
                Assert.Equal("", ((TextBox)Ui.Get(login, "txtPassword")).Text);
                Assert.True(login.Visible);
            }
            Assert.Equal(0, CurrentUser.UserID);
        }
    }
}
