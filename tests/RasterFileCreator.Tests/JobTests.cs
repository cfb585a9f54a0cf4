/*
 * Each test runs Program.Main through the TestSupport helpers, which capture what it prints, and
 * then checks the printed text and the bytes of the files the tool writes. The byte checks read
 * little-endian ints at fixed offsets: a 40-byte pre-header, then the header from offset 40, which
 * is zlib-compressed when CompressHeader=1, then the tile data. The raster-file tests first build
 * a file and then run the tool on it, so they depend on the writing path. Tests that change the
 * current directory or PATH restore them afterwards.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace MiroRen.Tools.RasterFileCreator.Tests
{
    /// <summary>
    /// One test a job, through Program.Main as a user starts the tool.
    /// </summary>
    public class JobTests : TestSupport
    {
        [Fact]
        public void NoArgumentPrintsUsageWithBothFormsAndEveryKey()
        {
            // With no arguments the tool prints only its usage text, so the captured output is
            // that text alone.
            string output = Run();

            Assert.Contains("RasterFileCreator.exe <XML script file>", output);
            Assert.Contains("RasterFileCreator.exe <raster file.urf>", output);
            Assert.Contains("RasterFileCreator.exe <folder ...> <key=value ...>", output);
            foreach (string key in new[] { "CompressHeader", "Converter", "DataVersion", "DestFileExt", "Encryption", "Exclude",
                                           "ImageFormat", "Include", "MaxResolution", "MinResolution", "OutputFile", "PixelFormat",
                                           "RasterType", "SourceFileExt", "StoreFileSize", "TileSize", "Transparency",
                                           "WorldFileExt", "TilesExtern" })
            {
                // The two leading spaces and the trailing space make each key match as an indented
                // entry of the key list, not just as a word inside other text.
                Assert.Contains("  " + key + " ", output);
            }
        }

        [Fact]
        public void ScriptWritesPreHeaderHeaderGridAndTiles()
        {
            string outputFile = Path.Combine(mDir, "out.urf");

            string output = Run(WriteScript(outputFile, false));

            Assert.DoesNotContain("Error", output);
            byte[] data = File.ReadAllBytes(outputFile);
            // pre-header: version 3, content type 3, map type 1, uncompressed; header sizes 20 + 48 + 16
            Assert.Equal(new byte[] { 3, 0, 0x10, 0x30 }, data.Take(4));
            // Offsets 4 and 8 both hold 84 because an uncompressed header is stored at its full
            // size; in the compressed test below the two values differ.
            Assert.Equal(new[] { 84, 84 }, Ints(data, 4, 2));
            // Offset 12 holds the data version, which is the creation time for a script and so is
            // not checked; from 16 come MinResolution 1, MaxResolution 100 and the script's box.
            Assert.Equal(new[] { 1, 100, 0, 0, 512, 512 }, Ints(data, 16, 6));
            // header segment: encryption 0, image format 2, pixel format 0, one LOD, transparency
            Assert.Equal(new byte[] { 0, 0, 2, 0, 0, 0, 1, 0, 1, 0, 0, 0 }, data.Skip(40).Take(12));
            // The 20-byte header segment ends with the transparency value and TileSize 256, so the
            // LOD description starts at 60.
            Assert.Equal(new[] { unchecked((int)0xFFFFFFCD), 256 }, Ints(data, 52, 2));
            // LOD description, then the grid pointers row by row and the tiles with their Size first
            Assert.Equal(new[] { 2, 2, 0, 0, 512, 512, 68, 0, 1, 4, 2, 12 }, Ints(data, 60, 12));
            // Pointers count from the start of the tile data at 124; -1 marks the empty cells
            // (1,0) and (0,1), and b.png lies at 8 because a.png takes 4 bytes of Size plus 4
            // bytes of data.
            Assert.Equal(new[] { 0, -1, -1, 8 }, Ints(data, 108, 4));
            // The stored 7 is the script's Size element, not the file's real length of 4.
            Assert.Equal(new[] { 7 }, Ints(data, 124, 1));
            Assert.Equal("AAAA", Encoding.ASCII.GetString(data, 128, 4));
            Assert.Equal(new[] { 9 }, Ints(data, 132, 1));
            Assert.Equal("BBBBBB", Encoding.ASCII.GetString(data, 136, 6));
            // 142 = 124 + (4 + 4) + (4 + 6).
            Assert.Equal(142, data.Length);
        }

        /// <summary>
        /// Both forms must give seconds since 1970: 2020-01-01T00:00:00Z is 1577836800, and adding
        /// one day, 3 h, 4 min and 5 s gives 1577934245.
        /// </summary>
        [Theory]
        [InlineData("86400", 86400u)]
        [InlineData("2020-01-02T03:04:05Z", 1577934245u)]
        public void FoldersWriteSortedLODsWithCompressedHeaderAndDataVersion(string dataVersion, uint seconds)
        {
            // LOD1 has tiles 512 wide over (0, 0, 1024, 512), LOD2 tiles 256 wide over (0, 0, 512, 512)
            WriteTwoLODs(2);
            string outputFile = Path.Combine(mDir, "out.urf");

            string output = Run(FolderArgs(Path.Combine(mDir, "LOD*"), "OutputFile=" + outputFile, "CompressHeader=1",
                                           "StoreFileSize=1", "Transparency=FFFFFFCD", "DataVersion=" + dataVersion));

            Assert.DoesNotContain("Error", output);
            byte[] data = File.ReadAllBytes(outputFile);
            // Only the low bit differs from the script file's 0x3010, marking the header as
            // compressed.
            Assert.Equal(0x3011, BitConverter.ToUInt16(data, 2));
            // The uncompressed size is 140 = 20 for the header segment + 2 × 48 for the LOD
            // descriptions + 6 grid pointers × 4 (2 × 2 cells for LOD2 and 2 × 1 cells for LOD1).
            Assert.Equal(new[] { 140 }, Ints(data, 4, 1));
            // Offset 8 holds the size of the compressed bytes, which is how many bytes the header
            // occupies in the file.
            int fileHeaderSize = Ints(data, 8, 1)[0];
            Assert.Equal(new[] { (int)seconds, 1, 2, 0, 0, 512, 512 }, Ints(data, 12, 7));
            // The file's last write time is set to the data version.
            Assert.Equal(new DateTime(1970, 1, 1).AddSeconds(seconds), File.GetLastWriteTimeUtc(outputFile));

            MemoryStream header = new MemoryStream();
            // The compressed header is read as a zlib stream of exactly fileHeaderSize bytes that
            // starts right after the pre-header.
            using (ZLibStream zlib = new ZLibStream(new MemoryStream(data, 40, fileHeaderSize), CompressionMode.Decompress))
            {
                zlib.CopyTo(header);
            }
            byte[] h = header.ToArray();
            Assert.Equal(140, h.Length);
            // two LODs and the transparency flag
            Assert.Equal(2, BitConverter.ToUInt16(h, 6));
            Assert.Equal(1, BitConverter.ToUInt16(h, 8));
            Assert.Equal(new[] { unchecked((int)0xFFFFFFCD) }, Ints(h, 12, 1));
            // LOD2 with the narrower tiles comes first
            Assert.Equal(new[] { 2, 2, 0, 0, 512, 512 }, Ints(h, 20, 6));
            Assert.Equal(new[] { 2, 1, 0, 0, 1024, 512 }, Ints(h, 68, 6));
            // each tile stores its file size in front of its bytes
            Assert.Equal(new[] { 8 }, Ints(data, 40 + fileHeaderSize, 1));
            Assert.Equal("LOD2:0_0", Encoding.ASCII.GetString(data, 44 + fileHeaderSize, 8));
        }

        [Fact]
        public void ExcludeAndIncludeListsDropOrSelectTiles()
        {
            string kept = WriteTile("LOD1", 0, 0, 1);
            WriteTile("LOD1", 1, 0, 1);
            WriteTile("LOD1", 1, 1, 1);
            // a tile whose name begins with the excluded one's, and a folder whose name begins with LOD1
            WriteTile("LOD1", 1, 10, 1);
            string wide = WriteTile("LOD10", 0, 0, 2);
            // The list holds a path relative to the current directory, followed by blank lines
            // that must not count as entries.
            File.WriteAllText(Path.Combine(mDir, "exclude1.txt"), Path.Combine("LOD1", "1_1.png") + "\n\n");
            File.WriteAllText(Path.Combine(mDir, "include.txt"), kept + "\n" + wide + "\n");
            string outputFile = Path.Combine(mDir, "out.urf");
            string[] args = FolderArgs(Path.Combine(mDir, "LOD*"), "OutputFile=" + outputFile);

            // the exclude mask is a bare file name, looked for in the current directory
            string excluded = RunIn(mDir, args.Append("Exclude=exclude*.txt").ToArray());
            string excludedData = File.ReadAllText(outputFile);
            string included = Run(args.Append("Include=" + Path.Combine(mDir, "include.txt")).ToArray());
            string includedData = File.ReadAllText(outputFile);

            // "1 files" shows that the blank lines were skipped.
            Assert.Contains("Found 1 files to exclude.", excluded);
            Assert.Contains("LOD1:0_0", excludedData);
            Assert.Contains("LOD1:1_0", excludedData);
            Assert.Contains("LOD1:1_10", excludedData);
            // "LOD1:1_10" is cut out first because it begins with "LOD1:1_1"; the check proves
            // that only the whole name 1_1.png was excluded.
            Assert.DoesNotContain("LOD1:1_1", excludedData.Replace("LOD1:1_10", ""));
            Assert.Contains("Found 2 files to include.", included);
            // Only the two listed tiles are packed, one from each folder matched by LOD*, with
            // LOD1 before LOD10.
            Assert.EndsWith("LOD1:0_0LOD10:0_0", includedData);
            Assert.DoesNotContain("LOD1:1_", includedData);
        }

        [Fact]
        public void ConverterPreparesTheFilesThatArePacked()
        {
            string tif = WriteTile("LOD1", 0, 1, 1, null, ".tif", ".tfw");
            string outputFile = Path.Combine(mDir, "out.urf");
            string path = Environment.GetEnvironmentVariable("PATH");
            // The stubs folder, which holds cmd.exe, goes ahead of PATH so the converter command
            // runs with the stub tools; the finally block restores PATH so other tests see the
            // original.
            Environment.SetEnvironmentVariable("PATH", StubsFolder() + Path.PathSeparator + path);
            try
            {
                string[] args = FolderArgs(Path.Combine(mDir, "LOD*"), "OutputFile=" + outputFile, "SourceFileExt=tif", "DestFileExt=png");

                // the converter writes more than a pipe holds to its standard output
                Task<string> conversion = Task.Run(() => Run(args.Append("Converter=cp {0} {1} && echo {2} {3} {4} {5} && seq 30000").ToArray()));
                Assert.True(conversion.Wait(TimeSpan.FromMinutes(1)), "The converter's output blocks the tool.");
                string converted = conversion.Result;
                byte[] data = File.ReadAllBytes(outputFile);
                // false exits with failure, and the tool must report the conversion as an error
                // line.
                string failed = Run(args.Append("Converter=false {0}").ToArray());

                // The echo shows that placeholders {2} to {5} receive the tile's folder, the LOD
                // folder name, the column and the row.
                Assert.Contains(Path.GetDirectoryName(tif) + " LOD1 0 1", converted);
                Assert.True(File.Exists(Path.ChangeExtension(tif, ".png")));
                // The packed tile is the .png that cp made from the .tif, so it carries the .tif's
                // content.
                Assert.Equal("LOD1:0_1", Encoding.ASCII.GetString(data, data.Length - 8, 8));
                Assert.Contains("\nError occurred: Failed to convert:", failed);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void ExternalTilesOfTheFolderFormGoToATreeBesideTheFile()
        {
            WriteTwoLODs(1);
            // The meta file holds alternating key and value lines and gives LOD2 external tiles
            // and the grid values also used in the script.
            File.WriteAllText(Path.Combine(mDir, "LOD2", "lod.met"), "TilesExtern\n1\nGridShift\n1\nGridOffsetX\n4\nGridOffsetY\n2\nZLevel\n12\n");
            string outputFile = Path.Combine(mDir, "outdir", "ext.urf");
            // a temporary tile file left over from a failed run
            Directory.CreateDirectory(Path.Combine(mDir, "outdir", "ext"));
            File.WriteAllText(Path.Combine(mDir, "outdir", "ext", "tilesInFiles.urg"), "STALE");

            string output = Run(FolderArgs(Path.Combine(mDir, "LOD*"), "OutputFile=" + outputFile, "TilesExtern=1", "DataVersion=86400"));

            Assert.DoesNotContain("Error", output);
            // The first folder, 00015180, is the data version 86400 written as eight hex digits;
            // the tree sits in a folder named after the output file without its extension.
            string urg = Path.Combine(mDir, "outdir", "ext", "00015180", "0003.0b", "00000002", "00000001.urg");
            // The external file holds the LOD2 tiles column by column, with no size before them
            // since StoreFileSize is 0.
            Assert.Equal("LOD2:0_0LOD2:0_1LOD2:1_0LOD2:1_1", File.ReadAllText(urg));
            // Only the .urf and the one .urg remain, so the stale tilesInFiles.urg is gone;
            // sorting by length puts the shorter path of the .urf first.
            Assert.Equal(new[] { outputFile, urg }, Directory.GetFiles(Path.Combine(mDir, "outdir"), "*", SearchOption.AllDirectories).OrderBy(f => f.Length));
            byte[] data = File.ReadAllBytes(outputFile);
            // The 1 after the grid offset 116 (156 - 40) is the TilesExtern flag of the first LOD,
            // which is LOD2.
            Assert.Equal(new[] { 2, 2, 0, 0, 512, 512, 116, 1, 1, 4, 2, 12 }, Ints(data, 60, 12));
            // The four pointers, row by row, are offsets in the .urg, where tiles lie column by
            // column; the fifth pointer is LOD1's first cell, packed in the .urf itself.
            Assert.Equal(new[] { 0, 16, 8, 24, 0 }, Ints(data, 156, 5));
            Assert.EndsWith("LOD1:0_0", File.ReadAllText(outputFile));
            Assert.DoesNotContain("STALE", File.ReadAllText(outputFile));

            // with the meta file in the LOD of the wider tiles, the narrower ones are packed first
            File.Move(Path.Combine(mDir, "LOD2", "lod.met"), Path.Combine(mDir, "LOD1", "lod.met"));
            outputFile = Path.Combine(mDir, "wide.urf");
            Assert.DoesNotContain("Error", Run(FolderArgs(Path.Combine(mDir, "LOD*"), "OutputFile=" + outputFile, "TilesExtern=1", "DataVersion=86400")));
            Assert.Equal("LOD1:0_0", File.ReadAllText(Path.Combine(mDir, "wide", "00015180", "0003.0b", "00000002", "00000001.urg")));
            // Packed in the .urf, the LOD2 tiles lie row by row, unlike their column-by-column
            // order in a .urg.
            Assert.EndsWith("LOD2:0_0LOD2:1_0LOD2:0_1LOD2:1_1", File.ReadAllText(outputFile));
        }

        [Fact]
        public void ExternalTilesOfAScriptGoBesideItsOutputFile()
        {
            string outputFile = Path.Combine(mDir, "script.urf");

            string output = Run(WriteScript(outputFile, true));

            Assert.DoesNotContain("Error", output);
            // the data version is the time of creation, the tiles of both cells share one file
            string version = Directory.GetDirectories(Path.Combine(mDir, "script")).Single();
            string urg = Path.Combine(version, "0003.0b", "00000002", "00000001.urg");
            // Even with StoreFileSize false, each tile starts with the script's Size as a 4-byte
            // little-endian int: 7, then 9 (tab).
            Assert.Equal("\u0007\0\0\0AAAA\t\0\0\0BBBBBB", File.ReadAllText(urg));
        }

        [Fact]
        public void RasterFileIsPrintedExtractedAndBuiltAgainFromItsCommandLine()
        {
            WriteTwoLODs(2);
            string outDir = Path.Combine(mDir, "out");
            Directory.CreateDirectory(outDir);
            string outputFile = Path.Combine(outDir, "first.urf");
            Run(FolderArgs(Path.Combine(mDir, "LOD*"), "OutputFile=" + outputFile, "CompressHeader=1", "DataVersion=86400"));

            // Given a .urf, the tool prints its header and extracts its tiles into LOD folders
            // beside the file.
            string output = Run(outputFile);

            Assert.Contains("  Flags={ContentType=3,MapType=1,HeaderCompressed=1, TilesExtern= 0}", output);
            Assert.Contains("  DataVersion=86400", output);
            Assert.Contains("  LODAmount=2", output);
            Assert.Contains("LOD02\n  LODDescription\n    GridWidth=2\n    GridHeight=1\n", output);
            Assert.Contains("    NonEmptyCells=4\n", output);
            Assert.Contains("    NonEmptyCells=2\n", output);
            // LOD01 holds the narrower tiles of LOD2; the extracted tiles carry the names of their sources
            for (int col = 0; col < 2; col++)
            {
                for (int row = 0; row < 2; row++)
                {
                    // Tile names give the column and the row in three digits; the tile data is the
                    // source's, which names the tile it came from.
                    Assert.Equal("LOD2:" + col + "_" + row, File.ReadAllText(Path.Combine(outDir, "LOD01", "00" + col + "_00" + row + ".png")));
                }
                Assert.Equal("LOD1:" + col + "_0", File.ReadAllText(Path.Combine(outDir, "LOD02", "00" + col + "_000.png")));
            }
            Assert.True(File.Exists(Path.Combine(outDir, "LOD02", "001_000.pgw")));
            // The printout includes a command line that rebuilds the file from the extracted
            // folders.
            string command = output.Split('\n').Single(l => l.StartsWith("RasterFileCreator.exe LOD* "));
            Assert.Contains(" CompressHeader=1 DataVersion=86400 ", command);
            Assert.Contains(" SourceFileExt=.png ", command);
            Assert.Contains(" TilesExtern=0", command);

            // The command is run in outDir so that LOD* matches the extracted LOD01 and LOD02;
            // splitting on spaces works only because the command holds no spaced values.
            Assert.DoesNotContain("Error", RunIn(outDir, command.Trim().Split(' ').Skip(1).ToArray()));
            // The rebuilt out.urf must be byte for byte equal to the first file, so the sorting of
            // LODs and the header compression give the same result again.
            Assert.Equal(File.ReadAllBytes(outputFile), File.ReadAllBytes(Path.Combine(outDir, "out.urf")));
        }

        [Fact]
        public void RasterFileWithEmptyCellsReadsBackWithThemEmpty()
        {
            string outputFile = Path.Combine(mDir, "out.urf");
            Run(WriteScript(outputFile, false));

            string output = Run(outputFile);

            Assert.Contains("    CellCount=4\n    NonEmptyCells=2\n", output);
            // Only the two filled cells are extracted; empty cells give no file.
            Assert.Equal(new[] { "000_000.png", "001_001.png" }, Directory.GetFiles(Path.Combine(mDir, "LOD01"), "*.png").Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void FileThatIsNoRasterFileGivesTheErrorLine()
        {
            string file = Path.Combine(mDir, "text.urf");
            File.WriteAllText(file, "this is no raster file, only some text");

            // A text file already fails the version check of the pre-header, and the error is
            // printed as its own line.
            Assert.Contains("\nError occurred: PreHeader: Wrong file format version!", Run(file));
        }
    }
}
