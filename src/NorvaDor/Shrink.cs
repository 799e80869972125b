using System;
using System.Drawing;
using System.Windows.Forms;

namespace NorvaDor
{
	/// <summary>
	/// Scales a form and its font down for small screens.
	/// </summary>
	public class Shrink
	{
		private const float rate = 0.8F;

		public static void do_it(Form f)
		{
			f.Font = new Font(f.Font.FontFamily, f.Font.Size * rate, f.Font.Style);
			f.Scale(new SizeF(rate, rate));
		}
	}
}
