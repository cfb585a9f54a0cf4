/*
 * Reads and writes a fixed 20-byte record of image-wide settings: five 16-bit fields, 2 bytes of
 * padding, and then two 32-bit fields.
 */
using System.IO;

namespace MiroRen.Tools.RasterFileCreator
{
  class HeaderSegment : IWritable, IReadable
  {
    public ushort mEncryption;
    public ushort mImageFormat;
    public ushort mPixelFormat;
    public ushort mLODAmount;
    public ushort mTransparencyFlag;
    public uint mTransparencyValue;
    public uint mTileSize;

    public static uint GetSerializedSize()
    {
      // 5*2 + 2 bytes of padding + 4 + 4 = 20 bytes, matching Serialize.
      return 20;
    }

    public void Serialize(BinaryWriter bw)
    {
      bw.Write(mEncryption);
      bw.Write(mImageFormat);
      bw.Write(mPixelFormat);
      bw.Write(mLODAmount);
      bw.Write(mTransparencyFlag);
      // Zero padding places the following 32-bit fields at offset 12. Deserialize reads and
      // discards it.
      bw.Write((ushort)0);
      bw.Write(mTransparencyValue);
      bw.Write(mTileSize);
    }

    public void Deserialize(BinaryReader br)
    {
      mEncryption = br.ReadUInt16();
      mImageFormat = br.ReadUInt16();
      mPixelFormat = br.ReadUInt16();
      mLODAmount = br.ReadUInt16();
      mTransparencyFlag = br.ReadUInt16();
      br.ReadUInt16();
      mTransparencyValue = br.ReadUInt32();
      mTileSize = br.ReadUInt32();
    }

  }
}
