// Stand-in for the sort programs asort.exe and usort.exe that Common's SortFile.Sort and Topicbuilder run
// through Shell.Run; they can't be had. It sorts the lines of a file as its callers' arguments ask:
//   [-n] [-r] [-e <n>] -o <outfile> <infile>
// -n orders by the number at the start of each line (then by the whole line), -r reverses the order,
// -e (the memory to use) is taken and ignored. Run as asort.exe it sorts bytes (ANSI text, compared byte by
// byte); run as usort.exe it sorts Unicode text (UTF-8, or UTF-16 with its byte order mark), written back in
// the encoding it was read in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

public static class SortProgram
{
    public static int Main(string[] args)
    {
        bool fNumeric = false, fReverse = false;
        string sOut = null, sIn = null;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "-n": fNumeric = true; break;
                case "-r": fReverse = true; break;
                case "-e": i++; break;
                case "-o": sOut = args[++i]; break;
                default: sIn = args[i]; break;
            }
        }
        if (sIn == null || sOut == null)
        {
            Console.Error.WriteLine("usage: {0} [-n] [-r] [-e <n>] -o <outfile> <infile>", ProgramName());
            return 2;
        }

        bool fUnicode = ProgramName().StartsWith("u", StringComparison.OrdinalIgnoreCase);
        Encoding enc = Encoding.GetEncoding(28591); // Latin-1: one char a byte, so ordinal order is byte order
        List<string> lines = new List<string>();
        using (StreamReader sr = fUnicode ? new StreamReader(sIn, new UTF8Encoding(false), true) : new StreamReader(sIn, enc, false))
        {
            for (string s; (s = sr.ReadLine()) != null; )
                lines.Add(s);
            if (fUnicode)
                enc = sr.CurrentEncoding;
        }

        int iSign = fReverse ? -1 : 1;
        Comparison<string> cmp = (x, y) =>
        {
            int c = fNumeric ? LeadingNumber(x).CompareTo(LeadingNumber(y)) : 0;
            return iSign * (c != 0 ? c : string.CompareOrdinal(x, y));
        };
        // a stable sort: equal lines keep their order
        List<KeyValuePair<int, string>> keyed = new List<KeyValuePair<int, string>>();
        for (int i = 0; i < lines.Count; i++)
            keyed.Add(new KeyValuePair<int, string>(i, lines[i]));
        keyed.Sort((x, y) => { int c = cmp(x.Value, y.Value); return c != 0 ? c : x.Key.CompareTo(y.Key); });

        using (StreamWriter sw = new StreamWriter(sOut, false, enc))
        {
            foreach (KeyValuePair<int, string> kv in keyed)
                sw.WriteLine(kv.Value);
        }
        return 0;
    }

    private static string ProgramName()
    {
        return Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
    }

    private static double LeadingNumber(string s)
    {
        int i = 0;
        while (i < s.Length && (s[i] == ' ' || s[i] == '\t'))
            i++;
        int j = i;
        if (j < s.Length && s[j] == '-')
            j++;
        while (j < s.Length && (char.IsDigit(s[j]) || s[j] == '.'))
            j++;
        double d;
        return double.TryParse(s.Substring(i, j - i), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
    }
}
