/*
 * Holds an XML-serialized configuration that gives each language a tag file name and
 * whitespace-separated word lists, one per part-of-speech class. LoadConfig deserializes a file
 * into PosConfig and upper-cases every Language value. It returns an empty config when the path is
 * null or empty. SaveConfig writes the same structure back.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml.Serialization;

namespace Common.MT.PhrasalDecoder
{
	public class OneLangInfo
	{
		public string Language;
		public string TagFile;
		public string DT;
		public string PRONDET;
		public string PERSPRON;
		public string CC;
		public string IN;
		public string WP;
		public string PUNCT;
	}
	public class PosConfig
	{
		public List<OneLangInfo> LangItems = new List<OneLangInfo>();
		public PosConfig() { }
		public static PosConfig LoadConfig(string configFile)
		{
			if (string.IsNullOrEmpty(configFile))
				return new PosConfig();
			PosConfig config = null;
			XmlSerializer serializer1 = new XmlSerializer(typeof(PosConfig));
			// Deserializing an object from the configFile.
			using (StreamReader sr = new StreamReader(configFile, true))
			{
				config = (PosConfig)serializer1.Deserialize(sr);
			}
			foreach (OneLangInfo lang in config.LangItems)
			{
				// Normalizes codes so later comparisons can use upper-case language names.
				lang.Language = lang.Language.ToUpperInvariant();
			}
			// Returning the object.
			return config;
		}
		public void SaveConfig(string configFile)
		{
			XmlSerializer serializer1 = new XmlSerializer(typeof(PosConfig));
			// Encoding.Unicode writes UTF-16 with a byte order mark, which the detecting
			// StreamReader in LoadConfig recognizes.
			using (StreamWriter sw = new StreamWriter(configFile, false, Encoding.Unicode))
			{
				// Serializing the object to configFile.
				serializer1.Serialize(sw, this);
			}
		}
	}
}
