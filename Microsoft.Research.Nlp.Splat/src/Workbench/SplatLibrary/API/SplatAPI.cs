using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Microsoft.Research.Nlp
{
	/// <summary>
	/// An IAnalyzer provides a set of information to the larger system. It's helpful to decorate 
	/// IAnalyzer classes with ExportMetadata(Names...) and ExportMetadataAttribute(Languages...).  
	/// These are not included in this base class because in some cases they are not appropriate--
	/// in particular, for one class that supports multiple languages.  In such cases, add the 
	/// Language metadata to the IAnalyzer class inside its IAnalyzerFactory.
	/// <seealso cref="IAnalyzerFactory"/>
	/// <seealso cref="System.ComponentModel.Composition.ExportMetadataAttribute"/> 
	/// </summary>
	public interface IAnalyzer
	{
		/// <summary>
		/// Language codes such as "en", the only one the triples analyzer yields.
		/// </summary>
		IEnumerable<string> Languages { get; }
		/// <summary>
		/// One analyzer may report several names; the triples analyzer yields exactly one.
		/// </summary>
		IEnumerable<AnalysisName> Name { get; }


		/// <summary>
		/// Reads the analyses this object needs from the IAnalysisBag and writes its results back to it.
		/// </summary>
		/// <param name="b"></param>
		void Analyze(IAnalysisBag b);

	}

	/// <summary>
	/// An IAnalyzerFactory can CreateAnalyzer objects for the set of (Language, AnalysisName)'s it will Export. 
	/// <para>These factories are exported with the System.ComponentModel.Composition.Export attribute.
	/// Since project features will be implemented within a project/dll, extensions will provide and export such
	/// Analyzers in a generic way.</para>
	/// <para>MEF exports are also typically decorated with metadata to support the general contract of the export</para>
	/// <seealso cref="IAnalysisHost"/>
	/// <seealso cref="IAnalyzerFactory"/>
	/// <seealso cref="IAnalyzerFactoryHost"/>
	/// <seealso cref="System.ComponentModel.Composition.ExportMetadataAttribute"/>
	/// <seealso cref="System.ComponentModel.Composition.ExportAttribute"/>
	/// </summary>
	public interface IAnalyzerFactory
	{
		/// <summary>
		/// Enumerate over the language/analyses this factory can produce analyzers for
		/// </summary>
		IEnumerable<Tuple<string, AnalysisName>> Analyses { get; }

		/// <summary>
		/// The language should be one listed in Analyses. An implementation may ignore modelDir, as
		/// the triples factory does.
		/// </summary>
		IAnalyzer CreateAnalyzer(string langauge, string modelDir);
			}
}
