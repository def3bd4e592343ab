using System.Runtime.CompilerServices;

// The phrase rule extractor program (BELTATECPhrRuleExtractor.exe) runs on the BelviNex classes of this library.
[assembly: InternalsVisibleTo("BELTATECPhrRuleExtractor")]
