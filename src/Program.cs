/*
 * Parses the command line and runs one of three modes, always after printing the version banner.
 * With no arguments it prints usage. With one argument it either reads an existing .urf raster
 * file or hands the argument to RasterFileCreator as a script. Reading a raster file prints its
 * headers, writes every tile with a world file into LOD folders beside the file, and then prints a
 * command line built from the header values. With two or more arguments they are split into folder
 * patterns and key=value parameters, and the patterns are expanded to existing directories before
 * creation starts. Both one-argument modes and the multi-argument mode catch any exception and
 * print only its message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MiroRen.Tools.RasterFileCreator {
    /// <summary>
    /// Entry point of the command-line tool: a single argument is taken as a raster file (.urf) to
    /// read or as an XML script, two or more as folder patterns followed by key=value parameters.
    /// </summary>
    class Program {

        /// <summary>
        /// The number of arguments alone selects the mode. Exceptions in the one-argument and
        /// multi-argument modes are reduced to a console message, so the process does not report
        /// failure through an unhandled exception.
        /// </summary>
        static void Main(string[] args) {

            // Printed before the argument check, so the usage text and error messages are also
            // preceded by the version.
            System.Console.WriteLine("RasterFileCreator V" + GetVersionNumber());

            switch (args.Length) {
                case 0:
                    Console.WriteLine("Missing parameters.");
                    Console.WriteLine();
                    Console.WriteLine("Usage:");
                    Console.WriteLine("RasterFileCreator.exe <XML script file>");
                    Console.WriteLine("RasterFileCreator.exe <raster file.urf>  (prints it and extracts its tiles)");
                    Console.WriteLine();
                    Console.WriteLine("or:");
                    Console.WriteLine("RasterFileCreator.exe <folder ...> <key=value ...>");
                    Console.WriteLine("Parameters:");
                    Console.WriteLine("  folder ...     One or more folders with the world and image files to process.");
                    Console.WriteLine("                 folder may contain * and ? jokers, e.g. D:\\data\\LOD*");
                    Console.WriteLine("Keys:");
                    Console.WriteLine("  CompressHeader Whether to compress the header, i.e. 0 or 1");
                    Console.WriteLine("  Converter      Optional path, name and parameters of a tool to preprocess the");
                    Console.WriteLine("                 source image files, usually to convert or copy them. Example:");
                    Console.WriteLine("                   \"nconvert.exe -quiet -overwrite -out jpeg -q 70 -o {1} {0}\"");
                    Console.WriteLine("                 The parameters may contain the following placeholders:");
                    Console.WriteLine("                   {0} - source file name");
                    Console.WriteLine("                   {1} - destination file name (requires DestFileExt)");
                    Console.WriteLine("                   {2} - base path of the image files");
                    Console.WriteLine("                   {3} - LOD, i.e. last part of {0} starting with \"LOD\"");
                    Console.WriteLine("                   {4} - grid column, i.e. last but one numeric part of {0}");
                    Console.WriteLine("                   {5} - grid row, i.e. last numeric part of {0}");
                    Console.WriteLine("  DataVersion    Optional numeric version or string with date and time.");
                    Console.WriteLine("                 Defaults to the number of seconds since January 1, 1970.");
                    Console.WriteLine("  DestFileExt    Destination file extention, requires the Converter key.");
                    Console.WriteLine("  Encryption     Encryption algorithm each tile is encrypted with.");
                    Console.WriteLine("                   0 - not encoded");
                    Console.WriteLine("                   1 - XOR'ed");
                    Console.WriteLine("  Exclude        Optional path and name of exclude files, may contain * and ?");
                    Console.WriteLine("                 jokers. Exclude files must contain a list of file names to");
                    Console.WriteLine("                 exclude from processing, e.g. tiles outside the country.");
                    Console.WriteLine("  ImageFormat    Image format of the data in each tile.");
                    Console.WriteLine("                   0 - uncompressed raw data without image format header");
                    Console.WriteLine("                   1 - JPG");
                    Console.WriteLine("                   2 - PNG");
                    Console.WriteLine("                   3 - JPEG-LS");
                    Console.WriteLine("  Include        Optional path and name of include files, may contain * and ?");
                    Console.WriteLine("                 jokers. Include files must contain a list of file names to");
                    Console.WriteLine("                 include in processing, e.g. all tiles inside the country.");
                    Console.WriteLine("  MaxResolution  Maximum resolution in Mercator meter per 256 pixel for which");
                    Console.WriteLine("                 to sensibly use the raster data.");
                    Console.WriteLine("  MinResolution  Minimum resolution in Mercator meter per 256 pixel.");
                    Console.WriteLine("  OutputFile     Path and name of the raster file to create.");
                    Console.WriteLine("  PixelFormat    Pixel format of the uncompressed data of each tile.");
                    Console.WriteLine("                   0 - RGB 888");
                    Console.WriteLine("                   1 - RGBA 8888");
                    Console.WriteLine("                   2 - RGB 565");
                    Console.WriteLine("                   3 - 16 bit signed integer (DTM)");
                    Console.WriteLine("  RasterType     Numeric type of the raster map.");
                    Console.WriteLine("                   0 - unknown");
                    Console.WriteLine("                   1 - aerial");
                    Console.WriteLine("                   2 - topography");
                    Console.WriteLine("                   3 - building outlines");
                    Console.WriteLine("                   4 - world map");
                    Console.WriteLine("                   5 - digital terrain model (DTM)");
                    Console.WriteLine("                   6 - relief map");
                    Console.WriteLine("  SourceFileExt  Extension of the image source files.");
                    Console.WriteLine("  StoreFileSize  Whether to store the uncompressed image file size, i.e. 0 or 1");
                    Console.WriteLine("  TileSize       Width and height of the quadratic tiles in pixels.");
                    Console.WriteLine("  Transparency   Optional transparency color, e.g. FFFFFFCD");
                    Console.WriteLine("  WorldFileExt   Optional world file extension. The default is SourceFileExt");
                    Console.WriteLine("                 without the second letter but with w appended.");
                    Console.WriteLine("  TilesExtern    Defines if the tiledata should be stored extern.");
                    Console.WriteLine("                 If it is 1 then a \"met\"-file should be placed in");
                    Console.WriteLine("                 the lod-folder. It contains meta information for storring ");
                    Console.WriteLine("                 the data, the structure is a textline and a value line. ");
                    Console.WriteLine("                 In this order: TilesExtern,GridShift,GridOffsetX,GridOffsetY,");
                    Console.WriteLine("                 ZLevel. ");
                    break;
                case 1:
                    try {
                        // The string comparison is case-sensitive, so only a lowercase ".urf"
                        // extension takes the reading path. A name such as "map.URF" is passed to
                        // CreateFile as a script instead.
                        if (Path.GetExtension(args[0]) == ".urf") {
                            RasterFile rasterFile = new RasterFile();
                            // The total length must be set before Deserialize, because the header
                            // preparation subtracts the pre-header and header sizes from it to get
                            // the length of the tile data section.
                            rasterFile.mFileSize = (uint)new FileInfo(args[0]).Length;
                            using (BinaryReader br = new BinaryReader(File.OpenRead(args[0])))
                                rasterFile.Deserialize(br);
                            // The order matters here. ExtractRawTileData reports the tile file
                            // suffix it chose, and PrintCommandLine puts that suffix in as
                            // SourceFileExt.
                            rasterFile.PrintInfo();
                            string suffix;
                            rasterFile.ExtractRawTileData(args[0], out suffix);
                            rasterFile.PrintCommandLine(suffix);
                            // Leaves the switch so the raster file is not also treated as a
                            // script.
                            break;
                        }
                        RasterFileCreator rasterFileCreator = new RasterFileCreator();
                        rasterFileCreator.CreateFile(args[0]);
                    } catch (Exception e) {
                        Console.WriteLine("Error occurred: " + e.Message);
                    }
                    break;
                default:
                    try {
                        RasterFileCreator rasterFileCreator = new RasterFileCreator();
                        List<string> argsList = new List<string>(args);
                        // remove empty args, e.g. if an install program does not fill it
                        for (int i = argsList.Count - 1; i >= 0; i--) {
                            // Line breaks are stripped before the emptiness test, so an argument
                            // that held only "\r\n" is removed as well. Walking backwards keeps
                            // the remaining indices valid while items are removed.
                            argsList[i] = argsList[i].Replace("\r\n", "");
                            if (argsList[i] == "")
                                argsList.RemoveAt(i);
                        }
                        // j ends at the first argument containing '='. Everything before it is a
                        // folder pattern, and everything from it on goes to ArgDictionary, even
                        // later items without '='. For example, with ["D:\\data\\LOD*",
                        // "TileSize=256", "OutputFile=a.urf"], j is 1.
                        int j = 0;
                        while (j < argsList.Count && !argsList[j].Contains('='))
                            j++;
                        // j is 0 when the very first argument already holds '=', so no folder
                        // pattern was given.
                        if (j == 0) throw new Exception("Missing LOD folder.");
                        // j reaches the end when no argument holds '=', so there are only folders
                        // and no keys.
                        if (j >= argsList.Count) throw new Exception("Missing parameters.");
                        ArgDictionary argDictionary = new ArgDictionary(argsList.GetRange(j, argsList.Count - j));
                        // expand folders
                        List<string> folders = new List<string>();
                        for (int i = 0; i < j; i++) {
                            // Each pattern is split into a parent directory and its last segment.
                            // Wildcards therefore work only in the last segment, where they act as
                            // the search filter for GetDirectories. A bare "LOD*" has no directory
                            // part and is searched in the current folder.
                            string path = Path.GetDirectoryName(argsList[i]);
                            string filter = Path.GetFileName(argsList[i]);
                            if (string.IsNullOrEmpty(path))
                                path = ".";
                            // A parent that does not exist is skipped without a message, so the
                            // list handed on may be shorter than the patterns given, or empty.
                            if (Directory.Exists(path))
                                folders.AddRange(Directory.GetDirectories(path, filter));
                        }
                        rasterFileCreator.CreateFile(folders, argDictionary);
                    } catch (Exception e) {
                        Console.WriteLine("Error occurred: " + e.Message);
                    }
                    break;
            }
        }


        /// <summary>
        /// Prefers the assembly's informational version string. When that attribute is absent, it
        /// falls back to "major.minor" from the assembly version, e.g. "2.3" for version 2.3.0.0.
        /// </summary>
        static string GetVersionNumber() {
            string ver = "";
            Assembly curAssembly = Assembly.GetExecutingAssembly();
            System.Attribute[] infoAttribute =
               (System.Attribute[])curAssembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
            AssemblyInformationalVersionAttribute versionAttribute = null;
            if (infoAttribute.Length > 0 && infoAttribute[0] != null) {
                versionAttribute = infoAttribute[0] as AssemblyInformationalVersionAttribute;
            }
            if (versionAttribute != null) {
                ver = versionAttribute.InformationalVersion;
            } else {
                ver = curAssembly.GetName().Version.Major + "." + curAssembly.GetName().Version.Minor;
            }
            return ver;
        }

    }
}
