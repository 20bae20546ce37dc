/*
 * Holds two fixed lists of embedded cues, one for ringing and one for notices, and turns an
 * alert's style, chosen sound id and source into a file to play. ForAlert prefers the source's own
 * recording, found through the configuration's Own map, and otherwise uses the chosen cue, which
 * File extracts from the assembly resources when it is needed. Playback goes through MediaPlayer
 * instances kept in one shared list, all at one shared volume. When a MediaPlayer fails, a single
 * SoundPlayer plays the same file with its samples scaled to that volume. Once keeps at most one
 * preview, and stopping the player a SoundPlayer stands in for also stops it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Windows.Media;

namespace SirenDesktop
{
	/// <summary>
	/// The sounds Siren can play, one list for each kind of interruption: cues
	/// for requests that go on ringing, and cues for notices that only say
	/// something changed. They ship embedded as WAV files and are extracted
	/// beside the configuration before they are played.
	/// </summary>
	public static class Sounds
	{
		/// <summary>
		/// One cue: Id names both the embedded resource and the extracted file, as Id plus ".wav",
		/// and Name picks the Persian or English label by the current language.
		/// </summary>
		public sealed class Sound
		{
			public string Id;
			public string Fa;
			public string En;
			public string Name => Say.Language == "fa" ? Fa : En;
		}

		/// <summary>
		/// Cues for interruptions that can go on ringing: a call, a need, an alarm.
		/// </summary>
		public static readonly Sound[] Ring =
		{
			new Sound { Id = "ring_order", Fa = "سفارش", En = "Order" },
			new Sound { Id = "ring_wave", Fa = "موج", En = "Wave" },
			new Sound { Id = "ring_dingdong", Fa = "دینگ‌دانگ", En = "Ding-dong" },
			new Sound { Id = "ring_kalimba", Fa = "کالیمبا", En = "Kalimba" },
			new Sound { Id = "ring_chime", Fa = "زنگوله", En = "Chime" },
			new Sound { Id = "ring_alert", Fa = "هشدار", En = "Alert" },
			new Sound { Id = "ring_steps", Fa = "پله", En = "Steps" },
			new Sound { Id = "ring_pulse", Fa = "تپش", En = "Pulse" },
			new Sound { Id = "ring_atria", Fa = "آتریا", En = "Atria" },
			new Sound { Id = "ring_callisto", Fa = "کالیستو", En = "Callisto" },
			new Sound { Id = "ring_pyxis", Fa = "پیکسیس", En = "Pyxis" },
			new Sound { Id = "ring_sedna", Fa = "سدنا", En = "Sedna" },
			new Sound { Id = "ring_triton", Fa = "تریتون", En = "Triton" },
			new Sound { Id = "ring_argon", Fa = "آرگون", En = "Argon" },
			new Sound { Id = "ring_helium", Fa = "هلیوم", En = "Helium" },
			new Sound { Id = "ring_carbon", Fa = "کربن", En = "Carbon" },
			new Sound { Id = "ring_krypton", Fa = "کریپتون", En = "Krypton" },
			new Sound { Id = "ring_neon", Fa = "نئون", En = "Neon" },
			new Sound { Id = "ring_osmium", Fa = "اسمیم", En = "Osmium" },
			new Sound { Id = "ring_oxygen", Fa = "اکسیژن", En = "Oxygen" },
			new Sound { Id = "ring_platinum", Fa = "پلاتین", En = "Platinum" },
		};

		/// <summary>
		/// The sounds that only say something changed.
		/// </summary>
		public static readonly Sound[] Notify =
		{
			new Sound { Id = "notify_soft", Fa = "نرم", En = "Soft" },
			new Sound { Id = "notify_marimba", Fa = "ماریمبا", En = "Marimba" },
			new Sound { Id = "notify_wave", Fa = "موج کوتاه", En = "Short wave" },
			new Sound { Id = "notify_bright", Fa = "روشن", En = "Bright" },
			new Sound { Id = "notify_live", Fa = "لایو", En = "Live" },
			new Sound { Id = "notify_jump", Fa = "جهش", En = "Jump" },
			new Sound { Id = "notify_tethys", Fa = "تتیس", En = "Tethys" },
			new Sound { Id = "notify_ariel", Fa = "آریل", En = "Ariel" },
			new Sound { Id = "notify_salacia", Fa = "سالاسیا", En = "Salacia" },
			new Sound { Id = "notify_ceres", Fa = "سرس", En = "Ceres" },
			new Sound { Id = "notify_europa", Fa = "اروپا", En = "Europa" },
		};

		/// <summary>The sounds a person may choose from for this kind of
		/// interruption: notices have their own, everything else rings.</summary>
		public static Sound[] List(string style) => style == "notify" ? Notify : Ring;

		/// <summary>How many of their own recordings a person is offered for this
		/// kind of interruption.</summary>
		public static int OwnCount(string style) => style == "notify" ? 6 : 8;

		/// <summary>What the choice is stored under. A person chooses for a kind of
		/// interruption, not for an area of the code that asks it, so every style
		/// but a notice is stored as "ring".</summary>
		public static string Family(string style) => style == "notify" ? "notify" : "ring";

		/// <summary>
		/// Alarms start on the alert cue, notices on the soft one, and every other style on the
		/// first ringing cue; each id named here is in the list List returns for the same style,
		/// which Pick relies on when it falls back.
		/// </summary>
		public static string Default(string style) => style == "alarm" ? "ring_alert" : style == "notify" ? "notify_soft" : "ring_order";

		/// <summary>
		/// An id not in the style's list, including null or an id from the other list, falls back
		/// to the style's default: Pick("notify", "ring_wave") gives Soft, because Notify holds no
		/// ring_wave.
		/// </summary>
		public static Sound Pick(string style, string id) => List(style).FirstOrDefault(s => s.Id == id)
			?? List(style).First(s => s.Id == Default(style));

		/// <summary>
		/// Extracted cues and kept recordings share this one folder under the configuration's home.
		/// </summary>
		static string Folder => System.IO.Path.Combine(Config.Home, "sounds");

		/// <summary>The embedded cue, extracted next to the configuration, because
		/// a sound player takes a file.</summary>
		public static string File(Sound sound)
		{
			string path = System.IO.Path.Combine(Folder, sound.Id + ".wav");
			using var stream = typeof(Sounds).Assembly.GetManifestResourceStream(sound.Id + ".wav");
			// An extracted file is reused only while its length equals the embedded resource's, so
			// a truncated or different file is written again below.
			if (System.IO.File.Exists(path) && new FileInfo(path).Length == stream.Length) return path;
			// CreateDirectory does nothing when the folder already exists, so calling it on every
			// extraction is harmless.
			Directory.CreateDirectory(Folder);
			// File.Create truncates an existing file, so the resource replaces it whole.
			using (var output = System.IO.File.Create(path)) stream.CopyTo(output);
			return path;
		}

		/// <summary>The configuration's key for one of a source's own recordings,
		/// which are one per source and kind of interruption.</summary>
		public static string OwnKey(long source, string style) => source + "." + Family(style);

		/// <summary>The recording a person chose for this source, if it is still
		/// there. The configuration remembers the path, and the file can have gone.</summary>
		public static string Own(Config config, long source, string style)
		{
			// A source id of zero or below never has its own recording, and a remembered path
			// whose file was deleted also gives null, so the caller falls back to a cue.
			if (source <= 0 || !config.Own.TryGetValue(OwnKey(source, style), out string path) || !System.IO.File.Exists(path))
				return null;
			return path;
		}

		/// <summary>Copied next to the configuration, because the chosen file may be
		/// a download, and a choice the person later deletes must not leave them an
		/// alarm pointing at nothing.</summary>
		public static string Keep(string chosen)
		{
			Directory.CreateDirectory(Folder);
			// The tick count keeps two kept copies of files with the same name apart, and the
			// "own-" prefix followed by that count is what Shown strips off again.
			string kept = System.IO.Path.Combine(Folder, "own-" + DateTime.Now.Ticks + "-" + System.IO.Path.GetFileName(chosen));
			System.IO.File.Copy(chosen, kept);
			return kept;
		}

		/// <summary>What a file path holds where a sound's name belongs.</summary>
		public static string Shown(string path)
		{
			string name = System.IO.Path.GetFileNameWithoutExtension(path);
			// Splitting into at most three parts keeps dashes inside the person's own file name:
			// "own-123-my-song" gives "my-song", while a name without the prefix is shown
			// unchanged.
			var parts = name.Split(new[] { '-' }, 3);
			return name.StartsWith("own-") && parts.Length == 3 ? parts[2] : name;
		}

		/// <summary>What this alert sounds like: the source's own recording if
		/// there is one, otherwise the cue chosen for its kind.</summary>
		public static string ForAlert(Config config, Alert alert) =>
			Own(config, alert.SourceId, alert.Style) ?? File(Pick(alert.Style, alert.Sound));

		/// <summary>
		/// The shared gain, from 0 to 1, for every player and for the fallback's scaling; it starts
		/// at 40 percent.
		/// </summary>
		static double volume = 0.40;

		public static void SetVolume(int value)
		{
			// Clamped to 0–100 before dividing, so 250 becomes 1.0 and -5 becomes 0. MediaPlayers
			// change in place, but the fallback is restarted from its file, because its samples
			// were scaled when it started.
			volume = Math.Max(0, Math.Min(100, value)) / 100.0;
			foreach (var player in playing) player.Volume = volume;
			if (fallback != null) StartFallback(fallbackFile, fallbackLoops);
		}

		// MediaPlayer is what plays; SoundPlayer takes over when it cannot.
		static MediaPlayer once;
		static SoundPlayer fallback;
		static MediaPlayer fallbackFor;
		/// <summary>
		/// The fallback's file and whether it loops are kept so that a volume change can rebuild
		/// it.
		/// </summary>
		static string fallbackFile;
		static bool fallbackLoops;
		/// <summary>
		/// Every MediaPlayer still sounding, looping alerts and the preview alike; Stop removes
		/// them.
		/// </summary>
		static readonly List<MediaPlayer> playing = new List<MediaPlayer>();

		static MediaPlayer Start(string path, bool loop)
		{
			var player = new MediaPlayer { Volume = volume };
			// A looping player rewinds and plays again when it reaches the end, while a one-shot
			// player stops itself, which also removes it from the list.
			player.MediaEnded += (_, __) => { if (loop) { player.Position = TimeSpan.Zero; player.Play(); } else Stop(player); };
			player.MediaFailed += (_, failure) =>
			{
				// Say what failed, then play the same file the other way.
				Config.Log("sound failed, using SoundPlayer: " + failure.ErrorException?.GetType().Name);
				// The failed player stays listed until it is stopped, and the fallback that
				// replaces whatever fallback was already playing stops with it.
				StartFallback(path, loop);
				fallbackFor = player;
			};
			// MediaPlayer opens media asynchronously, so a failure arrives later through
			// MediaFailed, after the player is already in the list.
			player.Open(new Uri(path));
			player.Play();
			playing.Add(player);
			return player;
		}

		/// <summary>Looping until it is stopped: for an alert that must go on
		/// until someone acknowledges it.</summary>
		public static MediaPlayer Loop(string path) => Start(path, true);

		/// <summary>A preview that ends by itself, and that the next one replaces.</summary>
		public static void Once(string path)
		{
			// The previous preview is stopped first, so only one preview plays at a time.
			if (once != null) Stop(once);
			once = Start(path, false);
		}

		public static void StopPreview()
		{
			if (once != null) Stop(once);
		}

		public static void Stop(MediaPlayer player)
		{
			if (player == null) return;
			player.Stop();
			// Close releases the media, and the player is then forgotten.
			player.Close();
			playing.Remove(player);
			// Clearing once means a later Once or StopPreview does not stop a player that has
			// already ended.
			if (ReferenceEquals(once, player)) once = null;
			// The fallback stands in for one failed player, so stopping that one silences it.
			if (ReferenceEquals(fallbackFor, player)) { fallbackFor = null; StopFallback(); }
		}

		// SoundPlayer has no volume of its own, so a WAV has its PCM samples scaled
		// before it reaches the player. Anything that is not a WAV is replaced by
		// the first ringing cue, because it cannot be rescaled without decoding it.
		static void StartFallback(string path, bool loop)
		{
			// Only one fallback plays at a time.
			StopFallback();
			if (!path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
				path = File(Ring[0]);
			// The path that is actually played is stored, so a later SetVolume restarts the
			// substitute cue rather than the file that could not be scaled.
			fallbackFile = path;
			fallbackLoops = loop;
			try
			{
				// The file is read whole and scaled in memory, so the file on disk keeps its
				// original level.
				byte[] wave = System.IO.File.ReadAllBytes(path);
				Scale(wave, volume);
				fallback = new SoundPlayer(new MemoryStream(wave));
				if (loop) fallback.PlayLooping(); else fallback.Play();
			}
			// Sound is a convenience, not something the desktop cannot do without.
			catch (Exception failure) when (failure is System.IO.IOException || failure is InvalidOperationException || failure is UnauthorizedAccessException)
			{
				// Leaving fallback null means a later SetVolume does not try to restart it.
				Config.Log("SoundPlayer failed: " + failure.GetType().Name);
				fallback = null;
			}
		}

		static void StopFallback()
		{
			fallback?.Stop();
			fallback?.Dispose();
			fallback = null;
		}

		/// <summary>Scales the PCM samples of a RIFF/WAVE in place. Only 16-bit PCM
		/// is scaled: anything else is played as it was recorded.</summary>
		static void Scale(byte[] wave, double gain)
		{
			// Anything shorter than the RIFF header, or not starting with "RIFF", is left as it
			// is.
			if (wave.Length < 12 || Encoding.ASCII.GetString(wave, 0, 4) != "RIFF") return;
			bool pcm16 = false;
			// Chunks start after the 12-byte RIFF header, each with four bytes of id, four bytes
			// of little-endian size, and then the body.
			int offset = 12;
			while (offset + 8 <= wave.Length)
			{
				string id = Encoding.ASCII.GetString(wave, offset, 4);
				long size = BitConverter.ToUInt32(wave, offset + 4);
				// In the fmt chunk, the two bytes after the header are the format tag (1 for PCM),
				// and bytes 22–23 are the bits per sample, so pcm16 needs both conditions.
				if (id == "fmt " && offset + 8 + 16 <= wave.Length)
					pcm16 = BitConverter.ToInt16(wave, offset + 8) == 1 && BitConverter.ToInt16(wave, offset + 22) == 16;
				else if (id == "data" && pcm16)
				{
					int start = offset + 8;
					// The end is kept inside the array, so a size larger than the file cannot read
					// past it; a data chunk met before fmt, or in another format, is skipped
					// because pcm16 is still false.
					int end = (int)Math.Min(start + size, wave.Length - 1);
					for (int i = start; i + 1 <= end; i += 2)
					{
						// A gain of at most 1 keeps the product within a short: at 0.40, a sample
						// of 1000 becomes 400.
						short sample = (short)(BitConverter.ToInt16(wave, i) * gain);
						// Written back little-endian, low byte first.
						wave[i] = (byte)sample;
						wave[i + 1] = (byte)(sample >> 8);
					}
					// Only the first data chunk is scaled.
					return;
				}
				// A chunk of odd size is followed by one pad byte, so a size of 7 advances 8 + 7 +
				// 1 = 16 bytes to the next chunk; a size reaching past the file ends the walk.
				if (offset + 8 + size + (size & 1) > wave.Length) return;
				offset += 8 + (int)size + (int)(size & 1);
			}
		}
	}
}
