using System;

namespace NorvaDor
{
	public class Metcalfe
	{
		private int mode;

		public int metcalfemode
		{
			get { return mode; }
			set { mode = value; }
		}
	}

	/// <summary>
	/// The guide camera and its star detection mode.
	/// </summary>
	public class Video
	{
		private DirectShow.Capture capture = new DirectShow.Capture();
		private Metcalfe metcalfe = new Metcalfe();

		public DirectShow.Capture DScap
		{
			get { return capture; }
		}

		public Metcalfe mtcf
		{
			get { return metcalfe; }
		}
	}
}
