/*
 * Checks the argument parsing, the errors printed for wrong calls, how column and row are read
 * from tile names, the checks on world files and the element order a script must keep. These
 * checks run through Program.Main, except the first one, which calls ArgDictionary directly.
 * Errors that reach Program.Main are expected as a printed line starting with "Error occurred: ".
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MiroRen.Tools.RasterFileCreator.Tests
{
    /// <summary>
    /// The rules the jobs rest on: the arguments, the tile file names, the world files and the
    /// order of a script's elements.
    /// </summary>
    public class RuleTests : TestSupport
    {
        [Fact]
        public void ArgDictionaryFoldsKeysAndRejectsValuesWithEqualSigns()
        {
            // Keys are matched without regard to case, so "tilesize" is found as "TileSize".
            ArgDictionary args = new ArgDictionary(new List<string> { "tilesize=256", "Transparency=ff", "Flag=2", "Text=true" });

            Assert.Equal(256u, args.GetValueAsUInt("TileSize"));
            // Hex values need no prefix: "ff" gives 255.
            Assert.Equal(255u, args.GetValueAsHex("TRANSPARENCY"));
            Assert.True(args.GetValueAsBool("flag"));
            // A flag is read as a number, so "2" is true and the word "true" throws
            // FormatException.
            Assert.Throws<FormatException>(() => args.GetValueAsBool("Text"));
            // A value with a second equal sign is refused as a whole, and the message names the
            // full argument.
            Exception e = Assert.Throws<Exception>(() => new ArgDictionary(new List<string> { "Converter=a=b" }));
            Assert.Equal("Invalid parameter: Converter=a=b", e.Message);
        }

        [Theory]
        [InlineData("Error occurred: Duplicate parameter: tilesize", "LOD*", "TileSize=256", "tilesize=512")]
        [InlineData("Error occurred: Missing parameter: SourceFileExt", "LOD*", "TileSize=256")]
        [InlineData("Error occurred: Missing LOD folder.", "TileSize=256", "SourceFileExt=png")]
        [InlineData("Error occurred: Missing parameters.", "LOD1", "LOD2")]
        public void HarmlessMistakesGiveTheErrorLine(string error, params string[] args)
        {
            WriteTile("LOD1", 0, 0, 1);
            for (int i = 0; i < args.Length; i++)
            {
                // Folder arguments are made absolute so that the LOD* pattern does not depend on
                // the current directory.
                args[i] = args[i].StartsWith("LOD") ? Path.Combine(mDir, args[i]) : args[i];
            }

            // The newlines on both sides require the error to be a line of its own; the duplicate
            // message names the second spelling, "tilesize".
            Assert.Contains("\n" + error + "\n", Run(args));
        }

        [Fact]
        public void FileNamesGiveColumnAndRowWithOrWithoutAPartBetween()
        {
            WriteTile("LOD1", 0, 0, 1);
            // The name "1_x_1" is written with col 1 and row 1, so the part between the
            // underscores must be ignored.
            WriteTile("LOD1", 1, 1, 1, "1_x_1");
            WriteTile("LOD2", 0, 0, 1, "0_a");
            string outputFile = Path.Combine(mDir, "out.urf");

            Run(FolderArgs(Path.Combine(mDir, "LOD1"), "OutputFile=" + outputFile));
            string error = Run(FolderArgs(Path.Combine(mDir, "LOD2"), "OutputFile=" + outputFile));

            byte[] data = File.ReadAllBytes(outputFile);
            Assert.Equal(new[] { 2, 2, 0, 0, 512, 512 }, Ints(data, 60, 6));
            // Only cells (0,0) and (1,1) are filled, so the grid is 2 by 2 with the other two
            // cells empty.
            Assert.Equal(new[] { 0, -1, -1, 8 }, Ints(data, 108, 4));
            // The second run fails because "a" cannot be read as a row number.
            Assert.Contains("\nError occurred: The input string 'a' was not in a correct format.", error);
        }

        [Theory]
        [InlineData(null, "World file not found: ")]
        [InlineData("1\n0\n0\n-1\n0\n", "does not contain exactly 6 lines")]
        [InlineData("0\n0\n0\n-1\n0\n512\n", "invalid direction vector #1: x must be positive")]
        [InlineData("1\n0.5\n0\n-1\n0\n512\n", "invalid direction vector #1: y must be zero")]
        [InlineData("1\n0\n0.5\n-1\n0\n512\n", "invalid direction vector #2: x must be zero")]
        [InlineData("1\n0\n0\n1\n0\n512\n", "invalid direction vector #2: y must be negative")]
        public void WorldFilesMustHoldAnUnrotatedTile(string worldFile, string error)
        {
            string world = Path.ChangeExtension(WriteTile("LOD1", 0, 0, 1), ".pgw");
            // WriteTile always writes a world file, so it is deleted here; the null case keeps it
            // missing.
            File.Delete(world);
            if (worldFile != null)
            {
                File.WriteAllText(world, worldFile);
            }

            string output = Run(FolderArgs(Path.Combine(mDir, "LOD1"), "OutputFile=" + Path.Combine(mDir, "out.urf")));

            Assert.Contains("\nError occurred: World file ", output);
            Assert.Contains(error, output);
        }

        [Fact]
        public void ScriptElementOutOfOrderIsRefused()
        {
            // Swapping RasterType and CompressHeader is enough to make the script invalid, since
            // elements must come in the order in which they are read.
            string script = WriteScript(Path.Combine(mDir, "out.urf"), false, "<CompressHeader>false</CompressHeader><RasterType>1</RasterType>");

            Assert.Contains("\nError occurred: Passed script file is not valid.\n", Run(script));
        }
    }
}
