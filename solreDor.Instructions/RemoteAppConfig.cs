using System;
using System.Configuration;
using System.Linq;
using System.Reflection;

namespace solreDor.Instructions
{
    /// <summary>
    /// Runs code under another .config file: Change points the AppDomain at the file and makes
    /// ConfigurationManager read it anew; disposing the result puts the old file back.
    /// </summary>
    public static class RemoteAppConfig
    {
        public static IDisposable Change(string configFilePath)
        {
            return new ChangedConfig(configFilePath);
        }

        private class ChangedConfig : IDisposable
        {
            private readonly string oldConfigFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;

            public ChangedConfig(string configFilePath)
            {
                Use(System.IO.Path.GetFullPath(configFilePath));
            }

            public void Dispose()
            {
                Use(oldConfigFile);
            }

            private static void Use(string file)
            {
                AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", file);
                const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
                var configSystem = typeof(ConfigurationManager).GetField("configSystem", flags);
                if (configSystem != null)
                {
                    // Mono reads the file name from the AppDomain's own setup, and the configuration
                    // once per configuration system.
                    var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance)
                        .GetValue(AppDomain.CurrentDomain, null);
                    setup.ConfigurationFile = file;
                    var clientSystem = typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem");
                    configSystem.SetValue(null, Activator.CreateInstance(clientSystem, true));
                    return;
                }
                // .NET Framework: drop the cached configuration so it is read from APP_CONFIG_FILE.
                typeof(ConfigurationManager).GetField("s_initState", flags).SetValue(null, 0);
                typeof(ConfigurationManager).GetField("s_configSystem", flags).SetValue(null, null);
                typeof(ConfigurationManager).Assembly.GetTypes().First(t => t.FullName == "System.Configuration.ClientConfigPaths")
                    .GetField("s_current", flags).SetValue(null, null);
            }
        }
    }

}
