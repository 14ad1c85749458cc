/*
 * Classifies, names and encodes the values of the OperationType enum, and keeps user default
 * settings in two string-keyed dictionaries that are loaded from files and saved back to them.
 * OperationTypeUtils has no state. It maps each OperationType to a category test, a
 * "FillType."-prefixed label, a member of the custom-controls enum and a one-byte code, and it can
 * map back from the label, the other enum and the byte. DefaultOptsObject reads the global
 * defaults file and then the app defaults file in its constructor, and moves shared keys out of
 * the app dictionary into the global one. Its properties read those dictionaries, falling back to
 * fixed values and often writing the fallback back in. SaveDefaults writes both dictionaries back,
 * except for a file that existed but failed to load. DataManagerDefaultOpts adds app-level
 * settings bound to the data manager's defaults file.
 */
using ModestRCustomControls;
using ModestRLib;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using MRCCOperationType = ModestRCustomControls.OperationType;

namespace TorleNo
{
	public class OperationTypeUtils
	{

		/// <summary>
		/// Enum.GetValues yields every declared member, and enum members that share an underlying
		/// value collapse into one entry of the set.
		/// </summary>
		public static HashSet<OperationType> GetFullList()
		{
			HashSet<OperationType> ret = new HashSet<OperationType>();
			foreach(OperationType op in Enum.GetValues(typeof(OperationType)))
				ret.Add(op);
			return ret;
		}

		/// <summary>
		/// Returns true only for a fill-type operation whose polygon list is non-null, holds at
		/// least one non-null polygon with a non-empty outer ring, and does not fail the area
		/// check. The null test comes first so that Exists is never called on a null list, and the
		/// area check runs only on lists that have content. A null op throws.
		/// </summary>
		public static bool IsNotNullFillOperation(MapOperationReg op)
		{
			if (IsFillOperation(op.OperationType) == false) return false;
			if (op.ExPolygonList != null && op.ExPolygonList.Exists(expol => expol != null && expol.outer.Count > 0) && ModestRLib.Geometry.GeometryUtils.CheckAreaIsTooSmall(op.ExPolygonList) == false)
				return true;
			return false;
		}

		/// <summary>
		/// Exactly 14 members count as fill operations, including FillFromData. Restore, None,
		/// DeleteObjects and every other value fall to false.
		/// </summary>
		public static bool IsFillOperation(OperationType f)
		{
			switch (f)
			{
				case OperationType.FillLake:
					return true;
				case OperationType.FillLand:
					return true;
				case OperationType.FillSea:
					return true;
				case OperationType.FillSmallRiver:
					return true;
				case OperationType.FillLargeRiver:
					return true;
				case OperationType.FillReservoirs:
					return true;
				case OperationType.FillChannels_Lines:
					return true;
				case OperationType.FillChannels_Polygons:
					return true;
				case OperationType.FillDitches_Lines:
					return true;
				case OperationType.FillDitches_Polygons:
					return true;
				case OperationType.FillWetlands:
					return true;
				case OperationType.FillDrains_Lines:
					return true;
				case OperationType.FillDrains_Polygons:
					return true;
				case OperationType.FillFromData:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// True for every fill operation plus Restore, DeleteSamples and AddSample. DeleteObjects,
		/// Arrow, Text, Point and SelectSpecificZone give false.
		/// </summary>
		public static bool OperationModifyDistribData(OperationType f)
		{
			if (IsFillOperation(f)) return true;

			switch (f)
			{
				case OperationType.Restore:
					return true;
				case OperationType.DeleteSamples:
					return true;
				case OperationType.AddSample:
					return true;
			}
			return false;
		}

		/// <summary>
		/// Only Arrow, Text and Point count as object-adding operations.
		/// </summary>
		public static bool IsAddObjectOperation(OperationType f)
		{
			switch (f)
			{
				case OperationType.Arrow:
					return true;
				case OperationType.Text:
					return true;
				case OperationType.Point:
					return true;

				default:
					return false;

			}
		}

		/// <summary>
		/// Labels do not always echo the member name: FillLake becomes
		/// "FillType.LenticWater&amp;Lakes" and AddSample becomes "FillType.FillSample". FromString
		/// must recognise each label produced here. A value with no case gives "FillType.Unknown",
		/// which FromString rejects with an exception.
		/// </summary>
		public static string ToString(OperationType f)
		{
			switch (f)
			{
				case OperationType.Arrow:
					return "FillType.Arrow";
				case OperationType.Text:
					return "FillType.Text";
				case OperationType.Point:
					return "FillType.Point";

				case OperationType.FillLake:
					return "FillType.LenticWater&Lakes";
				case OperationType.FillLand:
					return "FillType.Land";
				case OperationType.FillSea:
					return "FillType.Sea";
				case OperationType.FillSmallRiver:
					return "FillType.SmallRivers";
				case OperationType.FillLargeRiver:
					return "FillType.LargeRivers";
				case OperationType.FillReservoirs:
					return "FillType.Reservoirs";
				case OperationType.FillChannels_Lines:
					return "FillType.Channels_Lines";
				case OperationType.FillChannels_Polygons:
					return "FillType.Channels_Polygons";
				case OperationType.FillDitches_Lines:
					return "FillType.Ditches_Lines";
				case OperationType.FillDitches_Polygons:
					return "FillType.Ditches_Polygons";
				case OperationType.FillWetlands:
					return "FillType.Wetlands";
				case OperationType.FillDrains_Lines:
					return "FillType.Drains_Lines";
				case OperationType.FillDrains_Polygons:
					return "FillType.Drains_Polygons";
				case OperationType.Restore:
					return "FillType.Restore";
				case OperationType.None:
					return "FillType.None";
				case OperationType.FillFromData:
					return "FillType.FillFromData";
				case OperationType.DeleteObjects:
					return "FillType.DeleteObjects";
				case OperationType.DeleteSamples:
					return "FillType.DeleteSamples";
				case OperationType.AddSample:
					return "FillType.FillSample";
				case OperationType.SelectSpecificZone:
					return "FillType.SelectSpecificZone";
				default:
					return "FillType.Unknown";
			}
		}

		/// <summary>
		/// Strips the prefix from the label, so FillSmallRiver gives "FillType.SmallRivers" and
		/// then "SmallRivers".
		/// </summary>
		public static string ToShortString(OperationType f)
		{
			string ret = ToString(f).Replace("FillType.", "");
			return ret;
		}

		/// <summary>
		/// The match ignores case and surrounding spaces, so " FILLTYPE.Sea " gives FillSea.
		/// Several aliases lead to the same member: "LargeRiversLakes", "LenticWater&amp;Lakes" and
		/// "Lake" all give FillLake; "FillSea" and "Sea" give FillSea; "River" and "SmallRivers"
		/// give FillSmallRiver. A null string throws at Trim, and any unmatched text throws.
		/// </summary>
		public static OperationType FromString(string s)
		{
			s = s.Trim().ToLower();
			if (s == ("FillType.Arrow").ToLower()) return OperationType.Arrow;
			else if (s == ("FillType.Text").ToLower()) return OperationType.Text;
			else if (s == ("FillType.Point").ToLower()) return OperationType.Point;
			else if (s == ("FillType.LargeRiversLakes").ToLower()) return OperationType.FillLake;
			else if (s == ("FillType.LenticWater&Lakes").ToLower()) return OperationType.FillLake;
			else if (s == ("FillType.Lake").ToLower()) return OperationType.FillLake;
			else if (s == ("FillType.Land").ToLower()) return OperationType.FillLand;
			else if (s == ("FillType.FillSea").ToLower()) return OperationType.FillSea;
			else if (s == ("FillType.Sea").ToLower()) return OperationType.FillSea;
			else if (s == ("FillType.River").ToLower()) return OperationType.FillSmallRiver;
			else if (s == ("FillType.SmallRivers").ToLower()) return OperationType.FillSmallRiver;
			else if (s == ("FillType.LargeRivers").ToLower()) return OperationType.FillLargeRiver;
			else if (s == ("FillType.Reservoirs").ToLower()) return OperationType.FillReservoirs;
			else if (s == ("FillType.Channels_Lines").ToLower()) return OperationType.FillChannels_Lines;
			else if (s == ("FillType.Channels_Polygons").ToLower()) return OperationType.FillChannels_Polygons;
			else if (s == ("FillType.Ditches_Lines").ToLower()) return OperationType.FillDitches_Lines;
			else if (s == ("FillType.Ditches_Polygons").ToLower()) return OperationType.FillDitches_Polygons;
			else if (s == ("FillType.Wetlands").ToLower()) return OperationType.FillWetlands;
			else if (s == ("FillType.Drains_Lines").ToLower()) return OperationType.FillDrains_Lines;
			else if (s == ("FillType.Drains_Polygons").ToLower()) return OperationType.FillDrains_Polygons;
			else if (s == ("FillType.Restore").ToLower()) return OperationType.Restore;
			else if (s == ("FillType.None").ToLower()) return OperationType.None;
			else if (s == ("FillType.FillFromData").ToLower()) return OperationType.FillFromData;
			else if (s == ("FillType.DeleteObjects").ToLower()) return OperationType.DeleteObjects;
			else if (s == ("FillType.DeleteSamples").ToLower()) return OperationType.DeleteSamples;
			else if (s == ("FillType.FillSample").ToLower()) return OperationType.AddSample;
			else if (s == ("FillType.SelectSpecificZone").ToLower()) return OperationType.SelectSpecificZone;
			
			else throw new Exception("Cannot parse OperationType from string");

		}

		/// <summary>
		/// Converts element by element. Inputs that map to the same local member merge into one
		/// entry, and any element without a case makes the whole call throw.
		/// </summary>
		public static HashSet<OperationType> FromMRCCOperationType(HashSet<MRCCOperationType> pt)
		{
			return new HashSet<OperationType>(pt.Select(op => FromMRCCOperationType(op)));
		}

		/// <summary>
		/// The library enum uses names without the Fill prefix, so Lake maps to FillLake,
		/// Drains_Lines to FillDrains_Lines, and so on. A value without a case throws instead of
		/// returning a default.
		/// </summary>
		public static OperationType FromMRCCOperationType(MRCCOperationType f)
		{
			
			switch (f)
			{
				case MRCCOperationType.Arrow:
					return OperationType.Arrow;
				case MRCCOperationType.Text:
					return OperationType.Text;
				case MRCCOperationType.Point:
					return OperationType.Point;

				case MRCCOperationType.Lake:
					return OperationType.FillLake;
				case MRCCOperationType.Land:
					return OperationType.FillLand;
				case MRCCOperationType.Sea:
					return OperationType.FillSea;
				case MRCCOperationType.SmallRiver:
					return OperationType.FillSmallRiver;
				case MRCCOperationType.LargeRiver:
					return OperationType.FillLargeRiver;
				case MRCCOperationType.Reservoirs:
					return OperationType.FillReservoirs;
				case MRCCOperationType.Channels_Lines:
					return OperationType.FillChannels_Lines;
				case MRCCOperationType.Channels_Polygons:
					return OperationType.FillChannels_Polygons;
				case MRCCOperationType.Ditches_Lines:
					return OperationType.FillDitches_Lines;
				case MRCCOperationType.Ditches_Polygons:
					return OperationType.FillDitches_Polygons;
				case MRCCOperationType.Wetlands:
					return OperationType.FillWetlands;
				case MRCCOperationType.Drains_Lines:
					return OperationType.FillDrains_Lines;
				case MRCCOperationType.Drains_Polygons:
					return OperationType.FillDrains_Polygons;
				case MRCCOperationType.Restore:
					return OperationType.Restore;
				case MRCCOperationType.None:
					return OperationType.None;
				case MRCCOperationType.FillFromData:
					return OperationType.FillFromData;
				case MRCCOperationType.DeleteObjects:
					return OperationType.DeleteObjects;
				case MRCCOperationType.DeleteSamples:
					return OperationType.DeleteSamples;
				case MRCCOperationType.AddSample:
					return OperationType.AddSample;
				default:
					throw new Exception("Cannot parse OperationType in ToMRCCOperationType");
			
			}
		}

		/// <summary>
		/// Gives each member a fixed code from 0 to 22 that does not depend on the enum's
		/// underlying values. FromByte uses the same table, so FillSea goes to 5 and 5 comes back
		/// as FillSea. Any value without a case becomes 255.
		/// </summary>
		public static byte ToByte(OperationType f) {
			switch (f) {
				case OperationType.Arrow:
					return 0;
				case OperationType.Text:
					return 1;
				case OperationType.Point:
					return 2;
				case OperationType.FillLake:
					return 3;
				case OperationType.FillLand:
					return 4;
				case OperationType.FillSea:
					return 5;
				case OperationType.FillSmallRiver:
					return 6;
				case OperationType.FillLargeRiver:
					return 7;
				case OperationType.FillReservoirs:
					return 8;
				case OperationType.FillChannels_Lines:
					return 9;
				case OperationType.FillChannels_Polygons:
					return 10;
				case OperationType.FillDitches_Lines:
					return 11;
				case OperationType.FillDitches_Polygons:
					return 12;
				case OperationType.FillWetlands:
					return 13;
				case OperationType.FillDrains_Lines:
					return 14;
				case OperationType.FillDrains_Polygons:
					return 15;
				case OperationType.Restore:
					return 16;
				case OperationType.None:
					return 17;
				case OperationType.FillFromData:
					return 18;
				case OperationType.DeleteObjects:
					return 19;
				case OperationType.DeleteSamples:
					return 20;
				case OperationType.AddSample:
					return 21;
				case OperationType.SelectSpecificZone:
					return 22;
				default:
					return 255;
			}
		}

		/// <summary>
		/// Inverse of ToByte. Any byte above 22, including the 255 that ToByte emits for unlisted
		/// values, throws, so that marker does not round-trip.
		/// </summary>
		public static OperationType FromByte(byte f) {
			switch (f) {
				case 0:
					return OperationType.Arrow;
				case 1:
					return OperationType.Text;
				case 2:
					return OperationType.Point;
				case 3:
					return OperationType.FillLake;
				case 4:
					return OperationType.FillLand;
				case 5:
					return OperationType.FillSea;
				case 6:
					return OperationType.FillSmallRiver;
				case 7:
					return OperationType.FillLargeRiver;
				case 8:
					return OperationType.FillReservoirs;
				case 9:
					return OperationType.FillChannels_Lines;
				case 10:
					return OperationType.FillChannels_Polygons;
				case 11:
					return OperationType.FillDitches_Lines;
				case 12:
					return OperationType.FillDitches_Polygons;
				case 13:
					return OperationType.FillWetlands;
				case 14:
					return OperationType.FillDrains_Lines;
				case 15:
					return OperationType.FillDrains_Polygons;
				case 16:
					return OperationType.Restore;
				case 17:
					return OperationType.None;
				case 18:
					return OperationType.FillFromData;
				case 19:
					return OperationType.DeleteObjects;
				case 20:
					return OperationType.DeleteSamples;
				case 21:
					return OperationType.AddSample;
				case 22:
					return OperationType.SelectSpecificZone;
				default:
					throw new Exception("FromByte");
			}
		}

	}

	/// <summary>
	/// Holds two option dictionaries: a global one shared through
	/// GlobalVarClass.ModestRDefaultsFile and a per-application one whose file name the subclass
	/// passes in. Getters look up values by key and unbox them, and a missing or mistyped entry is
	/// replaced by a fallback.
	/// </summary>
	public class DefaultOptsObject
	{
		/// <summary>
		/// Set by its field initializer before the constructor body runs, so the constructor can
		/// already test this path.
		/// </summary>
		protected string GlobalDefaultsFileName = GlobalVarClass.ModestRDefaultsFile;
		protected string AppDefaultsFileName;
		protected Dictionary<string, object> GlobalDefaultOptions;
		protected Dictionary<string, object> AppDefaultOptions;
		/// <summary>
		/// Set when a file exists but loading it threw. SaveDefaults then skips that file so its
		/// content is not replaced by the empty dictionary built in its place.
		/// </summary>
		private bool globalDefaultsUnreadable = false;
		private bool appDefaultsUnreadable = false;

		#region Static id
		/// <summary>
		/// The constructor picks out the keys that belong only in the global dictionary by the
		/// "_key" suffix of these constant names. A key constant named without that suffix stays in
		/// the app dictionary.
		/// </summary>
		private const string DecimalSeparator_key = "DecimalSeparator";
		private const string CSVFieldSeparator_key = "CSVFieldSeparator";
		private const string CheckForUpdates_key = "CheckForUpdates";
		private const string ITISDBDEFAULTFILENAME_key = "ITISDBDEFAULTFILENAME";
		private const string ShapeNameStyle_key = "ShapeNameStyle";
		private const string ShortShapeNameSeparator_key = "ShortShapeNameSeparator";
		private const string LongShapeNameSeparator_key = "LongShapeNameSeparator";
		public const string MapProperties_key = "Mapproperties";
		#endregion

		/// <summary>
		/// The global file is handled first, so that the app pass can check which shared keys the
		/// global dictionary already holds.
		/// </summary>
		protected DefaultOptsObject(string AppDefaultsFileName)
		{
			this.AppDefaultsFileName = AppDefaultsFileName;
			try
			{
				// A missing global file is first created holding an empty dictionary, so the load
				// below always has a file to read.
				if(File.Exists(GlobalDefaultsFileName) == false) {
					GlobalDefaultOptions = new Dictionary<string, object>();
					Utils.SaveDefaults(GlobalDefaultOptions, GlobalDefaultsFileName);
				}

				// A null load result gives an empty dictionary without calling SetGlobalDefaults.
				// Otherwise the missing keys are filled in.
				GlobalDefaultOptions = Utils.LoadDefaults(GlobalDefaultsFileName);
				if (GlobalDefaultOptions == null)
				{
					GlobalDefaultOptions = new Dictionary<string, object>();
				}
				else
				{
					SetGlobalDefaults();
				}
				
			}
			catch
			{
				// The file is flagged unreadable only if it exists. A failure with no file present
				// does not block a later save.
				globalDefaultsUnreadable = File.Exists(GlobalDefaultsFileName);
				GlobalDefaultOptions = new Dictionary<string, object>();
				// Filling the defaults is retried on the empty dictionary, and any exception from
				// it is ignored so that construction continues.
				try { SetGlobalDefaults(); } catch { }
			}

			try
			{
				if (File.Exists(AppDefaultsFileName))
				{
					AppDefaultOptions = Utils.LoadDefaults(AppDefaultsFileName);
					if (AppDefaultOptions != null)
					{
						// For each entry whose name ends in "_key" and whose value is a string,
						// the app value is copied into the global dictionary only when the global
						// one lacks that key, so the global value wins. The key is then removed
						// from the app dictionary either way, so it ends up stored in one place
						// only. Keys that SetGlobalDefaults already filled are present in the
						// global dictionary, so for those the app copy is simply dropped.
						Dictionary<string, object> dict = ReflectionUtils.GetConstantValues(typeof(DefaultOptsObject));
						foreach (KeyValuePair<string, object> t in dict)
						{
							if (t.Key.EndsWith("_key") && t.Value is string)
							{
								string key = t.Value as string;
								if (GlobalDefaultOptions.ContainsKey(key) == false && AppDefaultOptions.ContainsKey(key))
								{
									GlobalDefaultOptions.Add(key, AppDefaultOptions[key]);
								}
								AppDefaultOptions.Remove(key);
							}
						}
					}
				}
				else
				{
					// A missing app file is created at once from an empty dictionary.
					AppDefaultOptions = new Dictionary<string, object>();
					Utils.SaveDefaults(AppDefaultOptions, AppDefaultsFileName);
				}
			}
			catch
			{
				// Same rule as the global file: the unreadable flag is set only when the file
				// exists.
				appDefaultsUnreadable = File.Exists(AppDefaultsFileName);
				AppDefaultOptions = new Dictionary<string, object>();
			}

		}

		/// <summary>
		/// Returns the live dictionary itself, so changes made through it go straight into what
		/// SaveDefaults writes.
		/// </summary>
		public Dictionary<string, object> GlobalDefaultOptionsDict {
			get { return GlobalDefaultOptions; }
		}

		public Dictionary<string, object> AppDefaultOptionsDict
		{
			get { return AppDefaultOptions; }
		}

		/// <summary>
		/// Creates the dictionary if it is null, then inserts or overwrites the entry. Exceptions
		/// are ignored, so a failed write leaves no trace.
		/// </summary>
		protected void SetValueApp(string name, object value)
		{
			try
			{
				if (AppDefaultOptions == null) AppDefaultOptions = new Dictionary<string, object>();
				if (AppDefaultOptions.ContainsKey(name) == false)
					AppDefaultOptions.Add(name, value);
				else
					AppDefaultOptions[name] = value;
			}
			catch { }
		}

		/// <summary>
		/// Same insert-or-overwrite rule as SetValueApp, applied to the global dictionary.
		/// </summary>
		protected void SetValueGlobal(string name, object value)
		{
			try
			{
				if (GlobalDefaultOptions == null) GlobalDefaultOptions = new Dictionary<string, object>();
				if (GlobalDefaultOptions.ContainsKey(name) == false)
					GlobalDefaultOptions.Add(name, value);
				else
					GlobalDefaultOptions[name] = value;
			}
			catch { }
		}

		/// <summary>
		/// Fills each missing global key: the current culture's decimal separator, ";" for CSV,
		/// true for update checks, null for the database path and Short for the name style. The two
		/// shape-name separators are always sent through SetShapeNameLevelSeparator, even when
		/// already stored, because their setters also pass the value to ModestRSelectionsDB.
		/// </summary>
		public void SetGlobalDefaults() {
			if (ContainsKeyGlobal(DecimalSeparator_key) == false)
				DecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
			if (ContainsKeyGlobal(CSVFieldSeparator_key) == false)
				CSVFieldSeparator = ";";
			if (ContainsKeyGlobal(CheckForUpdates_key) == false)
				CheckForUpdates = true;
			if (ContainsKeyGlobal(ITISDBDEFAULTFILENAME_key) == false)
				ITISDefaultDB = null;
			if (ContainsKeyGlobal(ShapeNameStyle_key) == false)
				ShapeNameStyle = MRSelectionNode.NameMode.Short;
			if (ContainsKeyGlobal(ShortShapeNameSeparator_key) == false)
			{
				SetShapeNameLevelSeparator(MRSelectionNode.NameMode.Short, ">");
			}
			else
			{
				SetShapeNameLevelSeparator(MRSelectionNode.NameMode.Short, ShortShapeNameSeparator);
			}
			if (ContainsKeyGlobal(LongShapeNameSeparator_key) == false)
			{
				SetShapeNameLevelSeparator(MRSelectionNode.NameMode.Full, ";");
			}
			else
			{
				SetShapeNameLevelSeparator(MRSelectionNode.NameMode.Full, LongShapeNameSeparator);
			}

		}

		#region Decimal Separator
		/// <summary>
		/// A blank stored value is replaced in the dictionary by the culture's separator. A missing
		/// key or a non-string value throws and falls to the catch, which returns the culture's
		/// separator without storing it.
		/// </summary>
		public string DecimalSeparator {
			get {
				try {
					string a = GlobalDefaultOptions[DecimalSeparator_key].ToString();
					if (a == null || a.Trim() == "") {
						System.Globalization.NumberFormatInfo NFormat = System.Globalization.CultureInfo.CurrentCulture.NumberFormat;
						GlobalDefaultOptions[DecimalSeparator_key] = NFormat.NumberDecimalSeparator;
					}
					return (string)GlobalDefaultOptions[DecimalSeparator_key];
				} catch {
					System.Globalization.NumberFormatInfo NFormat = System.Globalization.CultureInfo.CurrentCulture.NumberFormat;
					return NFormat.NumberDecimalSeparator;
				}
			} set {
				SetValueGlobal(DecimalSeparator_key, value);
			}
		}
		#endregion

		#region CSV Field Separator
		/// <summary>
		/// Same pattern as DecimalSeparator, with ";" as the fallback. The catch path returns ";"
		/// without storing it.
		/// </summary>
		public string CSVFieldSeparator {
			get {
				try {
					string a = GlobalDefaultOptions[CSVFieldSeparator_key].ToString();
					if (a == null || a.Trim() == "") {
						GlobalDefaultOptions[CSVFieldSeparator_key] = ";";
					}
					return (string)GlobalDefaultOptions[CSVFieldSeparator_key];
				} catch {
					return ";";
				}
			} set {
				SetValueGlobal(CSVFieldSeparator_key, value);
			}
		}
		#endregion

		/// <summary>
		/// A missing key stores true. A stored value that is not a bool fails the unboxing cast,
		/// and the catch overwrites it with true.
		/// </summary>
		public bool CheckForUpdates {
			get {
				try {
					if (GlobalDefaultOptions.ContainsKey(CheckForUpdates_key) == false)
						SetValueGlobal(CheckForUpdates_key, true);
					return (bool)GlobalDefaultOptions[CheckForUpdates_key];
				} catch {
					SetValueGlobal(CheckForUpdates_key, true);
					return true;
				}
			}
			set {
				SetValueGlobal(CheckForUpdates_key, value);
			}
		}

		/// <summary>
		/// Gives false rather than throwing when the dictionary has not been created.
		/// </summary>
		public bool ContainsKeyGlobal(string field) {
			if (GlobalDefaultOptions == null) return false;
			return GlobalDefaultOptions.ContainsKey(field);
		}

		public bool ContainsKeyApp(string field)
		{
			if (AppDefaultOptions == null) return false;
			return AppDefaultOptions.ContainsKey(field);
		}

		/// <summary>
		/// A missing entry is stored as a new instance, so changes made to the returned object also
		/// change the stored one. The catch returns an instance that is not stored, so edits to it
		/// are lost unless they are assigned back through the setter.
		/// </summary>
		public MapProperties MapProperties
		{
			get
			{
				try
				{
					if (GlobalDefaultOptions.ContainsKey(MapProperties_key) == false) GlobalDefaultOptions[MapProperties_key] = new MapProperties();
					return (MapProperties)GlobalDefaultOptions[MapProperties_key];
				}
				catch
				{
					return new MapProperties();
				}
			}
			set
			{
				SetValueGlobal(MapProperties_key, value);
			}
		}

		/// <summary>
		/// The app file is written before the global one, so an exception while writing the app
		/// file also skips the global write. Any exception is then ignored.
		/// </summary>
		public void SaveDefaults()
		{
			try {
				if (appDefaultsUnreadable == false)
					Utils.SaveDefaults(AppDefaultOptions, AppDefaultsFileName);
				if (globalDefaultsUnreadable == false)
					Utils.SaveDefaults(GlobalDefaultOptions, GlobalDefaultsFileName);
			} catch { }
		}

		#region ITISDefaultDB
		/// <summary>
		/// A missing key is stored as null. A value that is not a string fails the cast and is
		/// reset to null.
		/// </summary>
		public string ITISDefaultDB
		{
			get
			{
				try
				{
					if (GlobalDefaultOptions.ContainsKey(ITISDBDEFAULTFILENAME_key) == false) SetValueGlobal(ITISDBDEFAULTFILENAME_key, null);
					return (string)GlobalDefaultOptions[ITISDBDEFAULTFILENAME_key];
				}
				catch
				{
					SetValueGlobal(ITISDBDEFAULTFILENAME_key, null);
					return null;
				}
			}
			set
			{
				SetValueGlobal(ITISDBDEFAULTFILENAME_key, value);
			}
		}
		#endregion

		#region SelectionNode
		/// <summary>
		/// A missing key or a stored value of another type is set to Short and returned as Short.
		/// </summary>
		public MRSelectionNode.NameMode ShapeNameStyle
        {
            get { 
				try {
					if (GlobalDefaultOptions.ContainsKey(ShapeNameStyle_key) == false)
						SetValueGlobal(ShapeNameStyle_key, MRSelectionNode.NameMode.Short);
					return (MRSelectionNode.NameMode)GlobalDefaultOptions[ShapeNameStyle_key];
				} catch {
					SetValueGlobal(ShapeNameStyle_key, MRSelectionNode.NameMode.Short);
					return MRSelectionNode.NameMode.Short;
				}
			}
            set { SetValueGlobal(ShapeNameStyle_key, value); }
        }

		/// <summary>
		/// Goes through the property setters so that both the dictionary and ModestRSelectionsDB
		/// receive the separator. A mode other than Full or Short is ignored.
		/// </summary>
		public void SetShapeNameLevelSeparator(MRSelectionNode.NameMode mode, string separator)
        {
            switch (mode)
            {
                case MRSelectionNode.NameMode.Full:
					LongShapeNameSeparator = separator;
					break;
                case MRSelectionNode.NameMode.Short:
					ShortShapeNameSeparator = separator;
					break;
            }
        }

		/// <summary>
		/// The getter falls back to "&gt;" on a blank, missing or non-string value, storing it only
		/// in the blank case. The setter stores the value and also passes it to
		/// ModestRSelectionsDB.
		/// </summary>
		public string ShortShapeNameSeparator {
			get {
				try {
					string a = GlobalDefaultOptions[ShortShapeNameSeparator_key].ToString();
					if (a == null || a.Trim() == "") {
						GlobalDefaultOptions[ShortShapeNameSeparator_key] = ">";
					}
					return (string)GlobalDefaultOptions[ShortShapeNameSeparator_key];
				} catch {
					return ">";
				}
			} set {
				SetValueGlobal(ShortShapeNameSeparator_key, value);
				ModestRSelectionsDB.SetShapeLevelsSeparator(MRSelectionNode.NameMode.Short, value);
			}
		}

		/// <summary>
		/// Same as ShortShapeNameSeparator, with ";" as the fallback and the Full mode sent to
		/// ModestRSelectionsDB.
		/// </summary>
		public string LongShapeNameSeparator {
			get {
				try {
					string a = GlobalDefaultOptions[LongShapeNameSeparator_key].ToString();
					if (a == null || a.Trim() == "") {
						GlobalDefaultOptions[LongShapeNameSeparator_key] = ";";
					}
					return (string)GlobalDefaultOptions[LongShapeNameSeparator_key];
				} catch {
					return ";";
				}
			} set {
				SetValueGlobal(LongShapeNameSeparator_key, value);
				ModestRSelectionsDB.SetShapeLevelsSeparator(MRSelectionNode.NameMode.Full, value);
			}
		}

		#endregion

		#region RecentFiles
		/// <summary>
		/// The getter returns the stored list object, so changes made through it edit the saved
		/// list. A stored value of another type makes the catch return a new list that is not
		/// stored, and changes to that list are lost.
		/// </summary>
		public List<string> RecentFiles
		{
			get
			{
				try
				{
					if (AppDefaultOptions.ContainsKey("RecentFiles") == false) SetValueApp("RecentFiles", new List<string>());
					return (List<string>)AppDefaultOptions["RecentFiles"];
				}
				catch
				{
					return new List<string>();
				}
			}
			set
			{
				SetValueApp("RecentFiles", value);
			}
		}

		/// <summary>
		/// Keeps the list newest-first. A file already present moves to the front without trimming,
		/// using case-sensitive equality. A new file goes to the front and the tail is cut to
		/// maxFiles: with maxFiles 5 and five entries, the insert gives six and RemoveRange(5, 1)
		/// drops the oldest. Errors are ignored.
		/// </summary>
		public void AddRecentFile(string file, int maxFiles = 5)
		{
			try
			{
				if (RecentFiles.Contains(file))
				{
					RecentFiles.Remove(file);
					RecentFiles.Insert(0, file);
				}
				else
				{
					RecentFiles.Insert(0, file);
					if (RecentFiles.Count > maxFiles)
					{
						RecentFiles.RemoveRange(maxFiles, RecentFiles.Count - maxFiles);
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// Adds a separator and then one item per existing file, with the path in Tag. Numbers
		/// count only existing files, so for [a missing, b, c] the items read "1 b" and "2 c".
		/// Missing paths are collected and removed after the loop, because removing them inside the
		/// foreach would invalidate the enumerator. Any failure is rethrown with only the inner
		/// message kept.
		/// </summary>
		public void AddRecentFilesToMenu(ToolStripMenuItem mainMenu, EventHandler eventoClick)
		{
			try
			{
				if (RecentFiles == null || RecentFiles.Count == 0) return;
				mainMenu.DropDownItems.Add("-");
				int indice = 1;
				List<string> noExistingfiles = new List<string>();
				foreach (string f in RecentFiles)
				{
					if (File.Exists(f))
					{
						ToolStripItem submenu = mainMenu.DropDownItems.Add(f);
						submenu.Text = indice + " " + f;
						submenu.Click += new EventHandler(eventoClick.Invoke);
						submenu.Tag = f;
						indice++;
					}
					else
					{
						noExistingfiles.Add(f);
					}
				}
				RecentFiles.RemoveAll(f => noExistingfiles.Contains(f));
			}
			catch (Exception e)
			{
				throw new Exception("Error AddRecentFilesToMenu: " + e.Message);
			}
		}

		#endregion


	}

	/// <summary>
	/// The constructor is private, so instances come only from LoadDefaults, and each call reads
	/// both files again.
	/// </summary>
	public class DataManagerDefaultOpts : DefaultOptsObject
	{
		private DataManagerDefaultOpts() : base(GlobalVarClass.DataManagerDefaultsFile) { } 
		
		public static DataManagerDefaultOpts LoadDefaults()
		{
			DataManagerDefaultOpts opts = new DataManagerDefaultOpts();
			return opts;
		}


		/// <summary>
		/// A missing key or a non-bool value is stored as false and returned as false.
		/// </summary>
		public bool ShowOnlyBranchWithMap
		{
			get
			{
				try
				{
					if (AppDefaultOptions.ContainsKey("ShowOnlyBranchWithMap") == false) SetValueApp("ShowOnlyBranchWithMap", false);
					return (bool)AppDefaultOptions["ShowOnlyBranchWithMap"];
				}
				catch
				{
					SetValueApp("ShowOnlyBranchWithMap", false);
					return false;
				}
			}
			set
			{
				SetValueApp("ShowOnlyBranchWithMap", value);
			}
		}

		/// <summary>
		/// Same rule as ShowOnlyBranchWithMap: a missing key or a non-bool value becomes false.
		/// </summary>
		public bool ShowOnlyMaps
		{
			get
			{
				try
				{
					if (AppDefaultOptions.ContainsKey("ShowOnlyMaps") == false) SetValueApp("ShowOnlyMaps", false);
					return (bool)AppDefaultOptions["ShowOnlyMaps"];
				}
				catch
				{
					SetValueApp("ShowOnlyMaps", false);
					return false;
				}
			}
			set
			{
				SetValueApp("ShowOnlyMaps", value);
			}
		}

		/// <summary>
		/// A missing key stores null. A stored value that is not a string makes the catch return
		/// null without changing the entry.
		/// </summary>
		public string DatabaseName
		{
			get
			{
				try
				{
					if (AppDefaultOptions.ContainsKey("DatabaseName") == false) SetValueApp("DatabaseName", null);
					return (string)AppDefaultOptions["DatabaseName"];
				}
				catch
				{
					return null;
				}
			}
			set
			{
				SetValueApp("DatabaseName", value);
			}
		}

		/// <summary>
		/// Adds the entry directly instead of through SetValueApp, so a null dictionary throws here
		/// and the getter returns 0. A stored value that is not a boxed int also returns 0 and is
		/// left unchanged.
		/// </summary>
		public int VRAM
		{
			get
			{
				try
				{
					if (AppDefaultOptions.ContainsKey("VRAM") == false) AppDefaultOptions.Add("VRAM", 0);
					return (int)AppDefaultOptions["VRAM"];
				}
				catch
				{
					return 0;
				}
			}
			set
			{
				SetValueApp("VRAM", value);
			}
		}
	}
}
