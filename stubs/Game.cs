// Stand-in for the game's own MelneRio.exe, which cannot be had here; the launcher's Start runs it.
// It says that it started and in which folder (on its output and in game.log there), and exits.
// Build: mcs -out:stubs/sample/files/MelneRio.exe stubs/Game.cs
using System;
using System.IO;

static class Game {
	static void Main() {
		string line = "MelneRio stand-in started in " + Environment.CurrentDirectory;
		Console.WriteLine(line);
		File.AppendAllText("game.log", line + Environment.NewLine);
	}
}
