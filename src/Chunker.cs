/*
 * Cuts a file into variable-sized pieces whose cut points come from a rolling hash over its bytes,
 * and gives each piece a lowercase hex SHA-256 hash. Split streams the file in blocks of up to Max
 * bytes, advancing the rolling value through the shared Gear table and a per-piece hash together.
 * NewHash, HashOf and Hex give other code the same hash and hex form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PatrolLauncher
{
	/// <summary>
	/// Content-defined chunking: the boundaries are decided by the bytes themselves,
	/// so an insertion or a deletion shifts only the neighbouring chunks instead of
	/// every one after it. The hashes it produces are how an unchanged chunk is
	/// recognised, so the routine must stay exactly as it is.
	///
	/// For fixed input it yields fixed output, across runs and across machines.
	/// </summary>
	internal static class Chunker
	{
		public const string Name = "gear32-v1";

		const int BitsOut = 20;
		public const uint Mask = (1u << BitsOut) - 1;   // ~1 MiB average chunk
		public const int Min = 256 * 1024;
		public const int Max = 4 * 1024 * 1024;

		// 256 numbers mixed one byte at a time. SHA of a fixed seed gives the same
		// table on every machine, which is what makes the chunk hashes comparable.
		static readonly uint[] Gear = MakeGear();

		/// <summary>
		/// Entry i is the first four bytes of SHA-256 over the seed bytes followed by the single
		/// byte i, read by BitConverter in the machine's byte order.
		/// </summary>
		static uint[] MakeGear()
		{
			var gear = new uint[256];
			var seed = Encoding.ASCII.GetBytes("patrol-gear");
			using (var sha = SHA256.Create())
			{
				for (int i = 0; i < 256; i++)
				{
					var input = new byte[seed.Length + 1];
					Buffer.BlockCopy(seed, 0, input, 0, seed.Length);
					input[seed.Length] = (byte)i;
					var d = sha.ComputeHash(input);
					gear[i] = BitConverter.ToUInt32(d, 0);
				}
			}
			return gear;
		}

		public struct Piece
		{
			public long Offset;
			public int Size;
			public string Hash;
		}

		/// <summary>
		/// Cuts the whole file into pieces and hashes each one. This is the slow part:
		/// every byte has to be read and the rolling hash and the piece hash both
		/// advanced.
		/// </summary>
		public static List<Piece> Split(string path, Action<long> progress = null)
		{
			var result = new List<Piece>();
			using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20, FileOptions.SequentialScan))
			{
				var buf = new byte[Max];
				uint h = 0;
				long done = 0;            // bytes hashed so far in this file
				long start = 0;           // where the current piece begins
				int read;
				var sha = NewHash();
				while ((read = file.Read(buf, 0, buf.Length)) > 0)
				{
					int piecestart = 0;
					for (int i = 0; i < read; i++)
					{
						// Each step shifts h left one bit, so after 32 more bytes an older byte
						// has left h entirely.
						h = (h << 1) + Gear[buf[i]];
						// For example, done = 4,194,304, start = 300,000 and i = 10 give len =
						// 3,894,315.
						var len = (done + i + 1) - start;   // size of the current piece
						// A cut needs the low 20 bits of h all zero and at least Min bytes, or is
						// forced at Max, so Size never exceeds Max and fits an int.
						bool cut = ((h & Mask) == 0 && len >= Min) || len == Max;
						if (cut)
						{
							// Earlier bytes of this piece were fed by TransformBlock; only its
							// part in the current block is added here.
							sha.TransformFinalBlock(buf, piecestart, i + 1 - piecestart);
							result.Add(new Piece { Offset = start, Size = (int)len, Hash = Hex(sha.Hash) });
							sha.Dispose(); sha = NewHash();
							start = done + i + 1;
							piecestart = i + 1;
						}
					}
					// Hash whatever of this block belongs to the piece that is still open;
					// that piece continues in the next block.
					if (piecestart < read)
						sha.TransformBlock(buf, piecestart, read - piecestart, null, 0);
					done += read;
					if (progress != null) progress(read);
				}
				// Bytes after the last cut form a final, possibly short piece; an empty file
				// yields no pieces.
				if (start < done)
				{
					sha.TransformFinalBlock(buf, 0, 0);
					result.Add(new Piece { Offset = start, Size = (int)(done - start), Hash = Hex(sha.Hash) });
				}
				sha.Dispose();
			}
			return result;
		}

		public static HashAlgorithm NewHash() { return new SHA256Cng(); }

		public static string HashOf(byte[] data, int count)
		{
			using (var sha = NewHash())
				return Hex(sha.ComputeHash(data, 0, count));
		}

		/// <summary>
		/// Two lowercase digits per byte, so a SHA-256 hash becomes 64 characters.
		/// </summary>
		public static string Hex(byte[] d)
		{
			var sb = new StringBuilder(d.Length * 2);
			foreach (byte b in d) sb.Append(b.ToString("x2"));
			return sb.ToString();
		}
	}
}
