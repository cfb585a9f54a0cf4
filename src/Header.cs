/*
 * Builds and parses a header block, optionally compressed with zlib, made of a fixed segment, one
 * description per level of detail, and then every level's pointer grid. Writing takes two steps.
 * PrepareForSerialization lays out all bytes in memory and compresses them if asked, and Serialize
 * then copies them to the output once and discards them. Reading also takes two steps.
 * PrepareForDeserialization supplies sizes and the file length from outside, and Deserialize then
 * validates them, inflates if needed and rebuilds the levels into mDeserializedLODs. Each tile's
 * size is inferred from the gap to the next tile's pointer. The nested zlib class routes each call
 * to the native library matching the platform and pointer width.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace MiroRen.Tools.RasterFileCreator
{
  internal class Header : IWritable, IReadable
  {
    public readonly HeaderSegment mHeaderSegment;

    private MemoryStream mUncompressedMemStr;
    private byte[] mCompressedData;
    /// <summary>
    /// After Compress, this holds the actual compressed length. On the read side, uint.MaxValue
    /// means the header is stored uncompressed.
    /// </summary>
    public uint mCompressedSize;
    public uint mUncompressedSize;

    public List<LOD> mDeserializedLODs;
    public uint mFileSize;

    public Header()
    {
      mHeaderSegment = new HeaderSegment();
    }

    public void PrepareForSerialization(List<LOD> lods, bool compressed)
    {
      if (lods.Count > ushort.MaxValue)
      {
        throw new Exception("Too many LODs in the file.");
      }
      else
      {
        // The count must be set before the segment is written so that the written segment carries
        // it.
        mHeaderSegment.mLODAmount = (ushort)lods.Count;
        mUncompressedMemStr = new MemoryStream();
        BinaryWriter uncompressedBinWriter = new BinaryWriter(mUncompressedMemStr);
        mHeaderSegment.Serialize(uncompressedBinWriter);

        //first: grid pointer
        uint gridPtr = HeaderSegment.GetSerializedSize() + (uint)lods.Count * LODDescription.GetSerializedSize();
        // Grid pointers are byte offsets inside this header, and the grids start right after the
        // segment and all descriptions. With two levels, the first grid is at 20 + 2*48 = 116. If
        // that grid is 4x3, the second grid is at 116 + 48 = 164.
        foreach (LOD lod in lods)
        {
          // The pointer must be set before Serialize, because Serialize writes it.
          lod.mLODDescription.PrepareForSerialization(gridPtr);
          lod.mLODDescription.Serialize(uncompressedBinWriter);
          gridPtr += lod.mGrid.GetSerializedSize();
        }

        //second: grid content
        uint pixelDataOffset = 0;
        // All descriptions are written before any grid, which is the order Deserialize reads them
        // back in.
        foreach (LOD lod in lods)
        {
          lod.mGrid.PrepareForSerialization(pixelDataOffset);
          lod.mGrid.Serialize(uncompressedBinWriter);
          // Levels with extern tiles take no room in the shared data segment, so later levels'
          // tile offsets do not advance past them.
          if (!lod.mLODDescription.mTilesExtern)
          {
            pixelDataOffset += lod.mGrid.DataSegmentSize;
          }
        }

        // Recorded before compression so the uncompressed length stays known after the memory
        // stream is dropped.
        mUncompressedSize = (uint)mUncompressedMemStr.Length;
        if (compressed)
        {
          Compress();
        }
      }
    }

    /// <summary>
    /// Stores uint.MaxValue as the compressed size to mark an uncompressed header. fileSize later
    /// bounds the size of the last tile.
    /// </summary>
    public void PrepareForDeserialization(bool compressed, uint uncompressedSize, uint compressedSize, uint fileSize)
    {
      mFileSize = fileSize;
      if (compressed)
      {
        mCompressedSize = compressedSize;
        mUncompressedSize = uncompressedSize;
      }
      else
      {
        mUncompressedSize = uncompressedSize;
        mCompressedSize = uint.MaxValue;
      }
    }

    public void PrintInfo()
    {
      Console.WriteLine("URF Header");
      Console.WriteLine("  Encryption=" + mHeaderSegment.mEncryption);
      Console.WriteLine("  ImageFormat=" + mHeaderSegment.mImageFormat);
      Console.WriteLine("  PixelFormat=" + mHeaderSegment.mPixelFormat);
      Console.WriteLine("  LODAmount=" + mHeaderSegment.mLODAmount);
      Console.WriteLine("  TransparencyFlag=" + mHeaderSegment.mTransparencyFlag);
      Console.WriteLine("  TransparencyValue=" + mHeaderSegment.mTransparencyValue);
      Console.WriteLine("  TileSize=" + mHeaderSegment.mTileSize);
    }

    public void Serialize(BinaryWriter bw)
    {
      // Compress clears the memory stream, so this branch runs only for an uncompressed header.
      if (mUncompressedMemStr != null)
      {
        mUncompressedMemStr.WriteTo(bw.BaseStream);
        mUncompressedMemStr.Dispose();
        mUncompressedMemStr = null;
        // Sizes are zeroed once written, so callers that need them must read them before this
        // call. A second Serialize throws.
        mUncompressedSize = 0;
      }
      else if (mCompressedData != null)
      {
        bw.Write(mCompressedData, 0, (int)mCompressedSize);
        mCompressedData = null;
        mCompressedSize = 0;
        mUncompressedSize = 0;
      }
      else
      {
        throw new Exception("Header has not been prepared for serialization.");
      }
    }

    public void Deserialize(BinaryReader br)
    {
      // Sizes above int.MaxValue are refused because the reads below take an int count.
      if (mUncompressedSize > int.MaxValue)
      {
        throw new ApplicationException("Header: Invalid uncompressed header size!");
      }
      if (mCompressedSize == uint.MaxValue)
      {
        CheckAvailable(br, mUncompressedSize);
      }
      else
      {
        if (mCompressedSize > int.MaxValue)
        {
          throw new ApplicationException("Header: Invalid compressed header size!");
        }
        CheckAvailable(br, mCompressedSize);
        // Deflate can shrink data by at most about 1032 to 1, so a larger claimed size is rejected
        // before any allocation. For example, 100 compressed bytes allow at most 103,200
        // uncompressed bytes.
        if ((ulong)mUncompressedSize > (ulong)mCompressedSize * MAX_DEFLATE_RATIO)
        {
          throw new ApplicationException("Header: Invalid uncompressed header size!");
        }
      }

      byte[] data = new byte[mUncompressedSize];
      if (mCompressedSize == uint.MaxValue)
      {
        // A short read throws rather than being retried.
        int length = br.Read(data, 0, (int)mUncompressedSize);
        if (length != mUncompressedSize)
        {
          throw new ApplicationException("Header: Error reading uncompressed header!");
        }
      }
      else
      {
        byte[] compressedData = new byte[mCompressedSize];
        int length = br.Read(compressedData, 0, (int)mCompressedSize);
        if (length != mCompressedSize)
        {
          throw new ApplicationException("Header: Error reading compressed header!");
        }
        else
        {
          // Pins both arrays so the native inflate can write directly into data. The reported
          // length must come back equal to the announced size.
          unsafe
          {
            fixed (byte* dataPtr = data)
            {
              fixed (byte* compressedDataPtr = compressedData)
              {
                uint uncompressedLength = mUncompressedSize;
                int returnValue = zlib.uncompress(new IntPtr(dataPtr), ref uncompressedLength, new IntPtr(compressedDataPtr), mCompressedSize);

                if (returnValue != zlib.Z_OK)
                {
                  throw new ApplicationException("Header: Error in zlib.uncompress!");
                }
                else if (uncompressedLength != mUncompressedSize)
                {
                  throw new ApplicationException("Header: zlib.uncompress: unexpected size!");
                }
              }
            }
          }
        }
      }

      using (var memstr = new MemoryStream(data))
      {
        using (BinaryReader dbr = new BinaryReader(memstr))
        {
          mHeaderSegment.Deserialize(dbr);
          mDeserializedLODs = new List<LOD>(mHeaderSegment.mLODAmount);
          ulong gridCells = 0;
          for (int i = 0; i < mHeaderSegment.mLODAmount; i++)
          {
            LODDescription desc = new LODDescription();
            desc.Deserialize(dbr);
            // Each grid cell needs 4 header bytes, so the running cell total across all levels may
            // not exceed a quarter of the header. A 400-byte header therefore allows at most 100
            // cells. The check runs before each level's grid array is allocated.
            gridCells += (ulong)desc.mGridWidth * desc.mGridHeight;
            if (gridCells > (ulong)data.Length / 4)
            {
              throw new ApplicationException("Header: Deserialize: Grid dimensions exceed header size!");
            }
            LOD lod = new LOD(desc);
            mDeserializedLODs.Add(lod);
          }
          // Grids are read in level order, directly after all descriptions.
          foreach (LOD lod in mDeserializedLODs)
          {
            lod.mGrid.Deserialize(dbr);
          }

          //set the tile sizes now: size = next ptr - this ptr
          Tile prevTile = null;
          // Tiles are visited in the same level-by-level, row-major order in which pointers were
          // assigned. Each tile's size is the next non-empty tile's pointer minus its own, so
          // pointers 0, 100 and 150 give sizes 100 and 50. Pointers must never decrease.
          foreach (LOD lod in mDeserializedLODs)
          {
            for (uint h = 0; h < lod.mGrid.Height; h++)
            {
              for (uint w = 0; w < lod.mGrid.Width; w++)
              {
                Tile t = lod.mGrid.GetTile(w, h);
                if (t != null)
                {
                  if (prevTile != null)
                  {
                    if (t.mDeserializedPtr < prevTile.mDeserializedPtr)
                    {
                      throw new ApplicationException("Header: Deserialize: Error while setting sizes!");
                    }
                    prevTile.mTileContentSize = t.mDeserializedPtr - prevTile.mDeserializedPtr;
                  }
                  prevTile = t;
                }
              }
            }
          }

          if (prevTile != null)
          {
            if (mFileSize < prevTile.mDeserializedPtr)
            {
              throw new ApplicationException("Header: Deserialize: Error while setting the last size (check mFileSize)!");
            }
            // The last tile runs up to fileSize. With a file size of 400 and a last pointer of
            // 150, its size is 250.
            prevTile.mTileContentSize = mFileSize - prevTile.mDeserializedPtr;
          }

          // set dataSegmentSizes
          foreach (LOD lod in mDeserializedLODs)
          {
            // Rebuilds the same per-level total that AddTile sums up while writing.
            lod.mGrid.DataSegmentSize = 0;
            for (uint h = 0; h < lod.mGrid.Height; h++)
            {
              for (uint w = 0; w < lod.mGrid.Width; w++)
              {
                Tile t = lod.mGrid.GetTile(w, h);
                if (t != null)
                {
                  lod.mGrid.DataSegmentSize += t.mTileContentSize;
                }
              }
            }
          }
        }
      }
    }

    private const ulong MAX_DEFLATE_RATIO = 1032;

    private static void CheckAvailable(BinaryReader br, uint size)
    {
      Stream s = br.BaseStream;
      // Only seekable streams can be checked, and a position past the end counts as zero bytes
      // left.
      if (s.CanSeek && (ulong)size > (ulong)Math.Max(0L, s.Length - s.Position))
      {
        throw new ApplicationException("Header: Header size exceeds file length!");
      }
    }

    private void Compress()
    {
      uint sourceLength = (uint)mUncompressedMemStr.Length;
      // compressBound gives zlib's worst-case output size, so the destination buffer is large
      // enough for any input.
      uint destLength = zlib.compressBound(sourceLength);
      mCompressedSize = destLength;
      mCompressedData = new byte[destLength];

      unsafe
      {
        fixed (byte* sourcePtr = mUncompressedMemStr.ToArray(), destPtr = mCompressedData)
        {
          // On success, zlib overwrites mCompressedSize with the real output length, and that
          // length is what Serialize writes.
          int status = zlib.compress(new IntPtr(destPtr), ref mCompressedSize, new IntPtr(sourcePtr), sourceLength);
          if (status != zlib.Z_OK)
          {
            mCompressedData = null;
            throw new Exception("Compression of the header failed with error code: " + status);
          }
        }
      }

      // Clearing the stream makes Serialize take the compressed branch.
      mUncompressedMemStr = null;
    }

    private static class zlib
    {
      public const int Z_OK = 0;

      /// <summary>
      /// Returns 0 or 1 for Windows with 32- or 64-bit pointers, and 2 or 3 for any other system
      /// with 32- or 64-bit pointers. Windows is recognised by "win" appearing in the version
      /// string.
      /// </summary>
      private static uint OSVariant
      {
        get
        {
          uint osVariant;
          var os = Environment.OSVersion.VersionString;
          if (os.ToLowerInvariant().Contains("win"))
          {
            osVariant = (System.IntPtr.Size == 4) ? 0u : 1;
          }
          else
          {
            osVariant = (System.IntPtr.Size == 4) ? 2u : 3;
          }
          return osVariant;
        }
      }
      public static int compress(IntPtr dest, ref uint destLen, IntPtr source, uint sourceLen)
      {
        switch (OSVariant)
        {
          case 0:
            return zlib32.compress(dest, ref destLen, source, sourceLen);
          case 1:
            return zlib64.compress(dest, ref destLen, source, sourceLen);
          case 2:
            return libz32.compress(dest, ref destLen, source, sourceLen);
          case 3:
            // This binding uses 64-bit lengths, so the length is widened for the call and narrowed
            // back afterwards.
            ulong length = destLen;
            int retVal = libz64.compress(dest, ref length, source, sourceLen);
            destLen = (uint)length;
            return retVal;
          default:
            return -1;
        }
      }
      public static uint compressBound(uint sourceLen)
      {
        switch (OSVariant)
        {
          case 0:
            return zlib32.compressBound(sourceLen);
          case 1:
            return zlib64.compressBound(sourceLen);
          case 2:
            return libz32.compressBound(sourceLen);
          case 3:
            return (uint)libz64.compressBound(sourceLen);
          default:
            return 0;
        }
      }
      public static int uncompress(IntPtr dest, ref uint destLen, IntPtr source, uint sourceLen)
      {
        switch (OSVariant)
        {
          case 0:
            return zlib32.uncompress(dest, ref destLen, source, sourceLen);
          case 1:
            return zlib64.uncompress(dest, ref destLen, source, sourceLen);
          case 2:
            return libz32.uncompress(dest, ref destLen, source, sourceLen);
          case 3:
            ulong length = destLen;
            int retVal = libz64.uncompress(dest, ref length, source, sourceLen);
            destLen = (uint)length;
            return retVal;
          default:
            return -1;
        }
      }
      private static class zlib32
      {
        [DllImport("zlibrary.dll")]
        public static extern int compress(IntPtr dest, ref uint destLen, IntPtr source, uint sourceLen);
        [DllImport("zlibrary.dll")]
        public static extern uint compressBound(uint sourceLen);
        [DllImport("zlibrary.dll")]
        public static extern int uncompress(IntPtr dest, ref uint destLen, IntPtr source, uint sourceLen);
      }

      private static class libz32
      {
        [DllImport("libz.so")]
        public static extern int compress(IntPtr dest, ref uint destLen, IntPtr source, uint sourceLen);
        [DllImport("libz.so")]
        public static extern uint compressBound(uint sourceLen);
        [DllImport("libz.so")]
        public static extern int uncompress(IntPtr dest, ref uint destLen, IntPtr source, uint sourceLen);
      }

      private static class zlib64
      {
        [DllImport("zlibrary_x64.dll")]
        public static extern int compress(IntPtr dest, ref uint destLen, IntPtr source, uint sourceLen);
        [DllImport("zlibrary_x64.dll")]
        public static extern uint compressBound(uint sourceLen);
        [DllImport("zlibrary_x64.dll")]
        public static extern int uncompress(IntPtr dest, ref uint destLen, IntPtr source, uint sourceLen);
      }

      /// <summary>
      /// Exposes the same entry points in the same library as libz32, but declares them with 64-bit
      /// length arguments.
      /// </summary>
      private static class libz64
      {
        [DllImport("libz.so")]
        public static extern int compress(IntPtr dest, ref ulong destLen, IntPtr source, ulong sourceLen);
        [DllImport("libz.so")]
        public static extern ulong compressBound(ulong sourceLen);
        [DllImport("libz.so")]
        public static extern int uncompress(IntPtr dest, ref ulong destLen, IntPtr source, ulong sourceLen);
      }
    }
  }

}
