/*
 * Checks that a value stored through LocalSettings.Set lands in Local_Settings.ini beside the test
 * binary. Both the private Program.ReadIniString, reached by reflection, and IniFile.ReadString
 * must read it back, including a non-ASCII value.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace DraveLio.Tests
{
    public class IniTests
    {
        // Local_Settings.ini goes through kernel32's INI calls (under Mono: stubs/Kernel32Ini, mapped in App.config).
        [Fact]
        public void ValueWrittenByLocalSettingsIsReadByProgramAndIniFile()
        {
            string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Local_Settings.ini");
            // Starting with no file means the asserts see only what the two Set calls wrote; the
            // finally block deletes the file again.
            File.Delete(ini);
            try
            {
                LocalSettings.Set("Default", "lang", "cn");
                LocalSettings.Set("APP", "Title", "收银 Caja");
                var readIniString = typeof(LocalSettings).Assembly.GetType("DraveLio.Program").GetMethod("ReadIniString", BindingFlags.NonPublic | BindingFlags.Static);

                Assert.Equal("cn", readIniString.Invoke(null, new object[] { "Local_Settings.ini", "Default", "lang", "es" }));
                // Section and key are given in a different case from how they were written, so
                // this passes only if ReadString matches them case-insensitively.
                Assert.Equal("cn", IniFile.ReadString(ini, "DEFAULT", "Lang", "es"));
                Assert.Equal("收银 Caja", IniFile.ReadString(ini, "APP", "Title"));
                // A key missing from an existing section yields the supplied default.
                Assert.Equal("es", IniFile.ReadString(ini, "Default", "Missing", "es"));
            }
            finally
            {
                File.Delete(ini);
            }
        }
    }
}
