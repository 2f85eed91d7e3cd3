/*
 * Controls one zone's playback: editing the queue, choosing the next track under shuffle and
 * repeat, and starting tracks, playlists, radio, system sound or inputs, plus pause, stop, skip
 * and seek. Each start takes _ctl, ends the previous worker with StopThread, updates state under
 * _gate, then launches a background thread that gets its own CancellationTokenSource stored in
 * _stopCts. The lock order is _ctl outside and _gate inside. _paused with _pausedPos,
 * _pausedStation and _pausedSystem record what was interrupted, so Toggle can resume the right
 * source. Inside a running track loop, jumps set _jump and cancel _trackCts instead of
 * reconnecting.
 */
using MultiRoomPlayer.AirPlay;

namespace MultiRoomPlayer.Server;

internal sealed partial class Engine
{
	public sealed partial class Zone
	{
		/// <summary>Stellt vorne ein - ohne die laufende Wiedergabe neu zu starten.</summary>
		public void QueuePlayNext(IEnumerable<int> ids)
		{
			lock (_gate)
			{
				// Unknown ids are dropped and duplicates merged, then removed from the queue so
				// they move instead of appearing twice. Example: queue [1,2,3,4], current 2, ids
				// [4,9] gives clean [4], queue [1,2,3], after 2, result [1,2,4,3].
				var clean = ids.Where(_byId.ContainsKey).Distinct().ToList();
				_queue.RemoveAll(clean.Contains);
				var cur = _current ?? _paused;
				// With nothing current, or a current track no longer queued (IndexOf -1), after is
				// 0 and the ids go to the front.
				var after = cur is null ? 0 : _queue.IndexOf(cur.Id) + 1;
				_queue.InsertRange(Math.Clamp(after, 0, _queue.Count), clean);
			}
			Save();
		}

		/// <summary>Hängt die gesamte Bibliothek hinten an.</summary>
		public void QueueAddAll()
		{
			lock (_gate)
			{
				// Only visible tracks are added, in library order, skipping any already queued.
				foreach (var t in _all.Where(Visible))
					if (!_queue.Contains(t.Id)) _queue.Add(t.Id);
			}
			Save();
		}

		public void SetShuffle(bool on) { lock (_gate) _shuffle = on; Save(); }
		public void SetRepeat(bool on) { lock (_gate) _repeat = on; Save(); }

		/// <summary>Nachbar in der Wiedergabeliste. Zufallsmodus: irgendein anderer,
		/// Wiederholung: zurück zum Anfang, sonst am Ende: keiner.</summary>
		private TrackInfo? Neighbor(TrackInfo? from, int delta)
		{
			lock (_gate)
			{
				if (_queue.Count == 0) return null;
				// A null or unqueued start gives -1, so a forward step lands on index 0.
				var i = from is null ? -1 : _queue.IndexOf(from.Id);
				int next;
				// Shuffle applies only forward and needs two entries; with one entry the loop
				// could never find an index other than i.
				if (delta > 0 && _shuffle && _queue.Count > 1)
				{
					do { next = Random.Shared.Next(_queue.Count); } while (next == i);
				}
				else next = Math.Max(0, i + delta);
				if (next >= _queue.Count)
				{
					// Forward overrun wraps only with repeat. Example: 3 entries, i 2, delta 1
					// gives 3, then 0 or null.
					if (_repeat) next = 0; else return null;
				}
				return next < _queue.Count ? _byId.GetValueOrDefault(_queue[next]) : null;
			}
		}

		/// <summary>Wiedergabeliste starten. Mischen wird bei jedem Start frisch gewürfelt.</summary>
		public bool PlayPlaylist(string id, string mode = "replace", bool shuffle = false)
		{
			List<int> ids;
			lock (_gate)
			{
				var pl = FindList(id);
				if (pl is null) return false;
				// The ids are copied under the lock; the queue calls below run outside it.
				ids = IdsOf(pl).Distinct().ToList();
			}
			if (ids.Count == 0) return false;
			// Random sort keys shuffle only this start's order; the zone's own shuffle flag is
			// untouched.
			if (shuffle) ids = ids.OrderBy(_ => Random.Shared.Next()).ToList();

			// "next" and "append" only edit the queue and do not start playback; any other mode
			// replaces the queue and plays its first entry.
			switch (mode)
			{
				case "next": QueuePlayNext(ids); break;
				case "append": QueueAdd(ids); break;
				default:
					SetQueue(ids);
					Play(ids[0]);
					break;
			}
			return true;
		}

		/// <summary>Radiosender an allen gewählten Lautsprechern.</summary>
		public void PlayRadio(RadioStation station)
		{
			if (_lic.State == LicenseState.TrialExpired)
			{
				lock (_gate)
					_status = $"Testzeit abgelaufen - bitte Lizenz eingeben";
				return;
			}
			if (string.IsNullOrWhiteSpace(station.Url)) return;
			// The station is remembered even when no speaker is selected.
			_radio.Remember(station);
			lock (_ctl)
			{
				StopThread();
				List<(string Ip, double Volume)> devices;
				CancellationTokenSource stop;
				lock (_gate)
				{
					_paused = null;
					_cover = null;
					_input = _system = _pausedSystem = false;
					devices = Selected();
					if (devices.Count == 0)
					{
						_status = "Kein Lautsprecher ausgewählt";
						_station = null;
						// With no speakers the station is parked as paused, so Toggle can start it
						// later.
						_pausedStation = station;
						return;
					}
					_pausedStation = null;
					_station = station;
					_status = devices.Count == 1 ? "Verbinde …" : $"Verbinde mit {devices.Count} Lautsprechern …";
				}
				// stop is captured locally, so the thread keeps its own token even after a later
				// start replaces _stopCts.
				stop = _stopCts = new CancellationTokenSource();
				_thread = new Thread(() => RadioLoop(devices, station, stop.Token))
				{ IsBackground = true, Name = "Radio" };
				_thread.Start();
			}
			// Reached only when a thread was started; the no-speaker path returns earlier.
			_radio.Click(station.Uuid);
		}

		private void RadioLoop(List<(string Ip, double Volume)> devices, RadioStation station,
			CancellationToken stop)
		{
			try
			{
				using var src = new RadioSource(station.Url);
				_radioSrc = src;
				using var session = RaopGroup.Connect(devices, Log, AirPlayLatency.NormalSamples);
				_session = session;
				// Failed entries are shown only up to their first colon.
				var down = session.Failed.Count == 0 ? ""
					: " · nicht erreichbar: " + string.Join(", ", session.Failed.Select(f => f.Split(':')[0]));
				foreach (var f in session.Failed) Log($"nicht erreichbar: {f}");
				lock (_gate) { _status = $"Radio{down}"; _radioStart = DateTime.UtcNow; }
				// Once the source reports an error the reader hands back 0 bytes.
				session.Stream(buf => src.State == "error" ? 0 : src.Read(buf), stop);
				if (!stop.IsCancellationRequested && src.State == "error")
					lock (_gate) _status = $"{station.Name}: {src.Error}";
			}
			catch (Exception e)
			{
				if (!stop.IsCancellationRequested) lock (_gate) _status = $"Fehler: {e.Message}";
			}
			finally
			{
				_session = null;
				// Only a natural end or error parks the station for Toggle; after cancellation,
				// whoever cancelled has already set the state.
				if (!stop.IsCancellationRequested)
				{
					_pausedStation = _station;
					_station = null;
				}
			}
		}

		/// <summary>Den Systemklang - oder den eines einzelnen Programms - auf den Lautsprechern.</summary>
		public void PlaySystem() => PlaySystem(_systemApp ?? "");
		public void PlaySystem(string app)
		{
			var capture = SystemSoundFactory;
			if (capture is null) return;
			// A blank app, or no AppAudio, means full system capture; otherwise the name is
			// trimmed and reduced to its file name without extension, e.g. "player.exe" becomes
			// "player".
			app = string.IsNullOrWhiteSpace(app) || AppAudio is null
				? null : Path.GetFileNameWithoutExtension(app.Trim());
			// Mit Programm nur dessen Ton erfassen, der Rest bleibt aus.
			Func<IPcmSource> factory = app is null
				? capture : () => AppAudio.Open(app);
			if (_lic.State == LicenseState.TrialExpired)
			{
				lock (_gate)
					_status = $"Testzeit abgelaufen - bitte Lizenz eingeben";
				return;
			}
			lock (_ctl)
			{
				StopThread();
				List<(string Ip, double Volume)> devices;
				CancellationTokenSource stop;
				lock (_gate)
				{
					_paused = null;
					_station = _pausedStation = null;
					_cover = null;
					devices = Selected();
					_input = false;
					_systemApp = app;
					// The display name comes from the matching audio app, falling back to the exe
					// name.
					_systemAppName = app is null ? null
						: ListAudioApps().FirstOrDefault(a => a.Exe.Equals(app,
						  StringComparison.OrdinalIgnoreCase))?.Name ?? app;
					_systemTitle = null;
					if (devices.Count == 0)
					{
						_status = "Kein Lautsprecher ausgewählt";
						// pausiert: Lautsprecher-Hinweis bleibt, ▶ kann nachziehen
						_system = false; _pausedSystem = true;
						return;
					}
					_system = true;
					_pausedSystem = false;
					_status = devices.Count == 1 ? "Verbinde …" : $"Verbinde mit {devices.Count} Lautsprechern …";
				}
				stop = _stopCts = new CancellationTokenSource();
				_thread = new Thread(() => SystemLoop(devices, factory, stop.Token, AirPlayLatency.NormalSamples))
				{ IsBackground = true, Name = "Systemton" };
				_thread.Start();
			}
		}

		private void SystemLoop(List<(string Ip, double Volume)> devices, Func<IPcmSource> factory,
			CancellationToken stop, int latency = AirPlayLatency.NormalSamples)
		{
			try
			{
				// The source is opened before connecting; the using blocks dispose session, timer,
				// then source.
				using var src = factory();
				// Der aktuelle Titel lässt sich bei manchen Programmen auch zur Laufzeit lesen
				using var titleTimer = new System.Threading.Timer(
					_ => UpdateSystemTitle(), null, 0, 2000);
				using var session = RaopGroup.Connect(devices, Log, latency);
				if (latency != AirPlayLatency.NormalSamples)
					Log($"Verzögerung {AirPlayLatency.Name(latency)}: {latency * 1000 / 44100} ms");
				_session = session;
				var down = session.Failed.Count == 0 ? ""
					: " · nicht erreichbar: " + string.Join(", ", session.Failed.Select(f => f.Split(':')[0]));
				foreach (var f in session.Failed) Log($"nicht erreichbar: {f}");
				lock (_gate)
				{
					// Inputs show their name; plain system sound shows "Systemton", followed by
					// any unreachable speakers.
					_status = (_input ? $"Eingang: {_systemAppName}" : "Systemton") + down;
					_radioStart = DateTime.UtcNow;
				}
				session.Stream(src.Read, stop);
			}
			catch (Exception e)
			{
				if (!stop.IsCancellationRequested) lock (_gate) _status = $"Fehler: {e.Message}";
			}
			finally
			{
				_session = null;
				if (!stop.IsCancellationRequested)
				{
					// After a natural end, system sound stays resumable but an input does not, and
					// an input also resets the status.
					_pausedSystem = _system && !_input;
					_system = false;
					if (_input) lock (_gate) { _input = false; _status = "Gestoppt"; }
				}
			}
		}

		/// <summary>Ein Eingang (Browser, AirPlay-Sender) läuft wie der Systemklang, mit der Verzögerung
		/// seiner Quelle; Dispose der Quelle meldet dem Sender das Ende.</summary>
		private void RunInput(PushPcmSource source, List<(string Ip, double Volume)> devices, CancellationTokenSource stop)
			=> SystemLoop(devices, () => source, stop.Token, source.Latency);

		/// <summary>Liest den Titel der Tonquelle für die Anzeige. Ohne gewähltes
		/// Programm gilt das erste aktive.</summary>
		private void UpdateSystemTitle()
		{
			var audio = AppAudio;
			if (_input || audio is null) return;
			// Timer callbacks can overlap; a call that finds the flag already set returns at once.
			if (Interlocked.Exchange(ref _titleBusy, 1) == 1) return;
			try
			{
				// With a chosen app only its title is read; otherwise the first active app
				// supplies name and title, the name standing in for a missing title.
				if (_systemApp is { } app) _systemTitle = audio.TitleOf(app);
				else
				{
					var best = audio.List().FirstOrDefault(a => a.Active);
					_systemAppName = best?.Name;
					_systemTitle = best is null ? null : best.Title ?? best.Name;
				}
			}
			catch { }
			finally { Volatile.Write(ref _titleBusy, 0); }
		}

		/// <summary>Spielt den angegebenen Titel - oder fährt nach einer Pause dort
		/// fort, wo angehalten wurde; sonst beginnt die Wiedergabeliste.</summary>
		public void Play(int? id = null)
		{
			if (_lic.State == LicenseState.TrialExpired)
			{
				lock (_gate)
					_status = $"Testzeit abgelaufen - bitte Lizenz eingeben";
				return;
			}
			lock (_ctl)
			{
				TrackInfo track;
				// nach einer Pause dort weitermachen, wo angehalten wurde
				var pos = default(TimeSpan);
				lock (_gate)
				{
					if (id is not null)
					{
						// An unknown id does nothing.
						if (!_byId.TryGetValue(id.Value, out track!)) return;
						// Frisches Abspielen ersetzt die Liste nicht - nur eine leere wird
						// mit dem Ordner des Titels gefüllt.
						if (_queue.Count == 0)
							_queue = _all.Where(t => t.Folder == track.Folder && Visible(t)).Select(t => t.Id).ToList();
						// A track from outside the queue is appended so Neighbor can find it.
						if (!_queue.Contains(track.Id)) _queue.Add(track.Id);
					}
					else if (_paused is not null)
					{
						track = _paused;
						pos = _pausedPos;
					}
					else
					{
						// With no id and nothing paused, a running thread is left alone.
						if (_thread?.IsAlive == true) return;
						if (_queue.Count == 0)
							_queue = _all.Where(Visible).Select(t => t.Id).ToList();
						var first = _queue.Count > 0 ? _byId.GetValueOrDefault(_queue[0]) : null;
						if (first is null) { _status = "Keine Titel in der Wiedergabeliste"; return; }
						track = first;
					}
				}
				// A jump reuses the session only for plain track playback; radio or system sound
				// forces a full restart.
				if (id is not null)
				{
					// Im laufenden Ablauf springen statt neu verbinden.
					if (pos == default && _thread?.IsAlive == true && _session is not null
						&& _station is null && !_system)
					{
						_jump = track;
						// Cancelling the track token ends the current track; the loop then
						// continues with _jump.
						_trackCts?.Cancel();
						Save();
						return;
					}
				}
				StopThread();
				List<(string Ip, double Volume)> devices;
				lock (_gate)
				{
					_paused = null;
					_station = _pausedStation = null;
					_input = _system = _pausedSystem = false;
					devices = Selected();
					if (devices.Count == 0)
					{
						_status = "Kein Lautsprecher ausgewählt";
						return;
					}
					_status = devices.Count == 1 ? "Verbinde …" : $"Verbinde mit {devices.Count} Lautsprechern …";
					_current = track;
				}
				ReadTags(track);
				var stop = _stopCts = new CancellationTokenSource();
				// _jump also hands the first track to the new PlaybackLoop.
				_jump = track;
				// -1 means start at the beginning; a resume position is passed as ticks, e.g.
				// paused at 83 s seeks to 83 s.
				Interlocked.Exchange(ref _seekTicks, pos > TimeSpan.Zero ? pos.Ticks : -1);
				_thread = new Thread(() => PlaybackLoop(devices, stop.Token))
				{ IsBackground = true, Name = "Wiedergabe" };
				_thread.Start();
			}
			Save();
		}

		public void Pause()
		{
			// A fade-in is reset unless a sleep timer is pending.
			if (_fadeInLength > TimeSpan.Zero && _sleepAt is null) ResetFade();
			lock (_ctl)
			{
				if (_thread?.IsAlive != true) return;
				if (_system)
				{
					StopThread();
					lock (_gate)
					{
						_system = false;
						// der angehaltene Systemklang bleibt auffindbar
						_pausedSystem = !_input;
						_status = _input ? "Gestoppt" : "Pause";
						_input = false;
					}
					return;
				}
				if (_station is { } station)
				{
					StopThread();
					lock (_gate)
					{
						_station = null;
						_pausedStation = station;
						_status = "Pause";
					}
					return;
				}
				var current = _current;
				var src = _source;
				var pos = TimeSpan.Zero;
				// Latency is subtracted so resuming starts at what was audible: position 10 s with
				// latency 2 s resumes at 8 s, and negatives become 0 below.
				try { if (src is not null) pos = src.Position - Latency; }
				catch { }
				StopThread();
				lock (_gate)
				{
					_paused = current;
					_pausedPos = pos < TimeSpan.Zero ? TimeSpan.Zero : pos;
					_status = "Pause";
				}
			}
		}

		public void Toggle()
		{
			// Order: running pauses; otherwise a paused station, then paused system sound, then
			// Play, which resumes a paused track or starts the queue.
			if (_thread?.IsAlive == true) Pause();
			else if (_pausedStation is { } r) PlayRadio(r);
			else if (_pausedSystem) PlaySystem();
			else Play();
		}

		public void Stop()
		{
			ResetFade();
			lock (_gate) _sleepAt = null;
			lock (_ctl)
			{
				StopThread();
				lock (_gate)
				{
					_paused = null;
					_station = _pausedStation = null;
					_input = _system = _pausedSystem = false;
					_cover = null;
					_status = "Gestoppt";
				}
			}
		}

		public void Skip(int delta)
		{
			// Skipping does nothing for system sound.
			if (_system || _pausedSystem) return;
			var cur = _station ?? _pausedStation;
			if (cur is not null)
			{
				RadioStation next;
				lock (_gate)
				{
					if (_favorites.Count == 0) return;
					var i = _favorites.FindIndex(f => f.Uuid == cur.Uuid);
					// A station missing from favorites steps to the first one forward and the last
					// one backward.
					if (i < 0) i = delta > 0 ? -1 : 0;
					// The double modulo keeps negative results in range: 3 favorites, i 0, delta
					// -1 gives (-1 % 3 + 3) % 3 = 2.
					next = _favorites[((i + delta) % _favorites.Count + _favorites.Count) % _favorites.Count];
				}
				PlayRadio(next);
				return;
			}
			lock (_ctl)
			{
				// Im laufenden Ablauf einfach weiterspringen.
				if (_thread?.IsAlive == true)
				{
					// A null neighbor, the end without repeat, leaves playback running unchanged.
					var target = Neighbor(_current, delta);
					if (target is null) return;
					_jump = target;
					_trackCts?.Cancel();
					return;
				}
			}
			// Nothing running: steps from the paused track, or from the queue start when none is
			// paused, and plays that.
			var neighbor = Neighbor(_paused, delta);
			if (neighbor is not null) Play(neighbor.Id);
		}

		/// <summary>Springt im laufenden Titel; im angehaltenen Titel wird die Stelle
		/// fürs Fortsetzen gemerkt.</summary>
		public void Seek(double seconds)
		{
			// While a source is open the playback loop picks up the request; a paused track stores
			// the position; otherwise the call is ignored. Negative seconds become 0.
			if (_source is not null)
				Interlocked.Exchange(ref _seekTicks, TimeSpan.FromSeconds(Math.Max(0, seconds)).Ticks);
			else if (_paused is not null)
				_pausedPos = TimeSpan.FromSeconds(Math.Max(0, seconds));
		}

		private void StopThread()
		{
			_stopCts?.Cancel();
			// Waits at most 4 seconds, then drops the reference either way.
			_thread?.Join(4000);
			_thread = null;
			_current = null;
			_radioSrc = null;
		}

		/// <summary>Mischt einen Stereo-Frame beider Titel mit den jeweiligen Pegeln.</summary>
		private static void Mix(byte[] a, int pos, double ga, byte[]? b, double gb)
		{
			// Frames are 16-bit little-endian stereo: bytes 0-1 are left, 2-3 right.
			for (var i = 0; i < 4; i += 2)
			{
				var s = (short)(a[pos + i] | a[pos + i + 1] << 8) * ga;
				if (b is not null) s += (short)(b[pos + i] | b[pos + i + 1] << 8) * gb;
				// Sums are clamped to 16 bits: 30000·0.8 + 20000·0.6 = 36000 becomes 32767.
				var v = (short)Math.Clamp(Math.Round(s), short.MinValue, short.MaxValue);
				// The result overwrites a in place.
				a[pos + i] = (byte)v;
				a[pos + i + 1] = (byte)(v >> 8);
			}
		}
	}
}
