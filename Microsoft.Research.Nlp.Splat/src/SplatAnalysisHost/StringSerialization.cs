using Newtonsoft.Json;

namespace Microsoft.Research.Nlp
{
    /// <summary>
    /// Analyses travel between analyzers as JSON strings.
    /// </summary>
    public static class StringSerialization
    {
        public static string Serialize(object o)
        {
            // A class built on List, such as Tokenization, is written as a JSON array of its
            // items.
            return JsonConvert.SerializeObject(o);
        }

        public static T Deserialize<T>(string s)
        {
            return JsonConvert.DeserializeObject<T>(s);
        }
    }
}
