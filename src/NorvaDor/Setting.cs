/*
 * Settings carries every value that is kept in NorvaDor.xml, and Setting owns the current Settings
 * object. load reads that object from the file beside the executable, or keeps the defaults when
 * the file is missing, and save writes it back whole.
 */
using System;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;

namespace NorvaDor
{
	public class Exposure
	{
		public bool enabled;
		public int count;
		public int time;
		public bool darkcomp;
	}

	/// <summary>
	/// Everything kept in NorvaDor.xml. Times are seconds unless named otherwise.
	/// </summary>
	public class Settings
	{
		public bool shrink;
		public Point Location_cmdmon;
		public bool UseAverage;
		public string ErrorLogFolder = "log";
		public string VIDEOname = "";
		/// <summary>
		/// Six exposure slots are built up front, so a fresh Settings has no null entry.
		/// </summary>
		public Exposure[] expose = new Exposure[6] {
			new Exposure(), new Exposure(), new Exposure(), new Exposure(), new Exposure(), new Exposure() };
		public bool CanonMirrorUP;
		public int DelayTime;
		public int DelayTime2;
		public int IntervalTime;
		public int loopcount = 1;
		public bool NikonTimeMode;
		public bool ScreenOFF;
		public string releaseAddin = "";
		public double ditherdiameter;
		public int CuptureInterval = 1000;
		public string COMport = "";
		public int TS_ST_mode;
		/// <summary>
		/// A GenericPort.Which value.
		/// </summary>
		public int PortType;
		/// <summary>
		/// Milliseconds of guide speed per pixel of error.
		/// </summary>
		public int GuideTime = 500;
		/// <summary>
		/// Milliseconds added when an axis reverses.
		/// </summary>
		public int Backlash;
		public double vfactor = 1.0;
	}

	public class Setting
	{
		private Settings cur = new Settings();
		/// <summary>
		/// This flag is held outside Settings, so save never writes it to the file.
		/// </summary>
		private bool controllog;

		public Settings current
		{
			get { return cur; }
			set { cur = value; }
		}

		public bool ControlLog
		{
			get { return controllog; }
			set { controllog = value; }
		}

		public static string addin_path()
		{
			// Trailing separators are trimmed first, so "C:\app\" gives "C:\app\addin" with no
			// doubled separator.
			return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/') + @"\addin";
		}

		private static string path()
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorvaDor.xml");
		}

		/// <summary>
		/// A missing file gives the defaults.
		/// </summary>
		public static Setting load()
		{
			Setting s = new Setting();
			if (File.Exists(path()))
			{
				XmlSerializer xs = new XmlSerializer(typeof(Settings));
				using (StreamReader sr = new StreamReader(path()))
				{
					// The whole current object is replaced. Fields that the XML lacks keep their
					// initializer values, such as GuideTime 500.
					s.current = (Settings)xs.Deserialize(sr);
				}
			}
			return s;
		}

		public void save()
		{
			XmlSerializer xs = new XmlSerializer(typeof(Settings));
			// StreamWriter overwrites any existing file rather than appending to it.
			using (StreamWriter sw = new StreamWriter(path()))
			{
				xs.Serialize(sw, cur);
			}
		}
	}
}
