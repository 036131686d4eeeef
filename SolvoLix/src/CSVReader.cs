using System.Collections.Generic;
using System.Text;

namespace SolvoLix
{
	/// <summary>
	/// Reads comma-separated rows. A field in double quotes may hold commas, line breaks and quotes (written twice).
	/// </summary>
	public class CSVReader
	{
		private readonly java.io.Reader reader;

		public CSVReader(java.io.Reader reader)
		{
			this.reader = reader;
		}

		/// <summary>Every row, each a string[], in a java.util.ArrayList; the reader is closed at the end.</summary>
		public java.util.ArrayList readAll()
		{
			java.util.ArrayList rows = new java.util.ArrayList();
			List<string> row = new List<string>();
			StringBuilder field = new StringBuilder();
			bool quoted = false;
			int c = reader.read();
			while (c != -1)
			{
				if (quoted && c == '"')
				{
					c = reader.read();
					if (c != '"')
					{
						quoted = false;		// the closing quote; c is the character after it
						continue;
					}
					field.Append('"');
				}
				else if (quoted)
					field.Append((char)c);
				else if (c == '"')
					quoted = true;
				else if (c == ',')
				{
					row.Add(field.ToString());
					field.Length = 0;
				}
				else if (c == '\n')
				{
					row.Add(field.ToString());
					rows.add(row.ToArray());
					row.Clear();
					field.Length = 0;
				}
				else if (c != '\r')
					field.Append((char)c);
				c = reader.read();
			}
			if (row.Count > 0 || field.Length > 0)
			{
				row.Add(field.ToString());
				rows.add(row.ToArray());
			}
			reader.close();
			return rows;
		}
	}
}
