/*
 * Reads the example's settings from the SERVER_URL, DATA_FOLDER and SEED environment variables,
 * keeping the field defaults for any that are unset.
 */
using System;
using System.Globalization;

namespace Example
{
	/// <summary>The example's settings, read from environment variables; the defaults point at this machine.</summary>
	public class Settings
	{
		public string ServerUrl = "http://127.0.0.1:5080";
		public string DataFolder = "./.data";
		public int Seed = 1;

		public static Settings FromEnvironment()
		{
			Settings s = new Settings();
			s.ServerUrl = (Environment.GetEnvironmentVariable("SERVER_URL") ?? s.ServerUrl).TrimEnd('/');
			s.DataFolder = Environment.GetEnvironmentVariable("DATA_FOLDER") ?? s.DataFolder;
			string seed = Environment.GetEnvironmentVariable("SEED");
			// If SEED is unset or empty, the seed stays 1. Text that is not an integer makes
			// int.Parse throw.
			if (!string.IsNullOrEmpty(seed))
				s.Seed = int.Parse(seed, CultureInfo.InvariantCulture);
			return s;
		}
	}
}
