/*
 * Brings the game folder up to the update server's manifest one piece at a time. Run reads the
 * manifest, cuts the files already on disk with Chunker so that every local piece can be reused,
 * writes each changed file beside itself as .new from local and downloaded pieces, and only then
 * moves the new files into place, setting the launcher's own file aside first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PatrolLauncher
{
	sealed class Patcher
	{
		public enum Outcome { UpToDate, Updated, UpdatedSelf }

		/// <summary>
		/// A failure whose message is meant for people; the form shows it as it is.
		/// </summary>
		public sealed class Failure : Exception
		{
			public Failure(string message) : base(message) { }
		}

		public static string Running { get { return typeof(Patcher).Assembly.Location; } }

		public static string InstalledVersion(string dir)
		{
			var path = Path.Combine(dir, "version.txt");
			return File.Exists(path) ? File.ReadAllText(path) : null;
		}

		public string Source, Dir, Version;
		// Never null: the form looks for it on disk even when the manifest was never read.
		public string Exe = "Harvest.exe";
		public CancellationToken Cancel;
		public Action<string, string, double> Report = (st, de, fr) => { };

		public async Task<Outcome> Run()
		{
			Report("Checking for updates", Source, -1);
			using (var http = new HttpClient { BaseAddress = new Uri(Source) })
			{
				// Each file with its pieces in order, as the manifest lists them.
				var files = new List<(string Name, List<Chunker.Piece> Pieces)>();
				string chunker = null;
				foreach (var line in Encoding.UTF8.GetString(await Get(http, "manifest")).Split('\n'))
				{
					int space = line.IndexOf(' ');
					string key = space < 0 ? line : line.Substring(0, space), rest = line.Substring(space + 1);
					if (key == "chunker") chunker = rest;
					else if (key == "version") Version = rest;
					else if (key == "exe") Exe = rest;
					else if (key == "file") files.Add((rest, new List<Chunker.Piece>()));
					else if (key == "chunk")
					{
						var word = rest.Split(' ');
						files[files.Count - 1].Pieces.Add(new Chunker.Piece { Hash = word[0], Size = int.Parse(word[1]) });
					}
				}
				if (chunker != Chunker.Name)
					throw new Failure("The update server cuts files as " + chunker + ", which this launcher does not know. Please reinstall the launcher.");

				// Every piece already on disk, by hash, wherever it lies: a piece that moved to
				// another offset or another file is still read locally.
				var local = new Dictionary<string, (string Path, long Offset)>();
				var changed = new List<(string Name, List<Chunker.Piece> Pieces)>();
				foreach (var f in files)
				{
					var path = Full(f.Name);
					List<Chunker.Piece> have = null;
					if (File.Exists(path))
					{
						long seen = 0, size = new FileInfo(path).Length;
						have = Chunker.Split(path, n => Report("Checking files", f.Name, (double)(seen += n) / size));
						foreach (var p in have) local[p.Hash] = (path, p.Offset);
					}
					if (have == null || !have.Select(p => p.Hash).SequenceEqual(f.Pieces.Select(p => p.Hash))) changed.Add(f);
				}
				if (changed.Count == 0) return Outcome.UpToDate;

				long need = changed.SelectMany(f => f.Pieces).Where(p => !local.ContainsKey(p.Hash)).Sum(p => (long)p.Size), got = 0;
				foreach (var f in changed)
				{
					var path = Full(f.Name);
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					using (var output = File.Create(path + ".new"))
						foreach (var p in f.Pieces)
						{
							Cancel.ThrowIfCancellationRequested();
							byte[] data;
							if (local.TryGetValue(p.Hash, out var at))
							{
								data = new byte[p.Size];
								using (var input = File.OpenRead(at.Path)) { input.Position = at.Offset; input.Read(data, 0, p.Size); }
							}
							else
							{
								data = await Get(http, "chunks/" + p.Hash);
								if (Chunker.HashOf(data, data.Length) != p.Hash)
									throw new Failure("A piece of " + f.Name + " was damaged on the way. Press Retry to download it again.");
								got += data.Length;
								Report("Downloading", string.Format("{0:0.0} of {1:0.0} MB", got / 1048576.0, need / 1048576.0), (double)got / need);
							}
							output.Write(data, 0, data.Length);
						}
				}

				// Only now are old files replaced, so every local piece stayed readable above. The
				// running launcher can't be overwritten but can be renamed.
				var self = false;
				foreach (var f in changed)
				{
					var path = Full(f.Name);
					Report("Installing", f.Name, -1);
					if (string.Equals(path, Running, StringComparison.OrdinalIgnoreCase))
					{
						File.Delete(Running + ".old");
						File.Move(Running, Running + ".old");
						self = true;
					}
					else File.Delete(path);
					File.Move(path + ".new", path);
				}
				return self ? Outcome.UpdatedSelf : Outcome.Updated;
			}
		}

		async Task<byte[]> Get(HttpClient http, string uri)
		{
			var got = await http.GetAsync(uri, Cancel);
			got.EnsureSuccessStatusCode();
			return await got.Content.ReadAsByteArrayAsync();
		}

		string Full(string name) { return Path.GetFullPath(Path.Combine(Dir, name)); }
	}
}
