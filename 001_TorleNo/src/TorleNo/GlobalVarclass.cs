/*
 * Holds process-wide constants and static state: version and size limits, clipboard format names,
 * file extensions, defaults-file names and process names. SetMainForm stores the main window and
 * its handle for later reads. The defaults-file properties resolve names against the executable's
 * folder, and the CPU clock speed is fetched once and cached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using TorleNo;
using System.IO;
namespace TorleNo
{
	public class GlobalVarClass
	{
		public const string ModestRVersion = "5.3";
		public const double RequiredDotNetVersion = 4.6D;

		// Selection size is defined in Degrees
		public const double MinimalSelectionSize = 1.0D / 60D;

		public const float AnchoMinimoZoom = 0.002f;
		public const double MinimalAreaSizeDegrees = 1.9999999494757503E-05D;

		public const int RichnessMAXPrecisionValue = 600;

		/// <summary>
		/// Both stay at their defaults, IntPtr.Zero and null, until SetMainForm runs.
		/// </summary>
		private static IntPtr _MainFormApplicationHandle;
		private static Form _MainFormApplication;

		public const string ClipboardMapFormatXML = "ModestRMapXMLFormat";
		public const string ClipboardSelectionFormatXML = "ModestRSelectionXMLFormat";

		#region File Extensions
		public const string MapMakerMapFileExtension = "IPMMAC";
		public const string MRMapperMapFileExtension = "MODESTRMAPPING";
		public const string ModestRDatabaseFileExtension = "MODESTRDB";
		public const string ModestRDatabaseOLDFileExtension = "DB";
		public const string ModestRDatabaseOpenFileFilter = "ModestR Database|*.ModestRDB;*.DB";
		public const string MRGrapherFileExtension = "MRGJSON";
		public const string MR3DKViewerFileExtension = "MR3DKD";
		public const string MR3DCELViewerFileExtension = "MR3DCEL";
		#endregion

		#region defaults file
		public const string ModestRDefaultsFileShort = "ModestRDefaults.ini";
		public const string MapMakerDefaultsFileShort = "MapMakerDefaults.ini";
		public const string DataManagerDefaultsFileShort = "ModestRDatamanager.ini";
		public const string MRMapperDefaultsFileShort = "MRMapperDefaults.ini";
		public const string MRFinderDefaultsFileShort = "DistribDefaults.ini";
		#endregion

		public const string MRGrapherHelperFolderName = "ModestRGrapherHF";
		public const string Env3DLayerHTMLViewer = "Env3DLayerViewer.html";
		public const string ClipboardDataManagerMapPrefix = "ModestRDataManager48FE068D-5264-4D03-A735-883CBF4127F8";

		/// <summary>
		/// Read once when the class is first used and never refreshed.
		/// </summary>
		public static int MainProcessID = Process.GetCurrentProcess().Id;

		/// <summary>
		/// One dictionary shared by all callers in the process, keyed by string with untyped
		/// values, so readers must cast.
		/// </summary>
		public static Dictionary<string, object> GlobalVars = new Dictionary<string, object>();

		/// <summary>
		/// the minimum size of an area the system wants
		/// </summary>
		public static double MinimalAreaSizeSeconds(int rounddecimals = 100)
		{
			// Converts degrees to seconds by multiplying by 3600 and clamps the decimal count to
			// 0..15, the range Math.Round accepts; the default 100 becomes 15 and -3 becomes 0.
			return Math.Round(MinimalAreaSizeDegrees * 3600D, Math.Max(0, Math.Min(rounddecimals, 15)));
		}

		public static void SetMainForm(Form mainForm)
		{
			_MainFormApplication = mainForm;
			// Reading Handle creates the window handle if the form has none yet.
			_MainFormApplicationHandle = mainForm.Handle;
		}

		public static IntPtr MainFormApplicationHandle
		{
			get { return _MainFormApplicationHandle; }
		}

		public static Form MainFormApplication
		{
			get { return _MainFormApplication; }
		}

		public static string MRGrapherHelperFullPath 
		{
			get
			{
				// Resolves beside the assembly holding this class. That folder can differ from the
				// Application.ExecutablePath folder used for the defaults files when this library
				// is loaded by another executable.
				string exelocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
				return Path.Combine(Path.GetDirectoryName(exelocation), MRGrapherHelperFolderName);

			}
		}

		public static string MapMakerDefaultsFile
		{
			get
			{
				return GetFullPathDefaultsFile(MapMakerDefaultsFileShort);
			}
		}
		public static string ModestRDefaultsFile
		{
			get
			{
				return GetFullPathDefaultsFile(ModestRDefaultsFileShort);
			}
		}
		public static string MRFinderDefaultsFile
		{
			get
			{
				return GetFullPathDefaultsFile(MRFinderDefaultsFileShort);
			}
		}
		public static string DataManagerDefaultsFile
		{
			get
			{
				return GetFullPathDefaultsFile(DataManagerDefaultsFileShort);
			}
		}
		public static string MRMapperDefaultsFile
		{
			get
			{
				return GetFullPathDefaultsFile(MRMapperDefaultsFileShort);
			}
		}

		// Por ej "MRMapperDefaults.ini";
		private static string GetFullPathDefaultsFile(string file)
		{
			return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), file);
		}

		public static bool IsModestRDBFileExtension(string extension)
		{
			// Whitespace and leading dots are trimmed and case is ignored, so " .modestrdb" and
			// "db" both match.
			extension = extension.Trim().TrimStart('.').ToUpper();
			if (extension == GlobalVarClass.ModestRDatabaseFileExtension.ToUpper()
				|| extension == GlobalVarClass.ModestRDatabaseOLDFileExtension.ToUpper())
				return true;
			return false;
		}

		private static long _CPUClockSpeed = long.MinValue;
		public static long CPUClockSpeed
		{
			get
			{
				// long.MinValue marks the value as not yet fetched; the first read calls
				// SystemUtils and later reads return the cached value.
				if (_CPUClockSpeed == long.MinValue)
				{
					_CPUClockSpeed = SystemUtils.GetCPUClockSpeed();
				}
				return _CPUClockSpeed;
			}
		}

	}

	public class ProcessNames
	{
		/// <summary>
		/// MR3DViewer and MREnvLayer3DViewer hold the same name, so either refers to one process.
		/// </summary>
		public const string MR3DViewer = "MREnvLayer3DViewer";
		public const string MRGrapher = "MRGrapher";
		public const string MRFinder = "MRFinder";
		public const string MapMaker = "MapMaker";
		public const string GADMDownloader = "GADMDownloader";
		public const string MRIMapProcessor = "MRIMapProcessor";
		public const string DataManager = "DataManager";
		public const string MRMapping = "MRMapping";
		public const string MREnvLayer3DViewer = "MREnvLayer3DViewer";
	}
}
