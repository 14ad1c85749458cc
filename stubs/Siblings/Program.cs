// Plain stand-in for the sibling programs that part 001 starts from its own folder: MRIMapProcessor.exe, DataManager.exe,
// MapMaker.exe, MRFinder.exe, MRMapping.exe, MRGrapher.exe and MREnvLayer3DViewer.exe. Those programs are not part of
// this program. One executable, copied under each of those names, picks its behaviour from the name it was started as:
// it checks the arguments/input the caller hands over, prints one line saying it is a stand-in that did not do the work,
// and ends the way the caller's contract reads as "not done" (nothing written back).
using System;
using System.IO;
using System.Reflection;

namespace Siblings
{
    static class Program
    {
        // MapProcessingResults.ExitCodes (001_TorleNo/src/TorleNo/RunProcessing.cs)
        const int Error = 3;
        const int NotDone = 5;

        static int Main(string[] args)
        {
            string name = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
            switch (name)
            {
                case "MRIMapProcessor":
                    // argument: a temp file holding a BinaryFormatter MapProcessingArgs; a done job overwrites it with a
                    // MapProcessingResults. The stand-in leaves the file as it is and exits NotDone.
                    string root = args.Length == 1 ? RootClassName(args[0]) : null;
                    if (root != "TorleNo.MapProcessingArgs")
                        return Fail(name, "expects one argument: a file holding a MapProcessingArgs", Error);
                    Console.WriteLine(name + " (stand-in): received MapProcessingArgs in \"" + args[0] + "\"; the map was not processed.");
                    return NotDone;

                case "MREnvLayer3DViewer":
                    // arguments: -KS|-LY "<packed data file>" "<name>"
                    if (args.Length < 2 || (args[0] != "-KS" && args[0] != "-LY") || !File.Exists(args[1]))
                        return Fail(name, "expects -KS|-LY \"<data file>\" \"<name>\"", 1);
                    Console.WriteLine(name + " (stand-in): received " + args[0] + " data (" + new FileInfo(args[1]).Length + " bytes) named \"" + (args.Length > 2 ? args[2] : "") + "\"; nothing was shown.");
                    return 0;

                case "MRGrapher":
                    // the JSON data set comes through standard input (OverlappingResultsToJSON.RunMRGrapherWithData)
                    string json = Console.IsInputRedirected ? Console.In.ReadToEnd() : "";
                    Console.WriteLine(name + " (stand-in): received " + json.Length + " characters of JSON and " + args.Length + " argument(s); nothing was shown.");
                    return 0;

                case "DataManager":
                case "MapMaker":
                case "MRFinder":
                case "MRMapping":
                    Console.WriteLine(name + " (stand-in): started with " + args.Length + " argument(s); the program is not part of this one, nothing was done.");
                    return 0;

                default:
                    return Fail(name, "unknown sibling name", 1);
            }
        }

        static int Fail(string name, string message, int code)
        {
            Console.Error.WriteLine(name + " (stand-in): " + message);
            return code;
        }

        // Name of the first object in a BinaryFormatter stream ([MS-NRBF]: header, library records, class record),
        // or null when the file is not such a stream.
        static string RootClassName(string file)
        {
            try
            {
                using (BinaryReader r = new BinaryReader(File.OpenRead(file)))
                {
                    if (r.ReadByte() != 0) return null;      // SerializedStreamHeader
                    r.ReadBytes(16);
                    byte record = r.ReadByte();
                    while (record == 12)                     // BinaryLibrary records
                    {
                        r.ReadInt32();
                        r.ReadString();
                        record = r.ReadByte();
                    }
                    if (record != 5 && record != 4) return null; // ClassWithMembersAndTypes / SystemClassWithMembersAndTypes
                    r.ReadInt32();
                    return r.ReadString();
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
