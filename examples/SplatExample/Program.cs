using System;
using System.Linq;
using Microsoft.Research.Nlp;

namespace SplatExample
{
    // SplatExample <modelDir> <lang> <analysis name parts...> [text]
    // Prints Demand(<analysis>) for the text, read from standard input, or else the last argument.
    static class Program
    {
        static int Main(string[] args)
        {
            string text = Console.IsInputRedirected ? Console.In.ReadToEnd() : "";
            int nameEnd = text.Length > 0 ? args.Length : args.Length - 1;
            if (nameEnd < 3)
            {
                Console.Error.WriteLine("usage: SplatExample <modelDir> <lang> <analysis name parts...> [text]");
                return 2;
            }
            if (text.Length == 0) text = args[args.Length - 1];

            var host = HostFactory.CreateHost(args[0]);
            var bag = host.CreateAnalysis(args[1], text);
            Console.WriteLine(bag.Demand(new AnalysisName(args.Skip(2).Take(nameEnd - 2).ToArray())));
            return 0;
        }
    }
}
