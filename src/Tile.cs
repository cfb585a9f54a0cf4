using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MiroRen.Tools.RasterFileCreator
{
    #region Interfaces

    interface IReadable
    {
        // Should read the necessary information from a stream
        void Deserialize(System.IO.BinaryReader br);
    }

    interface IWritable
    {
        // Should write all necessary information to a stream
        void Serialize(System.IO.BinaryWriter bw);
    }
    #endregion

//---------------------------------------------------------------------------------------------------------------------------------------

    class Tile
    {

        /// <summary>
        /// mFilename carries no binary information and is only used to locate the image content.
        /// </summary>
        public string mFilename;                                // automatically set (no binary information) should be set via project file, if not then it should be found in the extern tile directory (tile path must have same name as .rf file without _meta appended in the end hopefully)

        public UInt32 mX, mY;                                   // X0,Y0, size of Tile has to be taken twice
        /// <summary>
        /// The list can hold more than one additional content field. The script path requires every
        /// tile to have the same count.
        /// </summary>
        public List<UInt32> mSizes;                             // possibility for more than one additional content field (planned for text)
        /// <summary>
        /// The tile content size includes the image bytes plus 4 bytes per entry in mSizes, not
        /// only the image.
        /// </summary>
        public UInt32 mTileContentSize;                         // size of the tile image
        public UInt32 mDeserializedPtr;                         // Pointer, can be set and even if not set clients can access the additional data

        public UInt32 mFilePosition;                            // automatically calculated in .rf-Tile file, not contained in .rf or .met files but needed for reading and writing binary informations
        public bool mIsExtern;                                  // automatically set

        public Tile(string filename, UInt32 x, UInt32 y, List<UInt32> sizes, UInt32 tileContentSize)
        {
            mFilename = filename;
            mX = x;
            mY = y;
            // The list is stored by reference, not copied. Changing the caller's list afterwards
            // changes this tile.
            mSizes = sizes;
            mTileContentSize = tileContentSize;
        }

        public Tile()
        {
            // The default constructor initializes only the list. The other fields stay at 0 or
            // null until ReadTile sets them.
            mSizes = new List<uint>();
        }


        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(mFilename);
            sb.Append(",");
            sb.Append(mX.ToString());
            sb.Append(",");
            sb.Append(mY.ToString());
            return sb.ToString();
        }
    }
}
