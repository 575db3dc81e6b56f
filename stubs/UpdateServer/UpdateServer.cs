/*
 * A stand-in for the game's update server, not the real one: serves one folder over HTTP in the
 * launcher's update protocol. At start it cuts every file under the folder with the launcher's own
 * Chunker and writes the manifest; each piece is read back from its file at its offset when asked
 * for, so a file changed after the start serves damaged pieces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PatrolLauncher
{
	public sealed class UpdateServer : IDisposable
	{
		readonly HttpListener listener = new HttpListener();
		readonly Dictionary<string, (string Path, Chunker.Piece Piece)> pieces = new Dictionary<string, (string, Chunker.Piece)>();
		readonly string manifest, root;

		public UpdateServer(string folder, string version, string prefix)
		{
			folder = Path.GetFullPath(folder);
			var text = new StringBuilder("chunker " + Chunker.Name + "\nversion " + version + "\nexe Harvest.exe\n");
			foreach (var path in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
			{
				text.Append("file " + path.Substring(folder.Length + 1).Replace('\\', '/') + "\n");
				foreach (var p in Chunker.Split(path))
				{
					text.Append("chunk " + p.Hash + " " + p.Size + "\n");
					pieces[p.Hash] = (path, p);
				}
			}
			manifest = text.ToString();
			root = new Uri(prefix).AbsolutePath;
			listener.Prefixes.Add(prefix);
			listener.Start();
			Task.Run(Serve);
		}

		async Task Serve()
		{
			while (true)
			{
				HttpListenerContext c;
				// Stopping the listener ends the wait with an exception, and the loop with it.
				try { c = await listener.GetContextAsync(); }
				catch (Exception) { return; }
				var name = c.Request.Url.AbsolutePath.Substring(root.Length);
				byte[] body = null;
				if (name == "manifest") body = Encoding.UTF8.GetBytes(manifest);
				else if (name.StartsWith("chunks/") && pieces.TryGetValue(name.Substring(7), out var at))
				{
					body = new byte[at.Piece.Size];
					using (var file = File.OpenRead(at.Path)) { file.Position = at.Piece.Offset; file.Read(body, 0, body.Length); }
				}
				if (body == null) c.Response.StatusCode = 404;
				else c.Response.OutputStream.Write(body, 0, body.Length);
				c.Response.Close();
			}
		}

		public void Dispose() { listener.Close(); }

		static void Main(string[] args)
		{
			new UpdateServer(args[0], args[1], args.Length > 2 ? args[2] : "http://localhost:8080/");
			Console.WriteLine("Serving " + args[0] + " as version " + args[1] + " until stopped with Ctrl+C.");
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
