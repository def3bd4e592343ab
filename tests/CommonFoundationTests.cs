/*
 * xUnit facts that each drive one piece of the Common library through a small, checkable case and
 * compare its output with a value worked out by hand or by LINQ. Most facts run in this process.
 * Several of them change process-wide state (PATH, console input, logger handlers) and put it back
 * in finally blocks. The driver and argument-parser facts compile one small program the first time
 * they need it. They run that program under mono as child processes and speak its line protocol
 * over the redirected standard streams, through the ReadLine, Read and Send helpers.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Common.Collections;
using Common.Compression;
using Common.IO;
using Common.LinearAlgebra;
using Common.Numeric;
using Common.ShellWrapper;
using Common.Utils;
using Xunit;
using static TestFiles;

// Common's foundations: sorting files, binary files, linear algebra, Huffman coding and
// quantization, command lines and configs, sampling, the interactive shell and the controller/leaf drivers.
public class CommonFoundationTests
{
    /// <summary>
    /// Gives ScalableSort a way to spill ints into its buffers and read them back; Read must take
    /// out exactly what Write put in, in the same order.
    /// </summary>
    class IntSerializer : ISerializer<int>
    {
        public int Read(SerializationBuffer sb) => sb.ReadInt();
        public void Write(SerializationBuffer sb, int i) => sb.WriteInt(i);
    }

    [Fact]
    public void SortsFilesLargerThanAChunk()
    {
        // The fixed seed makes the 500 lines, and the later items, the same on every run, so a
        // failure can be repeated.
        var rnd = new Random(7);
        // The numbers are kept as strings, so an ordinal sort compares characters, not values:
        // "100" comes before "99".
        string[] lines = Enumerable.Range(0, 500).Select(i => rnd.Next(100000).ToString()).ToArray();
        string input = NewFile(lines), output = input + ".sorted";

        // 500 lines in chunks of about 100 characters: sorted chunk files, then merged
        SortFile.InternalSort(input, output, false, false, false, 100);
        // With all three flags false, the expected result is plain ordinal order of the whole
        // lines.
        Assert.Equal(lines.OrderBy(s => s, StringComparer.Ordinal), File.ReadAllLines(output));
        // After merging, no chunk file under the output's name plus ".0" may be left beside it.
        Assert.False(File.Exists(output + ".0"));

        // With the last two flags true, the expected order is numeric and descending, so the lines
        // are compared after parsing.
        SortFile.InternalSort(input, output, false, true, true, 100);
        Assert.Equal(lines.Select(int.Parse).OrderByDescending(i => i), File.ReadAllLines(output).Select(int.Parse));

        // through the sort program
        File.WriteAllLines(input, new[] { "10 b", "9 a", "10 a", "-2 c" });
        SortFile.Sort(input, output, false, true, false);
        // Numeric ascending on the leading number; the two 10s are then ordered by the rest of the
        // line, so "10 a" precedes "10 b".
        Assert.Equal(new[] { "-2 c", "9 a", "10 a", "10 b" }, File.ReadAllLines(output));
        // usort.exe is not beside the tests: it is found on the PATH, in the stand-in's own folder
        string path = Environment.GetEnvironmentVariable("PATH");
        // The folder goes first on PATH so it is searched before anything else; the finally puts
        // the old PATH back even if Sort throws.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "SortPrograms", "bin", "Debug") + Path.PathSeparator + path);
        try { SortFile.Sort(input, output, true, false, true); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        // This is reverse ordinal text order: '9' sorts above '1', which sorts above '-', so "9 a"
        // leads and "-2 c" ends.
        Assert.Equal(new[] { "9 a", "10 b", "10 a", "-2 c" }, File.ReadAllLines(output));

        // items through a serializer, in buffers of 50
        var items = Enumerable.Range(0, 300).Select(i => rnd.Next(1000)).ToList();
        // 300 values under 1000 in buffers of 50; the result must match LINQ's ascending order,
        // with any repeated values kept.
        var sorted = SortFile.ScalableSort<int>(items, Comparer<int>.Default, new IntSerializer(), 50).ToList();
        Assert.Equal(items.OrderBy(i => i), sorted);
    }

    /// <summary>
    /// ReadBinary builds a new Entry instead of filling this one, so a single instance can serve as
    /// the prototype that BinaryAll is given.
    /// </summary>
    class Entry : IReadWriteBinary
    {
        public string Word;
        public double Weight;

        public object ReadBinary(SerializationBuffer sb)
        {
            // Running out of bytes part way through a record gives null rather than an exception.
            // ReadAll below yields just the two written entries, so reading stops there.
            try
            {
                return new Entry { Word = sb.ReadString(), Weight = sb.ReadDouble() };
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }

        public void WriteBinary(SerializationBuffer sb)
        {
            // Word then Weight, the same order ReadBinary reads them in.
            sb.WriteString(Word);
            sb.WriteDouble(Weight);
        }
    }

    [Fact]
    public void WritesAndReadsBackABinaryModel()
    {
        string file = Path.GetTempFileName();
        // Each value is read back below with the matching Read call in the order it was written.
        using (var sb = new SerializationBuffer(file, FileAccess.Write))
        {
            sb.WriteInt(-42);
            sb.WriteDouble(Math.PI);
            // The non-ASCII letters check that strings round-trip beyond plain ASCII.
            sb.WriteString("grüße");
            sb.WriteIntArray(new[] { 1, 2, 3 });
            sb.WriteDoubleArray(new[] { 0.5, -1.5 });
            sb.WriteFloat(2.5f);
        }
        using (var sb = new SerializationBuffer(file, FileAccess.Read))
        {
            Assert.Equal(-42, sb.ReadInt());
            Assert.Equal(Math.PI, sb.ReadDouble());
            Assert.Equal("grüße", sb.ReadString());
            Assert.Equal(new[] { 1, 2, 3 }, sb.ReadIntArray());
            Assert.Equal(new[] { 0.5, -1.5 }, sb.ReadDoubleArray());
            Assert.Equal(2.5f, sb.ReadFloat());
            // Past the last value a read throws EndOfStreamException. A buffer opened for reading
            // refuses writes with an exception of exactly type Exception.
            Assert.Throws<EndOfStreamException>(() => sb.ReadInt());
            Assert.Throws<Exception>(() => sb.WriteInt(1));
        }

        // The same temp file is reused; ReadAll yields only the two new entries, so WriteAll
        // starts the file over.
        var all = new BinaryAll<Entry>(new Entry());
        Assert.Equal(2, all.WriteAll(new[] { new Entry { Word = "a", Weight = 1 }, new Entry { Word = "b", Weight = 0.25 } }, file));
        Assert.Equal(new[] { "a:1", "b:0.25" }, all.ReadAll(file).Select(e => e.Word + ":" + e.Weight));
    }

    [Fact]
    public void SolvesLinearSystemsAndFitsALine()
    {
        // 2x + y - z = 8, -3x - y + 2z = -11, -2x + y + 2z = -3: x = 2, y = 3, z = -1
        var A = new Matrix<double>(3, 3);
        // Row i holds the coefficients of equation i; check: 2*2 + 3 - (-1) = 8.
        double[,] a = { { 2, 1, -1 }, { -3, -1, 2 }, { -2, 1, 2 } };
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                A[i, j] = a[i, j];
        var x = new ColumnVector<double>(3);
        // Solve writes the answer into x rather than returning it.
        LinearSolver.Solve(A, new ColumnVector<double>(new double[] { 8, -11, -3 }), x);
        // Rounding to 9 places absorbs floating-point error in the elimination.
        Assert.Equal(new[] { 2.0, 3.0, -1.0 }, x.ToArray().Select(v => Math.Round(v, 9)));

        // least squares by hand: slope Sty/Stt = 9.8/5 = 1.96, intercept 4 - 1.96 * 1.5 = 1.06, r = 9.8/sqrt(5 * 19.24)
        double[] t = { 0, 1, 2, 3 }, y = { 1.1, 2.9, 5.1, 6.9 };
        var X = new Matrix<double>(4, 2);
        for (int i = 0; i < 4; i++)
        {
            // Column 0 of ones gives the intercept, column 1 the slope, so d[0] is the intercept
            // and d[1] the slope.
            X[i, 0] = 1;
            X[i, 1] = t[i];
        }
        var Y = new ColumnVector<double>(y);
        var d = new ColumnVector<double>(2);
        LinearRegression.Solve(X, Y, d);
        Assert.Equal(1.06, d[0, 0], 9);
        Assert.Equal(1.96, d[1, 0], 9);
        // Here Stt = 5, Sty = 9.8 and Syy = 19.24 around the means 1.5 and 4, giving r of about
        // 0.9992.
        Assert.Equal(9.8 / Math.Sqrt(5 * 19.24), LinearRegression.CorrelationCoefficient(X, Y, d), 9);
    }

    [Fact]
    public void HuffmanCodesASequenceAndQuantizesNumbers()
    {
        // Eleven words, six distinct: "the" 4 times, "cat" and "and" twice, "dog", "bird" and
        // "saw" once.
        string[] text = "the cat and the dog and the bird saw the cat".Split(' ');
        var counts = new Counter<string>();
        foreach (string w in text)
            counts.Increment(w);
        var code = new HuffmanCodebook<string>(counts);

        string file = Path.GetTempFileName();
        using (var sb = new SerializationBuffer(file, FileAccess.Write))
        {
            // The codebook goes first in the file, so the decoder can rebuild it before any coded
            // bits.
            code.SaveCodebook(sb, (b, s) => b.WriteString(s ?? "")); // inner nodes have no word
            // The bit writer is disposed inside the buffer's using block, so it finishes while the
            // buffer is still open.
            using (var bsw = new BitStreamWriter(sb))
                foreach (string w in text)
                    code.Encode(bsw, w);
        }
        using (var sb = new SerializationBuffer(file, FileAccess.Read))
        {
            // The decoder reads the codebook off the stream first, and only then does the bit
            // reader start, on the bits that follow it.
            var decoder = new CompactHuffmanDecoder<string>(sb, b => b.ReadString());
            var bsr = new BitStreamReader(sb);
            // Eleven decodes must return the eleven words in their original order.
            Assert.Equal(text, text.Select(_ => decoder.Decode(bsr)));
        }

        // 300 numbers around 1, 5 and 9: a codebook of three words, one near each
        var rnd = new Random(3);
        var data = new ChunkedList<double>(64);
        for (int i = 0; i < 300; i++)
            data.Add(new[] { 1.0, 5.0, 9.0 }[i % 3] + (rnd.NextDouble() - 0.5) * 0.2);
        var vq = new ChunkVQ(data, false);
        // Every point lies within 0.1 of its centre, and the value BuildCodebook returns for three
        // words stays under that.
        Assert.True(vq.BuildCodebook(3) < 0.1);
        // The rounded codewords come out in ascending order, which gives the indices used below
        // their meaning.
        Assert.Equal(new[] { 1.0, 5.0, 9.0 }, vq.CODEBOOK.Select(c => Math.Round(c)));
        // 8.2 is nearest 9, index 2. -3 lies below every codeword and gets the nearest one, 1, at
        // index 0.
        Assert.Equal(2, vq.ComputeVQ(8.2));
        Assert.Equal(0, vq.ComputeVQ(-3));
    }

    public class Config
    {
        /// <summary>
        /// UpdateFromCommandLine fills these static fields by field name. Being static, their new
        /// values outlast this test.
        /// </summary>
        [GlobalOption("beam size")] public static int BeamSize = 5;
        [GlobalOption("weights")] public static double[] Weights = { 1 };
        [GlobalOption("output")] public static string Output = "out.txt";
    }

    [Fact]
    public void ReadsCommandLinesConfigsAndSamples()
    {
        // "-Unknown" names no field and is passed over without an error; Output is not given and
        // keeps its default.
        new ConfigFileHelper<Config>().UpdateFromCommandLine(new[] { "-BeamSize", "12", "-Weights", "0.5 1.5", "-Unknown", "x" });
        Assert.Equal(12, Config.BeamSize);
        // One argument of space-separated numbers fills the whole array.
        Assert.Equal(new[] { 0.5, 1.5 }, Config.Weights);
        Assert.Equal("out.txt", Config.Output);

        var options = new Options();
        // By the checks below, "in" needs a value and must be given, while "v" is a bare switch.
        options.AddOption(new Option("in", true, true, "input file"));
        options.AddOption(new Option("v", false, false, "verbose"));
        string error;
        // "extra" is not an option, so it ends up in ExtraArgs instead of failing the parse.
        Assert.True(options.ParseOptions(new[] { "-in", "a.txt", "-v", "extra" }, out error));
        Assert.Equal("a.txt", options.GetOptionVal("in"));
        Assert.True(options.OptionSet("v"));
        Assert.Equal(new[] { "extra" }, options.ExtraArgs);
        options = new Options();
        options.AddOption(new Option("in", true, true, "input file"));
        Assert.False(options.ParseOptions(new[] { "-in" }, out error));
        Assert.Equal("Option -in missing argument", error);
        // No arguments at all fails because the required "in" is never set.
        Assert.False(options.ParseOptions(new string[0], out error));
        Assert.Contains("not set", error);

        // a seeded generator draws the same; draws follow the weights
        var draws = Enumerable.Range(0, 4000).Select(_ => 0).ToArray();
        IRandom r = new StandardRandom(11);
        for (int i = 0; i < draws.Length; i++)
            draws[i] = RandomUtils.NextMultinomial(r, new[] { 0.1, 0.0, 0.6, 0.3 });
        Assert.Equal(0, draws.Count(i => i == 1));
        Assert.InRange(draws.Count(i => i == 2), 2200, 2600);
        IRandom r2 = new StandardRandom(11);
        // A second generator with the same seed 11 must repeat the first 20 draws exactly.
        Assert.Equal(draws.Take(20), Enumerable.Range(0, 20).Select(_ => RandomUtils.NextMultinomial(r2, new[] { 0.1, 0.0, 0.6, 0.3 })));
    }

    /// <summary>
    /// InteractiveShell is given this type; typed lines call its static methods by name, and the
    /// results collect in Said.
    /// </summary>
    public static class Calculator
    {
        public static List<string> Said = new List<string>();
        public static void Add(int a, int b) => Said.Add((a + b).ToString());
        public static void Greet(string name) => Said.Add("hello " + name);
    }

    [Fact]
    public void ShellRunsTypedCommands()
    {
        var log = new StringBuilder();
        Logger.LogEvent onLog = s => { lock (log) log.Append(s); };
        Logger.OnLog += onLog;
        TextReader stdin = Console.In;
        try
        {
            // "Add 2 3" gives 5, and the quotes keep "big world" as one argument. The blank line
            // does nothing. "Gret" names no method and brings up suggestions. When the reader runs
            // dry, Interactive returns.
            Console.SetIn(new StringReader("Add 2 3\nGreet \"big world\"\n\nGret you\n"));
            new InteractiveShell(typeof(Calculator)).Interactive();
        }
        finally
        {
            Console.SetIn(stdin);
            Logger.OnLog -= onLog;
        }
        // Only the two good commands added anything to Said.
        Assert.Equal(new[] { "5", "hello big world" }, Calculator.Said);
        Assert.Contains("Did you mean one of the following:", log.ToString());
        Assert.Contains("  Greet", log.ToString());

        // a block log goes on at the end of its file, outside clobber mode
        string blockLog = NewFile("earlier");
        // While LogFileName is set, WriteLine writes to that file; it is cleared straight after.
        BlockLogger.LogFileName = blockLog;
        BlockLogger.WriteLine("later");
        BlockLogger.LogFileName = null;
        // "earlier" survives, so the line was appended rather than overwriting the file.
        Assert.Equal(new[] { "earlier", "later" }, File.ReadAllLines(blockLog));
    }

    // A program over Common's drivers and argument parser, which end their process when done.
    const string DriversProgram = @"
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.IXRELIX;
using Common.Utils.ArgumentParsing;

class Squares : IController, ILeaf
{
    int next = 1;
    List<string> results = new List<string>();
    public void Initialize() { }
    public bool GetNextWorkUnit(ulong id, out bool finished, out byte[] unit)
    {
        finished = next >= 3;
        unit = next > 3 ? null : Encoding.ASCII.GetBytes((next++).ToString());
        return unit != null;
    }
    public void ProcessResult(ulong id, byte[] result) { results.Add(id + "":"" + Encoding.ASCII.GetString(result)); }
    public byte[] ProcessWorkUnit(ulong id, byte[] unit)
    {
        int n = int.Parse(Encoding.ASCII.GetString(unit));
        return Encoding.ASCII.GetBytes((n * n).ToString());
    }
    public void Shutdown() { Console.Error.WriteLine(""results "" + string.Join("","", results)); }
}

class Opts
{
    [Arg(ArgType.Named, Longname = ""lines"", Shortname = 'n')] public int Lines;
    [Arg(ArgType.Named, Longname = ""reverse"", Optional = true)] public bool Reverse;
    [Arg(ArgType.Positional, Position = 1)] public string Input;
}

static class Program
{
    static void Main(string[] args)
    {
        if (args[0] == ""controller"") new ControllerDriver(new Squares());
        if (args[0] == ""leaf"") new LeafDriver(new Squares());
        var o = new Opts();
        new ArgParser(args.Skip(1).ToArray(), o);
        Console.WriteLine(o.Lines + "" "" + o.Reverse + "" "" + o.Input);
    }
}";

    /// <summary>
    /// Lazy compiles the program once, on the first Start, and every later process reuses that
    /// executable.
    /// </summary>
    static readonly Lazy<string> DriversExe = new Lazy<string>(() =>
    {
        // A fresh folder for each run keeps an earlier build from getting in the way.
        string dir = Path.Combine(Path.GetTempPath(), "CommonDrivers-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string common = typeof(SortFile).Assembly.Location;
        // Common.dll is copied beside the executable so the child process can load it when it
        // runs.
        File.Copy(common, Path.Combine(dir, "Common.dll"));
        // System.Core is referenced for the program's LINQ calls; GenerateExecutable makes an .exe
        // with Main as its entry point.
        var parameters = new CompilerParameters(new[] { common, "System.dll", "System.Core.dll" }, Path.Combine(dir, "Drivers.exe")) { GenerateExecutable = true };
        var results = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(parameters, DriversProgram);
        // Only errors count, not warnings; listing them as strings shows the compiler's messages
        // if this fails.
        Assert.Empty(results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.ToString()));
        return parameters.OutputAssembly;
    });

    /// <summary>
    /// All three streams are redirected so the test can write requests and read replies and errors.
    /// </summary>
    static Process Start(string args) => Process.Start(new ProcessStartInfo("mono", DriversExe.Value + " " + args)
    {
        UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
    });

    [Fact]
    public void ParsesACommandLineIntoAnObject()
    {
        // "args" matches neither driver, so Main goes straight to ArgParser over the remaining
        // arguments.
        var p = Start("args --lines=3 --reverse in.txt");
        Assert.Equal("3 True in.txt", p.StandardOutput.ReadToEnd().Trim());
        // The short form takes its value attached ("-n7"); the optional --reverse is left false.
        p = Start("args -n7 in.txt");
        Assert.Equal("7 False in.txt", p.StandardOutput.ReadToEnd().Trim());

        p = Start("args --lines=3 --bogus in.txt");
        string said = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // An unknown argument ends the process with code 1 and prints the usage, with its line for
        // --lines.
        Assert.Equal(1, p.ExitCode);
        Assert.Contains("ERROR: Unrecognized argument \"bogus\"", said);
        Assert.Contains("--lines|-n <value>", said);

        p = Start("args in.txt");
        Assert.Contains("Failed to specify value for required argument --lines", p.StandardError.ReadToEnd());
    }

    /// <summary>
    /// Reads one byte at a time up to '\n'. A buffering reader could run ahead and take bytes of
    /// the binary payload that follows the header.
    /// </summary>
    static string ReadLine(Stream s)
    {
        var bytes = new List<byte>();
        for (int b; (b = s.ReadByte()) != '\n'; )
            bytes.Add((byte)b);
        return Encoding.ASCII.GetString(bytes.ToArray());
    }

    static byte[] Read(Stream s, int n)
    {
        var data = new byte[n];
        // Stream.Read may return fewer bytes than asked, so it is called until all n have arrived.
        for (int got = 0; got < n; )
            got += s.Read(data, got, n - got);
        return data;
    }

    static void Send(Stream s, string line, byte[] data = null)
    {
        // The header line and the payload go out in one write, and Flush passes them on at once so
        // the child is not left waiting.
        var bytes = Encoding.ASCII.GetBytes(line + "\n").Concat(data ?? new byte[0]).ToArray();
        s.Write(bytes, 0, bytes.Length);
        s.Flush();
    }

    [Fact]
    public void ControllerHandsWorkUnitsToALeafAndCollectsTheResults()
    {
        // this test plays the host that carries work units between them
        var controller = Start("controller");
        var leaf = Start("leaf");
        Stream cIn = controller.StandardInput.BaseStream, cOut = controller.StandardOutput.BaseStream;
        Stream lIn = leaf.StandardInput.BaseStream, lOut = leaf.StandardOutput.BaseStream;

        Send(cIn, "1 INITIALIZE");
        Assert.Equal("1 OK", ReadLine(cOut));
        // The leaf prints "OK" on its own when it starts, without being sent anything.
        Assert.Equal("OK", ReadLine(lOut));
        // Even tags ask for work and the following odd tag returns its result, so every request
        // has its own tag; 7 is the id that reappears in the results.
        for (int tag = 2; ; tag += 2)
        {
            Send(cIn, tag + " GETNEXTWORKUNIT 7");
            string line = ReadLine(cOut);
            // A bare "tag OK" with no WORKUNIT line means no work is left. Squares hands out "1",
            // "2" and "3", and on the fourth request returns none.
            if (line == tag + " OK")
                break;
            string[] parts = line.Split(' ');
            Assert.Equal("WORKUNIT", parts[1]);
            // The header's fourth field is the payload's byte count; the payload is followed by
            // the request's "tag OK" line.
            byte[] unit = Read(cOut, int.Parse(parts[3]));
            Assert.Equal(tag + " OK", ReadLine(cOut));

            // The leaf gets "WORKUNIT n" and n bytes, and answers "RESULT m" and m bytes; here
            // those are the square, e.g. "2" gives "4".
            Send(lIn, "WORKUNIT " + unit.Length, unit);
            string[] result = ReadLine(lOut).Split(' ');
            Assert.Equal("RESULT", result[0]);
            byte[] data = Read(lOut, int.Parse(result[1]));

            Send(cIn, (tag + 1) + " PROCESSRESULT 7 " + data.Length, data);
            Assert.Equal((tag + 1) + " OK", ReadLine(cOut));
        }
        Send(cIn, "99 FINALIZE");
        Assert.Equal("99 OK", ReadLine(cOut));
        Send(lIn, "SHUTDOWN");
        // Squares.Shutdown writes its results to standard error. ReadToEnd returns only once the
        // controller closes that stream: ids 7 and squares 1, 4 and 9.
        Assert.Contains("results 7:1,7:4,7:9", controller.StandardError.ReadToEnd());
        controller.WaitForExit();
        leaf.WaitForExit();
        Assert.Equal(0, controller.ExitCode);
        Assert.Equal(0, leaf.ExitCode);

        // a line the controller does not know ends it
        controller = Start("controller");
        Send(controller.StandardInput.BaseStream, "1 INITIALIZE");
        ReadLine(controller.StandardOutput.BaseStream);
        Send(controller.StandardInput.BaseStream, "2 HELLO");
        // A command the controller does not know is reported on standard error, quoting the whole
        // line.
        Assert.Contains("don't know how to interpret line: 2 HELLO", controller.StandardError.ReadToEnd());
    }
}
