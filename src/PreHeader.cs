/*
 * Reads and writes the fixed 40-byte block holding the format version, a packed flag word, two
 * header sizes, the data version, the resolution range and an overall bounding box. Deserialize
 * rejects any format version or content type other than the ones this code writes, and any set
 * reserved flag bit.
 */
using System;
using System.IO;

namespace MiroRen.Tools.RasterFileCreator
{
  class PreHeader : IWritable, IReadable
  {
    public class Flags : IWritable, IReadable
    {
      public ushort mMapType;
      public bool mIsHeaderCompressed;
      public bool mTilesExtern;
      private const ushort FILE_CONTENT_TYPE = 0x3; // 4 bits -> can be up to 15

      public void Serialize(BinaryWriter bw)
      {
        // Puts the content type in bits 12-15, the map type from bit 4 upward, and the
        // compressed-header flag in bit 0, leaving bits 1-3 zero.
        ushort flags = (ushort)(FILE_CONTENT_TYPE << 12 | mMapType << 4 | (mIsHeaderCompressed ? 1 : 0));
        bw.Write(flags);
      }

      public void Deserialize(BinaryReader br)
      {
        ushort flags = br.ReadUInt16();

        if ((flags >> 12) != FILE_CONTENT_TYPE)
        {
          throw new ApplicationException("PreHeader: Flags: Wrong file content type!");
        }
        // The mask keeps the 8 bits between the flag bits and the content type.
        mMapType = (ushort)((flags >> 4) & 0xff);

        if (((flags >> 1) & 7) != 0)
        {
          throw new ApplicationException("PreHeader: Flags: Reserved bits not null!");
        }
        // mTilesExtern is not part of the flag word and is left untouched here.
        mIsHeaderCompressed = (flags & 1) == 1;
      }

      public override string ToString()
      {
        return "{ContentType=" + FILE_CONTENT_TYPE + ",MapType=" + mMapType + ",HeaderCompressed=" + (mIsHeaderCompressed ? "1" : "0")
               + ", TilesExtern= " + (mTilesExtern ? "1" : "0") + "}";
      }
    }

    /// <summary>
    /// 2 bytes for the version + 2 for the flags + 5 * 4 for sizes, data version and resolutions +
    /// 16 for the box = 40 bytes.
    /// </summary>
    public const uint SERIALIZED_SIZE = 40;
    private const ushort FILE_FORMAT_VERSION = 0x3;

    public Flags mFlags;
    public uint mUncompressedHeaderSize;
    public uint mFileHeaderSize;
    public uint mDataVersion;
    public uint mMinResolution;
    public uint mMaxResolution;
    public readonly BoundingBox mBoundingBox;
    public ushort mFormatVersion;

    public PreHeader()
    {
      mFlags = new Flags();
      mBoundingBox = new BoundingBox();
      mFormatVersion = FILE_FORMAT_VERSION;
    }

    public void Serialize(BinaryWriter bw)
    {
      // Writes the constant rather than mFormatVersion, so the output version does not depend on
      // that field.
      bw.Write(FILE_FORMAT_VERSION);
      mFlags.Serialize(bw);

      bw.Write(mUncompressedHeaderSize);
      bw.Write(mFileHeaderSize);
      bw.Write(mDataVersion);
      bw.Write(mMinResolution);
      bw.Write(mMaxResolution);

      mBoundingBox.Serialize(bw);
    }

    public void Deserialize(BinaryReader br)
    {
      ushort formatVersion = br.ReadUInt16();
      // Compares against the constant. mFormatVersion is not updated from the file.
      if (formatVersion != PreHeader.FILE_FORMAT_VERSION)
      {
        throw new ApplicationException("PreHeader: Wrong file format version!");
      }

      mFlags.Deserialize(br);
      mUncompressedHeaderSize = br.ReadUInt32();
      mFileHeaderSize = br.ReadUInt32();
      mDataVersion = br.ReadUInt32();
      mMinResolution = br.ReadUInt32();
      mMaxResolution = br.ReadUInt32();

      mBoundingBox.Deserialize(br);
    }

    public void PrintInfo()
    {
      Console.WriteLine("URF PreHeader");
      Console.WriteLine("  Version=" + PreHeader.FILE_FORMAT_VERSION);
      Console.WriteLine("  Flags=" + mFlags.ToString());
      Console.WriteLine("  UncompressedHeaderSize=" + mUncompressedHeaderSize);
      Console.WriteLine("  FileHeaderSize=" + mFileHeaderSize);
      Console.WriteLine("  DataVersion=" + mDataVersion);
      Console.WriteLine("  MinResolution=" + mMinResolution);
      Console.WriteLine("  MaxResolution=" + mMaxResolution);
      Console.WriteLine("  BoundingBox=" + mBoundingBox.ToString());
    }
  }

}
