using System;
using System.IO;
using System.Media;
using System.Windows.Forms;

namespace NorvaDor
{
	public class MSGBOX
	{
		public enum BeepType { SimpleBeep = -1, MB_OK = 0 }

		/// <summary>
		/// Plays the voice file when it exists, else the system sound of the type, and returns the
		/// icon that goes with that sound.
		/// </summary>
		public static MessageBoxIcon voice_and_sound(BeepType type, string voice)
		{
			if (voice != "" && File.Exists(voice))
			{
				using (SoundPlayer sp = new SoundPlayer(voice))
				{
					sp.Play();
				}
			}
			else if (type == BeepType.SimpleBeep)
			{
				SystemSounds.Beep.Play();
			}
			else
			{
				SystemSounds.Asterisk.Play();
			}
			return (type == BeepType.SimpleBeep) ? MessageBoxIcon.Exclamation : MessageBoxIcon.Information;
		}

		public static DialogResult Show(string text, string caption, MessageBoxIcon icon, Form owner)
		{
			return MessageBox.Show(owner, text, caption, MessageBoxButtons.OK, icon);
		}
	}
}
