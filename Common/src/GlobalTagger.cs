/*
 * Maps a phrase to counts of the entity tags it was seen with, using two dictionary files loaded
 * in the constructor. Title entries need an exact match and are checked first. Phrase entries are
 * reached only after the phrase passes capitalization and stop-word checks. The stored counters
 * are returned as they are, so callers share them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common.Collections;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
	public class GlobalTagger : IPhraseCountDictionary
	{
		private string languageCode = "en"; // default
		private Dictionary<string, Counter<string>> titleToTagCount = new Dictionary<string, Counter<string>>();
		private Dictionary<string, Counter<string>> phraseToTagViaTitleCount = new Dictionary<string, Counter<string>>();


		public GlobalTagger(string language, string titletagsfile, string phrasestagsfile)
		{
			languageCode = language;
			using (StreamReader sr = new StreamReader(File.OpenRead(titletagsfile)))
			{
				string line = "";
				while ((line = sr.ReadLine()) != null)
				{
					// Each line holds a phrase followed by tab-separated tag and count pairs. A
					// tag left without a count is reported and skipped, and a non-numeric count
					// throws. A phrase that appears on two lines makes Add throw.
					string[] tabSplit = line.Split("\t".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
					string phrase = tabSplit[0];
					Counter<string> tagCount = new Counter<string>();
					for (int i = 1; i < tabSplit.Length; i += 2)
					{
						if (i + 1 >= tabSplit.Length)
						{
							Console.Error.WriteLine("Weird line length " + tabSplit.Length + " line: " + line);
							continue;
						}
						int count = int.Parse(tabSplit[i + 1]);
						tagCount.Increment(tabSplit[i], count);
					}
					titleToTagCount.Add(phrase, tagCount);
				}
			}
			ReadPhrasesToTag(phrasestagsfile);
		}

		/// <summary>
		/// Uses the same format as the title file and fills the table that TagCounts falls back on.
		/// </summary>
		public void ReadPhrasesToTag(string phraseToTagCount)
		{
			using (StreamReader sr = new StreamReader(File.OpenRead(phraseToTagCount)))
			{
				string line = "";
				while ((line = sr.ReadLine()) != null)
				{
					string[] tabSplit = line.Split("\t".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
					string phrase = tabSplit[0];
					Counter<string> tagCount = new Counter<string>();
					for (int i = 1; i < tabSplit.Length; i += 2)
					{
						if (i + 1 >= tabSplit.Length)
						{
							Console.Error.WriteLine("Weird line length " + tabSplit.Length + " line: " + line);
							continue;
						}
						int count = int.Parse(tabSplit[i + 1]);
						tagCount.Increment(tabSplit[i], count);
					}
					phraseToTagViaTitleCount.Add(phrase, tagCount);
				}
			}
		}

		/**
		 * Returns a counter of times a phrase was tagged
		 * with a certain tag
		 */
		public Counter<string> TagCounts(string phrase)
		{
			Counter<string> tagCount = null;
			if (titleToTagCount.TryGetValue(phrase, out tagCount))
			{
				return tagCount;
			}
			// The phrase is split on whitespace. For en, bg, es and fr, the first and last words
			// must start with an uppercase letter or a digit, so "new York" gets null even if it
			// is listed. The single words "The" and "A" are refused in every language.
			string[] words = phrase.Split(new char[0]);
			if (languageCode.Equals("en") || languageCode.Equals("bg") || languageCode.Equals("es") || languageCode.Equals("fr"))
			{
				if (!FirstCapOrnum(words[0]))
				{
					return null;
				}
				if (!FirstCapOrnum(words[words.Length - 1]))
				{
					return null;
				}
			}
			if (words.Length == 1 && words[0].Equals("The"))
			{
				return null;
			}
			if (words.Length == 1 && words[0].Equals("A"))
			{
				return null;
			}
			if (phraseToTagViaTitleCount.TryGetValue(phrase, out tagCount))
			{
				return tagCount;
			}
			return null;
		}

		private bool FirstCapOrnum(String w)
		{
			if (w.Length == 0) return false;
			if (Char.IsUpper(w[0])) return true;
			if (Char.IsNumber(w[0])) return true;
			return false;
		}
	}
}
