/*
 * Represents a contiguous span of a tokenized sentence as a candidate named entity. The
 * constructor splits each "word:tag" token, keeps the gold tags, wiki tags and absolute positions,
 * and condenses each tag sequence into one label with GetTag. It also asks the phrase dictionary
 * for a smoothed tag distribution over the span's text. GuessedSourceTag returns either the gold
 * label or the wiki label, chosen by the static SourceGoldOnly switch, which every instance
 * shares.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Common.Collections;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
	public class Entity
	{
		private string[] words;
		private string[] tags;
		private string[] tagsByWiki;
		private int[] positions;
		public string tag;
		private string tagByWiki;
		private bool m_isgold;

		private static string[] alltags = { "GPE", "PER", "DATE", "ORG" };

		public string combinedTag;
		public string StanfordTag;
		public string globalTaggerTag;
		public Dictionary<string, double> globalTagProbs;

		private static string noEntity = "NONE";
		/// <summary>
		/// Pseudo count given to "NONE" before normalizing, so a span with few or no dictionary
		/// counts still leans towards no entity.
		/// </summary>
		private static double nEPseudoC = 2.0;
		public static bool SourceGoldOnly = false;

		public int index;

		public bool Isgold
		{
			get
			{
				return m_isgold;
			}
			set
			{
				m_isgold = value;
			}
		}

		public string GuessedSourceTag()
		{
			if (SourceGoldOnly)
			{
				return this.GetTag();
			}
			return GetTagByWiki();
		}

		/// <summary>
		/// Tags that the dictionary never produced for this phrase get a fixed 0.001 instead of
		/// zero.
		/// </summary>
		public double GetProb(string tag)
		{
			double prob = 0.0;
			if (globalTagProbs.TryGetValue(tag, out prob))
			{
				return prob;
			}
			return 0.001;
		}

		public static String ToString(List<String> items)
		{
			if (items.Count == 0)
			{
				return "";
			}
			StringBuilder sb = new StringBuilder();
			foreach (String s in items)
			{
				sb.Append(s);
				sb.Append(" ");
			}
			return sb.ToString(0, sb.Length - 1);
		}

		/// <summary>
		/// The dictionary counts and the NONE pseudo count are each divided by their sum, and the
		/// largest share sets globalTaggerTag. Example: PER 6 and ORG 2 give a sum of 10, so NONE
		/// 0.2, PER 0.6 and ORG 0.2, and the tag is PER. With no counts, NONE gets 1.0.
		/// </summary>
		private void SetGlobalDistribution(List<string> ws, IPhraseCountDictionary gTagger)
		{
			string phrase = ToString(ws);
			Counter<string> tagCounts = gTagger.TagCounts(phrase);
			globalTagProbs = new Dictionary<string, double>();
			double denom = Entity.nEPseudoC;
			globalTagProbs.Add(Entity.noEntity, Entity.nEPseudoC);
			if (tagCounts != null)
			{
				foreach (string tag in tagCounts.Keys)
				{
					denom += tagCounts.GetCount(tag);
					globalTagProbs.Add(tag, tagCounts.GetCount(tag));
				}
			}
			double max = 0.0;
			globalTaggerTag = Entity.noEntity;
			List<string> toNormalize = new List<string>(globalTagProbs.Keys);
			foreach (string s in toNormalize)
			{
				globalTagProbs[s] = globalTagProbs[s] / denom;
				if (globalTagProbs[s] > max)
				{
					max = globalTagProbs[s];
					globalTaggerTag = s;
				}
			}
		}

		/// <summary>
		/// iBegin and iEnd are inclusive indexes into ws and wikitags. The gold tag is built from
		/// the entity's own tags alone, so the span always counts as ending the sentence and
		/// "&lt;eos&gt;" is always added. The wiki tag is built against the whole sentence, so it
		/// checks the token after the span.
		/// </summary>
		public Entity(List<String> ws, String[] wikitags, int iBegin, int iEnd, String stanfordTag, IPhraseCountDictionary gTagger)
		{
			words = new string[iEnd - iBegin + 1];
			tags = new string[iEnd - iBegin + 1];
			positions = new int[iEnd - iBegin + 1];
			tagsByWiki = new string[iEnd - iBegin + 1];
			this.StanfordTag = stanfordTag;
			for (int i = iBegin; i < iEnd + 1; i++)
			{
				string[] parts = GetSplitPair(ws[i]); // separate word into its tag if it has
				words[i - iBegin] = parts[0];
				tags[i - iBegin] = (parts.Length > 1) ? parts[1] : "";
				positions[i - iBegin] = i;
				tagsByWiki[i - iBegin] = wikitags[i].Replace("B-", ""); // trim whatever prefix if exists
			}

			SetGlobalDistribution(new List<string>(words), gTagger);

			this.tag = (tags[0] != "") ? tags[0] : "";
			this.tagByWiki = (tagsByWiki[0] != "") ? tagsByWiki[0] : "";

			int[] inorder = new int[tags.Length];
			for (int i = 0; i < inorder.Length; i++) { inorder[i] = i; }

			this.tag = GetTag(tags, inorder, tags.Length);
			this.tagByWiki = GetTag(wikitags, positions, wikitags.Length);
			m_isgold = false;
		}

		/// <summary>
		/// A B- tag adds "$" and its type; other tags add their type, with E- stripped, only when
		/// it changes. "&lt;eos&gt;" is added when the span ends the sentence or the next tag is
		/// "O", empty or B-. A span that starts at B- and ends at a boundary loses both markers;
		/// any other span keeps "_" on its open side. Example: B-PER, PER followed by O gives
		/// "$PER&lt;eos&gt;" and then "PER", while a lone PER followed by PER gives "_PER_".
		/// </summary>
		public static String GetTag(String[] otherTags, int[] positions, int sentLength)
		{
			String ret = "";
			String prev = "";
			for (int i = 0; i < positions.Length; i++)
			{
				if (otherTags[positions[i]].StartsWith("B-"))
				{
					ret += "$"; // marks a begin tag
					prev = otherTags[positions[i]].Substring(2);
					ret += prev;
				}
				else
				{
					String trimmed = otherTags[positions[i]];
					if (trimmed.StartsWith("E-"))
					{
						trimmed = trimmed.Substring(2);
					}
					if (trimmed != prev)
					{
						prev = trimmed;
						ret += prev;
					}
				}
			}
			if (positions[positions.Length - 1] == sentLength - 1)
			{
				ret += "<eos>";
			}
			else
			{
				int next = positions[positions.Length - 1] + 1;
				if (otherTags[next].Equals("O") || otherTags[next].Equals("") || otherTags[next].StartsWith("B-"))
				{
					ret += "<eos>";
				}
			}
			if (!ret.StartsWith("$"))
			{
				ret = "_" + ret; // indicates the span does not start at a begin tag
			}
			if (!ret.EndsWith("<eos>"))
			{
				ret += "_"; // indicates the span does not end at an entity boundary
			}
			if (ret.StartsWith("$") && ret.EndsWith("<eos>"))
			{
				ret = ret.Substring(1, ret.Length - 6); // need to trim the special beginning and end tags
			}
			return ret;
		}

		/// <summary>
		/// Splits at the last colon, so the word itself may contain colons: "a:b:PER" gives "a:b"
		/// and "PER".
		/// </summary>
		public static String[] GetSplitPair(String pair)
		{
			int cIndex = pair.LastIndexOf(":");
			if (cIndex < 0)
			{
				return new String[] { pair };
			}
			String word = pair.Substring(0, cIndex);
			String tag = pair.Substring(cIndex + 1);
			String[] ret = new String[2];
			ret[0] = word;
			ret[1] = tag;
			return ret;
		}

		public bool HasPosition(int idx)
		{
			foreach (int i in positions)
			{
				if (idx == i)
				{
					return true;
				}
			}
			return false;
		}

		public string GetName()
		{
			return String.Join(" ", words);
		}

		public String[] GetWords()
		{
			return words;
		}

		public String GetWord(int i)
		{
			return words[i];
		}

		public int[] GetPositions()
		{
			return positions;
		}

		public String[] GetTags()
		{
			return tags;
		}

		public String GetTag()
		{
			return tag;
		}

		public String[] GetTagsByWiki()
		{
			return tagsByWiki;
		}

		public String GetTagByWiki()
		{
			return tagByWiki;
		}

	}
}
