/*
 * A stand-in for the game, not the game: built into the served folder as Harvest.exe, it only
 * says that it runs and in which folder, which is what the launcher's Play needs to be seen.
 */
using System;

static class Harvest
{
	static void Main()
	{
		Console.WriteLine("Harvest runs in " + Environment.CurrentDirectory);
	}
}
