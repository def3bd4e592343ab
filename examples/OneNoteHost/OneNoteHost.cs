// Plays OneNote's part for the add-in, and no more: it loads LearningTools.OneNoteLearningTools with the
// OneNote stand-in over a notebook folder (by default Notebook/ beside it), asks for its ribbon, clicks the
// ribbon's button, and when Enter is pressed (OneNote closes) shuts the add-in down. Like OneNote, it calls
// the add-in by its members' names: the Extensibility types are embedded in the add-in.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using LearningTools;
using Microsoft.Office.Interop.OneNote;

public static class OneNoteHost
{
    [STAThread]
    public static void Main(string[] args)
    {
        var notebook = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Notebook");
        var addin = new OneNoteLearningTools();
        Array custom = new object[0];
        Call(addin, "OnConnection", new Application(notebook), "ext_cm_Startup", null, custom);

        var ribbon = XDocument.Parse(addin.GetCustomUI("Microsoft.OneNote.Ribbon"));
        var button = ribbon.Descendants().First(e => e.Name.LocalName == "button");
        Console.WriteLine("Clicking " + (string)button.Attribute("label"));
        Call(addin, (string)button.Attribute("onAction"), new object[] { null });

        Console.WriteLine("OneNote runs: press Enter to close it.");
        Console.ReadLine();
        Call(addin, "OnBeginShutdown", custom);
        Call(addin, "OnDisconnection", "ext_dm_HostShutdown", custom);
    }

    private static void Call(object addin, string name, params object[] args)
    {
        var method = addin.GetType().GetMethod(name);
        var parameters = method.GetParameters();
        for (var i = 0; i < args.Length; i++)
        {
            if (parameters[i].ParameterType.IsEnum)
            {
                args[i] = Enum.Parse(parameters[i].ParameterType, (string)args[i]);
            }
        }
        method.Invoke(addin, args);
    }
}
