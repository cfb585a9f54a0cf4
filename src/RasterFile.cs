/*
 * Holds a raster file as a pre-header, a header and a list of LODs, and writes it to or reads it
 * from a binary stream. When writing, the LODs are sorted by tile width and the header is prepared
 * from them, which sets the header sizes recorded in the pre-header. Tiles then follow either
 * inside the same stream or, for LODs flagged as external, in separate .urg files under a folder
 * tree rooted at mSavePath. Reading needs mFileSize to be set first, and then takes over the LODs
 * the header decoded. The read state is then used to print header details, extract each tile with
 * a world file, and print a matching creation command line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MiroRen.Tools.RasterFileCreator {
    /// <summary>
    /// Tile pointers read from the header are offsets counted from the end of the header, i.e.
    /// after PreHeader.SERIALIZED_SIZE plus mFileHeaderSize bytes. ExtractRawTileData relies on
    /// this when it seeks.
    /// </summary>
    class RasterFile : IWritable, IReadable {
        public bool mStoreFileSize;                     // false -> [not use] | true -> store the uncompressed filesize

        public readonly PreHeader mPreHeader;
        public readonly Header mHeader;
        public readonly List<LOD> mLODs;
        /// <summary>
        /// Total length of the file being read; it must be set before Deserialize.
        /// </summary>
        public uint mFileSize;
        /// <summary>
        /// Base folder for external tile files and for the temporary tile file; it is used only
        /// when the pre-header flags external tiles.
        /// </summary>
        public string mSavePath;

        public RasterFile() {
            mPreHeader = new PreHeader();
            // Defaults the data version to the current Unix time; Deserialize overwrites it with
            // the stored value.
            mPreHeader.mDataVersion = GetUnixTimestamp();
            mHeader = new Header();
            mLODs = new List<LOD>();
        }

        private void SerializeHeader(BinaryWriter bw) {
            // The header is prepared from the LODs first so its compressed and uncompressed sizes
            // are known before the pre-header that records them is written.
            mHeader.PrepareForSerialization(mLODs, mPreHeader.mFlags.mIsHeaderCompressed);
            if (mPreHeader.mFlags.mIsHeaderCompressed) {
                // With compression the stored size differs from the unpacked size; without it both
                // fields get the same value.
                mPreHeader.mFileHeaderSize = mHeader.mCompressedSize;
                mPreHeader.mUncompressedHeaderSize = mHeader.mUncompressedSize;
            } else {
                mPreHeader.mFileHeaderSize = mHeader.mUncompressedSize;
                mPreHeader.mUncompressedHeaderSize = mHeader.mUncompressedSize;
            }
            mPreHeader.Serialize(bw);
            mHeader.Serialize(bw);
        }

        /// <summary>
        /// The LOD sort happens in place, so mLODs keeps the new order after writing. Which tiles
        /// land in the output stream depends on the pre-header flag and, when it is set, on each
        /// LOD's own external flag.
        /// </summary>
        public void Serialize(BinaryWriter bw) {
            // Sort the LODs by ascending tile width
            mLODs.Sort((l1, l2) => {
                // Widths are cast to int before subtracting, so only their integer parts decide
                // the order.
                return (int)l1.mLODDescription.TileWidth - (int)l2.mLODDescription.TileWidth;
            });

            // Without external tiles the header goes first and each LOD's tiles follow it directly
            // in sorted LOD order.
            if (!mPreHeader.mFlags.mTilesExtern) {
                SerializeHeader(bw);
                // serialize all grid tiles
                foreach (LOD lod in mLODs) {
                    lod.mGrid.SerializeTiles(bw);
                }
            } else {
                // store tiles external to separate files
                // first collect tiledata in a temporay file and after that go over all lods to store them
                string tmpTilesFile = mSavePath + Path.DirectorySeparatorChar + "tilesInFiles.urg";
                bool btileFileChanged = false;
                Directory.CreateDirectory(mSavePath);
                foreach (LOD lod in mLODs) {
                    if (!lod.mLODDescription.mTilesExtern) {
                        // Append mode lets several internal LODs add to the same temporary file; the
                        // first one creates it anew, so a leftover file from an earlier run is
                        // overwritten.
                        using (BinaryWriter bwTiles = new BinaryWriter(new FileStream(tmpTilesFile, (btileFileChanged ? FileMode.Append : FileMode.Create)))) {
                            // Third and fourth arguments are the row and column bounds, so this
                            // call covers the whole grid, while the external branch passes a
                            // single cell.
                            lod.mGrid.SerializeTiles(bwTiles, 0, 0, lod.mGrid.Height, lod.mGrid.Width, true);
                        }
                        btileFileChanged = true; // file changes
                    } else {
                        // External tile folder: <mSavePath>/<data version, 8 hex>/<format version,
                        // 4 hex>.<zlevel minus grid shift, 2 hex>/, e.g. 5f000000/0001.0c/, joined
                        // with the platform's directory separator.
                        string tilesDir = mSavePath + Path.DirectorySeparatorChar + String.Format("{0:x8}", mPreHeader.mDataVersion) + Path.DirectorySeparatorChar
                                            + String.Format("{0:x4}", mPreHeader.mFormatVersion) + "."
                                            + String.Format("{0:x2}", lod.mLODDescription.mZLevel - lod.mLODDescription.mGridShift)
                                            + Path.DirectorySeparatorChar;
                        for (uint x = 0; x < lod.mGrid.Width; x++) {
                            for (uint y = 0; y < lod.mGrid.Height; y++) {
                                // The folder and file names use the grid cell plus the LOD offset,
                                // shifted right by the grid shift, so several cells can share one
                                // file. For example, x 5 with offset 3 and shift 2 gives 8 >> 2 =
                                // 2, i.e. folder "00000002".
                                string path = tilesDir + String.Format("{0:x8}", (x + lod.mLODDescription.mGridOffsetX) >> lod.mLODDescription.mGridShift) + Path.DirectorySeparatorChar;
                                if (!Directory.Exists(path)) {
                                    Directory.CreateDirectory(path);
                                }
                                string tilefile = path + String.Format("{0:x8}", (y + lod.mLODDescription.mGridOffsetY) >> lod.mLODDescription.mGridShift) + ".urg";
                                // An existing file is appended to because another cell or LOD
                                // mapping to the same name has already written to it.
                                bool tileFileExists = File.Exists(tilefile);
                                using (BinaryWriter bwTiles = new BinaryWriter(new FileStream(tilefile, (tileFileExists ? FileMode.Append : FileMode.Create)))) {
                                    lod.mGrid.SerializeTiles(bwTiles, y, x, y + 1, x + 1, true);
                                }
                                if (tileFileExists == false) {
                                    // delete file when there was no level info to save, otherwise we would get only levels with 0-size-tile.
                                    FileInfo fi = new FileInfo(tilefile);
                                    if (fi.Length == 0) {
                                        File.Delete(tilefile);
                                    }
                                }
                            }
                        }
                    }
                }
                // The header is written only after all tiles were serialized. The contents of the
                // temporary file are then copied directly behind it.
                SerializeHeader(bw);
                if (btileFileChanged) { // if we had any tile in the temporary file, go on
                    // move tiledata
                    BinaryReader bt = new BinaryReader(new FileStream(tmpTilesFile, FileMode.Open));
                    try {
                        byte[] buff = new byte[128];
                        int byteRead = 1;
                        while (byteRead != 0) {
                            // Reads at most 128 bytes per pass until Read returns 0 at the end of
                            // the file.
                            byteRead = bt.Read(buff, 0, 128);
                            if (byteRead > 0)
                                bw.Write(buff, 0, byteRead);
                        } // while (byteRead!=0)
                    } finally {
                        bt.Close();
                        File.Delete(tmpTilesFile); // remove temporary file, all tiledata now saved in urf
                    }
                }
            }
        }

        public void Deserialize(BinaryReader br) {
            mPreHeader.Deserialize(br);
            // The last argument is the length of the tile data section. For example, a 10,000-byte
            // file with a 64-byte pre-header and a 936-byte stored header leaves 9,000 bytes.
            mHeader.PrepareForDeserialization(mPreHeader.mFlags.mIsHeaderCompressed, mPreHeader.mUncompressedHeaderSize,
                mPreHeader.mFileHeaderSize, mFileSize - PreHeader.SERIALIZED_SIZE - mPreHeader.mFileHeaderSize);
            mHeader.Deserialize(br);
            mLODs.Clear();
            mLODs.AddRange(mHeader.mDeserializedLODs);
            // The decoded LODs are handed over to mLODs and the header's list is dropped, so the
            // header no longer refers to them.
            mHeader.mDeserializedLODs.Clear();
            mHeader.mDeserializedLODs = null;
        }

        public void PrintInfo() {
            Console.WriteLine();
            mPreHeader.PrintInfo();
            mHeader.PrintInfo();
            for (int i = 0; i < mLODs.Count; i++) {
                Console.WriteLine("LOD" + (i + 1).ToString("D2"));
                LOD lod = mLODs[i];
                Console.WriteLine("  LODDescription");
                Console.WriteLine("    GridWidth=" + lod.mLODDescription.mGridWidth);
                Console.WriteLine("    GridHeight=" + lod.mLODDescription.mGridHeight);
                Console.WriteLine("    BoundingBox=" + lod.mLODDescription.mLODBoundingBox);
                Console.WriteLine("    GridPointer=" + lod.mLODDescription.mGridPointer);
                Console.WriteLine("  Grid");
                Console.WriteLine("    Width=" + lod.mGrid.Width);
                Console.WriteLine("    Height=" + lod.mGrid.Height);
                Console.WriteLine("    DataSegmentSize=" + lod.mGrid.DataSegmentSize);
                Console.WriteLine("    CellCount=" + (lod.mGrid.Height * lod.mGrid.Width));
                Console.WriteLine("    NonEmptyCells=" + lod.mGrid.NonEmptyCellCount);
                Console.WriteLine("    MinCellSize=" + lod.mGrid.MinCellSize);
                Console.WriteLine("    MaxCellSize=" + lod.mGrid.MaxCellSize);
            }
        }

        /// <summary>
        /// Uses the fixed folder pattern "LOD*", which matches the LOD01, LOD02, ... folders
        /// ExtractRawTileData creates. OutputFile and StoreFileSize are fixed values rather than
        /// read from the file.
        /// </summary>
        public void PrintCommandLine(string sourceFileExt) {
            StringBuilder cmd = new StringBuilder();
            cmd.Append("RasterFileCreator.exe LOD*")
                .Append(" CompressHeader=").Append(mPreHeader.mFlags.mIsHeaderCompressed ? "1" : "0")
                .Append(" DataVersion=").Append(mPreHeader.mDataVersion.ToString())
                .Append(" Encryption=").Append(mHeader.mHeaderSegment.mEncryption.ToString())
                .Append(" ImageFormat=").Append(mHeader.mHeaderSegment.mImageFormat.ToString())
                .Append(" MaxResolution=").Append(mPreHeader.mMaxResolution.ToString())
                .Append(" MinResolution=").Append(mPreHeader.mMinResolution.ToString())
                .Append(" OutputFile=out.urf")
                .Append(" PixelFormat=").Append(mHeader.mHeaderSegment.mPixelFormat.ToString())
                .Append(" RasterType=").Append(mPreHeader.mFlags.mMapType.ToString())
                .Append(" SourceFileExt=").Append(sourceFileExt)
                .Append(" StoreFileSize=0")
                .Append(" TileSize=").Append(mHeader.mHeaderSegment.mTileSize.ToString())
                .Append(" TilesExtern=").Append(mPreHeader.mFlags.mTilesExtern ? "1" : "0");
            // The transparency color is added only when its flag is exactly 1, formatted as 8
            // uppercase hex digits.
            if (mHeader.mHeaderSegment.mTransparencyFlag == 1)
                cmd.Append(" Transparency=").Append(mHeader.mHeaderSegment.mTransparencyValue.ToString("X8"));
            Console.WriteLine();
            Console.WriteLine(cmd.ToString());
        }

        /// <summary>
        /// The image suffix and its world file suffix are picked only for unencrypted tiles.
        /// Encrypted tiles, or an unknown image format, keep ".raw" and ".rww".
        /// </summary>
        public void ExtractRawTileData(string urfFileName, out string suffix) {
            suffix = ".raw";
            string wsuffix = ".rww";
            if (mHeader.mHeaderSegment.mEncryption == 0) {
                switch (mHeader.mHeaderSegment.mImageFormat) {
                    case 1:
                        suffix = ".jpg";
                        wsuffix = ".jgw";
                        break;
                    case 2:
                        suffix = ".png";
                        wsuffix = ".pgw";
                        break;
                    case 3:
                        suffix = ".jls";
                        wsuffix = ".jsw";
                        break;
                }
            }
            int i = urfFileName.LastIndexOf(Path.DirectorySeparatorChar);
            // Keeps the folder part including its trailing separator, or nothing when the name has
            // no separator, so the LOD folders are created beside the .urf file.
            string path = i < 0 ? "" : urfFileName.Substring(0, i + 1);
            for (int l = 0; l < mLODs.Count; l++) {
                string lodDir = path + "LOD" + (l + 1).ToString("D2");
                Directory.CreateDirectory(lodDir);
                LOD lod = mLODs[l];
                Grid grid = lod.mGrid;
                for (uint gy = 0; gy < grid.Height; gy++) {
                    for (uint gx = 0; gx < grid.Width; gx++) {
                        // File names carry the grid row, as the folder form reads them; ty counts
                        // the rows from the top for the world file, e.g. in a grid of height 10,
                        // gy 0 is ty 9.
                        uint ty = grid.Height - 1 - gy;
                        Tile tile = grid.GetTile(gx, gy);
                        if (tile != null) {
                            // Names are column_row with three digits each, e.g. column 4, row 12
                            // gives "004_012". An empty cell (null tile) gets no files at all.
                            string fn = lodDir + Path.DirectorySeparatorChar + gx.ToString("D3") + "_" + gy.ToString("D3");
                            using (StreamWriter sw = new StreamWriter(fn + ".txt")) {
                                sw.WriteLine("x=" + tile.mX);
                                sw.WriteLine("y=" + tile.mY);
                                sw.WriteLine("ptr=" + tile.mDeserializedPtr);
                                sw.WriteLine("size=" + tile.mTileContentSize);
                            }
                            using (StreamWriter sw = new StreamWriter(fn + wsuffix)) {
                                // World file lines follow the common six-line layout: pixel width,
                                // two rotation terms of 0, negative pixel height, then the x and y
                                // of the upper-left corner. For example, a 512-unit tile width
                                // with a 256-pixel tile size gives a pixel width of 2.
                                sw.WriteLine((lod.mLODDescription.TileWidth / mHeader.mHeaderSegment.mTileSize).ToString(CultureInfo.InvariantCulture));
                                sw.WriteLine("0");
                                sw.WriteLine("0");
                                sw.WriteLine((-lod.mLODDescription.TileHeight / mHeader.mHeaderSegment.mTileSize).ToString(CultureInfo.InvariantCulture));
                                // The left edge is the LOD's left bound plus one tile width per
                                // column.
                                sw.WriteLine((lod.mLODDescription.mLODBoundingBox.mGeoLeft + lod.mLODDescription.TileWidth * gx).ToString(CultureInfo.InvariantCulture));
                                // The tile's upper edge is taken from the LOD's upper bound, one
                                // tile height per row counted from the top.
                                sw.WriteLine((lod.mLODDescription.mLODBoundingBox.mGeoUpper - lod.mLODDescription.TileHeight * ty).ToString(CultureInfo.InvariantCulture));
                            }
                            // The .urf file is reopened for every tile. The tile's bytes start
                            // after the pre-header and the stored header, at the tile's own
                            // pointer.
                            using (FileStream fsSrc = new FileStream(urfFileName, FileMode.Open, FileAccess.Read)) {
                                // CreateNew throws if the target already exists, so extracting
                                // into folders that still hold earlier output fails at the first
                                // such tile.
                                using (FileStream fsTrg = new FileStream(fn + suffix, FileMode.CreateNew, FileAccess.Write)) {
                                    fsSrc.Seek(PreHeader.SERIALIZED_SIZE + mPreHeader.mFileHeaderSize + tile.mDeserializedPtr, SeekOrigin.Begin);
                                    byte[] data = new byte[tile.mTileContentSize];
                                    // A short read, e.g. a pointer or size running past the end of
                                    // the file, ends extraction with an exception.
                                    if (fsSrc.Read(data, 0, (int)tile.mTileContentSize) != tile.mTileContentSize)
                                        throw new ApplicationException("RasterFile.ExtractRawTileData: Error while writing binary data!");
                                    fsTrg.Write(data, 0, (int)tile.mTileContentSize);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Seconds since January 1, 1970 UTC; Convert.ToUInt32 throws once the seconds pass the
        /// uint range.
        /// </summary>
        private uint GetUnixTimestamp() {
            // The epoch has unspecified kind, and only its ticks are subtracted from the UTC ticks
            // of now, so no time zone conversion happens.
            DateTime unixEpoch = new DateTime(1970, 1, 1);
            DateTime timeNow = DateTime.UtcNow;
            TimeSpan diff = new TimeSpan(timeNow.Ticks - unixEpoch.Ticks);
            // Convert.ToUInt32 rounds the fractional seconds to the nearest whole number rather
            // than truncating them.
            return Convert.ToUInt32(diff.TotalSeconds);
        }
    }
}
