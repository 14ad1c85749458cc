/*
 * Exception type that carries only a message and adds no members.
 */
using System;

namespace TorleNo
{
  public class MapPaintException : Exception
  {
    public MapPaintException(string msg) : base(msg)
    {

    }
  }
}
