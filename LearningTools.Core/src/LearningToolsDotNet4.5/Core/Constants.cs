/*
 * Holds app-wide settings: culture codes with their display labels, text-markup characters, size
 * limits, exit codes and file-system paths. Most values are compile-time constants; the paths and
 * OneNote's processor architecture are worked out once, in the static constructor, when the class
 * is first used. That constructor finds OneNote's folder through the App Paths registry keys and
 * falls back to OneNote's registered COM server when the recorded folder does not exist. It then
 * reads the machine type from ONMAIN.DLL's PE header. Exceptions are swallowed, so any field the
 * constructor fails to reach stays null.
 */
namespace LearningTools
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using Microsoft.Win32;

    public static class Constants
    {
        /// <summary>
        /// Keyed by culture code; the values are the display labels that LabelToLanguageID uses as
        /// its keys.
        /// </summary>
        public static readonly Dictionary<string, string> SupportedLocales = new Dictionary<string, string>
        {   
            {"en-US", "English (US)"}, 
            {"en-GB", "English (GB)"}, 
            {"fr-FR", "Français"},
            {"de-DE", "Deutsch"}, 
            {"xx-XX", "Unknown"}
        };

        /// <summary>
        /// Maps a display label from SupportedLocales to its LanguageID. The "Unknown" label has no
        /// entry here, so looking it up with the indexer throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<string, LanguageID> LabelToLanguageID = new Dictionary<string, LanguageID> 
        { 
            { "English (US)", LanguageID.en_us },
            { "English (GB)", LanguageID.en_gb },
            { "Français", LanguageID.fr_fr },
            { "Deutsch", LanguageID.de_de } 
        };

        /// <summary>
        /// One of "x86", "x64", "arm" or "Unidentified", as returned by GetBitness. It stays null
        /// when no OneNote registry key is found or when the lookup throws.
        /// </summary>
        public static readonly string OneNoteBitness;

        public const char SyllableSeparator = '∙';

        public const string ComprehensionStartBracket = "‹";

        public const string ComprehensionEndBracket = "›";

        public const char Ellipsis = '…';

        public const int MaxTitleLength = 35;

        public const int MaxReadingComprehensionTokens = 2000;

        public const int MaxPOSTokens = 5000;

        /// <summary>
        /// Folder that holds this assembly; its initializer runs before the static constructor
        /// body.
        /// </summary>
        public static readonly string LearningToolsInstallationPath = Path.GetDirectoryName(typeof(Constants).Assembly.Location);

        public static readonly string OneNoteInstallationPath;

        public static readonly string TempGrammarFilesPath;

        public static readonly string LearningToolsTempPath;

        public const string TeamEmail = "feedback@learningtools.example";

        public const string AccessibleFontFamily = "Fluent";

        public const int MaxFontSize = 72, MinFontSize = 12;

        public const int NormalExitCode = 0;

        public const int FailedExitCode = 1;

        public const int RecoveredByWatchdogExitCode = 2;

        public const int DoNotRunWatchdog = 3;

        static Constants()
        {
            //OneNote registry lookup

            try {
                string oneNoteRegistryKey = @"Software\Microsoft\Windows\CurrentVersion\App Paths\OneNote.exe\"; //OneNote install path for most users
                // The per-user key is used when present; the machine-wide key is tried only when
                // the per-user key is absent.
                RegistryKey oneNoteInstall = Registry.CurrentUser.OpenSubKey(oneNoteRegistryKey) ?? Registry.LocalMachine.OpenSubKey(oneNoteRegistryKey);
                if (oneNoteInstall == null && Environment.Is64BitOperatingSystem)
                {
                    string oneNoteWowRegistryKey = @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\OneNote.exe\"; //OneNote install path on 64-bit enterprise configurations
                    RegistryKey installWOW = Registry.CurrentUser.OpenSubKey(oneNoteWowRegistryKey);
                    oneNoteInstall = installWOW ?? Registry.LocalMachine.OpenSubKey(oneNoteWowRegistryKey);
                }

                if (oneNoteInstall != null)
                {
                    string OneNotePath = oneNoteInstall.GetValue("Path").ToString();

                    // if file doest exists for this OneNoteInstallPath, do a second lookup
                    if (!File.Exists(OneNotePath))
                    {
                        //Look up the registered COM server of OneNote.Application through its CLSID
                        RegistryKey oneNoteCLInstallation = Registry.ClassesRoot.OpenSubKey(@"OneNote.Application\");
                        // Follows OneNote.Application, then its CurVer ProgID, then that ProgID's
                        // CLSID, then the CLSID's LocalServer32 key, whose default value is the
                        // path of the server executable.
                        string oneNoteCurVer = oneNoteCLInstallation.OpenSubKey("CurVer", false).GetValue(string.Empty).ToString();
                        oneNoteCLInstallation = Registry.ClassesRoot.OpenSubKey(oneNoteCurVer + @"\CLSID");
                        string oneNoteCLSID = oneNoteCLInstallation.GetValue(string.Empty).ToString();
                        oneNoteCLInstallation = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + oneNoteCLSID + @"\LocalServer32");

                        if (oneNoteCLInstallation != null)
                        {
                            // Removing the executable name leaves the containing folder, so later
                            // Path.Combine calls can append file names to it.
                            OneNotePath = oneNoteCLInstallation.GetValue(string.Empty).ToString().Replace("ONENOTE.EXE", "");
                        }
                    }

                    // Must be assigned before GetBitness runs, because that method builds the
                    // ONMAIN.DLL path from it.
                    OneNoteInstallationPath = OneNotePath;
                    OneNoteBitness = GetBitness();
                }
            }
            catch (Exception e){ };

            // Kept in its own try so the temp paths are still set when the OneNote lookup throws.
            try {
                LearningToolsTempPath = Path.Combine(Path.GetTempPath(), "LearningTools");
                TempGrammarFilesPath = Path.Combine(LearningToolsTempPath, "SPLAT");
            }
            catch(Exception e){};
        }

        //https://support.microsoft.com/en-us/kb/841290
        //Determining the Processor Architecture of an Executable or a Dynamic-Link Library
        private static string GetBitness()
	    {
		    // Stays the result when the PE signature does not match or the machine code matches
		    // none of the values checked below.
		    string bitness = "x86";
		    try
		    {
			    FileStream fs = new FileStream(Path.Combine(OneNoteInstallationPath, "ONMAIN.DLL"), FileMode.Open, FileAccess.Read);
			    // A new stream starts at position 0, so seeking from Current lands on 0x3C, where
			    // the 4-byte offset of the PE header is stored.
			    fs.Seek(0x3C, SeekOrigin.Current);	// e_lfanew is at offset 0x3C in a Windows-based Portable Executable file
			    BinaryReader binReader = new BinaryReader(fs);
			    fs.Seek(binReader.ReadUInt32(), SeekOrigin.Begin);

			    // 0x4550 read little-endian is the byte sequence 'P', 'E', 0, 0.
			    if (binReader.ReadUInt32() == 0x4550)	// Look for the Portable Executable signature "PE\0\0"
			    {
				    // The two bytes right after the signature hold the COFF header's machine type.
				    UInt16 characteristics = binReader.ReadUInt16();
				    if (characteristics == 0x1C0)	// IMAGE_FILE_MACHINE_ARM
				    {
					    bitness = "arm";
				    }
				    else if (characteristics == 0x8664 || characteristics == 0x200)		//IMAGE_FILE_MACHINE_AMD64 or IMAGE_FILE_MACHINE_IA64
				    {
					    bitness = "x64";
				    }
			    }
			    binReader.Close();
			    binReader.Dispose();
			    fs.Close();
			    fs.Dispose();
		    }
		    catch (Exception e)
		    {
			    // Any failure, such as a missing ONMAIN.DLL or a file too short to read, gives
			    // this value instead of an exception.
			    bitness = "Unidentified";
		    }

		    return bitness;
	    }
    }

    /// <summary>
    /// Members follow the key order of LabelToLanguageID; no member corresponds to the "xx-XX"
    /// locale.
    /// </summary>
    public enum LanguageID
    {
        en_us,
        en_gb,
        fr_fr,
        de_de
    };
}
