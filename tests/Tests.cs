using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Runs the built UpdateHost.exe under Mono against the stand-in site, with a cache of its own.
public sealed class Host : IDisposable {
	private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
	private static readonly string Release = Stub("Connector");
	private static readonly string UpdateSite = Path.Combine(Stub("UpdateSite"), "UpdateSite.exe");
	private static readonly string UpdateHost = Path.Combine(Bin, "UpdateHost.exe");
	private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
	private readonly List<Process> started = new List<Process>();
	private readonly List<int> connectors = new List<int>();
	private readonly Process site;
	private readonly int port;
	private string Site => Path.Combine(root, "site");
	private string Cache => Path.Combine(root, ".local", "share", "ArtWorkbenchConnector", "releases");

	public Host() {
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		site = Start(UpdateSite, "serve", Site, port.ToString());
		for (var tries = 0; ; tries++) try { new TcpClient("127.0.0.1", port).Close(); break; } catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
	}

	// A stand-in's build output, beside the tests' own in the same configuration.
	private static string Stub(string project) => Bin.Replace(Path.Combine("tests", "bin"), Path.Combine("stubs", project, "bin"));

	private Process Start(string exe, params string[] args) {
		var info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(arg => "\"" + arg + "\""))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
		info.EnvironmentVariables["HOME"] = root;
		info.EnvironmentVariables.Remove("XDG_DATA_HOME");
		info.EnvironmentVariables["STY_UPDATE_ORIGIN"] = "http://127.0.0.1:" + port + "/";
		var process = Process.Start(info);
		started.Add(process);
		return process;
	}

	private Process Window() => Start(UpdateHost);

	private void Publish(string version, string folder = null) => Assert.True(Start(UpdateSite, "publish", Site, version, folder ?? Release).WaitForExit(30000));

	private (int code, string error) Prepare() {
		var process = Start(UpdateHost, "--prepare");
		var error = process.StandardError.ReadToEnd();
		process.WaitForExit();
		return (process.ExitCode, error);
	}

	// What the cache holds besides the lock file.
	private string[] Cached() => Directory.Exists(Cache) ? Directory.GetFileSystemEntries(Cache).Select(Path.GetFileName).Where(name => name != "update.lock").ToArray() : new string[0];

	// The connector's line in the host's output, "连接器 <version> pid <pid>".
	private string Line(Process host) {
		var line = host.StandardOutput.ReadLineAsync();
		Assert.True(line.Wait(60000), "no connector started");
		connectors.Add(int.Parse(line.Result.Split(' ').Last()));
		return line.Result;
	}

	private static void End(int pid) { try { Process.GetProcessById(pid).Kill(); } catch (SystemException) {} }

	public void Dispose() {
		foreach (var process in started) if (!process.HasExited) process.Kill();
		connectors.ForEach(End);
		Directory.Delete(root, true);
	}

	[Fact]
	public void PrepareInstallsAndNeverFetchesAnEqualVersionAgain() {
		Publish("1.0.0");
		Assert.Equal(0, Prepare().code);
		foreach (var file in new[] { "启动连接器.exe", "app/runtime/node/node.exe", "app/scripts/connector/portable.cjs", "release.json" }) Assert.True(File.Exists(Path.Combine(Cache, "1.0.0", file)), file);
		File.Delete(Path.Combine(Site, "releases", "1.0.0.zip"));
		Assert.Equal(0, Prepare().code);
	}

	[Fact]
	public void PrepareRefusesAChangedNotice() {
		Publish("1.0.0");
		var notice = Path.Combine(Site, "stable.json");
		File.WriteAllText(notice, File.ReadAllText(notice).Replace("\"1.0.0\"", "\"1.0.1\""));
		var result = Prepare();
		Assert.Equal(1, result.code);
		Assert.Contains("版本签名校验失败", result.error);
		Assert.Empty(Cached());
	}

	[Fact]
	public void WindowInstallsAndStartsTheConnector() {
		Publish("1.0.0");
		Assert.StartsWith("连接器 1.0.0 ", Line(Window()));
		Assert.True(File.Exists(Path.Combine(Cache, "1.0.0", "release.json")));
	}

	[Fact]
	public void WindowStartsTheInstalledReleaseWhenTheSiteIsDown() {
		Publish("1.0.0");
		Assert.Equal(0, Prepare().code);
		site.Kill();
		site.WaitForExit();
		Assert.StartsWith("连接器 1.0.0 ", Line(Window()));
	}

	[Fact]
	public void WindowSwitchesToANewerReleaseThenCloses() {
		Publish("1.0.0");
		Assert.Equal(0, Prepare().code);
		var host = Window();
		Assert.StartsWith("连接器 1.0.0 ", Line(host));
		Publish("1.1.0");
		Assert.Equal(0, Prepare().code);
		End(connectors.Last());
		Assert.StartsWith("连接器 1.1.0 ", Line(host));
		End(connectors.Last());
		Assert.True(host.WaitForExit(30000));
	}

	[Fact]
	public void PrepareRefusesAMissingOrOverlongNotice() {
		Assert.Equal(1, Prepare().code);
		Publish("1.0.0");
		var notice = Path.Combine(Site, "stable.json");
		var text = File.ReadAllText(notice);
		File.WriteAllText(notice, text.PadRight(8193));
		var result = Prepare();
		Assert.Equal(1, result.code);
		Assert.Contains("版本清单过长", result.error);
		File.WriteAllText(notice, text.PadRight(8192));
		Assert.Equal(0, Prepare().code);
	}

	[Fact]
	public void PrepareRefusesAPackageThatDiffersFromTheNotice() {
		Publish("1.0.0");
		var archive = Path.Combine(Site, "releases", "1.0.0.zip");
		var bytes = File.ReadAllBytes(archive);
		var changed = (byte[])bytes.Clone();
		changed[bytes.Length / 2] ^= 1;
		foreach (var wrong in new[] { bytes.Concat(new byte[1]).ToArray(), bytes.Take(bytes.Length - 1).ToArray(), changed }) {
			File.WriteAllBytes(archive, wrong);
			Assert.Equal(1, Prepare().code);
			Assert.Empty(Cached());
		}
	}

	[Fact]
	public void PrepareRefusesAPackageWithoutARequiredFile() {
		var folder = Path.Combine(root, "partial");
		Directory.CreateDirectory(Path.Combine(folder, "app", "scripts", "connector"));
		File.Copy(Path.Combine(Release, "启动连接器.exe"), Path.Combine(folder, "启动连接器.exe"));
		File.WriteAllText(Path.Combine(folder, "app", "scripts", "connector", "portable.cjs"), "");
		Publish("1.0.0", folder);
		var result = Prepare();
		Assert.Equal(1, result.code);
		Assert.Contains("安装包缺少 app/runtime/node/node.exe", result.error);
		Assert.Empty(Cached());
	}
}

// Rules that ConnectorFeed applies, called directly.
public sealed class Feed {
	private const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

	private static string Notice(string version, long size, string sha256, string signature) => "{\"version\":\"" + version + "\",\"size\":" + size + ",\"sha256\":\"" + sha256 + "\"" + (signature == null ? "" : ",\"signature\":\"" + signature + "\"") + "}";

	[Theory]
	[InlineData("1.0", 1L, Hash)]
	[InlineData("1.0.0.0", 1L, Hash)]
	[InlineData("01.0.0", 1L, Hash)]
	[InlineData("1.0.0", 0L, Hash)]
	[InlineData("1.0.0", 4294967297L, Hash)]
	[InlineData("1.0.0", 1L, "0123456789ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef")]
	[InlineData("1.0.0", 1L, "123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef")]
	public void VerifyRefusesAMalformedNotice(string version, long size, string sha256) {
		Assert.Equal("更新清单格式错误", Assert.Throws<InvalidDataException>(() => ConnectorFeed.Verify(Notice(version, size, sha256, "AA=="))).Message);
	}

	[Fact]
	public void VerifyChecksTheSignatureOfAWellFormedNotice() {
		Assert.Throws<ArgumentNullException>(() => ConnectorFeed.Verify(Notice("1.0.0", 4294967296L, Hash, null)));
		Assert.Equal("版本签名校验失败", Assert.Throws<InvalidDataException>(() => ConnectorFeed.Verify(Notice("1.0.0", 4294967296L, Hash, "AA=="))).Message);
	}

	[Fact]
	public void LatestInstalledTakesTheHighestCompleteCanonicalVersion() {
		var data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		var cache = Path.Combine(data, "ArtWorkbenchConnector", "releases");
		Action<string, string[]> make = (name, files) => {
			Directory.CreateDirectory(Path.Combine(cache, name));
			foreach (var file in files) File.WriteAllText(Path.Combine(cache, name, file), "");
		};
		make("1.2.0", new[] { "启动连接器.exe", "release.json" });
		make("1.10.0", new[] { "启动连接器.exe", "release.json" });
		make("2.0.0", new[] { "启动连接器.exe" });
		make("3.0.0", new[] { "release.json" });
		make("04.0.0", new[] { "启动连接器.exe", "release.json" });
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
		try { Assert.Equal("1.10.0", new ConnectorFeed().LatestInstalled()); }
		finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); Directory.Delete(data, true); }
	}
}
