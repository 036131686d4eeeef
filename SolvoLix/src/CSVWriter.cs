using System.Text;

namespace SolvoLix
{
	/// <summary>Writes comma-separated rows, quoting a field that holds a comma, a quote or a line break.</summary>
	public class CSVWriter
	{
		private readonly java.io.Writer writer;

		public CSVWriter(java.io.Writer writer)
		{
			this.writer = writer;
		}

		public void writeNext(string[] fields)
		{
			StringBuilder line = new StringBuilder();
			for (int i = 0; i < fields.Length; i++)
			{
				if (i > 0)
					line.Append(',');
				string f = fields[i] ?? "";
				if (f.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) >= 0)
					line.Append('"').Append(f.Replace("\"", "\"\"")).Append('"');
				else
					line.Append(f);
			}
			writer.write(line.Append("\r\n").ToString());
		}

		public void close()
		{
			writer.close();
		}
	}
}
