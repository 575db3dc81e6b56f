/*
 * Starts the launcher window and holds what the form needs from outside it: the game folder, the
 * update server's address from App.config, the record of the installed version, and starting the
 * game or a freshly installed launcher.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace PatrolLauncher
{
	static class Program
	{
		// The game installs beside the launcher, which is itself one of the served files.
		public static readonly string Dir = Path.GetDirectoryName(Patcher.Running);
		public static readonly string Source = ConfigurationManager.AppSettings["Source"];

		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.Run(new LauncherForm());
		}

		/// <summary>
		/// Records the version just installed where Patcher.InstalledVersion reads it, so the
		/// footer shows it at the next start.
		/// </summary>
		public static void AfterInstall(Patcher p)
		{
			File.WriteAllText(Path.Combine(p.Dir, "version.txt"), p.Version);
		}

		public static void Restart()
		{
			Process.Start(Patcher.Running);
		}

		/// <summary>
		/// Starts the game from the game folder; a failure throws, and the form shows its message.
		/// </summary>
		public static void StartGame(string exe)
		{
			Process.Start(new ProcessStartInfo(Path.Combine(Dir, exe)) { WorkingDirectory = Dir, UseShellExecute = false });
		}
	}
}
