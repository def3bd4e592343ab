/*
 * Parses a line of "word:tag" tokens into words, gold entities and every candidate span of up to
 * maxEntityLength words, each built as an Entity against the same wiki tags. Gold entities come
 * from runs of equal gold tags. Candidates are filtered by the wiki tags and indexed by start and
 * length for GetTargetEntityByIndex. maxEntityLength is static, so a change affects only sentences
 * built afterwards.
 */
using System;
using System.Collections.Generic;
using Common.Collections;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
	/// <summary>
	/// Represent a sentence with named entity labels
	/// and source labels
	/// </summary>
	class Sentence
	{
		private String[] m_words;
		private string[] rawTags;

		private List<Entity> m_possibleEntities;

		private List<Entity> m_goldEntities;

		public IPhraseCountDictionary globalWikiTagger;

		private Dictionary<Pair<int, int>, Entity> m_indexedEntities = new Dictionary<Pair<int, int>, Entity>();



		private String[] m_rawTgtTags;

		public static int maxEntityLength = 5;


		public String[] Words
		{
			get
			{
				return m_words;
			}
			set
			{
				m_words = value;
			}
		}
		internal List<Entity> PossibleEntities
		{
			get
			{
				return m_possibleEntities;
			}
			set
			{
				m_possibleEntities = value;
			}
		}
		internal List<Entity> GoldEntities
		{
			get
			{
				return m_goldEntities;
			}
			set
			{
				m_goldEntities = value;
			}
		}

		public String[] RawTgtTags
		{
			get
			{
				return m_rawTgtTags;
			}
			set
			{
				this.m_rawTgtTags = value;
			}
		}

		/// <summary>
		/// Returns null when no candidate was kept for that start and length, for example a span
		/// longer than maxEntityLength or one that mixes wiki types.
		/// </summary>
		public Entity GetTargetEntityByIndex(int startPosition, int length)
		{
			Pair<int, int> key = new Pair<int, int>(startPosition, length);
			Entity targetMention = null;
			if (!this.m_indexedEntities.TryGetValue(key, out targetMention))
			{
				return null;
			}
			return targetMention;
		}

		/*
		 * Forms a sentence (token sequence) as entities, based on positions given in the BIO tags
		 */
		public Sentence(String taggedwords, string[] wikitags, IPhraseCountDictionary gTagger)
		{
			String[] tagged = taggedwords.Split(new char[0]);

			// Without wiki tags every token gets an empty one, so ContainsMultipleEntities keeps
			// every span.
			if (wikitags == null)
			{
				wikitags = new string[tagged.Length];
				for (int i = 0; i < wikitags.Length; i++)
				{
					wikitags[i] = "";
				}
			}

			RawTgtTags = wikitags;

			// Initialize a global context
			this.globalWikiTagger = gTagger;

			// This check runs after the defaulting above, so a supplied wiki tag array must have
			// one entry per token.
			if (tagged.Length != wikitags.Length)
			{
				throw new Exception("Mismatched dimensions!");
			}
			this.m_words = new String[tagged.Length];
			this.rawTags = new string[tagged.Length];
			for (int i = 0; i < m_words.Length; i++)
			{
				string[] tokens = Entity.GetSplitPair(tagged[i]);
				m_words[i] = tokens[0];
				rawTags[i] = (tokens.Length > 1) ? tokens[1] : "";
			}

			// Extract gold entities (no overlaps)
			List<string[]> taggedEntities = GetEntitiesFromTags(rawTags);
			m_goldEntities = new List<Entity>();
			// Entities receive the raw "word:tag" tokens and split them again themselves.
			List<String> wordList = new List<string>(tagged);
			foreach (string[] entity in taggedEntities)
			{
				string type = entity[1];
				String[] positions = entity[0].Split(new char[0]);
				int iBegin = int.Parse(positions[0]);
				// Entity spans from iBegin to iEnd (inclusive)

				m_goldEntities.Add(new Entity(wordList, RawTgtTags, iBegin, iBegin + positions.Length - 1, "", gTagger));
			}


			// Extract all eligible entities of length <= 5
			m_possibleEntities = new List<Entity>();
			for (int length = 1; length < maxEntityLength + 1; length++)
			{
				// The bound keeps each span inside the sentence: with 3 words and length 2, the
				// starts are 0 and 1.
				for (int iBegin = 0; iBegin < m_words.Length - (length - 1); iBegin++)
				{
					List<String> ts = new List<String>();
					for (int t = iBegin; t < iBegin + length; ++t)
					{
						ts.Add(this.RawTgtTags[t]);
					}
					List<String> pEntity = ts;
					if (ContainsMultipleEntities(pEntity))
					{
						continue; // no overlapping entities
					}
					Entity pe = new Entity(wordList, RawTgtTags, iBegin, iBegin + length - 1, "", globalWikiTagger);
					m_possibleEntities.Add(pe);
					m_indexedEntities.Add(new Pair<int, int>(iBegin, length), pe);
				}
			}
		}

		/// <summary>
		/// Groups consecutive equal non-empty tags into runs and returns the space-separated
		/// positions with the type, B- removed. A B- tag always opens a new run, even right after
		/// the same type. Any non-empty tag forms a run, "O" included. Example: B-PER, PER, empty,
		/// B-ORG gives ("0 1", PER) and ("3", ORG).
		/// </summary>
		public static List<string[]> GetEntitiesFromTags(string[] tagged)
		{
			List<string[]> entities = new List<string[]>();
			string curTag = "";
			int iStart = 0;

			for (int i = 0; i < tagged.Length; i++)
			{
				if (i == 0 && tagged[i] != "")
				{
					iStart = 0;
					curTag = tagged[i].Replace("B-", "");
					continue;
				}
				if (curTag != tagged[i])
				{
					if (iStart > -1 && curTag != "")
					{
						string range = iStart + "";
						for (int x = iStart + 1; x < i; x++)
						{
							range = range + " " + x;
						}
						entities.Add(new string[] { range, curTag });
					}
					if (tagged[i] != "")
					{
						iStart = i;
						curTag = tagged[i].Replace("B-", "");
					}
					else
					{
						iStart = -1;
						curTag = "";
					}
				}
			}
			if (iStart > -1 && curTag != "")
			{
				string range = iStart + "";
				for (int x = iStart + 1; x < tagged.Length; x++)
				{
					range = range + " " + x;
				}
				entities.Add(new string[] { range, curTag });
			}
			return entities;
		}

		/// <summary>
		/// Compares each tag with the first non-empty one, ignoring B-, so only a change of type
		/// counts. Empty, PER, ORG gives true, while PER, empty, PER and B-PER, B-PER both give
		/// false.
		/// </summary>
		public static bool ContainsMultipleEntities(List<String> ts)
		{
			String prevTag = ts[0].Replace("B-", "");
			for (int i = 1; i < ts.Count; i++)
			{
				String t = ts[i].Replace("B-", "");
				if (prevTag != "" && t != "" && prevTag != t)
				{
					return true; // different entities
				}
				if (prevTag == "")
				{
					prevTag = t;
				}
			}
			return false;
		}
	}
}
