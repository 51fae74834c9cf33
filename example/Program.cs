/*
 * Builds a small capture in memory and converts it into an App-V package written to the folder
 * named by the first argument, then lists that folder. The capture holds one temporary file, a
 * shortcut and some registry keys. The keys are chosen so the builder finds a file extension, a
 * COM class with a ProgID, a browser helper object and application capabilities. Each progress
 * step the converter raises is printed.
 */
using System;
using System.IO;
using AppV5Builder;
using BusinessLayer.DiffModel;
using BusinessLayer.TreeProcessing.ImportExport;

namespace Example
{
    /// <summary>
    /// Converts a small capture, made here in code, into the folder named by the first argument.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // The temporary file is deleted only after ConvertPackage has run, since the FileEntry
            // below points at it through SourcePath.
            string capturedFile = Path.GetTempFileName();
            File.WriteAllText(capturedFile, "the captured ExampleApp.exe");

            DiffFile diff = new DiffFile { Architecture = MachineArchitecture.x64 };
            diff.AppVGenerator.Appv5PackageName = "ExampleApp";
            diff.AppVGenerator.PackageDescription = "An example package";
            diff.AppVGenerator.PrimaryVirtualAppDir = @"C:\Program Files\ExampleApp";
            diff.AppVGenerator.ProgIds.Add("ExampleApp.Document");
            diff.Files.Add(new FileEntry { Path = @"C:\Program Files\ExampleApp\ExampleApp.exe", SourcePath = capturedFile });
            diff.Shortcuts.Add(new ShortcutEntry { Path = @"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\ExampleApp.lnk", Target = @"C:\Program Files\ExampleApp\ExampleApp.exe" });

            // One CLSID keys both the COM class and the browser helper object, and its ProgID
            // default matches the name added to ProgIds, so the class can be linked to that
            // ProgId.
            string clsid = "{6B1A5F36-0C39-4D62-9E2B-1F0C5B7D2A11}";
            Set(diff, @"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\.exd", "@", "ExampleApp.Document");
            Set(diff, @"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\CLSID\" + clsid + @"\ProgID", "@", "ExampleApp.Document");
            Set(diff, @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects\" + clsid, "@", "ExampleApp Helper");
            Set(diff, @"HKEY_LOCAL_MACHINE\SOFTWARE\RegisteredApplications", "ExampleApp", @"SOFTWARE\ExampleApp\Capabilities");
            Set(diff, @"HKEY_LOCAL_MACHINE\SOFTWARE\ExampleApp\Capabilities", "ApplicationName", "ExampleApp");
            Set(diff, @"HKEY_LOCAL_MACHINE\SOFTWARE\ExampleApp\Capabilities\FileAssociations", ".exd", "ExampleApp.Document");

            // args[0] must name the output folder; with no arguments this indexing throws
            // IndexOutOfRangeException.
            MgpToLibVConverter converter = new MgpToLibVConverter(diff, args[0]);
            converter.ConversionProgressChanged += (sender, e) => Console.WriteLine(e.ConversionStep);
            converter.ConvertPackage();
            File.Delete(capturedFile);

            Console.WriteLine("Written:");
            foreach (string file in Directory.GetFiles(args[0]))
            {
                Console.WriteLine(file);
            }
        }

        /// <summary>
        /// Creates the key and any missing parents, then appends the value; setting the same name
        /// twice adds a second value rather than replacing the first.
        /// </summary>
        static void Set(DiffFile diff, string path, string name, string text)
        {
            diff.Registry.CreateKey(path).Values.Add(new TRegValue(name, text));
        }
    }
}
