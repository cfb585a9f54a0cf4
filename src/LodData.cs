/*
 * Immutable pairing of a geographic box with an inclusive range of grid columns and rows. Width
 * and height count both ends of the range.
 */
namespace MiroRen.Tools.RasterFileCreator
{
  public class LodData
  {
    /// <summary>
    /// Created once by the constructor. The getter returns this same instance, and its public
    /// fields remain writable.
    /// </summary>
    private BoundingBox mBoundingBox;

    private uint mGridColMin;
    private uint mGridRowMin;
    private uint mGridColMax;
    private uint mGridRowMax;

    public LodData(int geoLeft, int geoLower, int geoRight, int geoUpper,
            uint gridColMin, uint gridRowMin, uint gridColMax, uint gridRowMax)
    {
      mBoundingBox = new BoundingBox(geoLeft, geoLower, geoRight, geoUpper);

      mGridColMin = gridColMin;
      mGridRowMin = gridRowMin;
      mGridColMax = gridColMax;
      mGridRowMax = gridRowMax;
    }

    public BoundingBox BoundingBox
    {
      get
      {
        return mBoundingBox;
      }
    }

    public uint GridColMin
    {
      get
      {
        return mGridColMin;
      }
    }

    public uint GridRowMin
    {
      get
      {
        return mGridRowMin;
      }
    }

    public uint GridColMax
    {
      get
      {
        return mGridColMax;
      }
    }

    public uint GridRowMax
    {
      get
      {
        return mGridRowMax;
      }
    }

    public uint GridWidth
    {
      get
      {
        // Bounds are inclusive, so columns 2 to 5 give a width of 4.
        return (1 + mGridColMax - mGridColMin);
      }
    }

    public uint GridHeight
    {
      get
      {
        return (1 + mGridRowMax - mGridRowMin);
      }
    }

    public override string ToString()
    {
      // Doubled braces are escapes in string.Format and print as single braces.
      return string.Format("bounding box:{{({0}, {1}), ({2}, {3})}}, grid={{({4}, {5}), ({6}, {7})}}",
          mBoundingBox.mGeoLeft, mBoundingBox.mGeoLower,
          mBoundingBox.mGeoRight, mBoundingBox.mGeoUpper,
          mGridColMin, mGridRowMin, mGridColMax, mGridRowMax);
    }

  }
}
