/*
 * Keeps the game folder identical to a signed file list and swaps in a new launcher when its hash
 * differs. FetchManifest downloads the list and its signature, checks them against the embedded
 * P-256 key, and parses the list into a Manifest. Missing then finds game files whose size or hash
 * differs, Download fetches those by hash and moves each into place only after it checks out, and
 * RemoveStale deletes unlisted files. Missing and Download share the state file of cached hashes,
 * and each one loads it and rewrites it whole. The launcher swap runs LauncherOutdated, then
 * UpdateLauncher, then CleanOldLauncher on the next start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BannerOnline.Launcher;

// The part that keeps the game files identical to the newest release — and the launcher
// itself up to date. Everything pulled down is checked against the SHA-256 the server's
// own list gives it, so a damaged copy is caught before it's ever run.
public sealed class Updater
{
	/// <summary>
	/// Base for every request: the list, its signature, the status page, and file contents served
	/// under /files/ by their SHA-256.
	/// </summary>
	public static readonly string Server = Environment.GetEnvironmentVariable("BANNER_SERVER") ?? "http://203.0.113.10";
	public const string LauncherFile = "BannerLauncher.exe";

	/// <summary>
	/// Manifest paths resolve against the folder the launcher runs from, so a "game/..." entry
	/// lands under GameFolder.
	/// </summary>
	public static string Root => AppDomain.CurrentDomain.BaseDirectory;
	public static string GameFolder => Path.Combine(Root, "game");
	public static string GameExe => Path.Combine(GameFolder, "BannerOnline.exe");
	/// <summary>
	/// Both of these live inside the game folder, so GameFiles and RemoveStale must exclude them
	/// explicitly.
	/// </summary>
	static string StateFile => Path.Combine(GameFolder, ".launcher-state");
	static string DownloadFolder => Path.Combine(GameFolder, ".download");

	/// <summary>
	/// One client is shared by every request in this class.
	/// </summary>
	static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

	// The public key of the signature check: the curve's X and Y coordinate, without
	// anything around them. They're written out as data here — not read from a file that
	// could just as well be replaced — because this is what "tampered with" is checked against.
	static readonly byte[] KeyX = Convert.FromBase64String("gSFfJhxAPJXlmP8gpLW7j57fCICFJ89gNawreO5G79E=");
	static readonly byte[] KeyY = Convert.FromBase64String("Ob2J8Nv1nghFpU/kJkRYAn8xpoJ6mJGhrWNIkPTDnRU=");

	/// <summary>
	/// Path is slash-separated and relative to Root, Size is in bytes, and Sha is compared as an
	/// exact string against the lowercase hex that Hex produces.
	/// </summary>
	public sealed record FileEntry(string Path, long Size, string Sha);

	public sealed class Manifest
	{
		public string Version = "";
		public int Protocol;
		public FileEntry? Notes;
		public readonly List<FileEntry> Files = new();

		/// <summary>
		/// Matches only the root-level launcher name exactly; if the list repeats it, the first
		/// entry wins.
		/// </summary>
		public FileEntry? Launcher => Files.FirstOrDefault(f => f.Path == LauncherFile);
		/// <summary>
		/// Only "game/" entries count, so "game/data/a.pak" is included and the root launcher entry
		/// is not; excluding the bookkeeping paths keeps the list from overwriting or deleting
		/// them.
		/// </summary>
		public IEnumerable<FileEntry> GameFiles
			=> Files.Where(f => f.Path.StartsWith("game/", StringComparison.Ordinal)
				&& f.Path != "game/.launcher-state"
				&& !f.Path.StartsWith("game/.download/", StringComparison.Ordinal));
	}

	public static async Task<Manifest> FetchManifest(CancellationToken cancel)
	{
		// The time after the address, so nothing here can be answered from a copy
		// stored anywhere in between.
		byte[] data = await Http.GetByteArrayAsync($"{Server}/manifest.txt?{DateTime.UtcNow.Ticks}")
			.ConfigureAwait(false);
		string sigText = (await Http.GetStringAsync($"{Server}/manifest.sig?{DateTime.UtcNow.Ticks}")
			.ConfigureAwait(false)).Trim();
		// The signature covers the raw bytes, and text is decoded only after it passes; a
		// malformed base64 signature throws FormatException instead of returning false.
		if (!Verify(data, Convert.FromBase64String(sigText)))
		{
			throw new InvalidDataException("The update list's signature doesn't match: it may have been tampered with, so nothing was installed.");
		}
		return Parse(Encoding.UTF8.GetString(data));
	}

	/// <summary>
	/// VerifyData hashes the data with SHA-256 and by default expects the 64-byte r‖s signature
	/// form.
	/// </summary>
	static bool Verify(byte[] data, byte[] signature)
	{
		using var ecdsa = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256,
			Q = new ECPoint { X = KeyX, Y = KeyY } });
		return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
	}

	static Manifest Parse(string text)
	{
		var lines = text.Replace("\r", "").Split('\n');
		// The header must be exactly this text, so trailing spaces also fail.
		if (lines.Length == 0 || lines[0] != "banner-manifest 1")
			throw new InvalidDataException("This launcher doesn't understand the update list: download the newest launcher.");

		var m = new Manifest();
		foreach (string line in lines.Skip(1))
		{
			// Lines are tab-separated, and unknown keys, including the empty line left by a
			// trailing newline, are ignored; a known key with too few fields throws
			// IndexOutOfRangeException.
			string[] f = line.Split('\t');
			switch (f[0])
			{
				case "version": m.Version = f[1]; break;
				case "protocol": m.Protocol = int.Parse(f[1], CultureInfo.InvariantCulture); break;
				case "notes":
					// Field order here is hash then size ("notes\t<sha>\t<size>"), the reverse of
					// file lines, which are path, size, hash.
					m.Notes = new FileEntry("notes", long.Parse(f[2], CultureInfo.InvariantCulture), f[1]);
					break;
				case "file":
					string path = f[1];
					// Any ".." substring is refused, even inside a name like "a..b", and so is any
					// rooted path; duplicate paths are all kept.
					if (path.Contains("..") || Path.IsPathRooted(path))
						throw new InvalidDataException("A bad path in the update list: " + path);
					m.Files.Add(new FileEntry(path, long.Parse(f[2], CultureInfo.InvariantCulture), f[3]));
					break;
			}
		}
		return m;
	}

	public static async Task<string> FetchNotes(Manifest m)
	{
		if (m.Notes == null) return "";
		byte[] bytes = await Http.GetByteArrayAsync($"{Server}/files/{m.Notes.Sha}")
			.ConfigureAwait(false);
		// Returns an empty string when the hash doesn't match; a failed request still throws to
		// the caller.
		return Sha256(bytes) == m.Notes.Sha ? Encoding.UTF8.GetString(bytes) : "";
	}

	// The one other thing the site says about itself: what it said the last time it
	// checked, and how long ago that check was.
	public static async Task<(bool Up, int Players)?> FetchStatus()
	{
		try
		{
			string json = await Http.GetStringAsync($"{Server}/status/status.json?{DateTime.UtcNow.Ticks}")
				.ConfigureAwait(false);
			// A plain substring test, so it only matches the exact text with no space around the
			// colon.
			bool up = json.Contains("\"up\":true");
			// Age is in seconds: if now is 1000 and "time" is 950, age is 50, under 90, so an "up"
			// flag counts. A missing "time" reads as 0, which makes the status count as down.
			long age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Long("time", json);
			return (up && age < 90, (int)Long("players", json));
		}
		catch { return null; } // the site being slow to answer shouldn't stop the game starting
	}

	// "Already have the right copy": what was known last time this launcher ran, as
	// per-file size and date → the checked fingerprint. As long as a file's size and
	// date both match that record, it doesn't need hashing again. The date is the
	// file's own last-write stamp.
	static Dictionary<string, Seen> LoadState()
	{
		var state = new Dictionary<string, Seen>();
		if (!File.Exists(StateFile)) return state;
		foreach (string line in File.ReadAllLines(StateFile))
		{
			string[] f = line.Split('\t');
			// Malformed lines are skipped and a later line for the same path overwrites an earlier
			// one.
			if (f.Length == 4 && long.TryParse(f[1], out long size)
				&& long.TryParse(f[2], out long ticks))
				state[f[0]] = new Seen(size, ticks, f[3]);
		}
		return state;
	}

	static void SaveState(Dictionary<string, Seen> state)
	{
		Directory.CreateDirectory(GameFolder);
		// Rewrites the file whole; entries for paths no longer listed are carried along unchanged.
		File.WriteAllLines(StateFile, state.Select(kv =>
			$"{kv.Key}\t{kv.Value.Size}\t{kv.Value.Ticks}\t{kv.Value.Sha}"));
	}

	/// <summary>
	/// Ticks is the file's LastWriteTimeUtc.Ticks, as recorded by Missing and Download.
	/// </summary>
	record Seen(long Size, long Ticks, string Sha);

	/// <summary>
	/// For example, "game/data/a.pak" becomes Root\game\data\a.pak on Windows.
	/// </summary>
	public static string FullPath(string path) => Path.Combine(Root, path.Replace('/', Path.DirectorySeparatorChar));

	// What needs fetching: anything missing or of the wrong size, and anything carrying
	// the wrong fingerprint. Unless `full` is set, a file whose size and date match the
	// saved record is judged by the recorded fingerprint instead of being hashed again.
	public static List<FileEntry> Missing(Manifest m, bool full,
		IProgress<(long Done, long Total, string What)>? progress, CancellationToken cancel)
	{
		var state = LoadState();
		var missing = new List<FileEntry>();
		// Progress counts manifest sizes, so done still advances past files that are skipped or
		// found missing.
		long total = m.GameFiles.Sum(f => f.Size), done = 0;
		foreach (FileEntry f in m.GameFiles)
		{
			cancel.ThrowIfCancellationRequested();
			string fullPath = FullPath(f.Path);
			var info = new FileInfo(fullPath);
			// The size check comes first because it needs no hashing; no record is written for
			// these files.
			if (!info.Exists || info.Length != f.Size)
			{
				missing.Add(f);
			}
			else if (!full && state.TryGetValue(f.Path, out Seen? prior)
				&& prior.Size == info.Length && prior.Ticks == info.LastWriteTimeUtc.Ticks)
			{
				if (prior.Sha != f.Sha) missing.Add(f);
			}
			else
			{
				progress?.Report((done, total, $"Checking {Path.GetFileName(fullPath)}"));
				string sha = Sha256File(fullPath);
				// The hash of what is on disk is recorded even when it mismatches, so an unchanged
				// file isn't hashed again next run.
				state[f.Path] = new Seen(info.Length, info.LastWriteTimeUtc.Ticks, sha);
				if (sha != f.Sha) missing.Add(f);
			}
			done += f.Size;
		}
		SaveState(state);
		return missing;
	}

	public static async Task Download(Manifest m, List<FileEntry> files,
		IProgress<(long Done, long Total, string What)> progress, CancellationToken cancel)
	{
		Directory.CreateDirectory(DownloadFolder);
		long total = files.Sum(f => f.Size), done = 0;
		var state = LoadState();
		foreach (FileEntry f in files)
		{
			// The staging name is the expected hash, and files are fetched one at a time, so
			// entries with the same content reuse one name in turn.
			string part = Path.Combine(DownloadFolder, f.Sha + ".part");
			using (var response = await Http
				.GetAsync($"{Server}/files/{f.Sha}", HttpCompletionOption.ResponseHeadersRead, cancel)
				.ConfigureAwait(false))
			{
				response.EnsureSuccessStatusCode();
				using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
				using var target = File.Create(part);
				using var sha = SHA256.Create();
				var buffer = new byte[64 * 1024];
				long fileDone = 0;
				for (int read; (read = await source.ReadAsync(buffer, 0, buffer.Length, cancel).ConfigureAwait(false)) > 0;)
				{
					await target.WriteAsync(buffer, 0, read, cancel).ConfigureAwait(false);
					// Hashing as the bytes are written avoids reading the file a second time.
					sha.TransformBlock(buffer, 0, read, null, 0);
					fileDone += read;
					progress.Report((done + fileDone, total, $"Downloading {Path.GetFileName(f.Path)}"));
				}
				// Finalising with an empty block is what makes sha.Hash available.
				sha.TransformFinalBlock([], 0, 0);
				if (Hex(sha.Hash!) != f.Sha)
					throw new InvalidDataException(Path.GetFileName(f.Path) + " arrived damaged: try again.");
			}

			// Only a file that checked out out of the download gets to replace the one in
			// the game; until then the game goes on being played undisturbed.
			string full = FullPath(f.Path);
			Directory.CreateDirectory(Path.GetDirectoryName(full)!);
			// On .NET Framework File.Move fails if the target exists, so the old copy is deleted
			// first.
			if (File.Exists(full)) File.Delete(full);
			File.Move(part, full);
			var info = new FileInfo(full);
			// Recording the new write time lets Missing skip hashing this file next time. If a
			// later file throws, this record is never saved and the file gets rehashed.
			state[f.Path] = new Seen(info.Length, info.LastWriteTimeUtc.Ticks, f.Sha);
			done += f.Size;
		}
		SaveState(state);
		// Failing to remove the staging folder is ignored.
		try { Directory.Delete(DownloadFolder, true); } catch { }
	}

	// Anything inside the game folder that the new list doesn't contain any more — which
	// is how a removed file gets removed. The launcher's own state file and download
	// folder are left alone.
	public static void RemoveStale(Manifest m)
	{
		if (!Directory.Exists(GameFolder)) return;
		// Ordinal ignore-case comparison of full paths matches how Windows treats file names.
		var wanted = new HashSet<string>(m.GameFiles.Select(f => FullPath(f.Path)), StringComparer.OrdinalIgnoreCase);
		foreach (string path in Directory.GetFiles(GameFolder, "*", SearchOption.AllDirectories))
		{
			if (path.Equals(StateFile, StringComparison.OrdinalIgnoreCase)
				|| path.StartsWith(DownloadFolder, StringComparison.OrdinalIgnoreCase)
				|| wanted.Contains(path)) continue;
			// Locked files stay and are tried again on the next call; emptied folders are left in
			// place.
			try { File.Delete(path); } catch { }
		}
	}

	// ----- the launcher itself -----

	// A .exe that's running can't be written over, but it can be moved out of the way:
	// the new one takes its place by that name, and the old (what's running now) is
	// deleted the next time the launcher starts, when nothing holds it any more.
	public static bool LauncherOutdated(Manifest m)
	{
		FileEntry? entry = m.Launcher;
		// With no launcher entry in the list, the launcher is never reported as outdated.
		return entry != null
			&& Sha256File(Assembly.GetExecutingAssembly().Location) != entry.Sha;
	}

	public static async Task<string> UpdateLauncher(Manifest m, CancellationToken cancel)
	{
		// The caller must first make sure the list has a launcher entry, or this throws
		// NullReferenceException.
		FileEntry entry = m.Launcher!;
		byte[] bytes = await Http.GetByteArrayAsync($"{Server}/files/{entry.Sha}").ConfigureAwait(false);
		if (Sha256(bytes) != entry.Sha)
			throw new InvalidDataException("The new launcher arrived damaged: try again.");

		string own = Assembly.GetExecutingAssembly().Location;
		string old = own + ".old";
		// Order matters: clear any earlier .old, rename the running file, then write the new bytes
		// under the freed name. The path returned is that freed name.
		if (File.Exists(old)) File.Delete(old);
		File.Move(own, old);
		File.WriteAllBytes(own, bytes);
		return own;
	}

	public static void CleanOldLauncher()
	{
		// While the old copy is still held open, the delete fails silently and is retried on the
		// next start.
		try { File.Delete(Assembly.GetExecutingAssembly().Location + ".old"); } catch { }
	}

	// ----- hashes -----

	static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
	static string Sha256(byte[] bytes) { using var sha = SHA256.Create(); return Hex(sha.ComputeHash(bytes)); }
	static string Sha256File(string path)
	{
		using var sha = SHA256.Create();
		// FileShare.ReadWrite lets a file open elsewhere be hashed, read through a 1 MiB buffer.
		using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20);
		return Hex(sha.ComputeHash(input));
	}

	// The one small job of pulling a "key": value pair out of the page's known format by
	// hand, rather than dragging in a JSON library for one file.
	static long Long(string key, string json)
	{
		int i = json.IndexOf("\"" + key + "\":", StringComparison.Ordinal);
		if (i < 0) return 0;
		// Three characters skip the two quotes and the colon: in `"players":42,` start lands on
		// '4', the loop stops at ',', and the result is 42. A missing key or non-numeric text
		// gives 0.
		int start = i + key.Length + 3, end = start;
		while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '-')) end++;
		return long.TryParse(json.Substring(start, end - start), NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : 0;
	}
}
