using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Research.Nlp;

namespace SplatExample
{
    // SplatExample <modelDir> <lang> <analysis name parts...> [+ <analysis name parts...>]... [text]
    // Prints Demand(<analysis>) for the text, read from standard input, or else the last argument;
    // analyses joined by "+" are demanded in turn of the same text, one line each.
    static class Program
    {
        static int Main(string[] args)
        {
            string text = Console.IsInputRedirected ? Console.In.ReadToEnd() : "";
            int nameEnd = text.Length > 0 ? args.Length : args.Length - 1;
            if (nameEnd < 3)
            {
                Console.Error.WriteLine("usage: SplatExample <modelDir> <lang> <analysis name parts...> [+ <analysis name parts...>]... [text]");
                return 2;
            }
            if (text.Length == 0) text = args[args.Length - 1];

            var host = HostFactory.CreateHost(args[0]);
            var bag = host.CreateAnalysis(args[1], text);
            var parts = new List<string>();
            foreach (var arg in args.Skip(2).Take(nameEnd - 2).Concat(new[] { "+" }))
            {
                if (arg != "+") { parts.Add(arg); continue; }
                Console.WriteLine(bag.Demand(new AnalysisName(parts.ToArray())));
                parts.Clear();
            }
            return 0;
        }
    }
}
