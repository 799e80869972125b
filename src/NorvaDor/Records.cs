using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace NorvaDor
{
	/// <summary>
	/// Guide error in pixels, or a scene and shot number in the release samples of the error log.
	/// </summary>
	public class point
	{
		public double x;
		public double y;

		public point(double x, double y)
		{
			this.x = x;
			this.y = y;
		}
	}

	public class position
	{
		public DateTime t;
		public point p;
		public int z;

		public position(DateTime t, point p, int z)
		{
			this.t = t;
			this.p = p;
			this.z = z;
		}
	}

	/// <summary>
	/// One error log row. status: 0 manual, 1 locked on, 2 shutter on, 3 shutter off.
	/// </summary>
	public class errorlog
	{
		public int status;
		public position pos;
		public double temp;

		public errorlog(int status, position pos, double temp)
		{
			this.status = status;
			this.pos = pos;
			this.temp = temp;
		}
	}

	/// <summary>
	/// One axis of a correction; commandtime is time plus backlash, resulte the reply code of the
	/// slew.
	/// </summary>
	public class axislog
	{
		public string direction = "";
		public double distance;
		public int time;
		public double vfactor;
		public int backlash;
		public int commandtime;
		public int resulte;
	}

	public class controllog
	{
		public DateTime at;
		public point from;
		public point to;
		public axislog Xaxis;
		public axislog Yaxis;
	}

	/// <summary>
	/// One exposure: opened when built, closed by Close; the temperatures are the texts shown at
	/// those moments.
	/// </summary>
	public class releaselog
	{
		public int turn;
		public int scene;
		public int shot;
		public DateTime open;
		public DateTime close;
		public string opentemp;
		public string closetemp = "";

		public releaselog(string temp, int turn, int scene, int shot)
		{
			this.turn = turn;
			this.scene = scene;
			this.shot = shot;
			open = DateTime.Now;
			opentemp = temp;
		}

		public void Close(string temp)
		{
			close = DateTime.Now;
			closetemp = temp;
		}

		public double period
		{
			get { return (close - open).TotalSeconds; }
		}
	}

	/// <summary>
	/// Drift record of one direction: every corrected distance toward it.
	/// </summary>
	public class Book
	{
		public string direction;
		public List<double> distance = new List<double>();
	}

	public class Lean
	{
		private Book book = new Book();

		public Lean(string direction)
		{
			book.direction = direction;
		}

		public Book B
		{
			get { return book; }
		}

		public void SaveAsXML(string path)
		{
			XmlSerializer xs = new XmlSerializer(typeof(Book));
			using (StreamWriter sw = new StreamWriter(path))
			{
				xs.Serialize(sw, book);
			}
		}
	}
}
