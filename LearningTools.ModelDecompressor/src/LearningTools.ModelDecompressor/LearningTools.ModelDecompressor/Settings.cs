/*
 * Opens the assembly's .config file once and exposes its appSettings, both by key and as a cached
 * dictionary that ModelDecompressor treats as the list of folders to process.
 */
using System;
using System.Collections.Generic;
using System.Configuration;

namespace LearningTools
{
    internal class Settings
    {
        public static readonly Settings Instance = new Settings();

        private readonly Configuration _config;

        private Dictionary<string, string> _decompressions;

        public string this[string key]
        {
            // Returns null when the config could not be opened or the key is absent.
            get { return _config?.AppSettings.Settings[key]?.Value; }
        }

        protected Settings()
        {
            var assemblyLocation = this.GetType().Assembly.Location;
            // A failure here is swallowed and leaves _config null, so the indexer returns null and
            // Decompressions is empty.
            try
            {
                _config = ConfigurationManager.OpenExeConfiguration(assemblyLocation);
            }
            catch (Exception)
            {

            }
        }

        public Dictionary<string, string> Decompressions
        {
            get
            {
                if (_decompressions == null)
                {
                    _decompressions = new Dictionary<string, string>();
                    if (_config != null)
                    {
                        // Every appSettings entry is copied, so any setting in the file counts as
                        // a folder to decompress.
                        foreach (KeyValueConfigurationElement config in _config.AppSettings.Settings)
                        {
                            _decompressions.Add(config.Key, config.Value);
                        }
                    }
                }
                return _decompressions;
            }
        }
    }

}
