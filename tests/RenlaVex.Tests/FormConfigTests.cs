/*
 * Tests FormConfig's round trip through the dbconfig file in the base directory, reading and
 * setting the form's private controls by reflection through Field. One test saves values, checks
 * the written lines, and reopens the form to see them loaded back. It then writes an older-style
 * file whose password is DPAPI-protected and checks that this password is read too. The other test
 * checks that an empty server is refused and no file is written. Both tests delete dbconfig first.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using RenlaVex;
using Xunit;

namespace RenlaVex.Tests
{
    public class FormConfigTests
    {
        /// <summary>
        /// GetField returns null for a name that does not match a private instance field, so a
        /// renamed control makes GetValue throw.
        /// </summary>
        static T Field<T>(Form f, string name) =>
            (T)typeof(FormConfig).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);

        [Fact]
        public void SaveWritesDbconfigAndReopeningLoadsItBack()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dbconfig");
            File.Delete(path);
            using (var f = new FormConfig())
            {
                f.Show();
                Field<TextBox>(f, "txtServer").Text = "127.0.0.1,14330";
                Field<TextBox>(f, "txtDatabase").Text = "PosTest";
                Field<TextBox>(f, "txtUser").Text = "sa";
                Field<TextBox>(f, "txtPassword").Text = "Sa12345";
                // The password is saved, yet the checks below require that Password=Sa12345 not
                // appear as written, while reopening must still show Sa12345.
                Field<CheckBox>(f, "chkSavePassword").Checked = true;
                Field<Button>(f, "btnSave").PerformClick();
            }
            string[] lines = File.ReadAllLines(path);
            // The first line of a saved file must be Version=2.
            Assert.Equal("Version=2", lines[0]);
            Assert.Contains("Server=127.0.0.1,14330", lines);
            Assert.Contains("User=sa", lines);
            Assert.DoesNotContain("Password=Sa12345", lines);

            // This form is never shown, so its fields must already be filled from dbconfig when it
            // is constructed.
            using (var f = new FormConfig())
            {
                Assert.Equal("127.0.0.1,14330", Field<TextBox>(f, "txtServer").Text);
                Assert.Equal("PosTest", Field<TextBox>(f, "txtDatabase").Text);
                Assert.Equal("Sa12345", Field<TextBox>(f, "txtPassword").Text);
            }

            // a dbconfig from before, its password DPAPI-protected
            byte[] dpapi = System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes("Viejo123"), null,
                System.Security.Cryptography.DataProtectionScope.LocalMachine);
            // This file has no Version line, and its password is the Base64 of bytes protected
            // under the LocalMachine scope.
            File.WriteAllLines(path, new[] { "Server=127.0.0.1,14330", "Password=" + Convert.ToBase64String(dpapi) });
            using (var f = new FormConfig())
                Assert.Equal("Viejo123", Field<TextBox>(f, "txtPassword").Text);
        }

        [Fact]
        public void SaveRefusesMissingServer()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dbconfig");
            File.Delete(path);
            using (var f = new FormConfig())
            {
                f.Show();
                Field<TextBox>(f, "txtServer").Text = "";
                // With an empty server, the save must not create dbconfig and must put a message
                // starting with ¡Por favor in lblStatus.
                Field<Button>(f, "btnSave").PerformClick();
                Assert.False(File.Exists(path));
                Assert.StartsWith("¡Por favor", Field<Label>(f, "lblStatus").Text);
            }
        }
    }
}
