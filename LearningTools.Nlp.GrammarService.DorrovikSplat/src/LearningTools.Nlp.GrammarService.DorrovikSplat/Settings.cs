/*
 * Reads integer tuning values from the configuration file that belongs to this assembly's
 * location. It falls back to default constants when the file can't be opened, the key is missing,
 * or the value is not an integer. Values are read again from the loaded configuration on every
 * property access rather than being cached, and all callers go through the single Instance.
 */
using System;
using System.Configuration;

namespace LearningTools.Nlp.GrammarService
{
    internal class Settings
    {
        private readonly Configuration _config;

        /// <summary>
        /// Sentences must have fewer words than this limit.
        /// </summary>
        public const int DefaultReadingComprehensionWordCountLimit = 60;
        /// <summary>
        /// The timeout is in milliseconds, because it is passed to Thread.Join as a wait time.
        /// </summary>
        public const int DefaultReadingComprehensionTimeout = 10000;

        public string this[string key]
        {
            get
            {
                return GetSettings(_config, key);
            }
        }

        /// <summary>
        /// Returns null when there is no configuration or no such key, which makes the properties
        /// use their defaults.
        /// </summary>
        private static string GetSettings(Configuration config, string key)
        {
            return config?.AppSettings.Settings[key]?.Value;
        }
        /// <summary>
        /// If the configuration can't be opened, _config stays null and every setting takes its
        /// default.
        /// </summary>
        protected Settings()
        {
            var assembly = typeof(Settings).Assembly.Location;
            try
            {
                _config = ConfigurationManager.OpenExeConfiguration(assembly);
            }
            catch (Exception)
            {
            }
        }

        public int ReadingComprehensionWordCountLimit
        {
            get
            {
                int value;
                if (!int.TryParse(this["ReadingComprehensionWordCountLimit"], out value))
                {
                    return DefaultReadingComprehensionWordCountLimit;
                }

                return value;
            }
        }

        public int ReadingComprehensionTimeout
        {
            get
            {
                int value;
                if (!int.TryParse(this["ReadingComprehensionTimeout"], out value))
                {
                    return DefaultReadingComprehensionTimeout;
                }

                return value;
            }
        }

        /// <summary>
        /// Created once, when the type is first used.
        /// </summary>
        public static readonly Settings Instance = new Settings();
    }
}
