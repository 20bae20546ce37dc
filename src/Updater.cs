/*
 * Decides whether a newer installer exists and fetches it. Check downloads a JSON manifest from
 * the hub. Read refuses the manifest unless it came over https, carries a version, file, sha256,
 * size and a signature that verifies over Canonical's text, and points at the same scheme and
 * host. Parse then keeps it only when its version is above Current. Download clears earlier
 * download folders, saves the installer into a fresh temporary folder while hashing it, and
 * deletes that folder on a mismatch. Launch runs the result with an --updated argument.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SirenDesktop
{
	/// <summary>A version that could be downloaded, and the proof that it should be.</summary>
	public sealed class Release
	{
		/// <summary>
		/// Filled only by Read after the signature has verified: the version, digest and size come
		/// from signed text, and Url is resolved from the signed file name.
		/// </summary>
		public Version Version;
		public string Url = "";
		public string Sha256 = "";
		public long Size;
	}

	/// <summary>
	/// Keeping the desktop current, without anybody searching for it. The hub
	/// publishes one JSON document describing the newest installer, and each
	/// copy installs what it is pointed at.
	///
	/// Two things make this safe to leave running: the manifest is signed with
	/// an ECDSA key and checked against the public half before it is acted on,
	/// and the downloaded installer must match the digest and size it names.
	/// </summary>
	public static class Updater
	{
		/// <summary>
		/// Appended to the hub address after its trailing slashes are trimmed, so an address with
		/// or without a final slash gives the same manifest address.
		/// </summary>
		public const string Manifest = "/download/desktop.json";

		/// <summary>The public half of the key the manifest is signed with: the
		/// X and Y coordinates of a P-256 point, 32 bytes each.</summary>
		public const string PublicKey = "mXrwTC1hKyjVByrUqWppyYLxZkpjKiVfE3N5yoVLo5P1F2gzvduxI6ZtoxxhCdpQaoOimMYgw7J3gkRWwH136Q==";

		/// <summary>The version this copy was built under, without its revision,
		/// and with an unset build read as zero.</summary>
		public static Version Current
		{
			get
			{
				var version = typeof(Updater).Assembly.GetName().Version;
				return new Version(version.Major, version.Minor, Math.Max(0, version.Build));
			}
		}

		public static Release Check(string hubUrl)
		{
			var manifest = new Uri(hubUrl.TrimEnd('/') + Manifest);
			string text;
			// The whole reply is read as text, with the 20-second limit applying to the connection
			// and to reading.
			using (var response = Request(manifest, 20000).GetResponse())
			using (var reader = new StreamReader(response.GetResponseStream())) text = reader.ReadToEnd();
			return Parse(text, manifest, Current);
		}

		/// <summary>Fields joined one per line, each line ended by a newline: this
		/// is exactly what the publisher signs, byte for byte. Changing either side
		/// changes the other, or nothing verifies any more.</summary>
		public static string Canonical(string version, string file, string sha256, long size) =>
			"siren-desktop-update/1\nversion=" + version + "\nfile=" + file + "\nsha256=" + sha256 +
			"\nsize=" + size.ToString(CultureInfo.InvariantCulture) + "\n";

		/// <summary>Whether the signature was made over exactly these bytes by the
		/// key whose public half is <see cref="PublicKey"/>.</summary>
		public static bool Verify(string canonical, string signature)
		{
			try
			{
				var key = Convert.FromBase64String(PublicKey);
				var signed = Convert.FromBase64String(signature);
				// The key and the signature must each be 64 bytes: X then Y of the point, and r
				// then s of the signature, 32 bytes each.
				if (key.Length != 32 + 32 || signed.Length != 32 + 32) return false;
				var x = new byte[32];
				var y = new byte[32];
				Buffer.BlockCopy(key, 0, x, 0, 32);
				Buffer.BlockCopy(key, 32, y, 0, 32);
				using (var ecdsa = ECDsa.Create(new ECParameters
				{
					Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = x, Y = y }
				}))
				{
					// The UTF-8 bytes of the canonical text are hashed with SHA-256 and checked
					// against the signature.
					return ecdsa.VerifyData(Encoding.UTF8.GetBytes(canonical), signed, HashAlgorithmName.SHA256);
				}
			}
			catch (Exception failure) when (failure is FormatException || failure is CryptographicException)
			{
				// Bad base64, or a key the platform rejects, counts as not verified rather than as
				// an error.
				return false;
			}
		}

		/// <summary>The decision, separated so that it can be tested without a
		/// network; what comes out of it is a newer release whose manifest has
		/// been checked, or nothing.</summary>
		public static Release Parse(string text, Uri manifest, Version current)
		{
			string problem;
			var release = Read(text, manifest, out problem);
			// A refused manifest is logged and treated as no update, and an equal or older version
			// also gives null: with current 1.4.0, a manifest for 1.4.0 installs nothing.
			if (release == null) { Config.Log("update refused: " + problem); return null; }
			return release.Version > current ? release : null;
		}

		/// <summary>What a manifest has to provide before the installer under it
		/// is believed: a version, a file on the same host, its digest and size,
		/// and a valid signature over all of them.</summary>
		public static Release Read(string text, Uri manifest, out string problem)
		{
			problem = null;
			// The manifest's own address must be https; the installer's address is then held to
			// the same scheme below.
			if (manifest.Scheme != Uri.UriSchemeHttps) { problem = "manifest is not https"; return null; }
			Dictionary<string, object> reply;
			try { reply = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text); }
			catch (Exception failure) when (failure is ArgumentException || failure is InvalidOperationException) { reply = null; }
			// Text that fails to parse, or parses to null, is reported as not JSON.
			if (reply == null) { problem = "manifest is not JSON"; return null; }
			// A missing or non-string field reads as empty, so a numeric version fails the check
			// below.
			string Field(string name) => reply.TryGetValue(name, out object value) ? value as string ?? "" : "";
			var versionText = Field("version");
			var file = Field("file");
			// The digest is lowercased here, and the signature is checked over this lowercased
			// form, so the publisher must sign lowercase hex; Download compares against it in
			// lowercase too.
			var sha256 = Field("sha256").ToLowerInvariant();
			var size = 0L;
			// The size may arrive as a number or as a numeric string; anything that cannot be
			// converted leaves it at 0, which the check below refuses.
			try { size = reply.TryGetValue("size", out object value) && value != null ? Convert.ToInt64(value, CultureInfo.InvariantCulture) : 0; }
			catch (Exception failure) when (failure is FormatException || failure is InvalidCastException || failure is OverflowException) { }
			// A leading v is stripped only for parsing: the signature is checked over versionText
			// as written, so "v1.5.0" must have been signed with its v.
			if (!Version.TryParse(versionText.TrimStart('v', 'V'), out Version version) ||
				file.Length == 0 || sha256.Length != 64 || size <= 0)
			{ problem = "manifest is missing version, file, sha256 or size"; return null; }
			var signature = Field("sig");
			if (signature.Length == 0) { problem = "manifest is not signed"; return null; }
			// The signature covers the digest, so checking the download against the
			// digest later is checking it against the key.
			if (!Verify(Canonical(versionText, file, sha256, size), signature)) { problem = "manifest signature is wrong"; return null; }
			// The file name is resolved against the manifest's address, so a relative
			// "SirenSetup.exe" becomes /download/SirenSetup.exe on the same host, and an absolute
			// address elsewhere is refused below.
			var url = new Uri(manifest, file);
			if (url.Host != manifest.Host || url.Scheme != manifest.Scheme)
			{ problem = "manifest points at another host"; return null; }
			return new Release { Version = version, Url = url.AbsoluteUri, Sha256 = sha256, Size = size };
		}

		static HttpWebRequest Request(Uri url, int timeout)
		{
			var request = (HttpWebRequest)WebRequest.Create(url);
			// The user agent carries this copy's version.
			request.UserAgent = "SirenDesktop/" + Current;
			request.Timeout = timeout;
			request.ReadWriteTimeout = timeout;
			return request;
		}

		/// <summary>The installer, checked against the digest and size the
		/// manifest vouches for before anything runs it.</summary>
		public static string Download(Release release)
		{
			Tidy();
			// Each download gets its own randomly named folder, created after the earlier folders
			// have been removed.
			var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Siren-update-" + Guid.NewGuid().ToString("N").Substring(0, 8));
			Directory.CreateDirectory(folder);
			var path = System.IO.Path.Combine(folder, "SirenSetup.exe");
			using (var response = Request(new Uri(release.Url), 60000).GetResponse())
			using (var stream = response.GetResponseStream())
			using (var output = System.IO.File.Create(path))
			using (var digest = SHA256.Create())
			{
				var buffer = new byte[81920];
				int read;
				while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					output.Write(buffer, 0, read);
					// The file is hashed in the same pass that writes it, so it never has to be
					// read back.
					digest.TransformBlock(buffer, 0, read, null, 0);
				}
				// The final empty block completes the hash so that Hash can be read; its hex is
				// lowercased to compare with Read's normalised digest.
				digest.TransformFinalBlock(buffer, 0, 0);
				// A file that does not match is deleted rather than left to be run.
				if (BitConverter.ToString(digest.Hash).Replace("-", "").ToLowerInvariant() != release.Sha256 ||
					(release.Size > 0 && output.Length != release.Size))
				{ output.Close(); Directory.Delete(folder, true); throw new InvalidDataException("download does not match the manifest's sha256 or size"); }
			}
			return path;
		}

		/// <summary>The previous download folders: a download that was never run
		/// leaves one behind, which over time fills the %TEMP% folder.</summary>
		public static void Tidy()
		{
			foreach (var folder in Directory.GetDirectories(System.IO.Path.GetTempPath(), "Siren-update-*"))
			{
				// Folders that are locked or in use are left for a later attempt.
				try { Directory.Delete(folder, true); }
				catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException) { }
			}
		}

		/// <summary>Runs the installer rather than replacing this copy's files,
		/// because only the installer knows where it is installed.</summary>
		public static void Launch(string exe)
		{
			Config.Log($"update: {Current} -> {exe}");
			// The installer is started directly rather than through the shell, with its own folder
			// as the working directory, and the call returns without waiting for it.
			Process.Start(new ProcessStartInfo(exe, "--updated")
			{
				UseShellExecute = false,
				WorkingDirectory = System.IO.Path.GetDirectoryName(exe)
			});
		}
	}
}
