// Stand-in for the connector's update site, which can't be reached here. `publish` zips a release
// folder, signs its notice with the key whose public half UpdateHost embeds, and makes it the
// site's stable.json; `serve` serves the site's files over HTTP on 127.0.0.1.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal static class UpdateSite {
	private static int Main(string[] args) {
		if (args.Length == 4 && args[0] == "publish") Publish(args[1], args[2], args[3]);
		else if (args.Length == 3 && args[0] == "serve") Serve(args[1], args[2]);
		else {
			Console.Error.WriteLine("UpdateSite publish <site> <version> <folder> | serve <site> <port>");
			return 2;
		}
		return 0;
	}

	private static void Publish(string site, string version, string folder) {
		var archive = Path.Combine(site, "releases", version + ".zip");
		Directory.CreateDirectory(Path.GetDirectoryName(archive));
		File.Delete(archive);
		ZipFile.CreateFromDirectory(folder, archive);
		var size = new FileInfo(archive).Length;
		string sha256, signature;
		using (var stream = File.OpenRead(archive))
		using (var hasher = SHA256.Create()) sha256 = BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
		// The text that ConnectorFeed.Verify rebuilds from the notice, byte for byte.
		var payload = "STY-CONNECTOR-WIN-X64\n" + version + "\n" + size + "\n" + sha256 + "\n";
		using (var key = new StreamReader(typeof(UpdateSite).Assembly.GetManifestResourceStream("update-private.xml")))
		using (var signer = new RSACryptoServiceProvider()) {
			signer.PersistKeyInCsp = false;
			signer.FromXmlString(key.ReadToEnd());
			signature = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(payload), "SHA256"));
		}
		File.WriteAllText(Path.Combine(site, "stable.json"), new JavaScriptSerializer().Serialize(new { version, size, sha256, signature }));
	}

	private static void Serve(string site, string port) {
		var listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		listener.Start();
		while (true) {
			var context = listener.GetContext();
			var file = Path.Combine(site, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
			// A client that stops reading, as UpdateHost does on an oversized package, fails only
			// its own response.
			try {
				using (var response = context.Response) {
					if (!File.Exists(file)) { response.StatusCode = 404; continue; }
					var bytes = File.ReadAllBytes(file);
					response.ContentLength64 = bytes.Length;
					response.OutputStream.Write(bytes, 0, bytes.Length);
				}
			} catch (Exception exception) { Console.Error.WriteLine(exception.Message); }
		}
	}
}
