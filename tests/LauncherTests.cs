/*
 * Drives Patcher against the stand-in update server, started in-process on a free localhost port,
 * with temporary folders for what is served and what is installed; shows the window once; then
 * checks Chunker's rules, which the reuse of pieces rests on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PatrolLauncher
{
	public class LauncherTests : IDisposable
	{
		readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

		string Folder()
		{
			return Directory.CreateDirectory(Path.Combine(root, Path.GetRandomFileName())).FullName;
		}

		static byte[] Bytes(int count, int seed)
		{
			var data = new byte[count];
			new Random(seed).NextBytes(data);
			return data;
		}

		static string FreeSource()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return "http://localhost:" + port + "/";
		}

		// A game folder with the game and a data file large enough for several pieces.
		string Game(byte[] world)
		{
			var dir = Folder();
			File.WriteAllBytes(Path.Combine(dir, "Harvest.exe"), Bytes(1000, 1));
			Directory.CreateDirectory(Path.Combine(dir, "Data"));
			File.WriteAllBytes(Path.Combine(dir, "Data", "world.pak"), world);
			return dir;
		}

		// The server cuts the files when it starts; damage changes one byte afterwards, so the
		// pieces that hold it arrive damaged.
		static async Task<Patcher.Outcome> Run(string served, Patcher p, string damage = null, int at = 0)
		{
			p.Source = FreeSource();
			using (new UpdateServer(served, "1.0", p.Source))
			{
				if (damage != null)
				{
					var data = File.ReadAllBytes(damage);
					data[at] ^= 1;
					File.WriteAllBytes(damage, data);
				}
				return await p.Run();
			}
		}

		[Fact]
		public async Task InstallsIntoAnEmptyFolder()
		{
			var served = Game(Bytes(3 << 20, 2));
			var p = new Patcher { Dir = Folder() };
			Assert.Equal(Patcher.Outcome.Updated, await Run(served, p));
			Assert.Equal("1.0", p.Version);
			foreach (var name in new[] { "Harvest.exe", "Data/world.pak" })
				Assert.Equal(File.ReadAllBytes(Path.Combine(served, name)), File.ReadAllBytes(Path.Combine(p.Dir, name)));
		}

		[Fact]
		public async Task UpdateReusesThePiecesOnDisk()
		{
			var old = Bytes(6 << 20, 3);
			var dir = Game(old);
			var world = old.Take(1000).Concat(Bytes(500, 4)).Concat(old.Skip(1000)).ToArray();
			var served = Game(world);
			// The end of the file is damaged on the server, so only a run that reads those pieces
			// from disk succeeds.
			Assert.Equal(Patcher.Outcome.Updated, await Run(served, new Patcher { Dir = dir }, Path.Combine(served, "Data", "world.pak"), world.Length - 1));
			Assert.Equal(world, File.ReadAllBytes(Path.Combine(dir, "Data", "world.pak")));
		}

		[Fact]
		public async Task MatchingFilesAreUpToDate()
		{
			var served = Game(Bytes(1 << 20, 2));
			Assert.Equal(Patcher.Outcome.UpToDate, await Run(served, new Patcher { Dir = served }));
		}

		[Fact]
		public async Task DamagedPieceFails()
		{
			var served = Game(Bytes(1 << 20, 2));
			var dir = Folder();
			await Assert.ThrowsAsync<Patcher.Failure>(() => Run(served, new Patcher { Dir = dir }, Path.Combine(served, "Data", "world.pak")));
			Assert.False(File.Exists(Path.Combine(dir, "Harvest.exe")));
		}

		[Fact]
		public async Task UnreachableServerFailsAsNetworkTrouble()
		{
			var p = new Patcher { Source = FreeSource(), Dir = Folder() };
			await Assert.ThrowsAsync<HttpRequestException>(p.Run);
			Assert.Equal("Harvest.exe", p.Exe);
		}

		[Fact]
		public void AfterInstallRecordsTheVersion()
		{
			var p = new Patcher { Dir = Folder(), Version = "1.2" };
			Assert.Null(Patcher.InstalledVersion(p.Dir));
			Program.AfterInstall(p);
			Assert.Equal("1.2", Patcher.InstalledVersion(p.Dir));
		}

		// The banner must still paint on screen once the resource stream it was read from is closed.
		// Needs a display.
		[Fact]
		public void WindowShowsTheBanner()
		{
			using (var form = new LauncherForm())
			{
				form.Show();
				form.Refresh();
				Application.DoEvents();
				var art = form.Controls.OfType<PictureBox>().Single();
				using (var shot = new Bitmap(1, 1))
				{
					using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(art.PointToScreen(new Point(10, 10)), Point.Empty, new Size(1, 1));
					Assert.Equal(((Bitmap)art.Image).GetPixel(10, 10), shot.GetPixel(0, 0));
				}
				form.Close();
			}
		}

		List<Chunker.Piece> Split(byte[] data)
		{
			var path = Path.Combine(Folder(), "file");
			File.WriteAllBytes(path, data);
			return Chunker.Split(path);
		}

		[Fact]
		public void PiecesCoverTheFileWithinMinAndMax()
		{
			// Random bytes are cut where their hash says; a run of zeros never is, so it is cut at Max.
			var data = Bytes(3 << 20, 5).Concat(new byte[9 << 20]).ToArray();
			var pieces = Split(data);
			long at = 0;
			foreach (var p in pieces)
			{
				Assert.Equal(at, p.Offset);
				Assert.Equal(Chunker.HashOf(new ArraySegment<byte>(data, (int)at, p.Size).ToArray(), p.Size), p.Hash);
				at += p.Size;
			}
			Assert.Equal(data.Length, at);
			Assert.All(pieces.Take(pieces.Count - 1), p => Assert.InRange(p.Size, Chunker.Min, Chunker.Max));
			Assert.Contains(pieces, p => p.Size == Chunker.Max);
			Assert.Empty(Split(new byte[0]));
		}

		[Fact]
		public void InsertionChangesOnlyNearbyPieces()
		{
			var data = Bytes(8 << 20, 6);
			var before = Split(data).Select(p => p.Hash).ToList();
			var after = Split(data.Take(4 << 20).Concat(Bytes(100, 7)).Concat(data.Skip(4 << 20)).ToArray()).Select(p => p.Hash).ToList();
			Assert.InRange(after.Except(before).Count(), 1, 2);
			Assert.InRange(before.Except(after).Count(), 1, 2);
		}
	}
}
