/*
 * Tests two private rules of ServiceUpdate directly: version comparison through reflection, and
 * reading settings from the config file of a Server.exe placed beside the tests.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace WelviFen.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Reflection finds the private instance method by name. The ServiceUpdate is disposed
        /// after the call because it is a Component.
        /// </summary>
        private static bool CompareVersion(string remoteVersion, string localFileVersion)
        {
            MethodInfo method = typeof(ServiceUpdate).GetMethod("CompareVersion", BindingFlags.Instance | BindingFlags.NonPublic);
            using (ServiceUpdate service = new ServiceUpdate())
            {
                return (bool)method.Invoke(service, new object[] { remoteVersion, localFileVersion });
            }
        }

        [Fact]
        public void CompareVersionUpdatesOnlyToANewerFourPartVersion()
        {
            Assert.False(CompareVersion("2.0.0", "1.0.0.0"));
            Assert.False(CompareVersion("", "1.0.0.0"));
            Assert.True(CompareVersion("1.0.0.0", ""));
            Assert.True(CompareVersion("1.0.0.0", "1.0.0"));
            Assert.False(CompareVersion("1.2.3.4", "1.2.3.4"));
            Assert.True(CompareVersion("1.2.3.5", "1.2.3.4"));
            Assert.True(CompareVersion("1.10.0.0", "1.9.9.9"));
            Assert.False(CompareVersion("1.2.9.9", "1.3.0.0"));
            Assert.False(CompareVersion("2.0.0.0", "10.0.0.0"));
        }

        [Fact]
        public void GetConfigValueReadsServerExeConfig()
        {
            // Server.exe and its .config are written into the test's base directory, where
            // GetConfigValue looks for them.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string exe = Path.Combine(dir, "Server.exe");
            File.WriteAllText(exe, "");
            File.WriteAllText(exe + ".config",
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <appSettings>\n" +
                "    <add key=\" serverport \" value=\"12345\" />\n" +
                "    <add key=\"ProxyServer\" value=\"http://127.0.0.1:3128\" />\n" +
                "  </appSettings>\n</configuration>\n");

            using (ServiceUpdate service = new ServiceUpdate())
            {
                try
                {
                    Assert.Equal("12345", service.GetConfigValue("ServerPort", "11108"));
                    Assert.Equal("http://127.0.0.1:3128", service.GetConfigValue("PROXYSERVER", ""));
                    // A key absent from appSettings gives the supplied default.
                    Assert.Equal("none", service.GetConfigValue("Missing", "none"));

                    File.Delete(exe);
                    // With Server.exe deleted, the default comes back even though the .config file
                    // is still there.
                    Assert.Equal("11108", service.GetConfigValue("ServerPort", "11108"));
                }
                finally
                {
                    // File.Delete does not throw on a missing file, so deleting Server.exe a
                    // second time is harmless.
                    File.Delete(exe);
                    File.Delete(exe + ".config");
                }
            }
        }
    }
}
