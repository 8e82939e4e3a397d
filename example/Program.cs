/*
 * Points the SDK at a Savapi folder beside the executable and initializes it. It then scans every
 * command-line path with one scanner, printing the VDF version first and then a verdict per file.
 * The scanner is disposed before Uninitialize.
 */
using System;
using System.IO;
using Dalrotia.SavapiNET;

namespace Dalrotia.SavapiNET.Example
{
    /// <summary>
    /// Scans each file named on the command line and prints clean, the malware's name or the error.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Set before Initialize, because the native library is loaded from this folder.
            Savapi.SavapiSdkBinPath = Path.Combine(AppContext.BaseDirectory, "Savapi");
            Savapi.Initialize(1);

            using (var scanner = Savapi.CreateScanner())
            {
                Console.WriteLine("SAVAPI " + Savapi.Version + ", VDF " + scanner.Options.VdfVersion);
                foreach (var file in args)
                {
                    try
                    {
                        var malwareName = scanner.ScanFile(file);
                        // ScanFile returns an empty string for a clean file, so a length of 0
                        // prints clean and anything else is the malware name.
                        Console.WriteLine(file + ": " + (malwareName.Length == 0 ? "clean" : malwareName));
                    }
                    catch (SavapiException e)
                    {
                        // A failure on one file is printed and the loop goes on to the next path.
                        Console.WriteLine(file + ": " + e.Message);
                    }
                }
            }

            // Runs only after the using block has released the scanner instance.
            Savapi.Uninitialize();
        }
    }
}
