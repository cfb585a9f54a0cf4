/*
 * Describes one level of detail: its grid dimensions, its geographic extent, where its pointer
 * grid lies inside the header, and whether its tiles sit outside the shared data segment. It
 * serializes to a fixed 48-byte record. Header sets mGridPointer through PrepareForSerialization
 * just before writing.
 */
using System.IO;

namespace MiroRen.Tools.RasterFileCreator
{
  internal class LODDescription : IWritable, IReadable
  {
    public uint mGridWidth;
    public uint mGridHeight;
    public readonly BoundingBox mLODBoundingBox;
    public uint mGridPointer;
    public bool mTilesExtern;
    public int mGridShift;
    public int mGridOffsetX;
    public int mGridOffsetY;
    public int mZLevel;

    public LODDescription()
    {
      mLODBoundingBox = new BoundingBox();
    }

    public LODDescription(uint gridWidth, uint gridHeight,
                          BoundingBox boundingBox, bool tilesExtern,
                          int gridShift, int gridOffsetX, int gridOffsetY, int zLevel)
    {
      mGridWidth = gridWidth;
      mGridHeight = gridHeight;
      mLODBoundingBox = boundingBox;
      mTilesExtern = tilesExtern;
      mGridShift = gridShift;
      mGridOffsetX = gridOffsetX;
      mGridOffsetY = gridOffsetY;
      mZLevel = zLevel;
    }

    public void PrepareForSerialization(uint gridPointer)
    {
      mGridPointer = gridPointer;
    }

    public static uint GetSerializedSize()
    {
      // 4 + 4 bytes for the dimensions, 16 for the box, 4 for the pointer, 4 for the extern flag,
      // and 4 * 4 for shift, offsets and z level, giving 48.
      return 48;
    }

    public double TileWidth
    {
      get
      {
        // Returns 0.0 for an empty grid or a box without width instead of dividing. A box 1000
        // wide over 4 columns gives 250.0.
        if ((mGridWidth == 0) || (mLODBoundingBox.mGeoRight <= mLODBoundingBox.mGeoLeft))
        {
          return 0.0;
        }
        else
        {
          return (double)(mLODBoundingBox.mGeoRight - mLODBoundingBox.mGeoLeft) / (double)mGridWidth;
        }
      }
    }

    public double TileHeight
    {
      get
      {
        if ((mGridHeight == 0) || (mLODBoundingBox.mGeoUpper <= mLODBoundingBox.mGeoLower))
        {
          return 0.0;
        }
        else
        {
          return (double)(mLODBoundingBox.mGeoUpper - mLODBoundingBox.mGeoLower) / (double)mGridHeight;
        }
      }
    }

    public void Serialize(BinaryWriter bw)
    {
      bw.Write(mGridWidth);
      bw.Write(mGridHeight);

      mLODBoundingBox.Serialize(bw);

      bw.Write(mGridPointer);

      // Written as a 4-byte integer, and any nonzero value reads back as true.
      bw.Write(mTilesExtern ? 1 : 0);

      bw.Write(mGridShift);
      bw.Write(mGridOffsetX);
      bw.Write(mGridOffsetY);
      bw.Write(mZLevel);
    }

    public void Deserialize(BinaryReader br)
    {
      mGridWidth = br.ReadUInt32();
      mGridHeight = br.ReadUInt32();

      mLODBoundingBox.Deserialize(br);

      mGridPointer = br.ReadUInt32();

      mTilesExtern = br.ReadInt32() != 0;

      mGridShift = br.ReadInt32();
      mGridOffsetX = br.ReadInt32();
      mGridOffsetY = br.ReadInt32();
      mZLevel = br.ReadInt32();
    }
  }
}
