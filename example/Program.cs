using System;
using System.IO;
using UnityEngine;

namespace Example
{
	/// <summary>
	/// Unity's part: registers the scenes, loads "Loader", and runs frames and the player's taps as
	/// typed commands from standard input or the file given as first argument.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			Settings settings = Settings.FromEnvironment();
			Scenes.Register(settings);
			EngineHost.LoadScene(Scenes.Loader);
			using (TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In)
				new Commands(Console.Out).Run(input);
			return 0;
		}
	}
}
