using System;
using System.Windows.Forms;

namespace NorvaDor
{
	/// <summary>
	/// Container of the release buttons and labels; RELEASE finds them by name among its controls.
	/// </summary>
	public class Grouper : GroupBox
	{
	}
}
