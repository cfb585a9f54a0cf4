/*
 * Pairs a level's description with an empty grid sized from that description's width and height.
 */
namespace MiroRen.Tools.RasterFileCreator
{
  class LOD
  {
    public readonly LODDescription mLODDescription;
    public readonly Grid mGrid;

    public LOD(LODDescription lodDescription)
    {
      mLODDescription = lodDescription;
      mGrid = new Grid(lodDescription.mGridWidth, lodDescription.mGridHeight);
    }

  }
}
