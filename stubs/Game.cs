// Stand-in for the game: the launcher starts it as mb_warband.exe, Modules\cRPG\WSE\WSELoader.exe
// and crpg_beta.exe. It appends one line (its own file name, its working folder, its arguments) to
// game.log beside itself and exits.
using System;
using System.IO;
using System.Reflection;

class Game
{
	static void Main(string[] args)
	{
		string exe = Assembly.GetEntryAssembly().Location;
		File.AppendAllText(Path.Combine(Path.GetDirectoryName(exe), "game.log"),
			String.Format("{0} | {1} | {2}\n", Path.GetFileName(exe), Environment.CurrentDirectory, String.Join(" ", args)));
	}
}
