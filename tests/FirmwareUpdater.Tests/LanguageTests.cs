using System.Diagnostics;
using System.IO;
using System.Text;
using FirmwareUpdater.Core;
using STMTCPClient.Language;
using Xunit;

namespace FirmwareUpdater.Tests
{
    public class LanguageTests
    {
        /// <summary>Runs the program with no arguments, its settings file in its own temp folder.</summary>
        private static string RunProgram(string tempDir)
        {
            var start = new ProcessStartInfo("mono", "\"" + typeof(UpgradeEngine).Assembly.Location + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            start.EnvironmentVariables["TMPDIR"] = tempDir;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["LANG"] = start.EnvironmentVariables["LC_ALL"] = "C.UTF-8";
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }

        [Fact]
        public void SavedDefaultLangPicksTheLanguage()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fwu-lang-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string ini = Path.Combine(dir, "CloudV3-Update-Tool.ini");

            // The first run saves the culture's choice: English for any culture but zh-CN.
            Assert.Equal(LangEN.enLng.Usage, RunProgram(dir).Replace("\r", ""));
            Assert.Equal("1", File.ReadAllText(ini).Trim().Split('=')[1]);

            // A saved choice wins over the culture.
            File.WriteAllText(ini, "[DefaultLang]\nDefaultLang=0\n");
            Assert.Equal(new Lang().Usage, RunProgram(dir).Replace("\r", ""));
        }
    }
}
