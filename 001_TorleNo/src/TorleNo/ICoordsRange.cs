/*
 * Models closed intervals of short coordinates. A factory returns a single-point type when both
 * ends are equal and a two-ended type otherwise. Both types answer overlap, membership,
 * intersection, adjacency and union queries against any ICoordsRange through its Init and End.
 * Intersections go back through the factory, so an intersection that shrinks to one value comes
 * back as a point range.
 */
using TorleNo;
using System;
namespace TorleNo
{


  [Serializable]
  public class ICoordsRangeFactory
  {
    /// <summary>
    /// Equal ends give a point range, so (5,5) gives CoordsPointRange(5); (7,3) gives a CoordsRange
    /// that the constructor reorders to 3..7.
    /// </summary>
    public static ICoordsRange CoordsRangeObject(short a, short b)
    {
      if (a == b)
        return new CoordsPointRange(a);
      else
        return new CoordsRange(a, b);
    }
  }
  [Serializable]
  public class CoordsRange : ICoordsRange
  {
    private short init;
    private short end;

    /// <summary>
    /// Ends are stored in ascending order whichever way they are passed, so (9,2) stores Init 2 and
    /// End 9.
    /// </summary>
    public CoordsRange(short a, short b)
    {
      if (a < b)
      {
        this.init = a;
        this.end = b;
      }
      else
      {
        this.init = b;
        this.end = a;
      }
    }

    public short Init
    {
      get
      {
        return init;
      }

      set
      {
        init = value;
      }
    }

    public short End
    {
      get
      {
        return end;
      }

      set
      {
        end = value;
      }
    }

    /// <summary>
    /// Closed-interval overlap test: ranges that share only an endpoint, such as 1..4 and 4..8,
    /// intersect.
    /// </summary>
    public bool IntersectWith(ICoordsRange range)
    {
      if (init > range.End || end < range.Init) return false;
      else return true;
    }

    public bool Contains(short value)
    {
      if (init > value || end < value) return false;
      else return true;
    }

    /// <summary>
    /// Clamps its own bounds to the other range, so 2..10 with 6..15 gives 6..10, and 2..6 with
    /// 6..9 gives a point range at 6. Disjoint ranges give null.
    /// </summary>
    public ICoordsRange IntersectionWith(ICoordsRange range)
    {
      if (!IntersectWith(range)) return null;
      else
      {
        short a = init;
        short b = end;
        if (a < range.Init)
          a = range.Init;
        if (b > range.End)
          b = range.End;
        return ICoordsRangeFactory.CoordsRangeObject(a, b);
      }
    }

    /// <summary>
    /// True when the ranges touch end to end, as 3..5 and 6..9 do. The sums are computed as int, so
    /// End + 1 does not wrap at the short maximum.
    /// </summary>
    public bool IsContiguousWith(ICoordsRange range)
    {
      if (init == range.End + 1 || end + 1 == range.Init) 
        return true;
      else 
        return false;
    }
    /// <summary>
    /// Returns the smallest range covering both inputs, gaps included: 1..3 with 7..9 gives 1..9.
    /// It works on a new range, so neither input is changed.
    /// </summary>
    public static ICoordsRange AddRanges(ICoordsRange range1, ICoordsRange range2)
    {
      ICoordsRange range = new CoordsRange(range1.Init, range1.End);
      if (range.Init > range2.Init)
        range.Init = range2.Init;
      if (range.End < range2.End)
        range.End = range2.End;
      if (range.Init == range.End)
        range = new CoordsPointRange(range.Init);
      return range;
    }
  }

  [Serializable]
  public class CoordsPointRange : ICoordsRange
  {
    private short data;

    public CoordsPointRange(short a)
    {
      data = a;
    }

    /// <summary>
    /// Init and End read and write the same field, so setting either one moves the whole point.
    /// </summary>
    public short Init
    {
      get
      {
        return data;
      }

      set
      {
        data = value;
      }
    }

    public short End
    {
      get
      {
        return data;
      }

      set
      {
        data = value;
      }
    }

    public bool IntersectWith(ICoordsRange range)
    {
      if (data > range.End || data < range.Init) return false;
      else return true;
    }

    public bool Contains(short value)
    {
      if (data != value) return false;
      else return true;
    }

    public ICoordsRange IntersectionWith(ICoordsRange range)
    {
      if (!IntersectWith(range)) return null;
      else return ICoordsRangeFactory.CoordsRangeObject(data, data);
    }
    public bool IsContiguousWith(ICoordsRange range)
    {
      if (data == range.End + 1 || data + 1 == range.Init) return true;
      else return false;
    }
    /// <summary>
    /// The covering range is built as a CoordsRange and returned as one even when both ends
    /// coincide.
    /// </summary>
    public static ICoordsRange AddRanges(ICoordsRange range1, ICoordsRange range2)
    {
      ICoordsRange range = new CoordsRange(range1.Init, range1.End);
      if (range.Init > range2.Init)
        range.Init = range2.Init;
      if (range.End < range2.End)
        range.End = range2.End;
      return range;
    }
  }
}
