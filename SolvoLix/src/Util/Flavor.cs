using System;
using System.Security.Cryptography;
using System.Text;

namespace Util
{
	/// <summary>The machine id shown in the serial dialog, and the digest that checks an authorization code.</summary>
	public class Flavor
	{
		/// <summary>This machine's id, "XXXX-XXXX", derived from its name.</summary>
		public static string getVSN()
		{
			string hex = digest(Environment.MachineName.ToUpperInvariant());
			return hex.Substring(0, 4) + "-" + hex.Substring(4, 4);
		}

		/// <summary>The authorization code that belongs to a serial number on this machine: a one-way digest.</summary>
		public static string getHash(string serial)
		{
			return digest(getVSN() + "/" + serial).Substring(0, 16);
		}

		private static string digest(string s)
		{
			using (SHA256 sha = SHA256.Create())
			{
				byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
				return BitConverter.ToString(hash).Replace("-", "");
			}
		}
	}
}
