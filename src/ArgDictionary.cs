/*
 * Parses command-line arguments of the form KEY=VALUE into a case-insensitive lookup, then
 * converts values to typed numbers when asked. Keys are upper-cased both when stored and on every
 * lookup, so "width=4" is found by asking for "WIDTH". Values keep their original case.
 */
using System;
using System.Collections.Generic;

namespace MiroRen.Tools.RasterFileCreator
{
  public class ArgDictionary
  {
    public ArgDictionary(List<string> args)
    {
      mData = new Dictionary<string, string>();

      for (int i = 0; i < args.Count; i++)
      {
        // Splitting on every '=' gives three parts for "a=b=c" and one part for "a", and both are
        // rejected. "a=" gives two parts, so it is accepted with an empty value.
        string[] data = args[i].Split('=');
        if (data.Length != 2)
        {
          throw new Exception(string.Format("Invalid parameter: {0}", args[i]));
        }

        // Duplicates are compared after upper-casing, so "w=1 W=2" throws.
        if (mData.ContainsKey(data[0].ToUpper()))
        {
          throw new Exception(string.Format("Duplicate parameter: {0}", data[0]));
        }

        mData.Add(data[0].ToUpper(), data[1]);
      }
    }

    public bool ContainsKey(string key)
    {
      return mData.ContainsKey(key.ToUpper());
    }

    public string GetValueAsString(string key)
    {
      if (!mData.ContainsKey(key.ToUpper()))
      {
        throw new Exception(string.Format("Missing parameter: {0}", key));
      }
      else
      {
        return mData[key.ToUpper()];
      }
    }

    public int GetValueAsInt(string key)
    {
      return Convert.ToInt32(GetValueAsString(key));
    }

    public uint GetValueAsUInt(string key)
    {
      return Convert.ToUInt32(GetValueAsString(key));
    }

    public short GetValueAsShort(string key)
    {
      return Convert.ToInt16(GetValueAsString(key));
    }

    public ushort GetValueAsUShort(string key)
    {
      return Convert.ToUInt16(GetValueAsString(key));
    }

    /// <summary>
    /// Any nonzero integer counts as true. A value that is not numeric throws from the integer
    /// conversion.
    /// </summary>
    public bool GetValueAsBool(string key)
    {
      return GetValueAsInt(key) != 0;
    }

    public uint GetValueAsHex(string key)
    {
      // Parses the value as base 16, so "ff" yields 255.
      return Convert.ToUInt32(GetValueAsString(key), 16);
    }

    private Dictionary<string, string> mData;
  }
}
