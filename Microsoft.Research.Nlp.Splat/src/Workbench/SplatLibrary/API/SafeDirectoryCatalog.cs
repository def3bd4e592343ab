/*
 * Builds a MEF catalog from every DLL in a directory and its subdirectories, skipping any assembly
 * that throws while it is loaded or inspected. Each such assembly that exports at least one part
 * joins an inner AggregateCatalog, and Parts reads straight from it.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Microsoft.Research.Nlp
{
	/// <summary>
	/// Inspired by:
	/// http://stackoverflow.com/questions/5489182/is-it-possible-to-force-mef-to-skip-a-corrupt-part-swallow-the-exception-and-m
	/// </summary>
	public class SafeDirectoryCatalog : ComposablePartCatalog
	{

		private readonly AggregateCatalog _catalog;

		public SafeDirectoryCatalog(string directory)
		{
			var files = Directory.EnumerateFiles(directory, "*.dll", SearchOption.AllDirectories);

			_catalog = new AggregateCatalog();

			foreach (var file in files)
			{
				try
				{
					var asmCat = new AssemblyCatalog(file);

					// ToList enumerates the parts inside the try, so an exception raised while
					// reading them is caught and logged here. Assemblies with no parts are not
					// added.
					if (asmCat.Parts.ToList().Count > 0)
						_catalog.Catalogs.Add(asmCat);
				}
				catch (Exception ex)
				{
					Trace.TraceWarning("When cataloging SPLAT providers, could not load DLL " + file + ": " + ex.ToString());
				}
			}
		}

		public override IQueryable<ComposablePartDefinition> Parts
		{
			get { return _catalog.Parts; }
		}
	}
}
