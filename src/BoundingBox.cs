/*
 * Holds an integer rectangle in geographic coordinates and supports containment, intersection and
 * a fixed 16-byte binary form. The default constructor and Assign(null) both produce an inverted
 * box. In that box, left and lower are int.MaxValue and right and upper are int.MinValue, so
 * IsValid rejects it. Serialize and Deserialize use the same field order, so a box written by one
 * reads back unchanged through the other.
 */
using System;
using System.Text;
using System.IO;

namespace MiroRen.Tools.RasterFileCreator
{
  public class BoundingBox : IWritable, IReadable
  {
    public int mGeoLeft;
    public int mGeoLower;
    public int mGeoRight;
    public int mGeoUpper;

    public BoundingBox()
    {
      mGeoLeft = int.MaxValue;
      mGeoLower = int.MaxValue;
      mGeoRight = int.MinValue;
      mGeoUpper = int.MinValue;
    }

    public BoundingBox(int left, int lower, int right, int upper)
    {
      mGeoLeft = left;
      mGeoLower = lower;
      mGeoRight = right;
      mGeoUpper = upper;
    }

    /// <summary>
    /// Every side is compared inclusively, so a box contains itself.
    /// </summary>
    public bool Contains(BoundingBox other)
    {
      if ((mGeoLeft <= other.mGeoLeft) &&
          (mGeoRight >= other.mGeoRight) &&
          (mGeoLower <= other.mGeoLower) &&
          (mGeoUpper >= other.mGeoUpper))
      {
        return true;
      }
      else
      {
        return false;
      }
    }

    public bool IsValid()
    {
      // The comparisons are strict, so a box with zero width or zero height is also invalid.
      return (mGeoLeft < mGeoRight) && (mGeoLower < mGeoUpper);
    }

    /// <summary>
    /// Disjoint boxes yield an inverted result. For example, (0,0,10,10) and (20,0,30,10) give left
    /// 20 and right 10, which IsValid reports as false.
    /// </summary>
    public static BoundingBox Intersect(BoundingBox a, BoundingBox b)
    {
      return new BoundingBox(Math.Max(a.mGeoLeft, b.mGeoLeft), Math.Max(a.mGeoLower, b.mGeoLower),
                             Math.Min(a.mGeoRight, b.mGeoRight), Math.Min(a.mGeoUpper, b.mGeoUpper));
    }

    public void Assign(BoundingBox other)
    {
      if (other != null)
      {
        mGeoLeft = other.mGeoLeft;
        mGeoLower = other.mGeoLower;
        mGeoRight = other.mGeoRight;
        mGeoUpper = other.mGeoUpper;
      }
      else
      {
        mGeoLeft = int.MaxValue;
        mGeoLower = int.MaxValue;
        mGeoRight = int.MinValue;
        mGeoUpper = int.MinValue;
      }
    }

    /// <summary>
    /// Writes four 32-bit integers in the order left, lower, right, upper. Deserialize reads the
    /// same order, so the two methods must change together.
    /// </summary>
    public void Serialize(BinaryWriter bw)
    {
      bw.Write(mGeoLeft);
      bw.Write(mGeoLower);
      bw.Write(mGeoRight);
      bw.Write(mGeoUpper);
    }

    public override string ToString()
    {
      StringBuilder sb = new StringBuilder();
      sb.Append("(GeoLeft="); sb.Append(mGeoLeft.ToString());
      sb.Append(", GeoLower="); sb.Append(mGeoLower.ToString());
      sb.Append(", GeoRight="); sb.Append(mGeoRight.ToString());
      sb.Append(", GeoUpper="); sb.Append(mGeoUpper.ToString());
      sb.Append(")");
      return sb.ToString();
    }

    public void Deserialize(BinaryReader br)
    {
      mGeoLeft = br.ReadInt32();
      mGeoLower = br.ReadInt32();
      mGeoRight = br.ReadInt32();
      mGeoUpper = br.ReadInt32();
    }
  }

}
