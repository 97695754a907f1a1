using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal sealed class ConnectorFeed {
	internal static readonly string Origin = Environment.GetEnvironmentVariable("STY_UPDATE_ORIGIN") ?? "https://updates.example/";
	private const string Launcher = "启动连接器.exe";
	private readonly string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ArtWorkbenchConnector", "releases");

	private static HttpWebResponse Get(string path, int timeout) {
		var request = (HttpWebRequest)WebRequest.Create(Origin + path);
		// With redirects off, any redirect fails the status check below, so requests never leave
		// Origin.
		request.AllowAutoRedirect = false;
		request.Timeout = timeout;
		request.ReadWriteTimeout = timeout;
		request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
		var response = (HttpWebResponse)request.GetResponse();
		if (response.StatusCode == HttpStatusCode.OK) return response;
		response.Dispose();
		throw new IOException("更新站返回异常状态");
	}

	internal static Release Verify(string json) {
		var release = new JavaScriptSerializer { MaxJsonLength = 8192 }.Deserialize<Release>(json);
		Version version;
		if (release == null || !Version.TryParse(release.version, out version) || version.Build < 0 || version.Revision >= 0 || version.ToString() != release.version || release.size <= 0 || release.size > 4294967296L || !Regex.IsMatch(release.sha256 ?? "", "\\A[0-9a-f]{64}\\z")) throw new InvalidDataException("更新清单格式错误");
		// Field order, the newline separators and the trailing newline must match the signed text
		// byte for byte. Example: "STY-CONNECTOR-WIN-X64\n1.2.3\n1048576\n<hash>\n".
		var payload = "STY-CONNECTOR-WIN-X64\n" + version + "\n" + release.size.ToString(CultureInfo.InvariantCulture) + "\n" + release.sha256 + "\n";
		using (var keyStream = new StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("update-public.xml")))
		using (var signer = new RSACryptoServiceProvider(new CspParameters(24))) {
			signer.PersistKeyInCsp = false;
			signer.FromXmlString(keyStream.ReadToEnd());
			// A missing or non-Base64 signature throws from the decode before VerifyData runs.
			if (!signer.VerifyData(Encoding.UTF8.GetBytes(payload), "SHA256", Convert.FromBase64String(release.signature))) throw new InvalidDataException("版本签名校验失败");
		}
		return release;
	}

	internal string LatestInstalled() {
		if (!Directory.Exists(cache)) return null;
		Version latest = null;
		foreach (var directory in Directory.GetDirectories(cache)) {
			Version version;
			// Only folders with a canonical version name that hold both the launcher and
			// release.json count. ".stage-" folders never parse as versions.
			if (Version.TryParse(Path.GetFileName(directory), out version) && version.ToString() == Path.GetFileName(directory) && File.Exists(Path.Combine(directory, Launcher)) && File.Exists(Path.Combine(directory, "release.json")) && (latest == null || version > latest)) latest = version;
		}
		return latest == null ? null : latest.ToString();
	}

	internal string Prepare(Action<string> status) {
		string payload;
		using (var response = Get("stable.json", 8000))
		using (var reader = new StreamReader(response.GetResponseStream())) {
			// One char over the 8192 limit: filling the whole buffer means the notice is too long.
			// A shorter read means the stream ended.
			var chars = new char[8193];
			var length = reader.ReadBlock(chars, 0, chars.Length);
			if (length == chars.Length) throw new InvalidDataException("版本清单过长");
			payload = new string(chars, 0, length);
		}
		var release = Verify(payload);
		Directory.CreateDirectory(cache);
		// The FileShare.None handle serializes installs between processes, such as a --prepare run
		// and the host. A second opener gets an IOException instead of waiting.
		using (var log = File.Open(Path.Combine(cache, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
			var installed = LatestInstalled();
			// Checked again under the lock, so another process's install counts. Older or equal
			// versions are never installed.
			if (installed != null && new Version(installed) >= new Version(release.version)) return installed;
			// Staging inside the cache keeps Directory.Move a same-volume rename.
			var stage = Path.Combine(cache, ".stage-" + Guid.NewGuid().ToString("N"));
			var archive = stage + ".zip";
			try {
				status("正在下载连接器 " + release.version);
				Download(release, archive, status);
				status("正在解压并安装 " + release.version);
				ZipFile.ExtractToDirectory(archive, stage);
				foreach (var required in new[] { Launcher, "app/runtime/node/node.exe", "app/scripts/connector/portable.cjs" }) if (!File.Exists(Path.Combine(stage, required))) throw new InvalidDataException("安装包缺少 " + required);
				File.WriteAllText(Path.Combine(stage, "release.json"), payload);
				// The rename makes the version visible to LatestInstalled all at once. It throws
				// if that folder already exists.
				Directory.Move(stage, Path.Combine(cache, release.version));
				return release.version;
			} finally {
				if (File.Exists(archive)) File.Delete(archive);
				if (Directory.Exists(stage)) Directory.Delete(stage, true);
			}
		}
	}

	private static void Download(Release release, string archive, Action<string> status) {
		using (var response = Get("releases/" + release.version + ".zip", 60000))
		using (var input = response.GetResponseStream())
		using (var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None))
		using (var hasher = SHA256.Create()) {
			var buffer = new byte[128 * 1024];
			long total = 0;
			int read, percent = -1;
			while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
				total += read;
				// Stops an oversized stream early. Size is at most 4 GiB, so 100 * total below
				// cannot overflow.
				if (total > release.size) throw new InvalidDataException("安装包长度错误");
				hasher.TransformBlock(buffer, 0, read, buffer, 0);
				output.Write(buffer, 0, read);
				var next = (int)(100 * total / release.size);
				// Reports only when the percent changes: 101 calls at most.
				if (next != percent) {
					status("正在下载 " + release.version + " · " + next + "%");
					percent = next;
				}
			}
			hasher.TransformFinalBlock(new byte[0], 0, 0);
			// A stream that ends early fails here on length.
			if (total != release.size || BitConverter.ToString(hasher.Hash).Replace("-", "").ToLowerInvariant() != release.sha256) throw new InvalidDataException("安装包 SHA-256 校验失败");
		}
	}

	internal Process Start(string version) {
		var directory = Path.Combine(cache, version);
		return Process.Start(new ProcessStartInfo(Path.Combine(directory, Launcher)) { WorkingDirectory = directory, UseShellExecute = false });
	}

	internal sealed class Release { public string version { get; set; } public long size { get; set; } public string sha256 { get; set; } public string signature { get; set; } }
}
