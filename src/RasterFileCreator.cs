using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Security.Cryptography;

namespace MiroRen.Tools.RasterFileCreator
{
    /// <summary>
    /// Builds one raster file either from an XML script or from command-line arguments plus tile
    /// folders. One instance keeps mSizesAmount across every grid it reads, so use a fresh instance
    /// per output file.
    /// </summary>
    class RasterFileCreator
    {
        /// <summary>
        /// Starts at -1, meaning no tile has been read yet. The first script tile fixes how many
        /// Size entries every later tile in every LOD must carry.
        /// </summary>
        private int mSizesAmount;       // controlled by private methods after deserialization
        //-------------------------------------------------------------------------------------------------------------------
    
        public RasterFileCreator()
        {
            mSizesAmount = -1;
        }

        #region create rasterfile via script file
        //-------------------------------------------------------------------------------------------------------------------

        /// <summary>
        /// Create the rasterfile by passing a script file which can be parsed.
        /// </summary>
        /// <param name="scriptFile">Path with filename to the script file that have to be parsed.</param>
        public void CreateFile(string scriptFile)
        {
            using (StreamReader streamReader = new StreamReader(scriptFile))
            {
                // Elements are read strictly in the order listed below. ReadToNextSibling only
                // moves forward, so a reordered script fails as invalid even when every element is
                // present.
                XmlReader reader = XmlReader.Create(streamReader);

                // Read OutputFile element ---------------------------------------------------------------------------------------
                bool readSuccessful = reader.ReadToDescendant("OutputFile");
                if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
                string outputFile = reader.ReadElementContentAsString();

                // The output file is created before the rest of the script is checked. A script
                // that fails later still leaves a truncated or empty output file behind.
                using (BinaryWriter bw = new BinaryWriter(new FileStream(outputFile, FileMode.Create)))
                {
                    RasterFile rasterFile = new RasterFile();

                    // Read MetaData element -------------------------------------------------------------------------------------
                    readSuccessful = reader.ReadToNextSibling("Metadata");
                    if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
                    // ReadSubtree confines the nested reader to Metadata. Closing it moves the
                    // outer reader to the end of that element, so the LOD sibling search starts
                    // right after it.
                    ProcessMetaData(reader.ReadSubtree(), rasterFile);
                    // External tiles go beside the output file, under its name less the extension.
                    if (rasterFile.mPreHeader.mFlags.mTilesExtern)
                    {
                        rasterFile.mSavePath = outputFile.Substring(0, outputFile.Length - 4);
                    }

                    // Read all LOD elements -------------------------------------------------------------------------------------
                    while (reader.ReadToNextSibling("LOD"))
                    {
                        ProcessLOD(reader.ReadSubtree(), rasterFile);
                    }

                    // Serialize runs only after all LODs are added, so any exception in the script
                    // leaves the stream unwritten.
                    rasterFile.Serialize(bw);
                    bw.Flush();
                }
            }
        }

        /// <summary>
        /// Process the metadata element of the script file.
        /// </summary>
        /// <param name="reader">XmlReader that reads from script file.</param>
        /// <param name="rasterFile">RasterFile passed by reference where metadata should be written to.</param>
        private void ProcessMetaData(XmlReader reader, RasterFile rasterFile)
        {
            // RasterType element ----------------------------------------------------------------------------------------------
            bool readSuccessful = reader.ReadToDescendant("RasterType");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
            // The int is narrowed to byte by the cast without a check. For example, 300 is stored
            // as 44.
            rasterFile.mPreHeader.mFlags.mMapType = (byte)reader.ReadElementContentAsInt();

            // CompressHeader element ------------------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("CompressHeader");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
            rasterFile.mPreHeader.mFlags.mIsHeaderCompressed = reader.ReadElementContentAsBoolean();

            // TilesExtern element ---------------------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("TilesExtern");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
            rasterFile.mPreHeader.mFlags.mTilesExtern = reader.ReadElementContentAsBoolean();

            // MinResolution element -------------------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("MinResolution");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
            // UInt32.Parse uses the current culture and rejects negative or signed values with an
            // exception.
            rasterFile.mPreHeader.mMinResolution = UInt32.Parse(reader.ReadElementContentAsString());

            // MaxResolution element -------------------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("MaxResolution");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
            rasterFile.mPreHeader.mMaxResolution = UInt32.Parse(reader.ReadElementContentAsString());

            // BoundingBox element ---------------------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("BoundingBox");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
            rasterFile.mPreHeader.mBoundingBox.Assign(ReadBoundingBox(reader.ReadSubtree()));

            // Encryption element ----------------------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("Encryption");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
            // The cast to UInt16 wraps out-of-range values silently. For example, 65537 becomes 1.
            rasterFile.mHeader.mHeaderSegment.mEncryption = (UInt16)reader.ReadElementContentAsInt();

            // ImageFormat element ---------------------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("ImageFormat");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
            rasterFile.mHeader.mHeaderSegment.mImageFormat = (UInt16)reader.ReadElementContentAsInt();

            // PixelFormat element ---------------------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("PixelFormat");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
            rasterFile.mHeader.mHeaderSegment.mPixelFormat = (UInt16)reader.ReadElementContentAsInt();

            // TileSize element ------------------------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("TileSize");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
            rasterFile.mHeader.mHeaderSegment.mTileSize = UInt32.Parse(reader.ReadElementContentAsString());

            // StoreFileSize element --------------------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("StoreFileSize");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
            rasterFile.mStoreFileSize = reader.ReadElementContentAsBoolean();

            // Transparency element ---------------------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("Transparency");
            // Transparency is the only optional metadata element. It must still come after
            // StoreFileSize, or it is not found.
            if (readSuccessful)
            {
                rasterFile.mHeader.mHeaderSegment.mTransparencyFlag = 1;
                // The value is parsed as hex without a "0x" prefix. For example, "FF00FF" becomes
                // 16711935.
                rasterFile.mHeader.mHeaderSegment.mTransparencyValue = UInt32.Parse(reader.ReadElementContentAsString(), System.Globalization.NumberStyles.HexNumber);
            }
            else
            {
                rasterFile.mHeader.mHeaderSegment.mTransparencyFlag = 0;
            }


            reader.Close();
        }

        /// <summary>
        /// Process LOD element in the script file.
        /// </summary>
        /// <param name="reader">XmlReader that read from script file.</param>
        /// <param name="rasterFile">RasterFile passed by reference where metadata should be written to.</param>
        private void ProcessLOD(XmlReader reader, RasterFile rasterFile)
        {
            LODDescription lodDescr = new LODDescription();

            // GridWidth element --------------------------------------------------------------------------------------
            bool readSuccessful = reader.ReadToDescendant("GridWidth");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
            lodDescr.mGridWidth = UInt32.Parse(reader.ReadElementContentAsString());

            // GridHeight element --------------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("GridHeight");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
            lodDescr.mGridHeight = UInt32.Parse(reader.ReadElementContentAsString());

            // BoundingBox element -------------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("LODBoundingBox");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
            lodDescr.mLODBoundingBox.Assign(ReadBoundingBox(reader.ReadSubtree()));
            // Each LOD box must enclose the pre-header box that was read earlier. That is why
            // Metadata has to be processed before any LOD.
            if (!lodDescr.mLODBoundingBox.Contains(rasterFile.mPreHeader.mBoundingBox))
            {
                throw new Exception("The bounding box " + lodDescr.mLODBoundingBox.ToString() + " does not cover at least the area mentioned in the pre-header " + rasterFile.mPreHeader.mBoundingBox.ToString());
            }

            // TilesExtern element -------------------------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("TilesExtern");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid. TilesExtern expected."); }
            lodDescr.mTilesExtern = reader.ReadElementContentAsBoolean();

            // GridShift element -------------------------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("GridShift");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid. GridShift expected."); }
            lodDescr.mGridShift = reader.ReadElementContentAsInt();

            // GridOffsetX element -------------------------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("GridOffsetX");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid. GridOffsetX expected."); }
            lodDescr.mGridOffsetX = reader.ReadElementContentAsInt();

            // GridOffsetY element -------------------------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("GridOffsetY");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid. GridOffsetY expected."); }
            lodDescr.mGridOffsetY = reader.ReadElementContentAsInt();

            // ZLevel element -------------------------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("ZLevel");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid. ZLevel expected."); }
            lodDescr.mZLevel = reader.ReadElementContentAsInt();

            // The LOD is built from the description here, so every description field must be set
            // before this line.
            LOD lod = new LOD(lodDescr);

            // Grid element ------------------------------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("Grid");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
            ProcessGrid(reader.ReadSubtree(), lod.mGrid, rasterFile.mStoreFileSize);

            rasterFile.mLODs.Add(lod);

            reader.Close();
        }

        /// <summary>
        /// Process Grid elemet in the script file.
        /// </summary>
        /// <param name="reader">XmlReader that read from script file.</param>
        /// <param name="grid">Grid object passed byx reference where grid tiles should be stored in.</param>
        /// <param name="storeFileSize">Flag to decide if image size should be written or not.</param>
        private void ProcessGrid(XmlReader reader, Grid grid, bool storeFileSize)
        {
            // Tile element -------------------------------------------------------------------------------------------------
            bool readSuccessful = reader.ReadToDescendant("Tile");
            // A Grid with no Tile element is rejected.
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }

            do
            {
                Tile tile;
                ReadTile(reader.ReadSubtree(), storeFileSize, out tile);
                // This check spans all grids, not only the current one, because mSizesAmount is an
                // instance field.
                if (mSizesAmount == -1)
                {
                    mSizesAmount = tile.mSizes.Count;
                }
                else if (mSizesAmount != tile.mSizes.Count)
                {
                    throw new Exception("The tile '" + tile.ToString() + "' or the tiles before have a wrong amount of Size elements.");
                }
                grid.AddTile(tile);

            } while (reader.ReadToNextSibling("Tile"));

            reader.Close();
        }

        /// <summary>
        /// Process tile element of the script file and create an tile object of it.
        /// </summary>
        /// <param name="reader">XmlReader that read from script file.</param>
        /// <param name="storeFileSize">Flag to decide if image size should be written or not.</param>
        /// <returns>the created tile object.</returns>
        private void ReadTile(XmlReader reader, bool storeFileSize, out Tile outTile)
        {
            outTile = new Tile();

            // File element -------------------------------------------------------------------------------------------------
            bool readSuccessful = reader.ReadToDescendant("File");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
            outTile.mFilename = reader.ReadElementContentAsString();
            // A relative File path resolves against the process working directory, not the script
            // location.
            FileInfo fileInfo = new FileInfo(outTile.mFilename);
            if (!fileInfo.Exists) { throw new Exception("File '" + outTile.mFilename + "' does not exist."); }
            // A length above 4 GiB is truncated by the cast.
            uint filesize = (uint)fileInfo.Length;

            // X element -------------------------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("X");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
            outTile.mX = UInt32.Parse(reader.ReadElementContentAsString());

            // Y element -------------------------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("Y");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
            outTile.mY = UInt32.Parse(reader.ReadElementContentAsString());

            // Size element -----------------------------------------------------------------------------------------------
            if (storeFileSize)
            {
                // add tile file size as data
                outTile.mSizes.Add(filesize);
            }
            else
            {
                // read additional sizes
                while (reader.ReadToNextSibling("Size"))
                {
                    outTile.mSizes.Add(UInt32.Parse(reader.ReadElementContentAsString()));
                }
            }

            // calculate size of tile content
            outTile.mTileContentSize = filesize + (uint)(outTile.mSizes.Count * 4);

            reader.Close();
        }

        /// <summary>
        /// Processes boundingbox element in the script file and creates a boundingbox object of it.
        /// </summary>
        /// <param name="reader">XmlReader that parse the script file.</param>
        /// <returns>The created boundingbox.</returns>
        private BoundingBox ReadBoundingBox(XmlReader reader)
        {
            BoundingBox outBoundingBox = new BoundingBox();

            // GeoLeft element -----------------------------------------------------------------------------
            bool readSuccessful = reader.ReadToDescendant("GeoLeft");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
            outBoundingBox.mGeoLeft = reader.ReadElementContentAsInt();

            // GeoLower element ------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("GeoLower");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
            outBoundingBox.mGeoLower = reader.ReadElementContentAsInt();

            // GeoRight element ------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("GeoRight");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
            outBoundingBox.mGeoRight = reader.ReadElementContentAsInt();

            // GeoUpper element ------------------------------------------------------------------------------
            readSuccessful = reader.ReadToNextSibling("GeoUpper");
            if (!readSuccessful) { throw new Exception("Passed script file is not valid."); }
            outBoundingBox.mGeoUpper = reader.ReadElementContentAsInt();

            reader.Close();

            // The check runs after all four values are read, so the error message shows the
            // complete box.
            if (!outBoundingBox.IsValid())
            {
                throw new Exception("The bounding box " + outBoundingBox.ToString() + " is not valid.");
            }

            return outBoundingBox;
        }
        #endregion

        #region create rasterfile via console arguments
        /// <summary>
        /// Create common file from given base directory and an argument dictionary.
        /// </summary>
        /// <param name="baseDir">Folder where LODs are located.</param>
        /// <param name="argdic">Dictionary containing the arguments.</param>
        public void CreateFile(List<string> baseDirList, ArgDictionary argdic)
        {
            // analyze arguments -----------------------------------

            // check base directories
            foreach (string baseDir in baseDirList)
            {
                if (!Directory.Exists(baseDir))
                {
                    throw new Exception(string.Format("{0} does not denote a directory.", baseDir));
                }
            }

            // prepare list of lod information data
            List<LodData> lodDataList = new List<LodData>();

            // look at file extensions
            string sourceFileExt = argdic.GetValueAsString("SourceFileExt");
            // A bare extension such as "png" gets a leading dot. A value with an inner dot, such
            // as "a.png", is rejected.
            if (!sourceFileExt.StartsWith("."))
            {
                // missing leading dot
                if (sourceFileExt.Contains("."))
                {
                    // dots found elsewhere -> error
                    throw new Exception(string.Format("Invalid source file extension: {0}", sourceFileExt));
                }
                // prepend leading dot
                sourceFileExt = "." + sourceFileExt;
            }

            // Without DestFileExt, the destination equals the source, so no Converter is required.
            string destFileExt = argdic.ContainsKey("DestFileExt") ? argdic.GetValueAsString("DestFileExt") : sourceFileExt;
            if (!destFileExt.StartsWith("."))
            {
                // missing leading dot
                if (destFileExt.Contains("."))
                {
                    // dots found elsewhere -> error
                    throw new Exception(string.Format("Invalid destination file extension: {0}", destFileExt));
                }
                // prepend leading dot
                destFileExt = "." + destFileExt;
            }

            // The default world extension takes the first and last letters plus "w". For example,
            // ".tif" gives ".tfw". Only 4-character extensions get this default; others must pass
            // WorldFileExt.
            string worldFileExt = argdic.ContainsKey("WorldFileExt") ? argdic.GetValueAsString("WorldFileExt") : (sourceFileExt.Length == 4) ? String.Format(".{0}{1}w", sourceFileExt[1], sourceFileExt[3]) : null;
            if (worldFileExt == null)
            {
                throw new Exception("Missing paramter: WorldFileExt");
            }
            if (!worldFileExt.StartsWith("."))
            {
                // missing leading dot
                if (worldFileExt.Contains("."))
                {
                    // dots found elsewhere -> error
                    throw new Exception(string.Format("Invalid world file extension: {0}", worldFileExt));
                }
                // prepend leading dot
                worldFileExt = "." + worldFileExt;
            }

            // converter has to given if source and destination file differ
            string converter = argdic.ContainsKey("Converter") ? argdic.GetValueAsString("Converter") : null;
            if (sourceFileExt != destFileExt && converter == null)
            {
                throw new Exception(string.Format("Missing parameter Converter since SourceFileExt {0} differs from DestFileExt {1}.", sourceFileExt, destFileExt));
            }

            // find exclude list if given
            HashSet<string> excludeFiles = null;
            // FindExcludeFiles returns null when the mask matches no list files. In that case
            // exclusion is skipped, not treated as an empty set.
            if (argdic.ContainsKey("Exclude"))
            {
                Console.WriteLine("Reading list of exclude files ...");
                excludeFiles = FindExcludeFiles(argdic.GetValueAsString("Exclude"));
                Console.WriteLine(string.Format("Found {0} files to exclude.", excludeFiles == null ? 0 : excludeFiles.Count));
            }

            // find include list if given
            HashSet<string> includeFiles = null;
            if (argdic.ContainsKey("Include"))
            {
                Console.WriteLine("Reading list of include files ...");
                // The include list is read by the same routine. A mask that matches nothing leaves
                // includeFiles null, so normal folder discovery is used instead of an empty
                // result.
                includeFiles = FindExcludeFiles(argdic.GetValueAsString("Include"));
                Console.WriteLine(string.Format("Found {0} files to include.", includeFiles == null ? 0 : includeFiles.Count));
            }

            // convert files if converter is given
            if (converter != null)
            {
                Console.WriteLine("Converting files ...");
                foreach (string baseDir in baseDirList)
                {
                    // locate image files
                    List<string> imageFiles = FindFiles(baseDir, sourceFileExt, excludeFiles, includeFiles);
                    // An empty folder is only an error when converting. The later pass also throws
                    // when no destination files are found.
                    if (imageFiles.Count == 0)
                    {
                        throw new Exception(String.Format("No {0} files found in folder {1}.", sourceFileExt, baseDir));
                    }

                    Console.WriteLine(string.Format("  {0} ...", baseDir));

                    // go through all image files
                    foreach (string imageFile in imageFiles)
                    {
                        // The converted file lands next to its source. That is why the later
                        // passes search for destFileExt in the same folders.
                        string destImageFile = Path.ChangeExtension(imageFile, destFileExt);
                        ConvertImage(converter, imageFile, destImageFile);
                    }
                }
            }

            // general meta data ---------------------------------

            // check meta data arguments
            ProcessMetaData(argdic, new BoundingBox(), new RasterFile());

            RasterFile rasterFile;
            string outputFile = argdic.GetValueAsString("OutputFile");
            bool storeFileSize = argdic.GetValueAsBool("StoreFileSize");
            uint tileSize = argdic.GetValueAsUInt("TileSize");

            BoundingBox boundingBox = null;

            // create output file
            Console.WriteLine("Calculating bounding boxes of LOD's ...");

            // go through base dirs
            foreach (string baseDir in baseDirList)
            {
                Console.WriteLine(string.Format("  {0} ...", baseDir));

                // find image files in current base directory
                List<string> imageFiles = FindFiles(baseDir, destFileExt, excludeFiles, includeFiles);

                // The minimums start at MaxValue and the maximums at MinValue, so the first world
                // file always replaces all four.
                double xmin = Double.MaxValue;
                double ymin = Double.MaxValue;
                double xmax = Double.MinValue;
                double ymax = Double.MinValue;

                UInt32 minCol = UInt32.MaxValue;
                UInt32 minRow = UInt32.MaxValue;
                UInt32 maxCol = 0;
                UInt32 maxRow = 0;

                // at least one image file to consider?
                if (imageFiles.Count == 0)
                {
                    throw new Exception("error: no image files to consider");
                }

                foreach (string imageFile in imageFiles)
                {
                    // adjust bounding boxes
                    AdjustMinMax(imageFile, worldFileExt, tileSize, ref xmin, ref ymin, ref xmax, ref ymax);

                    // find grid min and max
                    uint col, row;
                    ExtractColAndRow(imageFile, out col, out row);
                    minCol = minCol <= col ? minCol : col;
                    minRow = minRow <= row ? minRow : row;
                    maxCol = maxCol >= col ? maxCol : col;
                    maxRow = maxRow >= row ? maxRow : row;
                }

                // store lod information data
                LodData lodData = new LodData(Convert.ToInt32(xmin), Convert.ToInt32(ymin), Convert.ToInt32(xmax), Convert.ToInt32(ymax), minCol, minRow, maxCol, maxRow);
                lodDataList.Add(lodData);

                Console.WriteLine(String.Format("    {0} files: {1}", imageFiles.Count, lodData.ToString()));

                // adjust common bounding box
                boundingBox = (boundingBox == null) ? lodData.BoundingBox : BoundingBox.Intersect(boundingBox, lodData.BoundingBox);
            }

            // create output file -------------------------------

            Console.WriteLine("Creating {0} ...", outputFile);
            // The value stays 0 without DataVersion unless RasterFile sets its own default. The
            // timestamps below would then be the epoch.
            uint fileTimestamp = 0;

            using (BinaryWriter bw = new BinaryWriter(new FileStream(outputFile, FileMode.Create)))
            {
                rasterFile = new RasterFile();

                // save path in order to properly handle tile file pointers
                int idx = outputFile.LastIndexOf('\\');
                // Only a backslash is searched for. A path using forward slashes gives an empty
                // save path.
                rasterFile.mSavePath = (idx > 0) ? outputFile.Substring(0, idx) : "";

                // data version (passed as uint, date string or today
                if (argdic.ContainsKey("DataVersion"))
                {
                    rasterFile.mPreHeader.mDataVersion = DataVersion(argdic.GetValueAsString("DataVersion"));
                }

                fileTimestamp = rasterFile.mPreHeader.mDataVersion;

                // This second call overwrites every metadata field, now with the computed common
                // box.
                ProcessMetaData(argdic, boundingBox, rasterFile);

                // create lod's -------------------------------
                for (int i = 0; i < baseDirList.Count; ++i)
                {
                    Console.WriteLine("  Appending {0} ...", baseDirList[i]);
                    // find image files in current base directory
                    List<string> imageFiles = FindFiles(baseDirList[i], destFileExt, excludeFiles, includeFiles);

                    // The first .met file found anywhere under the folder is used as that LOD's
                    // meta file, and any others are ignored.
                    List<string> metaFiles = rasterFile.mPreHeader.mFlags.mTilesExtern ? FindFiles(baseDirList[i], ".met", null, null) : new List<string>();

                    // set save path in order to properly handle tile file pointers
                    if (rasterFile.mPreHeader.mFlags.mTilesExtern)
                    {
                        // This assumes the output name ends in a 4-character extension such as
                        // ".rff". The tile path is the output path with that extension removed.
                        // The value is reassigned on every loop pass to the same result.
                        rasterFile.mSavePath = outputFile.Substring(0, outputFile.Length - 4);
                    }

                    // The index i pairs each folder with the LodData computed for it above. Both
                    // loops must iterate baseDirList in the same order.
                    ProcessLOD(imageFiles, storeFileSize, lodDataList[i], rasterFile, metaFiles.Count >= 1 ? metaFiles[0] : "");
                }

                Console.WriteLine("  Serializing ...");
                rasterFile.Serialize(bw);
                bw.Flush();
            }

            // set data version as time stamp of generated file
            {
                // make relative from unix time stamp with the origin = 01-01-1970
                DateTime utcTime0 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

                // make absolute again
                System.DateTime utcTime = utcTime0.AddSeconds(fileTimestamp);

                // set last modification time of outputFile as data version
                if (argdic.ContainsKey("DataVersion"))
                {
                    Console.WriteLine("    Setting data version to {0} ({1})", fileTimestamp, utcTime);
                }

                // The file is closed by this point. Setting the times inside the using block would
                // be undone by the final write.
                System.IO.File.SetCreationTime(outputFile, utcTime);
                System.IO.File.SetLastAccessTime(outputFile, utcTime);
                System.IO.File.SetLastWriteTime(outputFile, utcTime);

                Console.WriteLine("Done.");
            }
        }

        /// <summary>
        /// Calculate data version when passed by command line argument.
        /// </summary>
        /// <param name="s">The version represented as number or as date string</param>
        /// <returns>Version as 32 bit unsigned integer which represents the time since epoch time start January 1st 1970 00:00:00</returns>
        private uint DataVersion(string s)
        {
            // consider s as number
            try
            {
                // Numeric input is taken as seconds since 1970. For example, "86400" is Jan 2,
                // 1970.
                return Convert.ToUInt32(s);
            }
            catch
            {
                // not a number -> consider s as date -> compute time difference from epoch time start (January 1st, 1970)
                DateTime date0 = new DateTime(1970, 1, 1);
                // The date string is parsed with the current culture as local time and taken to
                // UTC. An unparsable string throws out of this method.
                DateTime date = Convert.ToDateTime(s).ToUniversalTime();
                var difference = (date.Ticks - date0.Ticks);
                double seconds = new TimeSpan(difference).TotalSeconds;

                // within 32 bit unsigned range?
                return ((seconds < 0) || (seconds > UInt32.MaxValue)) ? 0 : Convert.ToUInt32(seconds);
            }
        }

        /// <summary>
        /// Adjusts given boundingbox min and max values of a LOD when given an image file as reference for the tile.
        /// </summary>
        /// <param name="imageFile">The given image file as reference.</param>
        /// <param name="world">File extension for world file</param>
        /// <param name="tileSize">TileSize of the image.</param>
        /// <param name="xmin">MinX of boundingbox (passed by reference).</param>
        /// <param name="ymin">MinY of boundingbox (passed by reference).</param>
        /// <param name="xmax">MaxX of boundingbox (passed by reference).</param>
        /// <param name="ymax">MaxY of boundingbox (passed by reference).</param>
        private void AdjustMinMax(string imageFile, string world, UInt32 tileSize, ref double xmin, ref double ymin, ref double xmax, ref double ymax)
        {
            //--- get world file's absolute path ---

            string worldFile = Path.ChangeExtension(imageFile, world);
            // The world file shares the image's base name. For example, a.png pairs with a.pgw.
            if (!File.Exists(worldFile))
            {
                throw new Exception(String.Format("World file not found: {0}", worldFile));
            }

            //--- parse world file ---

            string[] worldLines = File.ReadAllLines(worldFile);
            // The six lines are x pixel size, two rotation terms, negative y pixel size, and the
            // upper-left origin x and y. Rotated or flipped tiles are rejected.
            if (worldLines.Length != 6)
            {
                throw new Exception(String.Format("World file {0} does not contain exactly 6 lines", worldFile));
            }

            // The invariant culture is used so a '.' decimal separator parses on any locale.
            double xDirV1 = Convert.ToDouble(worldLines[0], System.Globalization.NumberFormatInfo.InvariantInfo);
            if (xDirV1 <= 0.0)
            {
                throw new Exception(String.Format("World file {0} has invalid direction vector #1: x must be positive", worldFile));
            }

            double yDirV1 = Convert.ToDouble(worldLines[1], System.Globalization.NumberFormatInfo.InvariantInfo);
            if (yDirV1 != 0.0)
            {
                throw new Exception(String.Format("World file {0} has invalid direction vector #1: y must be zero", worldFile));
            }

            double xDirV2 = Convert.ToDouble(worldLines[2], System.Globalization.NumberFormatInfo.InvariantInfo);
            if (xDirV2 != 0.0)
            {
                throw new Exception(String.Format("World file {0} has invalid direction vector #2: x must be zero", worldFile));
            }

            double yDirV2 = Convert.ToDouble(worldLines[3], System.Globalization.NumberFormatInfo.InvariantInfo);
            if (yDirV2 >= 0.0)
            {
                throw new Exception(String.Format("World file {0} has invalid direction vector #2: y must be negative", worldFile));
            }

            double xOrigin = Convert.ToDouble(worldLines[4], System.Globalization.NumberFormatInfo.InvariantInfo);
            double yOrigin = Convert.ToDouble(worldLines[5], System.Globalization.NumberFormatInfo.InvariantInfo);

            //--- adjust values ---

            if (xmin > xOrigin)
            {
                xmin = xOrigin;
            }

            // Each tile spans tileSize pixels from the upper-left origin. The bottom edge is
            // therefore originY plus the negative yDirV2 times tileSize. For example, origin 1000,
            // step -2, 256 pixels gives 488.
            if (ymin > yOrigin + yDirV2 * tileSize)
            {
                ymin = yOrigin + yDirV2 * tileSize;
            }

            if (xmax < xOrigin + xDirV1 * tileSize)
            {
                xmax = xOrigin + xDirV1 * tileSize;
            }

            if (ymax < yOrigin)
            {
                ymax = yOrigin;
            }
        }

        /// <summary>
        /// Converts an OCI image file via the command given with the converter argument in the argument dictionary.
        /// </summary>
        /// <param name="converter">String containing the command to convert the image.</param>
        /// <param name="sourceFile">Filename of the image file to be converted.</param>
        /// <param name="destFile">Filename of the converted image file.</param>
        private void ConvertImage(string converter, string sourceFile, string destFile)
        {
            // extract grid knot
            uint col, row;
            string path, lod;
            // Any file name that cannot be parsed as col/row throws here, before the converter
            // runs.
            ExtractColAndRow(sourceFile, out col, out row, out path, out lod);

            // replace placeholders
            string cmd = String.Format(converter, sourceFile, destFile, path, lod, col, row);

            // start process
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c " + cmd);
            psi.CreateNoWindow = true;              
            psi.RedirectStandardError = true;
            psi.RedirectStandardOutput = true;
            psi.UseShellExecute = false;
            using Process p = new Process();
            p.StartInfo = psi;
            p.Start();

            // read error stream content into string while the standard output stream is read, so
            // that neither pipe fills up and blocks the converter
            System.Threading.Tasks.Task<string> errTask = p.StandardError.ReadToEndAsync();
            string stdOut = p.StandardOutput.ReadToEnd();
            string errMsg = errTask.Result;

            // console output?
            if (!String.IsNullOrEmpty(stdOut))
            {
                Console.WriteLine(stdOut);
            }
            
            // wait for process to be done
            p.WaitForExit();

            // failed?
            if (p.ExitCode != 0)
            {
                throw new Exception(String.Format("Failed to convert:\r\n{0}\r\n{1}", cmd, errMsg));
            }
        }

        /// <summary>
        /// Extracts the column and row of the grid knot position from an image file name.
        /// </summary>
        /// <param name="imageName">Image file name.</param>
        /// <param name="col">Extracted column as output.</param>
        /// <param name="row">Extracted row as output.</param>
        /// <param name="path">Path part of imagename</param>
        /// <param name="lod">LOD part of image name</param>
        private void ExtractColAndRow(string imageName, out UInt32 col, out UInt32 row, out string path, out string lod)
        {
            string baseName = Path.ChangeExtension(imageName, null);

            int i = baseName.Length;
            // Both underscores and directory separators split the name. For example,
            // ".../lod3/12_34" gives parts [..., "lod3", "12", "34"].
            string[] parts = baseName.Split('_', Path.DirectorySeparatorChar);
            i -= parts[parts.Length - 1].Length;

            row = Convert.ToUInt32(parts[parts.Length - 1]);

            // either col_row or col_row_dummy
            try
            {
                // If the second-to-last part is not numeric, the name is assumed to be col_row_x
                // and the col comes from one part further back. A failure there propagates.
                i -= parts[parts.Length - 2].Length + 1; // path separator or underscore
                col = Convert.ToUInt32(parts[parts.Length - 2]);
            }
            catch
            {
                i -= parts[parts.Length - 3].Length + 1; // path separator or underscore
                col = Convert.ToUInt32(parts[parts.Length - 3]);
            }

            // i now points at the separator before col. Taking GetDirectoryName of the prefix
            // drops any file name prefix in front of col.
            path = Path.GetDirectoryName(baseName.Substring(0, i));

            lod = String.Empty;
            // The search scans backward for the nearest part starting with "lod", ignoring case.
            // If none is found, lod is an empty string.
            for (int j = parts.Length - 2; j >= 0; --j)
            {
                if (parts[j].ToLower().StartsWith("lod"))
                {
                    lod = parts[j];
                    break;
                }
            }
        }

        /// <summary>
        /// Extracts the column and row of the grid knot position from an image file name.
        /// </summary>
        /// <param name="imageName">Image file name.</param>
        /// <param name="col">Extracted column as output.</param>
        /// <param name="row">Extracted row as output.</param>
        private void ExtractColAndRow(string imageName, out UInt32 col, out UInt32 row)
        {
            ExtractColAndRow(imageName, out col, out row, out _, out _);
        }

        /// <summary>
        /// Finds list of waypoints to exclude.
        /// </summary>
        /// <param name="fileMask">File mask where to find waypoint list files.</param>
        /// <returns>List of waypoints to exclude.</returns>
        private HashSet<string> FindExcludeFiles(string fileMask)
        {
            // locate ALL mentioned list files
            // A bare file name has no directory part and is looked for in the current directory.
            string maskDir = Path.GetDirectoryName(fileMask);
            List<string> excludeFiles = new List<string>(Directory.GetFiles(maskDir == "" ? "." : maskDir, Path.GetFileName(fileMask)));
            if (excludeFiles.Count == 0)
            {
                return null;
            }

            // read relative names from the given exclude files ...
            HashSet<string> excludeList = new HashSet<string>();
            foreach (string excludeFile in excludeFiles)
            {
                List<string> content = new List<string>(File.ReadAllLines(excludeFile));
                for (int i = 0; i < content.Count; ++i)
                {
                    // remove extension
                    content[i] = Path.ChangeExtension(content[i], null);

                    // adjust path delimiters
                    content[i] = content[i].Replace('/', Path.DirectorySeparatorChar);

                    // Blank lines are dropped, because an empty entry would match every file in
                    // the name check of FindFiles.
                    if (content[i] != "")
                    {
                        // revert to stripped relative paths
                        excludeList.Add(content[i]);
                    }
                }
            }

            return excludeList;
        }

        /// <summary>
        /// find all files with given mask recursively starting in baseDir
        /// </summary>
        /// <param name="baseDir">base directory where to start</param>
        /// <param name="mask">file mask</param>
        /// <returns>list of files found (absolute file names)</returns>
        private List<string> FindFiles(string baseDir, string mask)
        {
            // find all files with given extension in baseDir directory
            List<string> files = new List<string>(Directory.GetFiles(baseDir, mask));

            // recursion condition: no subdirectories left
            foreach (string subDir in Directory.GetDirectories(baseDir))
            {
                // no sub files found -> recursion -> find sub files
                files.AddRange(FindFiles(subDir, mask));
            }

            return files;
        }

        /// <summary>
        /// Finds all files with the given extension regarding include and exclude filter list of files.
        /// </summary>
        /// <param name="baseDir">Base directory where to start.</param>
        /// <param name="ext">Extension of files to be searched for.</param>
        /// <param name="excludeFiles">Filter list: These files are to be excluded.</param>
        /// <param name="includeFiles">Filter list: These files are to be included (positive list).</param>
        /// <returns></returns>
        private List<string> FindFiles(string baseDir, string ext, HashSet<string> excludeFiles, HashSet<string> includeFiles)
        {
            // make dir absolute
            baseDir = Path.GetFullPath(baseDir);

            List<string> files;
            if (includeFiles == null)
            {
                // normal discovery of files within base dir?
                files = FindFiles(baseDir, "*" + ext);
            }
            else
            {
                // combine given (rooting-independent) folder (might start with '..') and file name
                files = new List<string>(includeFiles.Count);
                foreach (string includeFile in includeFiles)
                {
                    // Relative include entries resolve against the working directory, not baseDir.
                    string absIncludeFile = Path.GetFullPath(Path.ChangeExtension(includeFile, ext));

                    // ensure that absolute include file starts within base dir, not in a sibling
                    // folder whose name begins with the same letters
                    if (absIncludeFile.StartsWith(baseDir + Path.DirectorySeparatorChar))
                    {
                        // add existing files to file list
                        if (File.Exists(absIncludeFile))
                        {
                            files.Add(absIncludeFile);
                        }
                    }
                }
            }

            // strip files to exclude
            if (excludeFiles != null)
            {
                // The loop iterates backwards so RemoveAt does not shift entries that are still
                // unvisited.
                for (int i = files.Count; --i >= 0; )
                {
                    string name = Path.ChangeExtension(files[i], null);
                    foreach (string excludeFile in excludeFiles)
                    {
                        // The entry must match the whole end of the path without extension, from a
                        // separator on. For example, the entry "lod1/5_7" removes "lod1/5_7.png"
                        // but not "lod1/5_70.png" or "xlod1/5_7.png".
                        if (name == excludeFile || name.EndsWith(Path.DirectorySeparatorChar + excludeFile))
                        {
                            files.RemoveAt(i);
                            break;
                        }
                    }
                }
            }


            return files;
        }

        /// <summary>
        /// Stores metadata values in given raster file object taken from given argument dictionary object.
        /// </summary>
        /// <param name="argdic">Dictionary containing all the arguments.</param>
        /// <param name="rasterFile">RasterFile object to store the metadata.</param>
        private void ProcessMetaData(ArgDictionary argdic, BoundingBox boundingBox, RasterFile rasterFile)
        {
            // The box is copied with Assign, so the caller's object is never stored in the raster
            // file.
            rasterFile.mPreHeader.mBoundingBox.Assign(boundingBox);

            rasterFile.mPreHeader.mFlags.mMapType = argdic.GetValueAsUShort("RasterType");
            rasterFile.mPreHeader.mFlags.mIsHeaderCompressed = argdic.GetValueAsBool("CompressHeader");
            rasterFile.mPreHeader.mFlags.mTilesExtern = argdic.GetValueAsBool("TilesExtern");
            rasterFile.mPreHeader.mMinResolution = argdic.GetValueAsUInt("MinResolution");
            rasterFile.mPreHeader.mMaxResolution = argdic.GetValueAsUInt("MaxResolution");

            rasterFile.mHeader.mHeaderSegment.mEncryption = argdic.GetValueAsUShort("Encryption");
            rasterFile.mHeader.mHeaderSegment.mImageFormat = argdic.GetValueAsUShort("ImageFormat");
            rasterFile.mHeader.mHeaderSegment.mPixelFormat = argdic.GetValueAsUShort("PixelFormat");
            rasterFile.mHeader.mHeaderSegment.mTileSize = argdic.GetValueAsUInt("TileSize");

            rasterFile.mStoreFileSize = argdic.GetValueAsBool("StoreFileSize");

            if (argdic.ContainsKey("Transparency"))
            {
                rasterFile.mHeader.mHeaderSegment.mTransparencyFlag = 1;
                rasterFile.mHeader.mHeaderSegment.mTransparencyValue = argdic.GetValueAsHex("Transparency");
            }
            else
            {
                rasterFile.mHeader.mHeaderSegment.mTransparencyFlag = 0;
            }
        }

        /// <summary>
        /// Processes LOD via file information given by image files and meta file for LOD.
        /// </summary>
        /// <param name="imageFiles">List of image files to be considered.</param>
        /// <param name="storeFileSize">Flag whether or not file sizes should be stored for images.</param>
        /// <param name="lodData">LodData needed to build LODDescription.</param>
        /// <param name="rasterFile">RasterFile object to store LOD.</param>
        /// <param name="metaFileForLOD">Absolute filename of the meta file for this LOD.</param>
        private void ProcessLOD(List<string> imageFiles, bool storeFileSize, LodData lodData, RasterFile rasterFile, string metaFileForLOD)
        {
            // default values ...
            bool tilesExtern = false;
            int gridShift = 0;
            int gridOffsetX = 0;
            int gridOffsetY = 0;
            int zLevel = 0;

            // read meta file content if given
            if (File.Exists(metaFileForLOD))
            {
                // The meta file holds label and value pairs on alternating lines, with values on
                // the odd lines 1 to 9. A file shorter than 10 lines throws.
                string[] metaContent = File.ReadAllLines(metaFileForLOD);
                tilesExtern = (Convert.ToInt32(metaContent[1]) == 1);
                gridShift = Convert.ToInt32(metaContent[3]);
                gridOffsetX = Convert.ToInt32(metaContent[5]);
                gridOffsetY = Convert.ToInt32(metaContent[7]);
                zLevel = Convert.ToInt32(metaContent[9]);
            }

            // create LODDescription
            LODDescription lodDescr = new LODDescription(
                lodData.GridWidth,
                lodData.GridHeight,
                lodData.BoundingBox,
                tilesExtern,
                gridShift,
                gridOffsetX,
                gridOffsetY,
                zLevel
                );

            // This mirrors the script path: every LOD must cover the intersected common box.
            // Because the common box was formed as an intersection, this holds unless lodData
            // changed.
            if (!lodDescr.mLODBoundingBox.Contains(rasterFile.mPreHeader.mBoundingBox))
            {
                throw new Exception(string.Format("The bounding box {0} does not cover at least the area mentioned in the pre-header {1}", lodDescr.mLODBoundingBox, rasterFile.mPreHeader.mBoundingBox));
            }

            // create lod
            LOD lod = new LOD(lodDescr);

            // process grid of current lod
            ProcessGrid(imageFiles, storeFileSize, lodData.GridColMin, lodData.GridRowMin, lod.mGrid);

            // add current lod to lod collection
            rasterFile.mLODs.Add(lod);
        }

        /// <summary>
        /// Processes grid of given image files and LOD via grid object by passing by reference.
        /// </summary>
        /// <param name="imageFiles">List of image files to be considered.</param>
        /// <param name="storeFileSize">Flag whether or not file sizes should be stored for images.</param>
        /// <param name="gridColMin">Column minimum of grid (needed as absolute offset for grid knot calculation).</param>
        /// <param name="gridRowMin">Row minimum of grid (needed as absolute offset for grid knot calculation).</param>
        /// <param name="grid">The LOD's grid object to store tiles into.</param>
        private void ProcessGrid(List<string> imageFiles, bool storeFileSize, UInt32 gridColMin, UInt32 gridRowMin, Grid grid)
        {
            // go through all image files
            uint col, row;
            foreach (string imageFile in imageFiles)
            {
                // extract grid knot
                ExtractColAndRow(imageFile, out col, out row);

                // read image content
                Tile tile = ReadTile(imageFile, storeFileSize, col - gridColMin, row - gridRowMin);

                // add tile to grid
                grid.AddTile(tile);
            }
        }

        /// <summary>
        /// Reads tile information from given image file and column and row index of grid knot position.
        /// </summary>
        /// <param name="imageFile">Image file to be read.</param>
        /// <param name="storeFileSize">Flag whether or not file size should be stored.</param>
        /// <param name="col">Column index of grid knot position.</param>
        /// <param name="row">Row index of grid knot position.</param>
        /// <returns>Tile object of tile information.</returns>
        private Tile ReadTile(string imageFile, bool storeFileSize, UInt32 col, UInt32 row)
        {
            FileInfo fileInfo = new FileInfo(imageFile);
            UInt32 filesize = (UInt32)fileInfo.Length;

            List<UInt32> sizes = new List<uint>();

            if (storeFileSize)
            {
                // add tile file size as data
                sizes.Add(filesize);
            }

            // This follows the same content size rule as the script path: file bytes plus 4 per
            // size entry.
            return new Tile(imageFile, col, row, sizes, filesize + (UInt32)(sizes.Count * 4));
        }
        #endregion
    }
}
