using System;
using System.IO;

namespace JALMENIA.ApplicationStandard.Tests
{
    /// <summary>
    /// Runs code in an application domain of its own that reads another configuration file from Configs\.
    /// </summary>
    public static class OtherConfiguration
    {
        public static void Run(string configFile, CrossAppDomainDelegate action)
        {
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
            setup.ConfigurationFile = Path.Combine(Path.Combine(setup.ApplicationBase, "Configs"), configFile);
            AppDomain domain = AppDomain.CreateDomain(configFile, null, setup);
            try
            {
                domain.DoCallBack(action);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }
}
