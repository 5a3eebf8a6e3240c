/*
 * Opens either the shared or the per-user configuration file through ConfigurationManager's
 * mapped-file API and exposes its custom section as Root. Both paths end in the same relative file
 * name: one sits under the common program files folder and one under the user's local application
 * data. OpenUser seeds the user file from the common one the first time it is needed, so changes
 * written later by Save stay in the user's copy.
 */
using System;
using System.Configuration;
using System.IO;

namespace Customs.BravaRia.Configuration
{
    /// <summary>
    /// Wraps a configuration file read through the .NET configuration API, whose settings sit in
    /// the "bravaRia" section.
    /// </summary>
    public class ConfigManager
    {
        private static readonly string commonConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
            @"DranoLix\BravaRiaCustoms.config");

        private static readonly string userConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            @"DranoLix\BravaRiaCustoms.config");

        private System.Configuration.Configuration _config;
        private BravaRiaConfigurationSection _root;

        private ConfigManager(System.Configuration.Configuration config)
        {
            _config = config;
            // The result is null when the file lacks a "bravaRia" section of the expected type,
            // and Root is then null.
            _root = _config.GetSection("bravaRia") as BravaRiaConfigurationSection;
        }

        public BravaRiaConfigurationSection Root
        {
            get { return _root; }
        }

        public void Save()
        {
            _config.Save();
        }

        public static ConfigManager OpenCommon()
        {
            return Open(commonConfigPath);
        }

        public static ConfigManager OpenUser()
        {
            if (!File.Exists(userConfigPath))
            {
                if (!File.Exists(Path.GetDirectoryName(userConfigPath)))
                    Directory.CreateDirectory(Path.GetDirectoryName(userConfigPath));
                // The copy runs only when the user file is absent, so user settings saved earlier
                // are kept.
                File.Copy(commonConfigPath, userConfigPath, true);
            }
            return Open(userConfigPath);
        }

        public static ConfigManager Open(string path)
        {
            var fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = path;
            // ConfigurationUserLevel.None reads only the mapped file, and Save later writes back
            // to that same path.
            return new ConfigManager(ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None));
        }
    }
}
