using System.Configuration;

namespace BasicTool
{
    /// <summary>
    /// App.config 设置
    /// </summary>
    public static class ConfigInfo
    {
        /// <summary>
        /// appSettings 中该键的值
        /// </summary>
        public static string GetConfigValue(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
