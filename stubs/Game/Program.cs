/*
 * Stand-in for the game itself (game/BannerOnline.exe), which is not part of this project: started
 * by the launcher's Play, it leaves a line in played.log in its working folder and exits.
 */
using System;
using System.IO;

static class Program
{
	static void Main()
	{
		File.AppendAllText("played.log", DateTime.Now.ToString("s") + " started in " + Environment.CurrentDirectory + Environment.NewLine);
	}
}
