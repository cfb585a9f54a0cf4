/*
 * Keeps one level's tiles in a row-major cell array and writes two things: a table of 32-bit
 * per-cell pointers, and the tile payloads themselves. AddTile places each tile and adds its
 * content size to DataSegmentSize. For extern tiles, SerializeTiles must run before Serialize.
 * SerializeTiles records each tile's stream position, and Serialize then writes that position as
 * the tile's pointer. Non-extern tiles instead get running offsets that start at the value passed
 * to PrepareForSerialization. Deserialize rebuilds only placeholder tiles that hold their stored
 * pointers.
 */
using System;
using System.IO;

namespace MiroRen.Tools.RasterFileCreator
{
  internal class Grid : IWritable, IReadable
  {
    public Grid(uint width, uint height)
    {
      mWidth = width;
      mHeight = height;

      // The array is indexed [row, column], so every access uses (y, x) order. GetTile swaps its
      // (x, y) arguments to match.
      mTileGrid = new Tile[height, width];
      mDataSegmentSize = 0;
    }

    public void AddTile(Tile tile)
    {
      // Positions are unsigned, so only the upper bound needs checking.
      if ((tile.mX >= mWidth) || (tile.mY >= mHeight))
      {
        throw new Exception("The x/y position of the tile: '" + tile.ToString() + "' is not contained in the grid.");
      }
      else
      {
        if (mTileGrid[tile.mY, tile.mX] != null)
        {
          throw new Exception("The x/y position in the grid adding the tile: '" + tile.ToString() + "' is already set by the tile '"
                              + mTileGrid[tile.mY, tile.mX].ToString() + "'.");
        }
        else
        {
          mTileGrid[tile.mY, tile.mX] = tile;

          mDataSegmentSize += tile.mTileContentSize;
        }
      }
    }

    public void PrepareForSerialization(uint offset)
    {
      mOffset = offset;
    }

    public uint GetSerializedSize()
    {
      // Uses one 4-byte pointer per cell, empty cells included, so a 4x3 grid takes 48 bytes.
      return mWidth * mHeight * 4;
    }

    public void SerializeTiles(BinaryWriter bw)
    {
      SerializeTiles(bw, 0, 0, mHeight, mWidth, false);
    }

    /// <summary>
    /// Covers rows sHeight to eHeight-1 and columns sWidth to eWidth-1 in row-major order. Each
    /// tile is written as its list of 4-byte sizes followed by the raw bytes of its file.
    /// </summary>
    public void SerializeTiles(BinaryWriter bw, uint sHeight, uint sWidth, uint eHeight, uint eWidth, bool tilesAreExtern)
    {
      byte[] buffer = new byte[1024 * 1024];
      int readBytes;

      for (uint h = sHeight; h < eHeight; h++)
      {
        for (uint w = sWidth; w < eWidth; w++)
        {
          Tile t = mTileGrid[h, w];
          if (t != null)
          {
            // This stream position is what Serialize later writes as the pointer for an extern
            // tile. It must fit in 32 bits to survive the cast.
            t.mFilePosition = (uint)bw.BaseStream.Position;
            t.mIsExtern = tilesAreExtern;

            //serialize content sizes
            foreach (uint size in t.mSizes)
            {
              bw.Write(size);
            }

            //serialize the tile
            uint tileDataSize = t.mTileContentSize - (uint)(t.mSizes.Count * 4);
            // mTileContentSize also counts the 4-byte size entries just written, so the file must
            // supply exactly the remainder. With three sizes and a content size of 1012, the file
            // must be 1000 bytes. On a mismatch this throws after the bytes have already been
            // written.
            uint writtenBytes = 0;
            using (FileStream fileReadStream = new FileStream(t.mFilename, FileMode.Open))
            {
              while ((readBytes = fileReadStream.Read(buffer, 0, buffer.Length)) > 0)
              {
                bw.Write(buffer, 0, readBytes);
                writtenBytes += (uint)readBytes;
              }
            }

            if (writtenBytes != tileDataSize)
            {
              throw new Exception("Read and expected file length of file '" + t.mFilename + "' do not match.");
            }
          }
        }
      }
    }

    public uint Height
    {
      get { return mHeight; }
    }

    public uint Width
    {
      get { return mWidth; }
    }

    public uint DataSegmentSize
    {
      get { return mDataSegmentSize; }
      set { mDataSegmentSize = value; }
    }

    public Tile GetTile(uint x, uint y)
    {
      return mTileGrid[y, x];
    }

    public uint NonEmptyCellCount
    {
      get
      {
        uint c = 0;
        for (uint h = 0; h < mHeight; h++)
        {
          for (uint w = 0; w < mWidth; w++)
          {
            if (mTileGrid[h, w] != null)
            {
              c++;
            }
          }
        }
        return c;
      }
    }

    public uint MinCellSize
    {
      get
      {
        // Stays uint.MaxValue when the grid holds no tiles, just as MaxCellSize stays 0 in that
        // case.
        uint min = uint.MaxValue;
        for (uint h = 0; h < mHeight; h++)
        {
          for (uint w = 0; w < mWidth; w++)
          {
            if (mTileGrid[h, w] != null)
            {
              if (mTileGrid[h, w].mTileContentSize < min)
              {
                min = mTileGrid[h, w].mTileContentSize;
              }
            }
          }
        }
        return min;
      }
    }

    public uint MaxCellSize
    {
      get
      {
        uint max = 0;
        for (uint h = 0; h < mHeight; h++)
        {
          for (uint w = 0; w < mWidth; w++)
          {
            if (mTileGrid[h, w] != null)
            {
              if (mTileGrid[h, w].mTileContentSize > max)
              {
                max = mTileGrid[h, w].mTileContentSize;
              }
            }
          }
        }
        return max;
      }
    }

    public void Serialize(BinaryWriter bw)
    {
      uint ptr = mOffset;
      for (uint h = 0; h < mHeight; h++)
      {
        for (uint w = 0; w < mWidth; w++)
        {
          Tile t = mTileGrid[h, w];
          if (t == null)
          {
            // -1 marks an empty cell, and Deserialize tests for exactly this value.
            bw.Write(-1);
          }
          else
          {
            if (t.mIsExtern)
            {
              bw.Write(t.mFilePosition);
            }
            else
            {
              // Non-extern tiles are laid out back to back in row-major order. With offset 0 and
              // tiles of 100 and 50 bytes, the pointers are 0 and 100.
              bw.Write(ptr);
              ptr += t.mTileContentSize;
            }
          }
        }
      }
    }

    public void Deserialize(BinaryReader br)
    {
      for (uint h = 0; h < mHeight; h++)
      {
        for (uint w = 0; w < mWidth; w++)
        {
          int ptr = br.ReadInt32();
          if (ptr == -1)
          {
            mTileGrid[h, w] = null;
          }
          else
          {
            // Creates a placeholder with no file, no sizes and zero content size.
            // Header.Deserialize later derives the real size from neighbouring pointers.
            mTileGrid[h, w] = new Tile("", w, h, new System.Collections.Generic.List<uint>(), 0);
            mTileGrid[h, w].mDeserializedPtr = (uint)ptr;
          }
        }
      }
    }

    private Tile[,] mTileGrid;
    private uint mOffset;
    private uint mWidth;
    private uint mHeight;
    private uint mDataSegmentSize;
  }
}
