/*
 * Translates UI text through a two-column table of key and conv, filled from a semicolon-separated
 * file whose header names the languages. When the current language is not the key language "ja",
 * get_massage maps a key to its translation. When it is "ja", get_massage maps a translation back
 * to its key. Text with no match comes back unchanged. The static get_string covers a few fixed
 * strings without any table and is usable before a Language exists.
 */
using System;
using System.Data;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace NorvaDor
{
	public class Language
	{
		public const string key = "ja";
		private DataTable table;
		private string lang = "";

		public Language()
		{
			lang = current_culture();
			table = new DataTable("language");
			DataColumn column;
			DataColumn[] pa = new DataColumn[1];
			column = new DataColumn();
			column.DataType = System.Type.GetType("System.String");
			column.ColumnName = "key";
			table.Columns.Add(column);
			pa[0] = column;
			column = new DataColumn();
			column.DataType = System.Type.GetType("System.String");
			column.ColumnName = "conv";
			table.Columns.Add(column);
			// The key column is the primary key, so a repeated key in the file makes Rows.Add
			// throw, and load_massage reports that row as rejected.
			table.PrimaryKey = pa;
		}
		~Language()
		{
			table.Dispose();
		}

		public static string current_culture()
		{
			CultureInfo ci = Thread.CurrentThread.CurrentCulture;
			return major(ci.Name);
		}

		public static string get_string(string massage)
		{
			// Unlike get_massage, text not in this list yields an empty string rather than the
			// input.
			if (current_culture() == key) return massage;
			switch (massage)
			{
				case "二重起動は禁止されています。":
					return "Duplicate activation was inhibitied.";
				case "α-SGRⅢ":
					return "a-SGR3";
				case "対象ソフトで異常が発生しました。":
					return "Addin-exposure rise error.";
				case "対象ソフトに接続出来ません。":
					return "Addin-exposure was not available.";
				case "レリーズ":
					return "Exposure";
			}
			return "";
		}

		public string current_language
		{
			get { return lang; }
			set { lang = value; }
		}

		public int contentsOfTable
		{
			get { return table.Rows.Count; }
		}

		public string get_massage(string massage)
		{
			if (table.Rows.Count > 0)
			{
				// Doubling single quotes lets the text sit inside the quoted literal of the Select
				// filter, e.g. it's becomes it''s.
				string quoted = massage == null ? null : massage.Replace("'", "''");
				if (lang != key)
				{
					DataRow[] dr = table.Select("key = '" + quoted + "'");
					if (dr.Length > 0) return dr[0][1].ToString();
				}
				else
				{
					DataRow[] dr = table.Select("conv = '" + quoted + "'");
					if (dr.Length > 0) return dr[0][0].ToString();
				}
			}
			return massage;
		}

		public void load_massage(string path)
		{
			// For the key language the table stays empty, so get_massage returns every text as
			// given.
			if (lang == key) return;
			if (!File.Exists(path)) return;
			string line = "#";
			using (StreamReader sr = new StreamReader(path))
			{
				// Skips blank and # lines up to the header; line starts as "#" so at least one
				// line is read, and a file with no header throws.
				while (line.Trim().Length == 0 || line.Substring(0, 1) == "#")
				{
					if (sr.EndOfStream) throw new Exception("Data dose not exist.");
					line = sr.ReadLine();
				}
				// The header lists the key language first, then the translations; e.g.
				// "ja;en-US;de" with lang "de" gives pos 2. If lang is not listed, pos stays 1.
				string[] key_lang = line.Split(new char[] { ',', ';' });
				if (key == major(key_lang[0]) && key_lang.Length >= 2)
				{
					int pos = 1;
					for (int i = 1; i < key_lang.Length; i++)
					{
						if (lang == major(key_lang[i]))
						{
							pos = i;
							break;
						}
					}
					table.Clear();
					while ((line = sr.ReadLine()) != null)
					{
						if (line.Trim().Length > 0 && line.Substring(0, 1) != "#")
						{
							string[] col = line.Split(';');
							// Rows with too few columns for pos are skipped without notice.
							if (col.Length > pos)
							{
								try
								{
									DataRow row = table.NewRow();
									row[0] = col[0].TrimStart();
									row[1] = col[pos].TrimStart();
									table.Rows.Add(row);
								}
								catch
								{
									MessageBox.Show("\"" + col[0].TrimStart() + "\" - rejected");
								}
							}
						}
					}
				}
				sr.Close();
			}
		}

		/// <summary>
		/// Keeps the part before the first hyphen after trimming, e.g. "en-US" gives "en"; a name
		/// with no hyphen, or one starting with it, stays whole.
		/// </summary>
		private static string major(string language)
		{
			string lang = language.Trim();
			int m = lang.IndexOf('-');
			if (m > 0) lang = lang.Substring(0, m);
			return lang;
		}

		public DialogResult MessageBox_Show(string text)
		{
			return MessageBox.Show(get_massage(text));
		}
		public DialogResult MessageBox_Show(string text, string caption)
		{
			return MessageBox.Show(get_massage(text), caption);
		}
		public DialogResult MessageBox_Show(string mes, string caption, MessageBoxButtons buttons)
		{
			return MessageBox.Show(get_massage(mes), caption, buttons);
		}
		public DialogResult MessageBox_Show(string mes, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			return MessageBox.Show(get_massage(mes), caption, buttons, icon);
		}
	}
}
