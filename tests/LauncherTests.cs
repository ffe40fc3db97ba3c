/*
 * Tests the launcher from end to end against a local update site. SiteFixture starts the Site on a
 * free loopback port, points the launcher at it through BANNER_SERVER, and writes the site's
 * public key into Updater's private static KeyX and KeyY arrays by reflection. Each test's
 * constructor calls Reset, which republishes release 1.0 and clears the game folder and the
 * launcher's files in Root. Window tests hand LauncherForm to one shared STA thread, where a 50 ms
 * timer runs a step that reads and clicks private controls. The other tests call Updater's static
 * methods directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BannerOnline.Stubs;
using Xunit;

namespace BannerOnline.Launcher.Tests;

/// <summary>
/// The site stand-in on a free port of 127.0.0.1, with a release of the game stand-in, a data file
/// and notes. Updater is pointed at it and, by this call alone, trusts the site's key.
/// </summary>
public sealed class SiteFixture : IDisposable
{
	/// <summary>
	/// The tests read launcher.log and the game folder here, under the test output folder.
	/// </summary>
	public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
	/// <summary>
	/// Seven players, which the status assertions expect back as "7 playing".
	/// </summary>
	public readonly Site Site = new(7);
	public readonly string Release = Path.Combine(Path.GetTempPath(), "banner-release-" + Guid.NewGuid().ToString("N"));
	public readonly int Port;

	public SiteFixture()
	{
		// Binding port 0 lets the system pick a free port; the probe is stopped at once so the
		// Site can bind that port.
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		Port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		// Set before any launcher runs, so Updater in this process and any launcher process
		// started later both reach this site.
		Environment.SetEnvironmentVariable("BANNER_SERVER", $"http://127.0.0.1:{Port}");
		Site.Start(Port);
		// Copies the site's key into the arrays that Updater's fields already hold, so the field
		// references stay the same; the target arrays need at least 32 bytes each.
		Trust();
	}

	/// <summary>A fresh release 1.0 on the site, and no game, log or release files in Root.</summary>
	public void Reset()
	{
		foreach (string folder in new[] { Release, Path.Combine(Root, "game") })
			if (Directory.Exists(folder)) Directory.Delete(folder, true);
		// state.json and manifest.sig are deleted too, because the Guard test writes them and they
		// change what the window does.
		foreach (string file in new[] { "launcher.log", "state.json", "manifest.sig" })
			File.Delete(Path.Combine(Root, file));
		Directory.CreateDirectory(Path.Combine(Release, "game", "data"));
		File.Copy(Path.Combine(Root, "BannerOnline.exe"), Path.Combine(Release, "game", "BannerOnline.exe"));
		// 256 KiB of bytes from seed 1; the tests expect a download this size to be reported as 0
		// MB.
		File.WriteAllBytes(Path.Combine(Release, "game", "data", "world.pak"), Bytes(256 * 1024, 1));
		File.WriteAllText(Path.Combine(Release, "notes.txt"), "Banner Online 1.0\n- The first release.");
		// The Status test sets a 90-second lag, so it is cleared for the next test.
		Site.Lag = 0;
		// Publishing rebuilds the hash-to-file table and signs a new list.
		Site.Publish(Release, "1.0");
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	void Trust()
	{
		Array.Copy(Site.KeyX, (byte[])typeof(Updater).GetField("KeyX", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null), 32);
		Array.Copy(Site.KeyY, (byte[])typeof(Updater).GetField("KeyY", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null), 32);
	}

	/// <summary>
	/// A given seed always gives the same bytes, so seeds 1 to 4 make contents that differ from
	/// each other and can be compared.
	/// </summary>
	public static byte[] Bytes(int size, int seed)
	{
		var bytes = new byte[size];
		new Random(seed).NextBytes(bytes);
		return bytes;
	}

	public void Dispose()
	{
		Site.Stop();
		Directory.Delete(Release, true);
	}
}

/// <summary>
/// xUnit shares one SiteFixture across these tests but creates a new instance per test, so the
/// constructor's Reset runs before each one.
/// </summary>
public sealed class LauncherTests : IClassFixture<SiteFixture>
{
	readonly SiteFixture _fixture;
	readonly Site _site;
	static readonly string Root = SiteFixture.Root;
	static string Game(string path) => Path.Combine(Root, "game", path);
	string Release(string path) => Path.Combine(_fixture.Release, path);

	public LauncherTests(SiteFixture fixture)
	{
		_fixture = fixture;
		_site = fixture.Site;
		fixture.Reset();
	}

	// Mono's Windows Forms runs one message loop thread at a time, so every window of the tests
	// runs on this one thread, one after another.
	static readonly BlockingCollection<Action> UiWork = new();
	static LauncherTests()
	{
		// A background thread, so it doesn't keep the process alive; Windows Forms needs the STA
		// apartment.
		var ui = new Thread(() => { foreach (Action work in UiWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
		ui.SetApartmentState(ApartmentState.STA);
		ui.Start();
	}

	/// <summary>
	/// Runs the launcher window as the program does, calling step every 50 ms until the window
	/// closes; returns the log of an unattended run.
	/// </summary>
	static string Show(bool auto, Action<LauncherForm>? step = null)
	{
		Exception? error = null;
		var done = new ManualResetEventSlim();
		// Show blocks on done until this work item has run the window to its end.
		UiWork.Add(() =>
		{
			var form = new LauncherForm(auto);
			var timer = new System.Windows.Forms.Timer { Interval = 50 };
			// A failing step stops the timer and ends the message loop, so Application.Run
			// returns; the exception is rethrown on the test's thread below.
			timer.Tick += delegate
			{
				try { step?.Invoke(form); }
				catch (Exception e) { error = e; timer.Stop(); Application.ExitThread(); }
			};
			timer.Start();
			Application.Run(form);
			timer.Dispose();
			done.Set();
		});
		if (!done.Wait(TimeSpan.FromMinutes(1))) throw new TimeoutException("The window stayed open.");
		if (error != null) throw error;
		// Reset deletes the log, so the text covers every Show since the test began unless the
		// test deletes it in between.
		string log = Path.Combine(Root, "launcher.log");
		return File.Exists(log) ? File.ReadAllText(log) : "";
	}

	/// <summary>
	/// Reads a private field of the form by name; a wrong name gives null and a
	/// NullReferenceException.
	/// </summary>
	static T Get<T>(LauncherForm form, string field)
		=> (T)typeof(LauncherForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

	[Fact]
	public void Start_DeletesTheOldLauncherAndRefusesTheSitesSignature()
	{
		string folder = Path.Combine(Path.GetTempPath(), "banner-start-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		foreach (string file in new[] { "BannerLauncher.exe", "BannerLauncher.exe.config", "BouncyCastle.Cryptography.dll" })
			File.Copy(Path.Combine(Root, file), Path.Combine(folder, file));
		// The leftover file is what the started launcher should delete.
		File.WriteAllText(Path.Combine(folder, "BannerLauncher.exe.old"), "the previous launcher");

		bool mono = Type.GetType("Mono.Runtime") != null;
		// Under Mono, the launcher runs through the mono command.
		var start = new ProcessStartInfo(mono ? "mono" : Path.Combine(folder, "BannerLauncher.exe"), (mono ? "BannerLauncher.exe " : "") + "--auto")
			{ WorkingDirectory = folder, UseShellExecute = false };
		using (var launcher = Process.Start(start)) Assert.True(launcher.WaitForExit(120000));

		Assert.False(File.Exists(Path.Combine(folder, "BannerLauncher.exe.old")));
		string log = File.ReadAllText(Path.Combine(folder, "launcher.log"));
		// The child process inherits BANNER_SERVER but keeps its built-in key, which Trust only
		// changed in this process, so it refuses the site's signature and still reports the
		// status.
		Assert.Contains("checked: Couldn't check for updates: The update list's signature doesn't match", log);
		Assert.Contains("(server: Server online · 7 playing)", log);
		Assert.EndsWith("NOT READY" + Environment.NewLine, log);
		Directory.Delete(folder, true);
	}

	[Fact]
	public void Auto_InstallsTheReleaseRemovesWhatItDoesntListThenFindsItUpToDate()
	{
		Directory.CreateDirectory(Game("data"));
		// A file that the release doesn't list, which the install should remove.
		File.WriteAllText(Game("data/old.pak"), "left from an earlier version");

		string log = Show(auto: true);
		Assert.Contains("checked: The game needs to be downloaded: 0 MB.", log);
		Assert.Contains("The game is up to date.", log);
		Assert.EndsWith("READY" + Environment.NewLine, log);
		Assert.DoesNotContain("NOT READY", log);
		foreach (string file in Directory.GetFiles(Release("game"), "*", SearchOption.AllDirectories))
			Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Game(file.Substring(Release("game").Length + 1))));
		Assert.False(File.Exists(Game("data/old.pak")));
		Assert.True(File.Exists(Game(".launcher-state")));

		// Clearing the log makes the second run's text stand alone.
		File.Delete(Path.Combine(Root, "launcher.log"));
		log = Show(auto: true);
		Assert.Contains("checked: The game is up to date.", log);
		Assert.DoesNotContain("after the update", log);
	}

	[Fact]
	public void Window_ShowsTheReleaseNotesRepairsAndStartsTheGame()
	{
		// Installing first means the window below opens on an installed game.
		Show(auto: true);
		bool repaired = false, offTheWindowsThread = false;
		Show(auto: false, form =>
		{
			var play = Get<Button>(form, "_play");
			if (!play.Enabled || play.Text != "PLAY") return;
			if (!repaired)
			{
				Assert.Equal("Version 1.0", Get<Label>(form, "_version").Text);
				Assert.Equal(File.ReadAllText(Release("notes.txt")), Get<RichTextBox>(form, "_notes").Text);
				Assert.Equal("The game is up to date.", Get<Label>(form, "_status").Text);
				repaired = true;
				var ui = Thread.CurrentThread;
				// Any status change raised from another thread sets the flag.
				Get<Label>(form, "_status").TextChanged += delegate { offTheWindowsThread |= Thread.CurrentThread != ui; };
				// The next ticks wait until Play is enabled and reads PLAY again, which means
				// Repair has finished.
				Get<Button>(form, "_repair").PerformClick();
				return;
			}
			Assert.Equal("Every file checked: the game is ready.", Get<Label>(form, "_status").Text);
			play.PerformClick();
		});
		Assert.False(offTheWindowsThread, "Repair's progress set the status line off the window's thread.");
		// Polls for up to 10 s (100 × 100 ms) for the game to write its log.
		for (int i = 0; i < 100 && !File.Exists(Game("played.log")); i++) Thread.Sleep(100);
		Assert.Contains("started in " + Game("").TrimEnd(Path.DirectorySeparatorChar), File.ReadAllText(Game("played.log")));
	}

	[Fact]
	public void Update_OfAFileDamagedOnTheWayStopsAndLeavesTheOldCopy()
	{
		Show(auto: true);
		byte[] installed = File.ReadAllBytes(Game("data/world.pak"));
		File.WriteAllBytes(Release("game/data/world.pak"), SiteFixture.Bytes(256 * 1024, 2));
		_site.Publish(_fixture.Release, "1.1");
		string status = "";
		Show(auto: false, form =>
		{
			var play = Get<Button>(form, "_play");
			status = Get<Label>(form, "_status").Text;
			if (play.Enabled && play.Text == "UPDATE" && status.StartsWith("An update is ready"))
			{
				Assert.Equal("An update is ready: 0 MB to download.", status);
				// The release changes under the site: what arrives no longer matches the list.
				File.WriteAllBytes(Release("game/data/world.pak"), SiteFixture.Bytes(256 * 1024, 3));
				play.PerformClick();
			}
			else if (play.Enabled && status.StartsWith("The download stopped")) form.Close();
		});
		// status holds the text from the last tick before the window closed.
		Assert.Equal("The download stopped: world.pak arrived damaged: try again. Press Update to carry on.", status);
		Assert.Equal(installed, File.ReadAllBytes(Game("data/world.pak")));
	}

	[Fact]
	public void Closing_DuringADownloadAsksFirst_NoKeepsTheWindow_YesStopsTheDownload()
	{
		// 32 MiB (32 << 20 bytes) keeps the download running while the close questions are
		// answered.
		using (var big = File.Create(Release("game/data/big.pak"))) big.SetLength(32 << 20);
		_site.Publish(_fixture.Release, "1.1");
		// "No" must keep the window open and "Yes" must close it.
		var answers = new Queue<string>(new[] { "No", "Yes" });
		int asked = 0;
		Show(auto: false, form =>
		{
			var question = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
			if (question != null)
			{
				Assert.Equal("Banner Online", question.Text);
				question.Controls.OfType<Button>().First(b => b.Text == answers.Peek()).PerformClick();
				answers.Dequeue();
				return;
			}
			var play = Get<Button>(form, "_play");
			// On the first close the answer is "No"; when a single answer is left, the window is
			// asked to close again and gets "Yes".
			if (asked == 0)
			{
				if (!play.Enabled || play.Text != "INSTALL") return;
				play.PerformClick();
			}
			else if (asked != 1 || answers.Count != 1) return;
			asked++;
			// Closed after this tick returns, so the timer goes on ticking to answer the question.
			form.BeginInvoke(new Action(form.Close));
		});
		Assert.Empty(answers);
		// Gives the cancelled download time to remove its partial file.
		Thread.Sleep(2000);
		Assert.False(File.Exists(Game("data/big.pak")));
	}

	[Fact]
	public void Guard_AReleaseFolderIsNoPlaceToLaunchFrom()
	{
		// With these two files in Root, the launcher is expected to treat the folder as a release
		// folder and refuse to run.
		File.WriteAllText(Path.Combine(Root, "state.json"), "{}");
		File.WriteAllText(Path.Combine(Root, "manifest.sig"), "");
		Show(auto: false, form =>
		{
			if (Get<Button>(form, "_play").Text != "—") return;
			Assert.StartsWith("This is where releases are made: copy BannerLauncher.exe", Get<Label>(form, "_status").Text);
			Assert.False(Get<Button>(form, "_play").Enabled || Get<Button>(form, "_repair").Enabled);
			form.Close();
		});
		// The launcher shouldn't have created a game folder.
		Assert.False(Directory.Exists(Game("")));
	}

	[Fact]
	public async Task SelfUpdate_PutsTheListedLauncherInPlaceAndKeepsTheOld()
	{
		string own = Path.Combine(Root, "BannerLauncher.exe");
		// 4096 bytes from seed 4 are published as the new launcher.
		byte[] original = File.ReadAllBytes(own), newer = SiteFixture.Bytes(4096, 4);
		File.WriteAllBytes(Release("BannerLauncher.exe"), newer);
		_site.Publish(_fixture.Release, "1.1");
		var manifest = await Updater.FetchManifest(CancellationToken.None);
		Assert.True(Updater.LauncherOutdated(manifest));
		try
		{
			// UpdateLauncher returns the path it replaced, which is Root's own BannerLauncher.exe.
			Assert.Equal(own, await Updater.UpdateLauncher(manifest, CancellationToken.None));
			Assert.Equal(newer, File.ReadAllBytes(own));
			Assert.Equal(original, File.ReadAllBytes(own + ".old"));
			Updater.CleanOldLauncher();
			Assert.False(File.Exists(own + ".old"));
		}
		finally { File.WriteAllBytes(own, original); }
	}

	[Fact]
	public async Task Status_IsUpWhenFresh_DownWhenStale_AndMissingWhenUnreachable()
	{
		Assert.Equal((true, 7), (await Updater.FetchStatus())!.Value);
		// A 90-second lag moves the status time back far enough for the site to count as down.
		_site.Lag = 90;
		Assert.Equal((false, 7), (await Updater.FetchStatus())!.Value);
		_site.Stop();
		try { Assert.Null(await Updater.FetchStatus()); }
		finally { _site.Start(_fixture.Port); }
	}

	[Fact]
	public async Task Manifest_IsRefusedWhenChangedAfterSigning_OrMalformed()
	{
		// The list changes but its old signature is kept.
		_site.Manifest = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(_site.Manifest).Replace("version\t1.0", "version\t9.9"));
		var refused = await Assert.ThrowsAsync<InvalidDataException>(() => Updater.FetchManifest(CancellationToken.None));
		Assert.StartsWith("The update list's signature doesn't match", refused.Message);

		foreach (var (manifest, message) in new[] {
			("banner-manifest 2\nversion\t2.0\n", "This launcher doesn't understand the update list"),
			("banner-manifest 1\nfile\tgame/../../evil.exe\t1\t00\n", "A bad path in the update list: game/../../evil.exe"),
			("banner-manifest 1\nfile\t/etc/evil\t1\t00\n", "A bad path in the update list: /etc/evil") })
		{
			// Each list is signed correctly, so only the content check can refuse it.
			_site.Sign(manifest);
			refused = await Assert.ThrowsAsync<InvalidDataException>(() => Updater.FetchManifest(CancellationToken.None));
			Assert.StartsWith(message, refused.Message);
		}
	}

	[Fact]
	public async Task Notes_ThatDontMatchTheirHashComeBackEmpty()
	{
		var manifest = await Updater.FetchManifest(CancellationToken.None);
		Assert.Equal(File.ReadAllText(Release("notes.txt")), await Updater.FetchNotes(manifest));
		// The site serves the changed file, which no longer matches the hash in the fetched list.
		File.AppendAllText(Release("notes.txt"), " Changed after publishing.");
		Assert.Equal("", await Updater.FetchNotes(manifest));
	}

	[Fact]
	public async Task QuickCheck_TrustsTheSavedStateWhileRepairRehashes()
	{
		Show(auto: true);
		var manifest = await Updater.FetchManifest(CancellationToken.None);
		string pak = Game("data/world.pak");
		var written = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		File.SetLastWriteTimeUtc(pak, written);
		Assert.Empty(Updater.Missing(manifest, false, null, CancellationToken.None)); // hashed and saved at that date
		byte[] bytes = File.ReadAllBytes(pak);
		// Flipping one bit keeps the size the same, and the timestamp is put back afterwards, so
		// only a rehash can find the change.
		bytes[0] ^= 1;
		File.WriteAllBytes(pak, bytes);
		File.SetLastWriteTimeUtc(pak, written);
		Assert.Empty(Updater.Missing(manifest, false, null, CancellationToken.None));
		Assert.Equal("game/data/world.pak", Assert.Single(Updater.Missing(manifest, true, null, CancellationToken.None)).Path);
		// What Repair found stays found for the quick check that Update runs.
		Assert.Equal("game/data/world.pak", Assert.Single(Updater.Missing(manifest, false, null, CancellationToken.None)).Path);
	}
}
