// The program's start: the example host plays the game from lines typed on standard input.
// Arguments: the folder for the saved preferences (default: the current folder), and --debug.
using System;
using System.IO;
using System.Linq;

public static class Program
{
	public static void Main (string[] args)
	{
		Host.Start (args.FirstOrDefault (a => a != "--debug") ?? Directory.GetCurrentDirectory (), args.Contains ("--debug"));
		string line;
		while ((line = Console.ReadLine ()) != null)
			Host.Line (line);
	}
}
