/*
 * Loads a tab-separated file into parallel growable arrays, encoding target, input and feature
 * strings into three vocabularies as they first appear. Each non-empty line adds one row holding a
 * target id, an input id or -1, and its parsed features. An empty line adds a row with target and
 * input -1 and no features, marking a sequence break.
 */
using System;
using System.Linq;

using Common.Text;
using Common.Utils;
using Common.Collections;
using Common.IO;

namespace Common.MachineLearning.ConditionalMarkovModel
{
  public class Data
  {
    public Vocab FeatureVocab, TargetVocab, InputVocab;
    public ChunkedArray<int> Targets, Inputs, Offsets;
    public ChunkedArray<Pair<int, double>> Features;

    public Data(string datafile)
    {
      FeatureVocab = new Vocab(false);
      TargetVocab = new Vocab(false);
      InputVocab = new Vocab(false);
      Targets = new ChunkedArray<int>(65536);
      Offsets = new ChunkedArray<int>(65536);
      Inputs = new ChunkedArray<int>(65536);
      // The leading 0 makes row n's features span Offsets[n] to Offsets[n+1].
      Offsets.Add(0);
      Features = new ChunkedArray<Pair<int, double>>(65536);
      string[] temp;

      foreach (string line in FileEnum.GetLines(datafile))
      {
        if (line.Length == 0)
        {
          Offsets.Add(Features.Count);
          Targets.Add(-1);
          Inputs.Add(-1);
          continue;
        }

        temp = line.Split('\t');
        Targets.Add(TargetVocab.Encode(temp[0]));
        if (!String.IsNullOrEmpty(temp[1]))
          Inputs.Add(InputVocab.Encode(temp[1]));
        else
          Inputs.Add(-1);

        for (int i = 2; i < temp.Length; i++)
          Features.Add(Helpers.ParseFeature(temp[i], FeatureVocab, false));
        Offsets.Add(Features.Count);
      }
    }
  }
}
