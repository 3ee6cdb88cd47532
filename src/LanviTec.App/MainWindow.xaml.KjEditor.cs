/*
 * Builds an HTML overlay of broadcast safe-area frames, and drives the KJ item editor. The editor
 * covers tab switching, filling the controls from a selected KjItem, two mirrored color-grade
 * panels, reordering cards by swapping engine layers, and a debounced save. The flags
 * _isLoadingKjEditor and _isSyncingKjColorGrade are raised while controls are filled from code, so
 * change handlers ignore those programmatic updates. A color-grade edit flows from the panel into
 * the item, then into the other panel, then live to engine channel 4 (and channel 1 when on air),
 * and only then schedules a save. Selecting a card loads it into the editor and rebuilds the
 * preview layers on the engine. Moves and list selection share _isMovingKjCard, so a move's own
 * reselect does not reload the preview.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanviTec.App.Models;
using LanviTec.App.Services;
using LanviTec.App.Views.Common;

namespace LanviTec.App;

public partial class MainWindow
{
	/// <summary>
	/// "smpte_ebu" and "smpte_ebu_43" give 93% action and 90% title; every other mode value,
	/// unknown ones included, falls into the 90%/80% branch. Only "smpte_ebu_43" and
	/// "safe_90_80_43" add the 4:3 frames.
	/// </summary>
	private string BuildKjActionSafeHtml(string mode)
	{
		bool withFourByThree = mode == "smpte_ebu_43" || mode == "safe_90_80_43";
		double actionPercent;
		double titlePercent;
		string label;
		if (mode == "smpte_ebu" || mode == "smpte_ebu_43")
		{
			actionPercent = 93.0;
			titlePercent = 90.0;
			label = (withFourByThree ? "SMPTE/EBU + 4:3" : "SMPTE/EBU");
		}
		else
		{
			actionPercent = 90.0;
			titlePercent = 80.0;
			label = (withFourByThree ? "90% / 80% + 4:3" : "90% / 80%");
		}
		string actionRect = BuildSafeRectCss("action", actionPercent, "#00ff66", "Action Safe");
		string titleRect = BuildSafeRectCss("title", titlePercent, "#ffcc00", "Title Safe");
		string fourByThreeRects = "";
		if (withFourByThree)
		{
			fourByThreeRects = BuildFourByThreeSafeRects(actionPercent, titlePercent);
		}
		// The page is transparent with pointer-events off, so it can sit over video without hiding
		// it or catching clicks. The label and rect fragments are spliced in as raw markup. When
		// the 4:3 frames are off, an empty string goes in their place.
		return "\n<!DOCTYPE html>\n<html>\n<head>\n<meta charset='utf-8'>\n<style>\nhtml, body {\n    margin:0;\n    padding:0;\n    width:100%;\n    height:100%;\n    overflow:hidden;\n    background:transparent;\n    font-family:Arial, sans-serif;\n}\n\n.safe-root {\n    position:absolute;\n    left:0;\n    top:0;\n    width:100%;\n    height:100%;\n    pointer-events:none;\n}\n\n.safe-label {\n    position:absolute;\n    left:8px;\n    top:6px;\n    color:rgba(255,255,255,0.90);\n    font-size:22px;\n    background:rgba(0,0,0,0.42);\n    padding:4px 9px;\n    border-radius:4px;\n}\n\n.safe-rect {\n    position:absolute;\n    box-sizing:border-box;\n    pointer-events:none;\n}\n\n.safe-rect span {\n    position:absolute;\n    left:6px;\n    top:4px;\n    font-size:18px;\n    font-weight:bold;\n    text-shadow:1px 1px 2px black;\n}\n\n.action {\n    border:3px solid rgba(0,255,102,0.95);\n}\n\n.action span {\n    color:rgba(0,255,102,0.95);\n}\n\n.title {\n    border:3px dashed rgba(255,204,0,0.95);\n}\n\n.title span {\n    color:rgba(255,204,0,0.95);\n}\n\n.four-three-main {\n    position:absolute;\n    left:12.5%;\n    top:0%;\n    width:75%;\n    height:100%;\n    box-sizing:border-box;\n    border-left:3px solid rgba(0,180,255,0.95);\n    border-right:3px solid rgba(0,180,255,0.95);\n}\n\n.four-three-main span {\n    position:absolute;\n    right:8px;\n    top:6px;\n    color:rgba(0,180,255,0.95);\n    font-size:18px;\n    font-weight:bold;\n    text-shadow:1px 1px 2px black;\n}\n\n.four-three-action {\n    border:2px solid rgba(0,180,255,0.88);\n}\n\n.four-three-title {\n    border:2px dashed rgba(255,80,210,0.90);\n}\n</style>\n</head>\n<body>\n<div class='safe-root'>\n    <div class='safe-label'>" + label + "</div>\n\n    " + actionRect + "\n    " + titleRect + "\n    " + fourByThreeRects + "\n</div>\n</body>\n</html>";
	}

	/// <summary>
	/// Centres a square-percentage box: the margin on each side is half of what the box leaves
	/// free. For example, 93 gives left and top 3.5% with width and height 93%, and the span reads
	/// "Action Safe 93%". Invariant culture keeps a '.' decimal point in the CSS whatever the
	/// machine locale is.
	/// </summary>
	private string BuildSafeRectCss(string className, double percent, string color, string label)
	{
		double margin = (100.0 - percent) / 2.0;
		return "\n<div class='safe-rect " + className + "'\n     style='left:" + margin.ToString("0.###", CultureInfo.InvariantCulture) + "%;\n            top:" + margin.ToString("0.###", CultureInfo.InvariantCulture) + "%;\n            width:" + percent.ToString("0.###", CultureInfo.InvariantCulture) + "%;\n            height:" + percent.ToString("0.###", CultureInfo.InvariantCulture) + "%;'>\n    <span>" + label + " " + percent.ToString("0.#", CultureInfo.InvariantCulture) + "%</span>\n</div>";
	}

	/// <summary>
	/// Nests the safe boxes inside a centred column 75% wide starting at 12.5%, which matches the
	/// hard-coded .four-three-main CSS. Horizontal values scale by the column width, while vertical
	/// values stay full-frame. For example, action 93 gives left 12.5 + 75 × 3.5 / 100 = 15.125,
	/// width 69.75, top 3.5 and height 93; title 90 gives left 16.25, width 67.5, top 5 and height
	/// 90.
	/// </summary>
	private string BuildFourByThreeSafeRects(double actionPercent, double titlePercent)
	{
		double columnLeft = 12.5;
		double columnWidth = 75.0;
		double actionLeft = columnLeft + columnWidth * ((100.0 - actionPercent) / 2.0) / 100.0;
		double actionWidth = columnWidth * actionPercent / 100.0;
		double actionTop = (100.0 - actionPercent) / 2.0;
		double titleLeft = columnLeft + columnWidth * ((100.0 - titlePercent) / 2.0) / 100.0;
		double titleWidth = columnWidth * titlePercent / 100.0;
		double titleTop = (100.0 - titlePercent) / 2.0;
		return "\n<div class='four-three-main'>\n    <span>4:3</span>\n</div>\n\n<div class='safe-rect four-three-action'\n     style='left:" + actionLeft.ToString("0.###", CultureInfo.InvariantCulture) + "%;\n            top:" + actionTop.ToString("0.###", CultureInfo.InvariantCulture) + "%;\n            width:" + actionWidth.ToString("0.###", CultureInfo.InvariantCulture) + "%;\n            height:" + actionPercent.ToString("0.###", CultureInfo.InvariantCulture) + "%;'>\n</div>\n\n<div class='safe-rect four-three-title'\n     style='left:" + titleLeft.ToString("0.###", CultureInfo.InvariantCulture) + "%;\n            top:" + titleTop.ToString("0.###", CultureInfo.InvariantCulture) + "%;\n            width:" + titleWidth.ToString("0.###", CultureInfo.InvariantCulture) + "%;\n            height:" + titlePercent.ToString("0.###", CultureInfo.InvariantCulture) + "%;'>\n</div>";
	}

	/// <summary>
	/// Debounces saves: each call restarts a 500 ms countdown, so a burst of edits produces one
	/// save 500 ms after the last call. The timer is created once and reused. Its Tick stops the
	/// timer first, so every countdown saves at most once. A failing save is logged and not
	/// rethrown.
	/// </summary>
	private void ScheduleKjItemsSave()
	{
		if (_kjSaveDebounceTimer == null)
		{
			_kjSaveDebounceTimer = new System.Windows.Threading.DispatcherTimer
			{
				Interval = TimeSpan.FromMilliseconds(500.0)
			};
			_kjSaveDebounceTimer.Tick += async delegate
			{
				_kjSaveDebounceTimer.Stop();
				try
				{
					await SaveKjItemsAsync();
				}
				catch (Exception ex)
				{
					LanviTec.App.Core.Logging.AppLog.Warn(ex, "KJ ayarları kaydedilemedi.");
				}
			};
		}
		// Stopping before starting resets the countdown, pushing an already pending save back by a
		// full interval.
		_kjSaveDebounceTimer.Stop();
		_kjSaveDebounceTimer.Start();
	}

	/// <summary>
	/// Runs a pending debounced save immediately. An enabled timer means ScheduleKjItemsSave
	/// started a countdown whose Tick has not run yet; otherwise there is nothing to flush. The
	/// timer is stopped first, so the Tick cannot save a second time.
	/// </summary>
	private async System.Threading.Tasks.Task FlushPendingKjItemsSaveAsync()
	{
		if (_kjSaveDebounceTimer == null || !_kjSaveDebounceTimer.IsEnabled)
		{
			return;
		}
		_kjSaveDebounceTimer.Stop();
		try
		{
			await SaveKjItemsAsync();
		}
		catch (Exception ex)
		{
			LanviTec.App.Core.Logging.AppLog.Warn(ex, "KJ ayarları kaydedilemedi.");
		}
	}

	/// <summary>
	/// Creates the two color-grade panels once, one in each host. Each panel passes itself to
	/// OnKjColorGradeChanged, so the handler knows which panel to mirror into. The method returns
	/// early if the panels exist or either host is still null, so it is safe to call before every
	/// use.
	/// </summary>
	private void EnsureKjColorGradePanels()
	{
		if (_kjColorGradePanel != null || KjColorGradeHost == null || KjVideoColorGradeHost == null)
		{
			return;
		}
		_kjColorGradePanel = new LanviTec.App.Views.Common.ColorGradePanel();
		_kjColorGradePanel.ValuesChanged += delegate
		{
			OnKjColorGradeChanged(_kjColorGradePanel);
		};
		KjColorGradeHost.Child = _kjColorGradePanel;
		_kjVideoColorGradePanel = new LanviTec.App.Views.Common.ColorGradePanel();
		_kjVideoColorGradePanel.ValuesChanged += delegate
		{
			OnKjColorGradeChanged(_kjVideoColorGradePanel);
		};
		KjVideoColorGradeHost.Child = _kjVideoColorGradePanel;
	}

	/// <summary>
	/// Both panels receive the same values and chroma visibility; chroma shows only for video-like
	/// or image-like items. The sync flag is held around SetValues, so ValuesChanged events raised
	/// during the fill are dropped by OnKjColorGradeChanged. The finally block clears the flag even
	/// if SetValues throws.
	/// </summary>
	private void LoadKjColorGradeValues(KjItem item)
	{
		EnsureKjColorGradePanels();
		if (_kjColorGradePanel == null || _kjVideoColorGradePanel == null)
		{
			return;
		}
		ColorGradeValues values = LanviTec.App.Views.Common.ColorGradeValues.From(item);
		bool showChroma = IsVideoLikeKj(item) || IsImageLikeKj(item);
		_isSyncingKjColorGrade = true;
		try
		{
			_kjColorGradePanel.ShowChroma = showChroma;
			_kjVideoColorGradePanel.ShowChroma = showChroma;
			_kjColorGradePanel.SetValues(values);
			_kjVideoColorGradePanel.SetValues(values);
		}
		finally
		{
			_isSyncingKjColorGrade = false;
		}
	}

	/// <summary>
	/// Ignores events raised while panels are being synced or the editor is loading, and does
	/// nothing when no card is selected. The selected item is captured before any await, so a later
	/// selection change cannot redirect this edit. A save is scheduled only if the live apply did
	/// not throw.
	/// </summary>
	private async void OnKjColorGradeChanged(ColorGradePanel source)
	{
		if (source == null || _isSyncingKjColorGrade || _isLoadingKjEditor)
		{
			return;
		}
		KjItem selected = _selectedKjItem;
		if (selected == null)
		{
			return;
		}
		ColorGradeValues values = source.GetValues();
		values.ApplyTo(selected);
		// The edited values are copied into the other panel under the sync flag; without it, that
		// panel's own ValuesChanged would re-enter this handler.
		ColorGradePanel otherPanel = ((source == _kjColorGradePanel) ? _kjVideoColorGradePanel : _kjColorGradePanel);
		if (otherPanel != null)
		{
			_isSyncingKjColorGrade = true;
			try
			{
				otherPanel.SetValues(values);
			}
			finally
			{
				_isSyncingKjColorGrade = false;
			}
		}
		try
		{
			await ApplyKjColorGradeLiveAsync(selected);
			ScheduleKjItemsSave();
		}
		catch (Exception ex)
		{
			LanviTec.App.Core.Logging.AppLog.Warn(ex, "KJ renk ayarı uygulanamadı.");
		}
	}

	/// <summary>
	/// Sends nothing while the engine is disconnected. If an apply is already running, the newest
	/// item is parked in _pendingKjColorGradeItem and the running loop picks it up. A burst of
	/// edits therefore sends only the latest values after the current round, rather than queuing
	/// one round per edit. Channel 4 is always updated; channel 1 only when the item is on air.
	/// </summary>
	private async System.Threading.Tasks.Task ApplyKjColorGradeLiveAsync(KjItem item)
	{
		if (!_engine.IsConnected)
		{
			return;
		}
		if (_isApplyingKjColorGrade)
		{
			_pendingKjColorGradeItem = item;
			return;
		}
		_isApplyingKjColorGrade = true;
		try
		{
			KjItem next = item;
			while (next != null)
			{
				// The pending slot is cleared before the awaits, so any request that arrives
				// during the sends is still seen when next is read back at the end of the loop.
				_pendingKjColorGradeItem = null;
				await ApplyKjColorMixerSettingsToChannelAsync(next, 4);
				if (next.IsOnAir)
				{
					await ApplyKjColorMixerSettingsToChannelAsync(next, 1);
				}
				next = _pendingKjColorGradeItem;
			}
		}
		finally
		{
			_isApplyingKjColorGrade = false;
		}
	}

	/// <summary>
	/// Zero or negative alpha is treated as unset and shown as fully opaque. Otherwise the value is
	/// rounded: for example, 128 gives 128 / 255 × 100 ≈ 50.2, which rounds to 50.
	/// </summary>
	private static double KjAlphaToOpacityPercent(int alpha)
	{
		if (alpha <= 0)
		{
			return 100.0;
		}
		return Math.Round(ClampDouble(alpha, 0.0, 255.0) / 255.0 * 100.0);
	}

	/// <summary>
	/// Inverse of KjAlphaToOpacityPercent, with the result kept in 1..255. A 0% slider gives alpha
	/// 1 rather than 0, because 0 would read back as 100%. For example, 50% gives 127.5, which
	/// Math.Round's to-even rule turns into 128.
	/// </summary>
	private static int KjOpacityPercentToAlpha(double percent)
	{
		int val = (int)Math.Round(ClampDouble(percent, 0.0, 100.0) / 100.0 * 255.0);
		return Math.Max(1, Math.Min(255, val));
	}

	private void KjResetOpacityButton_Click(object sender, RoutedEventArgs e)
	{
		KjOpacitySlider.Value = 100.0;
		UpdateKjColorValueTexts();
	}

	/// <summary>
	/// Any unknown panel name falls back to "general". The color-grade panels are ensured first, so
	/// the color tab never opens with empty hosts.
	/// </summary>
	private void ShowKjEditorPanel(string panel)
	{
		if (panel != "general" && panel != "color" && panel != "position" && panel != "effect")
		{
			panel = "general";
		}
		EnsureKjColorGradePanels();
		KjGeneralPanel.Visibility = ((panel == "general") ? Visibility.Visible : Visibility.Collapsed);
		KjColorPanel.Visibility = ((panel == "color") ? Visibility.Visible : Visibility.Collapsed);
		KjEffectPanel.Visibility = ((panel == "effect") ? Visibility.Visible : Visibility.Collapsed);
		KjPositionPanel.Visibility = ((panel == "position") ? Visibility.Visible : Visibility.Collapsed);
		SetKjEditorTabVisual(KjGeneralTabButton, panel == "general");
		SetKjEditorTabVisual(KjColorTabButton, panel == "color");
		SetKjEditorTabVisual(KjEffectTabButton, panel == "effect");
		SetKjEditorTabVisual(KjPositionTabButton, panel == "position");
	}

	/// <summary>
	/// A frozen brush is immutable, so one static instance can be shared by every tab button.
	/// </summary>
	private static SolidColorBrush CreateFrozenKjBrush(byte r, byte g, byte b)
	{
		SolidColorBrush solidColorBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
		solidColorBrush.Freeze();
		return solidColorBrush;
	}

	/// <summary>
	/// Swaps between the shared KjTab* active and inactive brushes; a null button is ignored.
	/// </summary>
	private static void SetKjEditorTabVisual(Button button, bool active)
	{
		if (button != null)
		{
			button.Foreground = (active ? KjTabActiveForeground : KjTabForeground);
			button.Background = (active ? KjTabActiveBackground : KjTabBackground);
			button.BorderBrush = (active ? KjTabActiveBorder : KjTabBorder);
		}
	}

	private void KjGeneralTab_Click(object sender, RoutedEventArgs e)
	{
		ShowKjEditorPanel("general");
	}

	private void KjColorTab_Click(object sender, RoutedEventArgs e)
	{
		ShowKjEditorPanel("color");
	}

	private void KjEffectTab_Click(object sender, RoutedEventArgs e)
	{
		ShowKjEditorPanel("effect");
	}

	/// <summary>
	/// Guards run in order: LAN check, then access (with a message), then the sender's Tag must
	/// hold a KjItem. Setting SelectedItem can raise KjItemsListBox_SelectionChanged, which loads
	/// the same item and refreshes the preview. The editor is then loaded here directly and opened
	/// on the general tab.
	/// </summary>
	private async void KjCardSettingsButton_Click(object sender, RoutedEventArgs e)
	{
		if (!NetworkGuard.EnsureTrustedLanConnection())
		{
			return;
		}
		if (!HasFullAccess())
		{
			AppMessageBox.Show("Bu işlem için yetkiniz yok.");
			return;
		}
		if (!(sender is FrameworkElement frameworkElement) || !(frameworkElement.Tag is KjItem selected))
		{
			return;
		}
		KjItemsListBox.SelectedItem = selected;
		LoadKjItemToEditor(selected);
		ShowKjEditorPanel("general");
		await System.Threading.Tasks.Task.CompletedTask;
	}

	private async void KjMoveUpButton_Click(object sender, RoutedEventArgs e)
	{
		if (!NetworkGuard.EnsureTrustedLanConnection())
		{
			return;
		}
		if (!HasFullAccess())
		{
			AppMessageBox.Show("Bu işlem için yetkiniz yok.");
			return;
		}
		if (!(sender is FrameworkElement frameworkElement) || !(frameworkElement.Tag is KjItem item))
		{
			return;
		}
		// -1 moves the card one place earlier among the reorderable (non-fixed) cards.
		await MoveKjCardAsync(item, -1);
	}

	private async void KjMoveDownButton_Click(object sender, RoutedEventArgs e)
	{
		if (!NetworkGuard.EnsureTrustedLanConnection())
		{
			return;
		}
		if (!HasFullAccess())
		{
			AppMessageBox.Show("Bu işlem için yetkiniz yok.");
			return;
		}
		if (!(sender is FrameworkElement frameworkElement) || !(frameworkElement.Tag is KjItem item))
		{
			return;
		}
		// +1 moves the card one place later among the reorderable (non-fixed) cards.
		await MoveKjCardAsync(item, 1);
	}

	/// <summary>
	/// Swaps a card with its neighbour among non-fixed cards: the two items exchange Layer values
	/// and list positions, and the engine layers are swapped to match. Fixed items never move and
	/// are skipped when finding a neighbour. _isMovingKjCard blocks re-entry and also mutes the
	/// selection handler while the move reselects the item. Any engine failure lands in the catch:
	/// it is logged and shown, and the local swap after the failing command is skipped.
	/// </summary>
	private async System.Threading.Tasks.Task MoveKjCardAsync(KjItem item, int direction)
	{
		if (IsFixedKjItem(item))
		{
			return;
		}
		if (_isMovingKjCard)
		{
			return;
		}
		_isMovingKjCard = true;
		try
		{
			// For example, with _kjItems [F, A, B, C] where F is fixed, this list is [A, B, C],
			// and moving B up pairs it with A.
			List<KjItem> reorderable = _kjItems.Where((KjItem x) => !IsFixedKjItem(x)).ToList();
			int index = reorderable.IndexOf(item);
			if (index < 0)
			{
				return;
			}
			int swapIndex = index + direction;
			if (swapIndex < 0 || swapIndex >= reorderable.Count)
			{
				return;
			}
			KjItem swapItem = reorderable[swapIndex];
			int itemOldLayer = item.Layer;
			int swapOldLayer = swapItem.Layer;
			// Equal layers would make the swap a no-op on the engine, so nothing changes.
			if (itemOldLayer == swapOldLayer)
			{
				return;
			}
			// A card counts as previewed when its layer is in the preview set or it is on air; the
			// flag follows the item to its new layer below.
			bool itemPreviewActive = _activeKjPreviewLayers.Contains(itemOldLayer) || item.IsOnAir;
			bool swapPreviewActive = _activeKjPreviewLayers.Contains(swapOldLayer) || swapItem.IsOnAir;
			bool bothOnAir = item.IsOnAir && swapItem.IsOnAir;
			bool bothOffAir = !item.IsOnAir && !swapItem.IsOnAir;
			// True when exactly one of the two is on air; that pairing is refused with a message
			// and nothing is changed.
			bool mixedOnAirState = !((item.IsOnAir) == (swapItem.IsOnAir));
			if (mixedOnAirState)
			{
				LanviTec.App.Views.Common.AppMessageBox.Show("Yayında olan bir KJ ile yayında olmayan bir KJ'nin yeri değiştirilemez.\n\nÖnce yayındaki KJ'yi yayından alın (ya da ikisini de yayına alın), sonra sırayı değiştirin.", "KJ Sırası");
				return;
			}
			if (_engine.IsConnected)
			{
				if (bothOnAir)
				{
					// On air: layers are swapped on channel 4; channel 1 routes follow it. Templates
					// play on channel 1 itself, so two of them are swapped there too. Mixer
					// settings are then re-applied below.
					if (item.Type == "sablon" && swapItem.Type == "sablon")
						await SwapEngineLayersAsync(1, itemOldLayer, swapOldLayer);
					// A reply not starting with "202" throws, so the model below is left
					// unchanged.
					await SwapEngineLayersAsync(4, itemOldLayer, swapOldLayer);
				}
				else if (bothOffAir && (itemPreviewActive || swapPreviewActive))
				{
					// Off air, the preview layers on channel 4 are swapped only when at least one
					// of the two is shown there, so the preview content follows its card.
					bool hadItem = _activeKjPreviewLayers.Contains(itemOldLayer);
					bool hadSwap = _activeKjPreviewLayers.Contains(swapOldLayer);
					await SwapEngineLayersAsync(4, itemOldLayer, swapOldLayer);
					_activeKjPreviewLayers.Remove(itemOldLayer);
					_activeKjPreviewLayers.Remove(swapOldLayer);
					if (hadItem)
					{
						_activeKjPreviewLayers.Add(swapOldLayer);
					}
					if (hadSwap)
					{
						_activeKjPreviewLayers.Add(itemOldLayer);
					}
				}
			}
			// The model is updated only after every engine swap succeeded, keeping layer numbers
			// and engine state aligned.
			item.Layer = swapOldLayer;
			swapItem.Layer = itemOldLayer;
			int itemListIndex = _kjItems.IndexOf(item);
			int swapListIndex = _kjItems.IndexOf(swapItem);
			if (itemListIndex >= 0 && swapListIndex >= 0)
			{
				_kjItems.Move(itemListIndex, swapListIndex);
			}
			// Rebuilds the preview set under the new layer numbers from the per-item flags. For
			// example, if item on 20 was previewed and swaps with 30, afterwards 30 is in the set.
			_activeKjPreviewLayers.Remove(itemOldLayer);
			_activeKjPreviewLayers.Remove(swapOldLayer);
			if (itemPreviewActive)
			{
				_activeKjPreviewLayers.Add(item.Layer);
			}
			if (swapPreviewActive)
			{
				_activeKjPreviewLayers.Add(swapItem.Layer);
			}
			// Mixer settings are re-sent for both items on both channels, so each on-air layer
			// gets the settings of the card now using it.
			if (_engine.IsConnected && bothOnAir)
			{
				await ApplyKjMixerSettingsToChannelAsync(item, 1);
				await ApplyKjMixerSettingsToChannelAsync(swapItem, 1);
				await ApplyKjMixerSettingsToChannelAsync(item, 4);
				await ApplyKjMixerSettingsToChannelAsync(swapItem, 4);
			}
			// Reselecting while _isMovingKjCard is still set skips the selection handler. The save
			// runs immediately rather than through the debounce timer.
			_selectedKjItem = item;
			KjItemsListBox.SelectedItem = item;
			LoadKjItemToEditor(item);
			KjItemsListBox.Items.Refresh();
			await SaveKjItemsAsync();
		}
		catch (Exception ex)
		{
			LanviTec.App.Core.Logging.AppLog.Warn(ex, "KJ sırası değiştirilemedi.");
			LanviTec.App.Views.Common.AppMessageBox.Show("KJ kartlarının sırası değiştirilemedi. Yayın motorunun bağlı olduğunu kontrol edip tekrar deneyin.", "KJ Sırası");
		}
		finally
		{
			_isMovingKjCard = false;
		}
	}

	/// <summary>
	/// Sends one swap command for two layers of the same channel, for example "SWAP 4-20 4-30". Any
	/// reply not starting with "202" throws, with the command and reply in the message.
	/// </summary>
	private async System.Threading.Tasks.Task SwapEngineLayersAsync(int channel, int layerA, int layerB)
	{
		string response = await _engine.SendAsync($"SWAP {channel}-{layerA} {channel}-{layerB}");
		if (!response.StartsWith("202"))
		{
			throw new Exception($"Yayın motoru SWAP komutu başarısız oldu.\n\nKomut: SWAP {channel}-{layerA} {channel}-{layerB}\nCevap: {response}");
		}
	}

	/// <summary>
	/// Skipped during a card move. Steps run in order: load the editor, put the current program
	/// behind the preview, clear off-air preview layers other than this card's, then show the card.
	/// An on-air card is replayed on preview only if its layer is not there yet. A video card loads
	/// through the video path, and every other type through PreviewKjItemAsync.
	/// </summary>
	private async void KjItemsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (_isMovingKjCard)
		{
			return;
		}
		if (!(KjItemsListBox.SelectedItem is KjItem selected))
		{
			return;
		}
		_selectedKjItem = selected;
		LoadKjItemToEditor(selected);
		KjPreviewTitleText.Text = selected.SafeName;
		await SendCurrentProgramToKjPreviewBackgroundAsync();
		await ClearOffAirKjPreviewLayersExceptAsync(selected);
		if (selected.IsOnAir)
		{
			if (!_activeKjPreviewLayers.Contains(selected.Layer))
			{
				await PlayKjOnPreviewLayerAsync(selected);
			}
		}
		else if (selected.Type == "video")
		{
			await LoadSelectedVideoKjToPreviewAsync();
		}
		else
		{
			await PreviewKjItemAsync(selected);
		}
	}

	private void KjPositionTab_Click(object sender, RoutedEventArgs e)
	{
		ShowKjEditorPanel("position");
	}

	/// <summary>
	/// _isLoadingKjEditor is raised for the whole fill, so slider and text handlers treat these
	/// writes as programmatic; finally clears it on any exit. Stored zero or negative zoom axes and
	/// crop ends show as 1.0, and zero or negative font size as 64. Shadow offsets of exactly 0
	/// show as 3 and a blur of 0 as 6, so a stored zero never appears in those sliders.
	/// </summary>
	private void LoadKjItemToEditor(KjItem item)
	{
		_isLoadingKjEditor = true;
		try
		{
			KjNameTextBox.Text = item.Name ?? "";
			KjSourceTextBox.Text = item.Source ?? "";
			// The source fields are hidden only for the "text" type, compared case-insensitively.
			Visibility visibility = (string.Equals(item.Type, "text", StringComparison.OrdinalIgnoreCase) ? Visibility.Collapsed : Visibility.Visible);
			if (KjSourceLabelText != null)
			{
				KjSourceLabelText.Visibility = visibility;
			}
			if (KjSourceTextBox != null)
			{
				KjSourceTextBox.Visibility = visibility;
			}
			KjLoopCheckBox.IsChecked = item.IsLoop;
			UpdateKjTypeSpecificGeneralPanels(item);
			KjOpacitySlider.Value = KjAlphaToOpacityPercent(item.Alpha);
			LoadKjColorGradeValues(item);
			LoadKjEffects(item);
			KjZoomSlider.Value = item.Zoom;
			KjZoomXSlider.Value = ((item.ZoomX <= 0.0) ? 1.0 : item.ZoomX);
			KjZoomYSlider.Value = ((item.ZoomY <= 0.0) ? 1.0 : item.ZoomY);
			KjPanXSlider.Value = item.PanX;
			KjPanYSlider.Value = item.PanY;
			KjRotationSlider.Value = item.Rotation;
			KjCropX1Slider.Value = item.CropX1;
			KjCropY1Slider.Value = item.CropY1;
			KjCropX2Slider.Value = ((item.CropX2 <= 0.0) ? 1.0 : item.CropX2);
			KjCropY2Slider.Value = ((item.CropY2 <= 0.0) ? 1.0 : item.CropY2);
			KjTextLine1TextBox.Text = ((!string.IsNullOrWhiteSpace(item.TextLine1)) ? item.TextLine1 : item.Text);
			KjTextLine2TextBox.Text = item.TextLine2 ?? "";
			KjTextFontSizeSlider.Value = ((item.TextFontSize <= 0.0) ? 64.0 : item.TextFontSize);
			KjTextFontSizeTextBox.Text = ((item.TextFontSize <= 0.0) ? 64.0 : item.TextFontSize).ToString("0", CultureInfo.InvariantCulture);
			SelectComboBoxText(KjTextFontFamilyComboBox, string.IsNullOrWhiteSpace(item.TextFontFamily) ? "Arial" : item.TextFontFamily);
			KjTextColorTextBox.Text = (string.IsNullOrWhiteSpace(item.TextColor) ? "#ffffffff" : item.TextColor);
			KjTextShadowEnabledCheckBox.IsChecked = item.TextShadowEnabled;
			KjTextShadowColorTextBox.Text = (string.IsNullOrWhiteSpace(item.TextShadowColor) ? "#ff000000" : item.TextShadowColor);
			KjTextShadowOffsetXSlider.Value = ((item.TextShadowOffsetX == 0.0) ? 3.0 : item.TextShadowOffsetX);
			KjTextShadowOffsetYSlider.Value = ((item.TextShadowOffsetY == 0.0) ? 3.0 : item.TextShadowOffsetY);
			KjTextShadowBlurSlider.Value = ((item.TextShadowBlur == 0.0) ? 6.0 : item.TextShadowBlur);
			ResetKjEffectControlsToDefaults();
			UpdateKjColorValueTexts();
			UpdateKjPositionValueTexts();
			KjPreviewTitleText.Text = item.SafeName;
			if (item.Type == "video")
			{
				// Not awaited here, so the loading flag is cleared without waiting for the
				// timeline load to finish.
				LoadKjVideoTimelineAsync(item);
			}
		}
		finally
		{
			_isLoadingKjEditor = false;
		}
	}

	/// <summary>
	/// Hides all four type panels, then shows at most one, checked in order: text, video-like,
	/// color, web. Image-like and other types leave every panel hidden. The transport controls
	/// appear only for the plain "video" type, not for logo types that point to a video file.
	/// </summary>
	private void UpdateKjTypeSpecificGeneralPanels(KjItem item)
	{
		KjVideoPlayerPanel.Visibility = Visibility.Collapsed;
		KjColorGeneralPanel.Visibility = Visibility.Collapsed;
		KjWebGeneralPanel.Visibility = Visibility.Collapsed;
		KjTextGeneralPanel.Visibility = Visibility.Collapsed;
		if (item == null)
		{
			return;
		}
		if (item.Type == "text")
		{
			KjTextGeneralPanel.Visibility = Visibility.Visible;
		}
		else if (IsVideoLikeKj(item))
		{
			KjVideoPlayerPanel.Visibility = Visibility.Visible;
			if (KjVideoTransportPanel != null)
			{
				KjVideoTransportPanel.Visibility = ((item.Type == "video") ? Visibility.Visible : Visibility.Collapsed);
			}
			if (item.Type == "video")
			{
				LoadKjVideoTimelineAsync(item);
			}
		}
		else if (IsColorLikeKj(item))
		{
			KjColorGeneralPanel.Visibility = Visibility.Visible;
			// The shown color comes from BackgroundColor, falling back to Source when that is
			// blank.
			string color = NormalizeKjEngineColor((!string.IsNullOrWhiteSpace(item.BackgroundColor)) ? item.BackgroundColor : item.Source);
			KjSelectedColorTextBox.Text = color;
			SetKjSelectedColorPreview(color);
		}
		else if (IsWebLikeKj(item))
		{
			KjWebGeneralPanel.Visibility = Visibility.Visible;
			KjSelectedWebSourceTextBox.Text = item.Source ?? "";
		}
		else
		{
			IsImageLikeKj(item);
		}
	}

	/// <summary>
	/// "video" always counts. The three logo types count only when the source file has a video
	/// extension.
	/// </summary>
	private bool IsVideoLikeKj(KjItem item)
	{
		if (item == null)
		{
			return false;
		}
		string type = item.Type ?? "";
		if (type == "video")
		{
			return true;
		}
		return (type == "live_logo" || type == "normal_logo" || type == "ad_logo") && IsVideoFileSource(item.Source);
	}

	/// <summary>
	/// "image" always counts. The three logo types count only when the source file has an image
	/// extension.
	/// </summary>
	private bool IsImageLikeKj(KjItem item)
	{
		if (item == null)
		{
			return false;
		}
		string type = item.Type ?? "";
		if (type == "image")
		{
			return true;
		}
		return (type == "live_logo" || type == "normal_logo" || type == "ad_logo") && IsImageFileSource(item.Source);
	}

	private bool IsWebLikeKj(KjItem item)
	{
		if (item == null)
		{
			return false;
		}
		return (item.Type ?? "") == "web_page";
	}

	private bool IsColorLikeKj(KjItem item)
	{
		if (item == null)
		{
			return false;
		}
		return item.Type == "color";
	}

	private bool IsFixedLogoVideoKj(KjItem item)
	{
		if (item == null)
		{
			return false;
		}
		// Unlike the other type checks, this one trims and lower-cases Type before comparing, so "
		// Live_Logo" also matches.
		string type = item.Type?.Trim().ToLowerInvariant() ?? "";
		if (!(type == "live_logo" || type == "normal_logo" || type == "ad_logo"))
		{
			return false;
		}
		return IsVideoFileSource(item.Source);
	}

	private bool IsVideoFileSource(string source)
	{
		if (string.IsNullOrWhiteSpace(source))
		{
			return false;
		}
		// Matching is by extension only and is case-insensitive: "clip.MOV" gives ".mov" and
		// matches. A path with no extension yields "" and returns false.
		string extension = Path.GetExtension(source).ToLowerInvariant();
		if (!(extension == ".mp4") && !(extension == ".mov") && !(extension == ".mxf") && !(extension == ".avi") && !(extension == ".mkv") && !(extension == ".ts") && !(extension == ".mpg") && !(extension == ".mpeg") && !(extension == ".webm"))
		{
			return extension == ".m4v";
		}
		return true;
	}

	private bool IsImageFileSource(string source)
	{
		if (string.IsNullOrWhiteSpace(source))
		{
			return false;
		}
		// Same extension-only, case-insensitive test as IsVideoFileSource, but against the image
		// list.
		string extension = Path.GetExtension(source).ToLowerInvariant();
		if (!(extension == ".png") && !(extension == ".jpg") && !(extension == ".jpeg") && !(extension == ".webp"))
		{
			return extension == ".bmp";
		}
		return true;
	}

	/// <summary>
	/// A color string that fails to parse leaves the swatch opaque black.
	/// </summary>
	private void SetKjSelectedColorPreview(string color)
	{
		try
		{
			string normalized = NormalizeKjEngineColor(color);
			KjSelectedColorPreview.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(normalized));
		}
		catch
		{
			KjSelectedColorPreview.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(byte.MaxValue, 0, 0, 0));
		}
	}

	private void KjSelectedColorTextBox_TextChanged(object sender, TextChangedEventArgs e)
	{
		if (!_isLoadingKjEditor)
		{
			SetKjSelectedColorPreview(KjSelectedColorTextBox.Text);
		}
	}

	/// <summary>
	/// Does nothing without a selected card. Only a confirmed dialog writes back, and the
	/// normalized hex goes to both the text box and the swatch.
	/// </summary>
	private void KjSelectedColorPickButton_Click(object sender, RoutedEventArgs e)
	{
		if (_selectedKjItem != null)
		{
			ColorPickerWindow window = new ColorPickerWindow(KjSelectedColorTextBox.Text)
			{
				Owner = this
			};
			if (window.ShowDialog().GetValueOrDefault())
			{
				string color = NormalizeKjEngineColor(window.SelectedHex);
				KjSelectedColorTextBox.Text = color;
				SetKjSelectedColorPreview(color);
			}
		}
	}
}
