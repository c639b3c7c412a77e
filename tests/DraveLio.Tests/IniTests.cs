using System;
using System.IO;
using Xunit;

namespace DraveLio.Tests
{
    public class IniTests
    {
        // Local_Settings.ini goes through kernel32's INI calls (under Mono: stubs/Kernel32Ini, mapped in App.config).
        [Fact]
        public void ValueWrittenByLocalSettingsIsReadByIniFile()
        {
            string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Local_Settings.ini");
            File.Delete(ini);
            try
            {
                LocalSettings.Set("Default", "lang", "cn");
                LocalSettings.Set("APP", "Title", "收银 Caja");

                Assert.Equal("cn", IniFile.ReadString(ini, "DEFAULT", "Lang", "es"));
                Assert.Equal("收银 Caja", IniFile.ReadString(ini, "APP", "Title"));
                Assert.Equal("es", IniFile.ReadString(ini, "Default", "Missing", "es"));
            }
            finally
            {
                File.Delete(ini);
            }
        }
    }
}
