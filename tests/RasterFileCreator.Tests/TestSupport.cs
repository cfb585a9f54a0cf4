using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

// Program writes to the one global console and the folder form resolves patterns against the
// current directory, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiroRen.Tools.RasterFileCreator.Tests
{
    /// <summary>
    /// A temporary folder per test, with the tile, world, list and script files the tests write, and
    /// Program.Main started as a user starts it.
    /// </summary>
    public abstract class TestSupport : IDisposable
    {
        protected readonly string mDir;

        protected TestSupport()
        {
            mDir = Path.Combine(Path.GetTempPath(), "urf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(mDir);
        }

        public void Dispose()
        {
            Directory.Delete(mDir, true);
        }

        /// <summary>
        /// Runs Program.Main with the given arguments and returns what it printed.
        /// </summary>
        protected static string Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// Runs Program.Main as Run does, with the given folder as the current directory.
        /// </summary>
        protected static string RunIn(string dir, params string[] args)
        {
            string current = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(dir);
            try
            {
                return Run(args);
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
        }

        /// <summary>
        /// The stubs/ folder of the project, found upwards from the test's output folder.
        /// </summary>
        protected static string StubsFolder()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "cmd.exe")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return Path.Combine(dir, "stubs");
        }

        /// <summary>
        /// The keys of the folder form that every run needs; the given ones are added or replace them.
        /// </summary>
        protected static string[] FolderArgs(string pattern, params string[] keys)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string key in new[] { "CompressHeader=0", "Encryption=0", "ImageFormat=2", "PixelFormat=0", "RasterType=1",
                                           "MinResolution=1", "MaxResolution=2", "SourceFileExt=png", "StoreFileSize=0",
                                           "TileSize=256", "TilesExtern=0" }.Concat(keys))
            {
                values[key.Substring(0, key.IndexOf('='))] = key;
            }
            List<string> args = new List<string> { pattern };
            args.AddRange(values.Values);
            return args.ToArray();
        }

        /// <summary>
        /// Writes lod/col_row.ext with the content "lod:col_row" and its world file, with a tile of
        /// 256 pixels of the given size whose upper-left corner is at col and row tiles from (0, 512).
        /// </summary>
        protected string WriteTile(string lod, int col, int row, int pixelSize, string name = null, string ext = ".png", string worldExt = ".pgw")
        {
            string dir = Path.Combine(mDir, lod);
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, (name ?? col + "_" + row) + ext);
            File.WriteAllText(file, lod + ":" + col + "_" + row);
            int tileWidth = 256 * pixelSize;
            File.WriteAllText(Path.ChangeExtension(file, worldExt),
                              pixelSize + "\n0\n0\n-" + pixelSize + "\n" + col * tileWidth + "\n" + (512 - row * tileWidth) + "\n");
            return file;
        }

        /// <summary>
        /// LOD1 with the given number of tiles 512 wide in row 0, LOD2 with 2 by 2 tiles 256 wide.
        /// </summary>
        protected void WriteTwoLODs(int wideTiles)
        {
            for (int col = 0; col < 2; col++)
            {
                if (col < wideTiles)
                {
                    WriteTile("LOD1", col, 0, 2);
                }
                for (int row = 0; row < 2; row++)
                {
                    WriteTile("LOD2", col, row, 1);
                }
            }
        }

        /// <summary>
        /// A script of one LOD, 2 by 2 cells over (0, 0, 512, 512), holding the tiles a.png at (0, 0)
        /// with Size 7 and b.png at (1, 1) with Size 9, with every element in the order CreateFile reads them.
        /// </summary>
        protected string WriteScript(string outputFile, bool tilesExtern, string firstMetadata = "<RasterType>1</RasterType><CompressHeader>false</CompressHeader>")
        {
            File.WriteAllText(Path.Combine(mDir, "a.png"), "AAAA");
            File.WriteAllText(Path.Combine(mDir, "b.png"), "BBBBBB");
            string box = "<GeoLeft>0</GeoLeft>\n<GeoLower>0</GeoLower>\n<GeoRight>512</GeoRight>\n<GeoUpper>512</GeoUpper>";
            string flag = tilesExtern ? "true" : "false";
            StringBuilder sb = new StringBuilder();
            sb.Append("<RasterFile>\n<OutputFile>" + outputFile + "</OutputFile>\n<Metadata>\n" + firstMetadata.Replace("><", ">\n<") + "\n");
            sb.Append("<TilesExtern>" + flag + "</TilesExtern>\n<MinResolution>1</MinResolution>\n<MaxResolution>100</MaxResolution>\n");
            sb.Append("<BoundingBox>\n" + box + "\n</BoundingBox>\n<Encryption>0</Encryption>\n<ImageFormat>2</ImageFormat>\n");
            sb.Append("<PixelFormat>0</PixelFormat>\n<TileSize>256</TileSize>\n<StoreFileSize>false</StoreFileSize>\n");
            sb.Append("<Transparency>FFFFFFCD</Transparency>\n</Metadata>\n");
            sb.Append("<LOD>\n<GridWidth>2</GridWidth>\n<GridHeight>2</GridHeight>\n<LODBoundingBox>\n" + box + "\n</LODBoundingBox>\n");
            sb.Append("<TilesExtern>" + flag + "</TilesExtern>\n<GridShift>1</GridShift>\n<GridOffsetX>4</GridOffsetX>\n");
            sb.Append("<GridOffsetY>2</GridOffsetY>\n<ZLevel>12</ZLevel>\n<Grid>\n");
            sb.Append("<Tile>\n<File>" + Path.Combine(mDir, "a.png") + "</File>\n<X>0</X>\n<Y>0</Y>\n<Size>7</Size>\n</Tile>\n");
            sb.Append("<Tile>\n<File>" + Path.Combine(mDir, "b.png") + "</File>\n<X>1</X>\n<Y>1</Y>\n<Size>9</Size>\n</Tile>\n");
            sb.Append("</Grid>\n</LOD>\n</RasterFile>\n");
            string script = Path.Combine(mDir, "script.xml");
            File.WriteAllText(script, sb.ToString());
            return script;
        }

        /// <summary>
        /// Reads the uints (or ints) at the given byte offset.
        /// </summary>
        protected static int[] Ints(byte[] data, int offset, int count)
        {
            int[] values = new int[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = BitConverter.ToInt32(data, offset + 4 * i);
            }
            return values;
        }
    }
}
