/*
 * Holds serializable switches choosing which token features a named-entity predictor uses.
 */
using System;

namespace Common.NamedEntityRecognition
{
    [Serializable]
    public class NERPredOptions
    {
        public bool UseWord { get; set; }
        public bool UseWordShape { get; set; }
        public int CharNGrams { get; set; }
        public bool UseInitCapital { get; set; }
        public bool UseHyphen { get; set; }
        public bool UsePrevWord { get; set; }
        public bool UsePrevWordShape { get; set; }
        public bool UseNextWord { get; set; }
        public bool UseNextWordShape { get; set; }

        public NERPredOptions()
        {
            // By default every boolean switch is on and CharNGrams is 3.
            UseWord = true;
            UseWordShape = true;
            CharNGrams = 3;
            UseInitCapital = true;
            UseHyphen = true;
            UseNextWord = true;
            UseNextWordShape = true;
            UsePrevWord = true;
            UsePrevWordShape = true;
        }
    }
}
