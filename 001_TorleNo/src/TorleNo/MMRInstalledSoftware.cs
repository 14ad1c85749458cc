/*
 * Declares an exception raised when an input was written by a newer program version, and a report
 * of occurrence counts split by validated or invalidated, automatically by habitat or manually,
 * with totals derived from those counters.
 */
using Ionic.Zip;
using TorleNo;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace TorleNo
{
  public class ModestRMapNewerFileFormat : Exception
  {
    /// <summary>
    /// Takes no arguments, so the message is always the same fixed text.
    /// </summary>
    public ModestRMapNewerFileFormat() : base("This file has been created with a ModestR version newer than this one. Cannot open.") { }
  }

  public class SamplesReport
  {
    public int HabitatAutoInvalidatedOccurrences;
    public int ManuallyInvalidatedOccurrences;
    /// <summary>
    /// Totals are recomputed on every read: for example, 3 auto-validated plus 2 manual gives 5.
    /// </summary>
    public int TotalValidOccurrences => HabitatAutoValidatedOccurrences + ManuallyValidatedOccurrences;
    public int TotalInvalidOccurrences => HabitatAutoInvalidatedOccurrences + ManuallyInvalidatedOccurrences;
    public int TotalOccurrences => TotalValidOccurrences + TotalInvalidOccurrences;
    public int HabitatAutoValidatedOccurrences = 0;
    public int ManuallyValidatedOccurrences = 0;
  }

}
