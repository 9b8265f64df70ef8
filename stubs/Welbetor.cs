// Stand-ins for the maker's Welbetor libraries: the process plug-in interfaces, the config utility
// (reads the host program's appSettings) and the DTMWorks resource strings (Properties/Resources.resx).
using System;
using System.Configuration;
using System.Resources;

namespace Welbetor.Utility.ProcessPluginExtension
{
    public interface IProcessPluginExtension
    {
        void Initialize(IUiPluginHandler controlSetter, string hostId);
        void Uninitialize();
    }

    public interface IUiPluginHandler
    {
        void SetUserControl(Guid uiPluginId, object control);
    }
}

namespace Welbetor.Fa.Config.Utility
{
    public class ConfigUtility
    {
        private static readonly ConfigUtility instance = new ConfigUtility();

        public static ConfigUtility GetInstance()
        {
            return instance;
        }

        public CommonConfigUtility CommonConfigUtility { get; } = new CommonConfigUtility();
    }

    public class CommonConfigUtility
    {
        public string GetValueFromKey(string key, string defaultValue)
        {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }
    }
}

namespace Welbetor.ResourceLibrary.DTMWorks.Properties
{
    public class Resources
    {
        private static ResourceManager resourceManager;

        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceManager == null)
                {
                    resourceManager = new ResourceManager("Welbetor.ResourceLibrary.DTMWorks.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceManager;
            }
        }

        public static string IDR_EXCEPTION_FAILEDTOCONNECT
        {
            get { return ResourceManager.GetString("IDR_EXCEPTION_FAILEDTOCONNECT"); }
        }
    }
}
