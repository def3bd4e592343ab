/*
 * Builds a semi-CRF named-entity tagger from per-language data files under BASEPATH. It can either
 * train and save a model or load one and label word lists. Both paths go through Sentence and
 * SemiCRFMonolingual, so training lines and tagging input share one token format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Common.Collections;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
	/// <summary>
	/// Tags named entities in a word sequence with a trained semi-Markov CRF model
	/// </summary>
	public class SemiCRFNER
	{
		private SimpleNERMonoExampleFactory m_factory;
		private SemiCRF<String, String, Sentence> m_semiCRf;
		private GlobalTagger m_globalTagger;
		private SemiCRFMonolingual m_testing = new SemiCRFMonolingual();
		public static string BASEPATH = ".";
		public SemiCRFNER(string modelFile, string lang)
		{
			
			// These flags are static, so they hold for every extractor, not just this instance.
			EmissionMonoFeatureExtractor.m_minFeatures = false;
			EmissionMonoFeatureExtractor.m_baseEntityFeaturesOnly = false;
			
			string datapath = Path.Combine(BASEPATH, lang);
			

			m_globalTagger = new GlobalTagger(lang, Path.Combine(datapath, "titles.dict"), Path.Combine(datapath, "phrases.dict"));
			

			String[] bioLabels = { "GPE", "ORG", "PER", "DATE" };

			
			
			String[] backgroundLabels = { "O" };
			m_factory = new SimpleNERMonoExampleFactory(4, new List<String>(bioLabels), new List<String>(backgroundLabels));
			
			
			String wikiClasses = Path.Combine(datapath, lang+".vocab.classes");
			EmissionMonoFeatureExtractor fe = new EmissionMonoFeatureExtractor(wikiClasses, lang, m_globalTagger);
			TransitionMonoFeatureExtractor tfe = new TransitionMonoFeatureExtractor(false);
			this.m_semiCRf = new SemiCRF<String, String, Sentence>(fe, tfe, m_factory, "<sos>");
			

			// A null model file skips reading a model and leaves the instance ready for Train.
			if (modelFile == null) return; // untrained, for Train
			Console.WriteLine(" - Reading in model");
			m_semiCRf.ReadModel(modelFile);
		}
		/// <summary>
		/// Trains the model on tagged sentences, one a line of word:tag (B-tag on the first word
		/// of an entity, tag on the next ones, nothing after the colon outside), and saves it
		/// </summary>
		public void Train(string trainFile, string modelFile)
		{
			List<Sentence> sentences = new List<Sentence>();
			foreach (string line in File.ReadAllLines(trainFile))
			{
				// No wiki tags are passed, so candidate spans are not filtered by them.
				sentences.Add(new Sentence(line, null, m_globalTagger));
			}
			m_semiCRf.Train(new List<Pair<List<Segment<String>>, SemiCRFGlobalContext<String, Sentence>>>(m_testing.Data(sentences)));
			m_semiCRf.SaveModel(modelFile);
		}
		public List<Triple<int, int, string>> ExtractNamedEntityChunks(List<String> words)
		{
			// Each word becomes "word:" with an empty tag. The added colon is the last one, so
			// colons inside a word survive the split. Example: New, York gives "New: York:".
			StringBuilder sb = new StringBuilder();
			foreach (String word in words)
			{
				sb.Append(word + ": ");
			}
			String sentence = "";
			if (sb.Length > 0)
			{
				sentence = sb.ToString(0, sb.Length - 1);
			}
			Sentence s = new Sentence(sentence, null, m_globalTagger);
			Pair<List<Segment<String>>, SemiCRFGlobalContext<String, Sentence>> pair = m_testing.ParseExample(s);
			List<Segment<String>> segments = m_semiCRf.GuessedLabels(pair.Second);
			List<Triple<int, int, String>> namedEntities = new List<Triple<int, int, String>>();
			foreach (Segment<String> guessed in segments)
			{
				// Segment end positions are inclusive, as ParseExample builds them, so each triple
				// holds the start, the length and the label. Every guessed segment is returned.
				namedEntities.Add(new Triple<int, int, String>(guessed.startPos, guessed.endPos - guessed.startPos + 1, guessed.label));
			}
			return namedEntities;

		}
	}
}
