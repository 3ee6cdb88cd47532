/*
 * Runs the backup side of a main/backup playout pair and the playlist's fixed-start scheduling.
 * RunBackupClientAsync keeps reconnecting to the main machine and checks the pairing key in both
 * directions. It then reads newline-delimited JSON: "liste" messages become a pending list,
 * applied when no transport action runs, and "durum" messages are stored for ApplyMainStatusAsync,
 * which asks Redundancy.Decide for an action and drives local playback to match. The _redApplying
 * and _transportBusy flags keep list replacement and playback changes from overlapping. The
 * scheduling half builds the playlist context menu and works out fixed start times, shortening or
 * skipping items before a hard fixed start.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LanviTec.App.Core.Logging;
using LanviTec.App.Core.Playout;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Playlist;

namespace LanviTec.App;

public partial class MainWindow : Window
{
	private async Task RunBackupClientAsync(RedundancySettings s, CancellationToken ct)
	{
		var key = s.PairingKey;
		// Out-of-range ports are pulled into 1024–65535, so a setting of 80 connects to 1024 and
		// 70000 to 65535.
		var port = Math.Clamp(s.Port, 1024, 65535);
		// Connection-failure warnings are shown once per outage. The flag is re-armed after
		// a successful pairing.
		var ilkHata = true;
		while (!ct.IsCancellationRequested)
		{
			// A fresh TcpClient is made for every attempt and stored in _redClient; NoDelay sends
			// the small JSON lines without batching.
			var tcp = new TcpClient { NoDelay = true };
			_redClient = tcp;
			try
			{
				using (var t = CancellationTokenSource.CreateLinkedTokenSource(ct))
				{
					// The connect attempt gets its own 4-second limit linked to the outer token; a
					// timeout surfaces as OperationCanceledException and lands in the retry catch
					// below.
					t.CancelAfter(TimeSpan.FromSeconds(4));
					await tcp.ConnectAsync(s.MainAddress.Trim(), port, t.Token);
				}
				tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
				var ag = tcp.GetStream();
				var okur = new StreamReader(ag, new UTF8Encoding(false));
				var yazar = new StreamWriter(ag, new UTF8Encoding(false)) { NewLine = "\n" };

				// The main speaks first with a "merhaba" object carrying its nonce. The backup
				// answers with a proof over that nonce for role "yedek" plus its own fresh nonce.
				// It then requires "tamam" with a proof over its nonce for role "ana" that
				// Redundancy.ProofOk accepts.
				var ilk = await okur.ReadLineAsync(ct);
				// A null line (peer closed) parses as "{}" and fails the "t" check, so it is
				// reported as an IOException.
				if (JsonNode.Parse(ilk ?? "{}") is not JsonObject merhaba || merhaba["t"]?.GetValue<string>() != "merhaba")
					throw new IOException("Ana bilgisayar beklenen yanıtı vermedi.");
				var benim = Redundancy.NewNonce();
				await yazar.WriteLineAsync(new JsonObject
				{
					["t"] = "giris",
					["hmac"] = Redundancy.Proof(key, "yedek", merhaba["nonce"]?.GetValue<string>() ?? ""),
					["nonce"] = benim,
					["ad"] = Environment.MachineName
				}.ToJsonString());
				// StreamWriter buffers, so without this flush the reply would stay unsent while
				// the reader waits for "tamam".
				await yazar.FlushAsync();
				var cevap = await okur.ReadLineAsync(ct);
				var tamam = JsonNode.Parse(cevap ?? "{}") as JsonObject;
				if (tamam?["t"]?.GetValue<string>() != "tamam"
					|| !Redundancy.ProofOk(key, "ana", benim, tamam["hmac"]?.GetValue<string>()))
				{
					// The main's "mesaj" text is shown when present, otherwise a fixed reason.
					var neden = tamam?["mesaj"]?.GetValue<string>() ?? "ana bilgisayarın kimliği doğrulanamadı";
					await Dispatcher.InvokeAsync(() => ShowAlarm("Ana / yedek: eşleme reddedildi (" + neden + "). İki bilgisayarda eşleme anahtarı aynı olmalı.", AlarmLevel.Error));
					tcp.Close();
					// A rejected pairing waits 15 s before retrying, instead of the usual 3 s.
					await Task.Delay(TimeSpan.FromSeconds(15), ct);
					continue;
				}

				_redMainName = merhaba["ad"]?.GetValue<string>() ?? s.MainAddress;
				_redConnected = true;
				// Starts the last-message clock at pairing time, before any data line arrives.
				_redLastMessage = DateTime.UtcNow;
				ilkHata = true;
				await Dispatcher.InvokeAsync(() =>
				{
					_redFollowing = true;
					// When _redTookOver is set, the alarm and as-run entry record the main's
					// return, and the flag is cleared once following resumes.
					ShowAlarm(_redTookOver ? "Ana yayın bilgisayarı geri geldi (" + _redMainName + "); yedek yeniden eşleniyor." : "Ana yayın bilgisayarına bağlanıldı (" + _redMainName + "); yayın eşleniyor.", AlarmLevel.Info);
					if (_redTookOver) LogAsRun("YEDEK YENİDEN EŞLENDİ", _redMainName, null, null, null, "Ana / yedek");
					_redTookOver = false;
				});

				while (!ct.IsCancellationRequested)
				{
					// Each line is one JSON message; null means the main closed the stream, which
					// leaves the loop and goes through finally to the 3-second retry wait.
					var satir = await okur.ReadLineAsync(ct);
					if (satir == null) break;
					// Oversized lines end the connection through the IOException catch below.
					if (satir.Length > Redundancy.MaxLineBytes) throw new IOException("İleti çok büyük.");
					_redLastMessage = DateTime.UtcNow;
					// Valid JSON that is not an object is skipped, but malformed text throws
					// JsonException and drops the connection.
					if (JsonNode.Parse(satir) is not JsonObject mesaj) continue;
					var t = mesaj["t"]?.GetValue<string>() ?? "";
					if (t == "liste")
					{
						// Lists are awaited on the UI thread so they apply in arrival order;
						// statuses below are fire-and-forget because each apply reads only the
						// newest _redLastStatus.
						await Dispatcher.InvokeAsync(() => ApplyMainList(mesaj));
					}
					else if (t == "durum" && Redundancy.ParseStatus(mesaj) is { } durum)
					{
						_redLastStatus = durum;
						// The arrival time lets ApplyMainStatusAsync advance the reported elapsed
						// time by however long it waited to run.
						_redStatusReceived = DateTime.UtcNow;
						_ = Dispatcher.InvokeAsync(() => ApplyMainStatusAsync());
					}
				}
			}
			catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or JsonException or ObjectDisposedException or InvalidOperationException)
			{
				// A drop after pairing still has _redConnected true here, because finally clears
				// it afterwards, so only failures to connect or pair raise this warning.
				if (ilkHata && !ct.IsCancellationRequested && !_redTookOver && !_redConnected)
				{
					ilkHata = false;
					AppLog.Warn($"Ana / yedek: ana bilgisayara ({s.MainAddress}:{port}) bağlanılamadı: {ex.Message}");
					_ = Dispatcher.InvokeAsync(() => ShowAlarm("Ana / yedek: ana bilgisayara (" + s.MainAddress + ") bağlanılamıyor; yeniden deneniyor.", AlarmLevel.Warning));
				}
			}
			finally
			{
				_redConnected = false;
				// Close is guarded because the socket may already be closed.
				try { tcp.Close(); } catch { }
			}
			// Cancellation during the wait throws and ends the loop through break.
			try { await Task.Delay(TimeSpan.FromSeconds(3), ct); }
			catch { break; }
		}
	}

	private void ApplyMainList(JsonObject o)
	{
		// Only a backup applies the main's list; in any other role the message is dropped.
		if (_redRole != "yedek") return;
		_redPendingList = o;
		// While a transport action or status apply runs, the list waits in _redPendingList, where
		// only the newest one is kept; ApplyMainStatusAsync applies it first.
		if (!_transportBusy && !_redApplying) ApplyPendingMainList();
	}

	private void ApplyPendingMainList()
	{
		var o = _redPendingList;
		if (o == null) return;
		_redPendingList = null;
		try
		{
			var ogeler = o["ogeler"]?.Deserialize<List<PlaylistItem>>() ?? new List<PlaylistItem>();
			foreach (var og in ogeler)
				if (string.IsNullOrWhiteSpace(og.SourceType) || og.SourceType == "file")
					if (!string.IsNullOrWhiteSpace(og.FilePath)) og.EngineName = "";
			var curr = _currentPlayingItem;
			var idx = curr == null ? -1 : _playlistItems.IndexOf(curr);
			// If the playing position still holds the same file (case-insensitive) with a trim
			// start within 0.01 s, the playing object itself stays in the list with the incoming
			// fields copied onto it. Reference lookups on _currentPlayingItem then keep working.
			// Example: index 3 plays "a.mp4" trim 10.000, incoming "A.MP4" trim 10.005, so it is
			// kept.
			if (idx >= 0 && idx < ogeler.Count && string.Equals(ogeler[idx].FilePath, curr!.FilePath, StringComparison.OrdinalIgnoreCase)
				&& Math.Abs(ogeler[idx].TrimStartSeconds - curr.TrimStartSeconds) < 0.01)
			{
				var gelen = ogeler[idx];
				curr.MediaKjItems = gelen.MediaKjItems;
				curr.AudioStream = gelen.AudioStream;
				curr.AudioMap = gelen.AudioMap;
				curr.TrimEndSeconds = gelen.TrimEndSeconds;
				curr.StartMode = gelen.StartMode;
				curr.FixedStart = gelen.FixedStart;
				ogeler[idx] = curr;
			}
			// Contents are replaced in place; the collection instance stays the same.
			_playlistItems.Clear();
			foreach (var og in ogeler) _playlistItems.Add(og);
			InvalidatePreparedNext();
			RecalculatePlaylist();
			SavePlayoutSessionState();
		}
		catch (Exception ex)
		{
			// _redPendingList was already cleared, so a failing list is logged once and not
			// retried.
			AppLog.Warn(ex, "Ana / yedek: ana bilgisayarın listesi uygulanamadı.");
		}
	}

	private async Task ApplyMainStatusAsync()
	{
		// If any precondition fails it returns quietly, and the next status message tries again.
		if (_redRole != "yedek" || !_redFollowing || _redApplying || _transportBusy || !_engine.IsConnected || _redLastStatus is not { } durum) return;
		_redApplying = true;
		try
		{
			// Applies any list deferred during a transport action first, so the status index
			// refers to the current _playlistItems.
			ApplyPendingMainList();
			var cfg = RedundancyConfig;
			var curr = _currentPlayingItem;
			var currIdx = curr == null ? -1 : _playlistItems.IndexOf(curr);
			// If the status arrived 0.7 s ago and the main is playing, 0.7 s is added to Elapsed;
			// the lead is capped at 2 s and is zero while paused.
			var ileri = durum.Paused ? 0 : Math.Clamp((DateTime.UtcNow - _redStatusReceived).TotalSeconds, 0, 2);
			var uzak = durum with { Elapsed = durum.Elapsed + ileri };
			// "Playing" is passed as true only when an item is current and filler is not active;
			// drift tolerance is clamped to 0.08–5 s, and the last argument is seconds since the
			// last resync.
			var eylem = Redundancy.Decide(uzak, curr != null && !_fillerActive, _fillerActive, _isPaused, currIdx,
				curr?.FilePath, curr?.TrimStartSeconds ?? 0, curr == null ? 0 : GetCurrentElapsed().TotalSeconds,
				Math.Clamp(cfg.MaxDriftSeconds, 0.08, 5.0), (DateTime.UtcNow - _redLastResync).TotalSeconds);
			switch (eylem)
			{
				case RedundancyAction.Filler:
					await RunTransportAsync("Yedek eşleme (dolgu)", async () => await PlayFillerAsync("Ana yayın dolguda (yedek eşleme)"));
					break;
				case RedundancyAction.Stop:
					await RunTransportAsync("Yedek eşleme (stop)", StopProgramCoreAsync);
					break;
				case RedundancyAction.Pause:
					await PauseProgramCoreAsync();
					break;
				case RedundancyAction.Resume:
					await ResumeProgramCoreAsync();
					break;
				// Seeks only when the main's index exists locally and holds the same file;
				// otherwise nothing happens until the lists agree.
				case RedundancyAction.Play or RedundancyAction.Resync:
					if (durum.Index >= 0 && durum.Index < _playlistItems.Count
						&& string.Equals(_playlistItems[durum.Index].FilePath, durum.FilePath, StringComparison.OrdinalIgnoreCase))
					{
						var hedef = _playlistItems[durum.Index];
						_redLastResync = DateTime.UtcNow;
						// A playing target gets RedundancyStartLag added to cover start-up time; a
						// paused one keeps the extrapolated position, which had no lead.
						var konum = uzak.Elapsed + (durum.Paused ? 0 : RedundancyStartLag);
						AppLog.Info("Ana / yedek: " + Redundancy.Describe(eylem, uzak with { Elapsed = konum }));
						await RunTransportAsync("Yedek eşleme", async () => await RestoreProgramPlaybackAsync(hedef, konum, durum.Paused, true));
					}
					break;
			}
			// The overlay calls toggle, so each is called only when the local flag differs from
			// the main's.
			if (cfg.MirrorOverlays)
			{
				if (durum.Logo != _liveLogoEnabled) await ToggleFixedOverlayCoreAsync("live_logo");
				if (durum.Ticker != _newsTickerEnabled) await ToggleFixedOverlayCoreAsync("news_ticker");
			}
		}
		catch (Exception ex)
		{
			AppLog.Warn(ex, "Ana / yedek: eşleme uygulanamadı.");
		}
		finally
		{
			// Clearing in finally stops a failed action from blocking every later status apply.
			_redApplying = false;
		}
	}

	private object RedundancyRemoteStatus()
	{
		int yedekSayisi;
		lock (_redPeers) yedekSayisi = _redPeers.Count;
		return new
		{
			rol = _redRole,
			bagli = _redRole == "ana" ? yedekSayisi > 0 : _redRole == "yedek" && _redFollowing,
			yedekSayisi,
			tuttu = _redTookOver,
			eslenen = _redRole == "yedek" ? _redMainName : string.Join(", ", ListPeerNames())
		};
	}

	private IEnumerable<string> ListPeerNames()
	{
		lock (_redPeers) return _redPeers.Select(p => p.Name).ToList();
	}

	private void InitializeScheduleUi()
	{
		EnsureScheduleTimer();
		var menu = new ContextMenu();
		if (TryFindResource("PanelContextMenuStyle") is Style contextMenuStyle) menu.Style = contextMenuStyle;
		var sabitle = new MenuItem { Header = "Başlangıç saati…" };
		var kaldir = new MenuItem { Header = "Sabit saati kaldır" };
		sabitle.Icon = "\uE823";
		// Single-item actions use SelectedItem, while clearing fixed times applies to every
		// selected item.
		sabitle.Click += (_, _) => { if (PlaylistDataGrid.SelectedItem is PlaylistItem item) FixedStartDialog(item); };
		kaldir.Click += (_, _) => { foreach (var item in PlaylistDataGrid.SelectedItems.OfType<PlaylistItem>().ToList()) SetFixedStart(item, "sirali", null); };
		var sonDakika = new MenuItem { Header = "Son dakika: hemen yayına al (kesilen öğe sonra kaldığı yerden sürer)" };
		sonDakika.Click += async (_, _) => { if (PlaylistDataGrid.SelectedItem is PlaylistItem item && await BreakingNewsAsync(item) is { } haber) ShowAlarm("Son dakika: " + haber, AlarmLevel.Warning); };
		var sesIzi = new MenuItem { Header = "Ses izi ve kanallar…" };
		sesIzi.Icon = "\uE767";
		sesIzi.Click += (_, _) => { if (PlaylistDataGrid.SelectedItem is PlaylistItem item) AudioTrackDialog(item); };
		menu.Items.Add(sonDakika);
		menu.Items.Add(new Separator());
		menu.Items.Add(sabitle);
		menu.Items.Add(kaldir);
		var erisim = new MenuItem { Header = "Altyazı ve erişilebilirlik…" };
		erisim.Icon = "\uE7F0";
		erisim.Click += (_, _) => { if (PlaylistDataGrid.SelectedItem is PlaylistItem item) AccessibilityDialog(item); };
		menu.Items.Add(new Separator());
		menu.Items.Add(sesIzi);
		menu.Items.Add(erisim);
		menu.Opened += (_, _) =>
		{
			var item = PlaylistDataGrid.SelectedItem as PlaylistItem;
			// The playing item cannot get a fixed start or be sent as breaking news; breaking news
			// also needs the engine connected.
			sabitle.IsEnabled = item != null && !ReferenceEquals(item, _currentPlayingItem);
			sonDakika.IsEnabled = sabitle.IsEnabled && _engine.IsConnected;
			kaldir.IsEnabled = PlaylistDataGrid.SelectedItems.OfType<PlaylistItem>().Any(x => x.IsFixedStart);
			// The audio track dialog is only for file items; a blank SourceType counts as "file".
			sesIzi.IsEnabled = item != null && string.Equals(string.IsNullOrWhiteSpace(item.SourceType) ? "file" : item.SourceType, "file", StringComparison.OrdinalIgnoreCase);
			sesIzi.Header = item?.HasAudioOverride == true ? "Ses izi ve kanallar… (özel)" : "Ses izi ve kanallar…";
			erisim.IsEnabled = item != null;
		};
		PlaylistDataGrid.ContextMenu = menu;
		PlaylistDataGrid.PreviewMouseRightButtonDown += (_, e) =>
		{
			// Right-clicking an unselected row makes it the only selection, so the menu acts on
			// the clicked row.
			var row = FindVisualAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
			if (row != null && !row.IsSelected)
			{
				PlaylistDataGrid.SelectedItems.Clear();
				row.IsSelected = true;
			}
		};
		PlaylistDataGrid.ContextMenuOpening += (_, e) =>
		{
			// A keyboard-opened menu reports negative cursor coordinates. It may open when a
			// PlaylistItem is selected, while a mouse-opened menu opens only over a row.
			var klavye = e.CursorLeft < 0 && e.CursorTop < 0;
			if (FindVisualAncestor<DataGridRow>(e.OriginalSource as DependencyObject) == null
				&& (!klavye || PlaylistDataGrid.SelectedItem is not PlaylistItem))
			{
				e.Handled = true;
			}
		};
	}

	private static T? FindVisualAncestor<T>(DependencyObject? d) where T : DependencyObject
	{
		while (d != null && d is not T)
			d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
		return d as T;
	}

	private void FixedStartDialog(PlaylistItem item)
	{
		var win = new FixedStartWindow(GetPlaylistItemFullDisplayName(item), item.StartMode, item.FixedStart, item.StartTime) { Owner = this };
		if (win.ShowDialog() == true) SetFixedStart(item, win.StartMode, win.FixedStart);
	}

	private void SetFixedStart(PlaylistItem item, string mode, DateTime? fixedStart)
	{
		// Only "kesin" or "yumusak" with a time keep their mode; anything else becomes "sirali"
		// and clears FixedStart.
		item.StartMode = mode is "kesin" or "yumusak" && fixedStart.HasValue ? mode : "sirali";
		item.FixedStart = item.StartMode == "sirali" ? null : fixedStart;
		AppLog.Info($"Başlangıç kipi: {GetPlaylistItemFullDisplayName(item)} → {item.StartMode}{(item.FixedStart.HasValue ? " " + item.FixedStart.Value.ToString("dd.MM HH:mm:ss") : "")}");
		InvalidatePreparedNext();
		RecalculatePlaylist();
		SavePlayoutSessionState();
	}

	private void EnsureScheduleTimer()
	{
		// The guard attaches the Tick handler only once, even though ScheduledStartFor calls this
		// repeatedly.
		if (_scheduleTimerStarted) return;
		_scheduleTimerStarted = true;
		_scheduleTimer.Tick += ScheduleTimer_Tick;
		_scheduleTimer.Start();
	}

	private static void NormalizeFixedStart(PlaylistItem item)
	{
		if (item.FixedStart is not { } saat) return;
		// A time older than the threshold moves forward by whole days. Example: threshold 10:00 on
		// day D and time 09:00 on D-2 give 2 d 1 h, ceiling 3, so the new time is 09:00 on D+1.
		var eski = DateTime.Now - GecmisSaatPayi;
		if (saat >= eski) return;
		var gun = (int)Math.Ceiling((eski - saat).TotalDays);
		item.FixedStart = saat.AddDays(Math.Max(1, gun));
	}

	private DateTime ScheduledStartFor(PlaylistItem item, DateTime cursor)
	{
		EnsureScheduleTimer();
		if (!item.IsFixedStart) return cursor;
		NormalizeFixedStart(item);
		var hedef = item.FixedStart!.Value;
		// A soft fixed start never begins before the cursor and takes the later of the two; a hard
		// one returns its time even when that is earlier.
		if (!item.IsHardFixedStart) return hedef > cursor ? hedef : cursor;
		return hedef;
	}

	// Çalan öğeden sonraki ilk sabit saatli öğe.
	private (PlaylistItem item, int index)? NextFixedAfterCurrent()
	{
		// A playing item missing from the list gives IndexOf -1, so the search starts at 0.
		var baslangic = _currentPlayingItem != null ? _playlistItems.IndexOf(_currentPlayingItem) + 1 : 0;
		for (var i = Math.Max(0, baslangic); i < _playlistItems.Count; i++)
			if (_playlistItems[i].IsFixedStart) return (_playlistItems[i], i);
		return null;
	}

	/// <summary>
	/// Çalan öğenin, bir sonraki "katı" sabit saatli öğenin saatine göre kısaltılmış bitişi.
	/// Arada başka öğeler varsa ve saate 8 sn ya da daha az kaldıysa bunlar atlanır;
	/// daha çok kaldıysa öğe doğal bitişine kadar sürer.
	/// </summary>
	private double ScheduleAdjustedEnd(double naturalEnd, TimeSpan elapsed)
	{
		if (_currentPlayingItem == null || NextFixedAfterCurrent() is not { } hedef) return naturalEnd;
		if (!hedef.item.IsHardFixedStart) return naturalEnd;
		var kalan = (hedef.item.FixedStart!.Value - DateTime.Now).TotalSeconds;
		// Example: elapsed 100 s, hard fixed start due in 30 s, natural end 200 gives an end of
		// 130. With items in between, 30 > 8 keeps 200; with 5 s left they are removed and 105 is
		// returned. Math.Max keeps the result at or above elapsed once the time has passed.
		var bitis = elapsed.TotalSeconds + kalan;
		if (bitis >= naturalEnd) return naturalEnd;
		var idx = _playlistItems.IndexOf(_currentPlayingItem);
		if (hedef.index > idx + 1)
		{
			if (kalan > 8) return naturalEnd;
			// ToList snapshots the range before items are removed from _playlistItems.
			foreach (var ara in _playlistItems.Skip(idx + 1).Take(hedef.index - idx - 1).ToList())
			{
				_playlistItems.Remove(ara);
				WriteAsRun("ATLANDI", ara, $"Sabit saatli öğe ({hedef.item.FixedStart:HH:mm:ss}) için atlandı");
				AppLog.Info($"Sabit saat: {GetPlaylistItemFullDisplayName(ara)} atlandı ({hedef.item.FixedStart:HH:mm:ss} için).");
			}
			InvalidatePreparedNext();
			RecalculatePlaylist();
		}
		return Math.Max(elapsed.TotalSeconds, bitis);
	}

	private bool NextWaitsForFixedStart(out PlaylistItem next)
	{
		next = null!;
		if (_currentPlayingItem == null) return false;
		var idx = _playlistItems.IndexOf(_currentPlayingItem);
		if (idx < 0 || idx + 1 >= _playlistItems.Count) return false;
		next = _playlistItems[idx + 1];
		// next stays null on the early returns; otherwise it holds the following item even when
		// the result is false, which needs its fixed time more than 0.5 s ahead.
		return next.IsFixedStart && next.FixedStart!.Value > DateTime.Now.AddSeconds(0.5);
	}

	private static bool NextStartsLaterThan(PlaylistItem next, TimeSpan remaining)
	{
		// With 20 s remaining this is true only if the fixed time is more than 21 s away.
		return next.IsFixedStart && next.FixedStart!.Value > DateTime.Now + remaining + TimeSpan.FromSeconds(1);
	}
}
