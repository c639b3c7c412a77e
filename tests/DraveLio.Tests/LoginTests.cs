/*
 * Tests drive FormLogin through its controls and check the CurrentUser state it leaves behind,
 * with every test using the database of the shared SalesScreenDb fixture. The constructor clears
 * leftover state before each test, and LogIn fills the user and password and clicks login through
 * Ui.Modal. The steps passed to LogIn go to Ui.Modal with that click.
 */
using System.IO;
using System.Windows.Forms;
using DraveLio;
using Xunit;

namespace DraveLio.Tests
{
    /// <summary>FormLogin as Program.Main opens it, on the schema's administrator (admin / admin).</summary>
    public class LoginTests : IClassFixture<SalesScreenDb>
    {
        readonly SalesScreenDb db;

        public LoginTests(SalesScreenDb db)
        {
            this.db = db;
            // xUnit builds a new instance for each test, so CartTemp.xml is deleted and
            // CurrentUser is cleared before every test, and no earlier login carries over.
            File.Delete(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "CartTemp.xml"));
            CurrentUser.Clear();
        }

        /// <summary>
        /// steps may be empty, as in the wrong-password test, where the login is expected to open
        /// nothing.
        /// </summary>
        static void LogIn(FormLogin login, string user, string password, params System.Action<Form>[] steps)
        {
            login.Show();
            ((ComboBox)Ui.Get(login, "cboUser")).SelectedItem = user;
            ((TextBox)Ui.Get(login, "txtPassword")).Text = password;
            Ui.Modal(() => ((Button)Ui.Get(login, "btnLogin")).PerformClick(), steps);
        }

        [Fact]
        public void AdministratorLogsInAndTheSalesScreenOpens()
        {
            using (var login = new FormLogin())
                LogIn(login, "admin", "admin", main => { Assert.IsType<FormMain>(main); main.Close(); });
            Assert.Equal(1, CurrentUser.UserID);
            Assert.True(CurrentUser.Perm_Maintenance);
        }

        [Fact]
        public void EmployeeLogsInWithThePasswordSavedForIt()
        {
            // This first creates the cajero2 account with password 1234 through the user editor,
            // so that the login below has an account to use.
            using (var edit = new FormUserEdit(db.ConnStr, null))
            {
                edit.Show();
                ((TextBox)Ui.Get(edit, "txtLoginName")).Text = "cajero2";
                ((TextBox)Ui.Get(edit, "txtFullName")).Text = "Cajero Dos";
                ((TextBox)Ui.Get(edit, "txtPassword")).Text = "1234";
                Ui.Modal(() => ((Button)Ui.Get(edit, "btnSave")).PerformClick(), BackOfficeTests.Box("成功"));
            }
            // The stored PasswordHash must differ from the typed 1234, so the row cannot hold the
            // password as typed.
            Assert.NotEqual("1234", db.Rows("SELECT PasswordHash FROM Users WHERE LoginName=N'cajero2'").Rows[0][0]);

            using (var login = new FormLogin())
                LogIn(login, "cajero2", "1234", main => main.Close());
            Assert.Equal("cajero2", CurrentUser.LoginName);
        }

        [Fact]
        public void WrongPasswordIsRefusedAndCleared()
        {
            using (var login = new FormLogin())
            {
                LogIn(login, "admin", "wrong");
                // After the refusal, the password box is empty and the login form is still shown.
                Assert.Equal("", ((TextBox)Ui.Get(login, "txtPassword")).Text);
                Assert.True(login.Visible);
            }
            // UserID stays 0, the value left by CurrentUser.Clear in the constructor.
            Assert.Equal(0, CurrentUser.UserID);
        }
    }
}
