/*
 * Stand-in for the game's update site, which is not part of this project. It publishes a release
 * folder and serves it on 127.0.0.1 with HttpListener, answering what Updater asks:
 *   /manifest.txt        the list: version, protocol, the notes (notes.txt) and every file under
 *                        game/ plus a root BannerLauncher.exe, each with its size and SHA-256
 *   /manifest.sig        base64 of the 64-byte r‖s ECDSA P-256 / SHA-256 signature of the list,
 *                        made with a key pair of its own (never the launcher's)
 *   /files/<sha>         a listed file or the notes, read from the release folder when asked
 *   /status/status.json  {"up":true,"players":N,"time":<unix seconds>}
 * Its public key is in site-key.txt in the release folder (X, then Y, in base64).
 * Usage: Site.exe <release folder> <port> <players> <version>
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace BannerOnline.Stubs;

public sealed class Site
{
	public readonly byte[] KeyX, KeyY;
	public int Players;
	/// <summary>How many seconds behind now the status page's "time" is.</summary>
	public long Lag;
	public byte[] Manifest = new byte[0];
	public string Signature = "";

	readonly ECPrivateKeyParameters _key;
	readonly Dictionary<string, string> _files = new();
	HttpListener? _listener;

	public Site(int players)
	{
		Players = players;
		X9ECParameters curve = ECNamedCurveTable.GetByName("P-256");
		var generator = new ECKeyPairGenerator();
		generator.Init(new ECKeyGenerationParameters(new ECDomainParameters(curve), new SecureRandom()));
		var pair = generator.GenerateKeyPair();
		_key = (ECPrivateKeyParameters)pair.Private;
		var q = ((ECPublicKeyParameters)pair.Public).Q.Normalize();
		KeyX = BigIntegers.AsUnsignedByteArray(32, q.AffineXCoord.ToBigInteger());
		KeyY = BigIntegers.AsUnsignedByteArray(32, q.AffineYCoord.ToBigInteger());
	}

	public void Publish(string release, string version)
	{
		_files.Clear();
		var text = new StringBuilder($"banner-manifest 1\nversion\t{version}\nprotocol\t1\n");
		string notes = Path.Combine(release, "notes.txt");
		if (File.Exists(notes)) text.Append($"notes\t{Add(notes)}\t{new FileInfo(notes).Length}\n");
		var files = Directory.Exists(Path.Combine(release, "game"))
			? Directory.GetFiles(Path.Combine(release, "game"), "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal).ToList()
			: new List<string>();
		if (File.Exists(Path.Combine(release, "BannerLauncher.exe"))) files.Insert(0, Path.Combine(release, "BannerLauncher.exe"));
		foreach (string file in files)
		{
			string path = file.Substring(release.TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace(Path.DirectorySeparatorChar, '/');
			text.Append($"file\t{path}\t{new FileInfo(file).Length}\t{Add(file)}\n");
		}
		Sign(text.ToString());
		File.WriteAllLines(Path.Combine(release, "site-key.txt"), new[] { Convert.ToBase64String(KeyX), Convert.ToBase64String(KeyY) });
	}

	string Add(string file)
	{
		using var sha = SHA256.Create();
		using var input = File.OpenRead(file);
		string hex = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
		_files[hex] = file;
		return hex;
	}

	/// <summary>Serves this text as the list, with its signature.</summary>
	public void Sign(string manifest)
	{
		Manifest = Encoding.UTF8.GetBytes(manifest);
		byte[] hash;
		using (var sha = SHA256.Create()) hash = sha.ComputeHash(Manifest);
		var signer = new ECDsaSigner();
		signer.Init(true, _key);
		var rs = signer.GenerateSignature(hash);
		Signature = Convert.ToBase64String(BigIntegers.AsUnsignedByteArray(32, rs[0]).Concat(BigIntegers.AsUnsignedByteArray(32, rs[1])).ToArray());
	}

	public void Start(int port)
	{
		_listener = new HttpListener();
		_listener.Prefixes.Add($"http://127.0.0.1:{port}/");
		_listener.Start();
		var listener = _listener;
		Task.Run(async () =>
		{
			while (true)
			{
				HttpListenerContext context;
				try { context = await listener.GetContextAsync(); } catch { return; }
				_ = Task.Run(() => Answer(context));
			}
		});
	}

	public void Stop() { _listener?.Close(); }

	void Answer(HttpListenerContext context)
	{
		var response = context.Response;
		try
		{
			string path = context.Request.Url.AbsolutePath;
			long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Lag;
			byte[]? body = path switch
			{
				"/manifest.txt" => Manifest,
				"/manifest.sig" => Encoding.ASCII.GetBytes(Signature),
				"/status/status.json" => Encoding.UTF8.GetBytes($"{{\"up\":true,\"players\":{Players},\"time\":{now}}}"),
				_ => path.StartsWith("/files/", StringComparison.Ordinal) && _files.TryGetValue(path.Substring(7), out string file)
					? File.ReadAllBytes(file) : null,
			};
			if (body != null)
			{
				response.ContentLength64 = body.Length;
				response.OutputStream.Write(body, 0, body.Length);
			}
			else response.StatusCode = 404;
			response.Close();
		}
		catch { response.Abort(); }
	}

	static void Main(string[] args)
	{
		var site = new Site(int.Parse(args[2], CultureInfo.InvariantCulture));
		site.Publish(Path.GetFullPath(args[0]), args[3]);
		site.Start(int.Parse(args[1], CultureInfo.InvariantCulture));
		Console.WriteLine($"Serving {args[0]} on http://127.0.0.1:{args[1]}/ ({site.Players} playing)");
		Thread.Sleep(Timeout.Infinite);
	}
}
