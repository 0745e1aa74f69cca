using Avalonia.Controls.Notifications;
using DynamicData;
using GrepoBot.Client.Common;
using GrepoBot.Client.Common.Notifications;
using GrepoBot.Client.Utils;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Engine.Logging;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using Material.Icons;
using ReactiveUI;
using RxVoid = ReactiveUI.Primitives.RxVoid;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;

namespace GrepoBot.Client.Pages.ConsolePage
{
	/// <summary>
	/// Backs the Console page: a live feed of the application log.
	/// <para/>
	/// The view observes <see cref="ILogService.Entries"/>, batches incoming entries into a DynamicData source list
	/// and caps memory by trimming the oldest operational and diagnostic entries independently.
	/// Log bursts are coalesced into a single update per flush window (default 100 ms).
	/// </summary>
	public class ConsoleViewModel : ViewModelBase, IDisposable
	{
		/// <summary>
		/// Maximum number of operational (non-diagnostic) entries kept in memory.
		/// </summary>
		public const int MAX_OPERATIONAL_ENTRIES = 500;

		/// <summary>
		/// Maximum number of diagnostic entries (debug and trace) kept in memory.
		/// These are trimmed independently from <see cref="MAX_OPERATIONAL_ENTRIES"/>.
		/// </summary>
		public const int MAX_DIAGNOSTIC_ENTRIES = 500;

		private const Int32 _BATCH_MAX_SIZE = 50;
		private const Int32 _BATCH_WINDOW_MS = 100;
		private const Int32 _SEARCH_THROTTLE_MS = 200;

		private const Double _TIMESTAMP_WIDTH_PRECISE = 96d;
		private const Double _TIMESTAMP_WIDTH_SECONDS = 64d;

		/// <summary>
		/// Filtered, read-only projection of the log buffer the DataGrid binds to.
		/// </summary>
		private readonly ReadOnlyObservableCollection<LogEntry> _displayedEntries;

		private readonly ILogger _logger;

		private readonly IDisposable _subscriptions;
		private readonly SourceList<LogEntry> _sourceList = new();
		private readonly INotificationService _notificationService;
		private readonly ILogService _logService;

		/// <summary>
		/// "Entries shown: N of M" banner text.
		/// </summary>
		private string counterText = System.String.Empty;

		/// <summary>
		/// Vertical-auto-follow toggle bound by the view's scroll viewer.
		/// </summary>
		private Boolean isAutoScrollEnabled = true;

		private Boolean isPreciseTimeEnabled;

		/// <summary>
		/// True when no entries are visible after filtering — drives the empty-state overlay.
		/// </summary>
		private Boolean isEmpty = true;

		private ConsoleCategoryOption selectedCategory = null!;
		private ConsoleLevelFilterOption selectedLevelFilter = null!;

		/// <summary>
		/// Free-text search applied case-insensitively against message and category.
		/// </summary>
		private String searchText = System.String.Empty;

		private Int32 totalCount;
		private Int32 visibleCount;

		/// <summary>
		/// Creates the Console page view model, wiring the log feed into a filtered presentation pipeline.
		/// </summary>
		public ConsoleViewModel(
			ILogger logger,
			ILogService logService,
			INotificationService notificationService,
			IConfigurationManager configurationManager,
			IScheduler mainThreadScheduler)
		{
			this._logger = logger;
			this._logService = logService;
			this._notificationService = notificationService;

			this.LevelFilterOptions =
			[
				 new ConsoleLevelFilterOption(ConsoleLevelFilter.InfoAndAbove,       GrepoBot.Lang.Resources.Console_Filter_InfoAndAbove),
				 new ConsoleLevelFilterOption(ConsoleLevelFilter.All,                GrepoBot.Lang.Resources.Console_Filter_All),
				 new ConsoleLevelFilterOption(ConsoleLevelFilter.WarningsAndErrors,  GrepoBot.Lang.Resources.Console_Filter_Warnings),
				 new ConsoleLevelFilterOption(ConsoleLevelFilter.ErrorsOnly,         GrepoBot.Lang.Resources.Console_Filter_Errors),
			];
			// The first option, InfoAndAbove, is the initial level filter.
			this.SelectedLevelFilter = this.LevelFilterOptions[0];
			this.CategoryOptions = CreateCategoryOptions();
			// The first category option is the null "all categories" entry.
			this.SelectedCategory = this.CategoryOptions[0];

			// --- Commands ---
			this.ClearCommand = ReactiveCommand.Create(this.Clear);
			this.CopyAllCommand = ReactiveCommand.CreateFromTask(this.CopyAllAsync);
			this.CopyLineCommand = ReactiveCommand.CreateFromTask<LogEntry>(this.CopyLineAsync);
			this.OpenLatestLogFileCommand = ReactiveCommand.Create(this.OpenLatestLogFile);
			this.OpenLogsFolderCommand = ReactiveCommand.Create(this.OpenLogsFolder);
			this.ToggleAutoScrollCommand = ReactiveCommand.Create(() => { this.IsAutoScrollEnabled = !this.IsAutoScrollEnabled; });

			// The search is throttled so a fast typist coalesces into as few filter passes as possible.
			var filterOptionsStream = this.WhenAnyValue(x => x.SelectedLevelFilter, x => x.SelectedCategory);

			// Skip(1) drops the initial value WhenAnyValue emits, and StartWith supplies an empty
			// term at once, so the first filter is not held back by the throttle.
			// DistinctUntilChanged ignores a throttled value that matches the previous term.
			var searchStream = this.WhenAnyValue(x => x.SearchText)
				.Skip(1)
				.Throttle(TimeSpan.FromMilliseconds(_SEARCH_THROTTLE_MS), TaskPoolScheduler.Default)
				.StartWith(System.String.Empty)
				.DistinctUntilChanged();

			// CombineLatest needs a value from both streams. Each selection or search change
			// rebuilds the predicate and re-evaluates every buffered entry.
			var filterStream = filterOptionsStream.CombineLatest(searchStream,
				(selection, search) => BuildFilter(selection.Property1, selection.Property2, search));

			// Flushes every 100 ms or after 50 entries, whichever comes first. Empty windows are
			// dropped so idle ticks do not produce empty edits. Batches arrive on the task pool,
			// not the UI thread.
			var inputStream = this._logService.Entries.Buffer(TimeSpan.FromMilliseconds(_BATCH_WINDOW_MS), _BATCH_MAX_SIZE, TaskPoolScheduler.Default)
										.Where(batch => batch.Count > 0);
				var inputSubscription = inputStream.Subscribe(this.AppendBatch);

			var displayedEntriesSubscribe = this._sourceList
				.Connect()
				.Filter(filterStream)
				.ObserveOn(mainThreadScheduler)
				.Bind(out this._displayedEntries, 25)
				.Subscribe(_ => this.UpdateCounters());
			// A batch that the filter hides entirely emits no change set above, so the counters
			// also follow the total.
			var totalCountSubscription = this._sourceList.CountChanged
				.ObserveOn(mainThreadScheduler)
				.Subscribe(_ => this.UpdateCounters());

			var consolePreciseTimeSubscription = configurationManager.Config.General
				.WhenAnyValue(general => general.IsConsolePreciseTimeEnabled)
				.ObserveOn(mainThreadScheduler)
				.Subscribe(enabled => this.IsPreciseTimeEnabled = enabled);
			// The subscription above delivers through the scheduler, so the property is also set
			// here to be correct as soon as the constructor returns.
			this.IsPreciseTimeEnabled = configurationManager.Config.General.IsConsolePreciseTimeEnabled;

			// The source list is part of this composite, so Dispose also disposes it.
			this._subscriptions = new CompositeDisposable(inputSubscription, displayedEntriesSubscribe, totalCountSubscription, consolePreciseTimeSubscription, this._sourceList);
			// Sets the banner and empty state without waiting for the first change set.
			this.UpdateCounters();
		}

		/// <summary>
		/// "Entries shown: N of M" banner text.
		/// </summary>
		public String CounterText
		{
			get => counterText;
			private set => this.RaiseAndSetIfChanged(ref counterText, value);
		}

		/// <summary>
		/// Read-only filtered collection the view binds to.
		/// </summary>
		public ReadOnlyObservableCollection<LogEntry> DisplayedEntries => this._displayedEntries;

		/// <summary>
		/// Appends a batch of log entries to the source list in a single edit and trims it to capacity.
		/// </summary>
		private void AppendBatch(IList<LogEntry> batch)
		{	
			// Adding and trimming in one Edit yields a single change set, so the filter and the
			// bound collection never see the list above capacity.
			this._sourceList.Edit(inner =>
			{
				inner.AddRange(batch);
				TrimToCapacity(inner);
			});
		}

		/// <summary>
		/// Removes every entry from the console.
		/// </summary>
		private void Clear()
		{
			this._sourceList.Clear();
		}

		/// <summary>
		/// Copies every currently-visible entry to the clipboard, separated by newlines.
		/// </summary>
		private async Task CopyAllAsync()
		{
			if (this._displayedEntries.Count == 0)
			{
				return;
			}

			// The starting capacity assumes about 96 characters per line; the builder grows if
			// lines are longer.
			var builder = new StringBuilder(this._displayedEntries.Count * 96);
			for (var i = 0; i < this._displayedEntries.Count; i++)
			{
				builder.AppendLine(this._displayedEntries[i].ToDisplayString(this.IsPreciseTimeEnabled));
			}

			var copied = await ClipboardUtilities.SetTextAsync(builder.ToString());
			// The toast only appears when the clipboard write reports success.
			if (copied)
			{
				this._notificationService.Show(NotificationCategory.Console, NotificationType.Information, GrepoBot.Lang.Resources.Console_Toast_Copied_Title,
													   System.String.Format(GrepoBot.Lang.Resources.Console_Toast_Copied_Msg, this._displayedEntries.Count));
			}
		}

		/// <summary>
		/// Copies one row to the clipboard — bound to the per-row context menu.
		/// </summary>
		private async Task CopyLineAsync(LogEntry? entry)
		{
			if (entry is null)
			{
				return;
			}

			// Unlike CopyAll, this shows no notification whether or not the copy succeeds.
			await ClipboardUtilities.SetTextAsync(entry.ToDisplayString(this.IsPreciseTimeEnabled));
		}

		/// <summary>
		/// Opens the active log file in the platform-default viewer.
		/// </summary>
		private void OpenLatestLogFile()
		{
			var path = this._logService.GetActiveLogFilePath();
			// With no active log file, the user gets a toast instead of an open attempt.
			if (path is null)
			{
				this._notificationService.Show(NotificationCategory.Console, NotificationType.Information, GrepoBot.Lang.Resources.Console_Toast_NoLogFile_Title,
													   GrepoBot.Lang.Resources.Console_Toast_NoLogFile_Msg);
				return;
			}

			this._logger.Debug($"Opening log file [{path}]...");
			this.TryOpenPath(path);
		}

		/// <summary>
		/// Opens the log directory in the platform's default file manager.
		/// </summary>
		private void OpenLogsFolder()
		{
			this._logger.Debug($"Opening logs folder [{this._logService.LogsDirectory}]...");
			this.TryOpenPath(this._logService.LogsDirectory);
		}

		// --- Helpers ---

		/// <summary>
		/// Best-effort open operation; swallows exceptions and logs them.
		/// </summary>
		private void TryOpenPath(String path)
		{
			try
			{
				UrlUtilities.OpenPath(path);
			}
			catch (Exception ex)
			{
				// The failure is only logged; no notification is shown.
				this._logger.Error($"Failed to open [{path}].", ex);
			}
		}

		/// <summary>
		/// Recomputes the visible/total counters from the displayed collection and the source list.
		/// </summary>
		private void UpdateCounters()
		{
			this.VisibleCount = this._displayedEntries.Count;
			// Counted after trimming, so this is at most MAX_OPERATIONAL_ENTRIES plus
			// MAX_DIAGNOSTIC_ENTRIES.
			this.TotalCount = this._sourceList.Count;
			this.IsEmpty = this.VisibleCount == 0;
			this.CounterText = System.String.Format(GrepoBot.Lang.Resources.Console_Lbl_Counter, this.VisibleCount, this.TotalCount);
		}

		// --- Filtering and trimming ---

		/// <summary>
		/// Builds a per-entry predicate from the active level/category/search filter options.
		/// </summary>
		private static Func<LogEntry, Boolean> BuildFilter(ConsoleLevelFilterOption levelOption, ConsoleCategoryOption categoryOption, String search)
		{
			// InfoAndAbove and any unlisted value both map to Information. The minimum is compared
			// with < against Severity, so it depends on the enum order from Trace upwards.
			var minimum = levelOption.Filter switch
			{
				ConsoleLevelFilter.All => LogSeverity.Trace,
				ConsoleLevelFilter.WarningsAndErrors => LogSeverity.Warning,
				ConsoleLevelFilter.ErrorsOnly => LogSeverity.Error,
				_ => LogSeverity.Information,
			};
			var category = categoryOption.Category;
			// A search of only whitespace trims to empty and matches every entry that passes level
			// and category.
			var term = search.Trim();

			return entry =>
			{
				if (entry.Severity < minimum)
				{
					return false;
				}
				// A null category means no category filter. Otherwise the match is ordinal and
				// case-sensitive.
				if (category != null && !System.String.Equals(entry.Category, category, System.StringComparison.Ordinal))
				{
					return false;
				}
				if (term.Length == 0)
				{
					return true;
				}
				// Besides message and category, the caller is searched too. An entry with a null
				// Caller only matches through its message or category.
				return entry.Message.Contains(term, System.StringComparison.OrdinalIgnoreCase)
					|| entry.Category.Contains(term, System.StringComparison.OrdinalIgnoreCase)
					|| (entry.Caller?.Contains(term, System.StringComparison.OrdinalIgnoreCase) ?? false);
			};
		}

		/// <summary>
		/// Populates the category-filter combobox with a sentinel "all" option plus every known category.
		/// </summary>
		private static IReadOnlyList<ConsoleCategoryOption> CreateCategoryOptions()
		{
			var categories = new[]
			{ "Farming", "Building", "BanditCamp", "Attack", "Culture", "Hide", "Scripts", "Session", "Browser", "Network", "Database", "Settings", "System", "General" };
			// Each name is both the filter key and its display text, so it must equal
			// LogEntry.Category exactly.
			var options = new List<ConsoleCategoryOption> { new(null, GrepoBot.Lang.Resources.Console_Filter_AllCategories) };
			options.AddRange(categories.Select(category => new ConsoleCategoryOption(category, category)));
			return options;
		}

		/// <summary>
		/// Returns whether the entry is a diagnostic entry (<see cref="LogSeverity.Trace"/> or <see cref="LogSeverity.Debug"/>).
		/// Diagnostic entries are trimmed independently from operational entries.
		/// </summary>
		private static Boolean IsDiagnostic(LogEntry entry) => entry.Severity <= LogSeverity.Debug;

		/// <summary>
		/// Evicts the oldest diagnostic entries (Trace or Debug) while their count exceeds <see cref="MAX_DIAGNOSTIC_ENTRIES"/>,
		/// and the oldest operational entries while their count exceeds <see cref="MAX_OPERATIONAL_ENTRIES"/>.
		/// </summary>
		private static void TrimToCapacity(IExtendedList<LogEntry> list)
		{
			var diagnosticCount = 0;
			foreach (var x in list)
			{
				if (IsDiagnostic(x))
				{
					diagnosticCount += 1;
				}
			}

			var diagnosticToDrop = Math.Max(0, diagnosticCount - MAX_DIAGNOSTIC_ENTRIES);
			// diagnosticToDrop holds how many diagnostic entries exceed their cap and
			// operationalToDrop how many operational entries exceed theirs; the scan below spends
			// each on the matching kind. Example: 530 diagnostic and 520 operational give 30 and
			// 20, so the oldest 30 diagnostic and the oldest 20 operational entries go.
			var operationalToDrop = Math.Max(0, list.Count - diagnosticCount - MAX_OPERATIONAL_ENTRIES);

			if (operationalToDrop == 0 && diagnosticToDrop == 0)
			{
				return;
			}

			var indexesToDrop = new List<Int32>(operationalToDrop + diagnosticToDrop);
			// The scan runs oldest first, so the indexes come out ascending, and it stops as soon
			// as both budgets reach zero.
			for (var i = 0; i < list.Count && (operationalToDrop > 0 || diagnosticToDrop > 0); i++)
			{
				if (IsDiagnostic(list[i]))
				{
					if (diagnosticToDrop > 0)
					{
						indexesToDrop.Add(i);
						diagnosticToDrop -= 1;
					}
				}
				else
				{
					if (operationalToDrop > 0)
					{
						indexesToDrop.Add(i);
						operationalToDrop -= 1;
					}
				}
			}

			// Removing from the end keeps the lower indexes valid. Adjacent indexes merge into one
			// RemoveRange, so [0,1,2,5] becomes RemoveRange(5,1) and then RemoveRange(0,3).
			for (var i = indexesToDrop.Count - 1; i >= 0; i--)
			{
				var end = indexesToDrop[i];
				var start = end;
				while (i > 0 && indexesToDrop[i - 1] == start - 1)
				{
					i--;
					start--;
				}
				list.RemoveRange(start, end - start + 1);
			}
		}

		public IReadOnlyList<ConsoleCategoryOption> CategoryOptions { get; }

		/// <summary>
		/// Toggles the timestamp column between per-second and per-second-with-milliseconds formatting.
		/// </summary>
		public Boolean IsPreciseTimeEnabled
		{
			get => this.isPreciseTimeEnabled;
			private set
			{
				this.RaiseAndSetIfChanged(ref this.isPreciseTimeEnabled, value);
				// TimestampColumnWidth is derived from this flag and has no setter, so its change
				// has to be raised here.
				this.RaisePropertyChanged(nameof(this.TimestampColumnWidth));
			}
		}

		/// <summary>
		/// Width used by the timestamp column when the view is bound.
		/// </summary>
		public Double TimestampColumnWidth => this.IsPreciseTimeEnabled ? _TIMESTAMP_WIDTH_PRECISE : _TIMESTAMP_WIDTH_SECONDS;

		/// <summary>
		/// Available severity-level filter options.
		/// </summary>
		public IReadOnlyList<ConsoleLevelFilterOption> LevelFilterOptions { get; }

		/// <summary>
		/// Free-text search applied case-insensitively against message and category.
		/// </summary>
		public String SearchText
		{
			get => searchText;
			set => this.RaiseAndSetIfChanged(ref searchText, value);
		}

		/// <summary>
		/// Currently selected category filter.
		/// </summary>
		public ConsoleCategoryOption SelectedCategory
		{
			get => selectedCategory;
			set => this.RaiseAndSetIfChanged(ref selectedCategory, value);
		}

		/// <summary>
		/// Currently selected level-of-detail filter.
		/// </summary>
		public ConsoleLevelFilterOption SelectedLevelFilter
		{
			get => selectedLevelFilter;
			set => this.RaiseAndSetIfChanged(ref selectedLevelFilter, value);
		}

		/// <summary>
		/// True when no entries are visible after filtering — drives the empty-state overlay.
		/// </summary>
		public Boolean IsEmpty
		{
			get => isEmpty;
			private set => this.RaiseAndSetIfChanged(ref isEmpty, value);
		}

		/// <summary>
		/// Vertical-auto-follow toggle bound by the view's scroll viewer.
		/// </summary>
		public Boolean IsAutoScrollEnabled
		{
			get => isAutoScrollEnabled;
			set => this.RaiseAndSetIfChanged(ref isAutoScrollEnabled, value);
		}

		/// <summary>
		/// Gets the total count.
		/// </summary>
		public Int32 TotalCount
		{
			get => totalCount;
			private set => this.RaiseAndSetIfChanged(ref totalCount, value);
		}

		/// <summary>
		/// Gets the visible count.
		/// </summary>
		public Int32 VisibleCount
		{
			get => visibleCount;
			private set => this.RaiseAndSetIfChanged(ref visibleCount, value);
		}

		public ReactiveCommand<RxVoid, RxVoid> ClearCommand { get; }
		public ReactiveCommand<RxVoid, RxVoid> CopyAllCommand { get; }
		public ReactiveCommand<LogEntry, RxVoid> CopyLineCommand { get; }
		public ReactiveCommand<RxVoid, RxVoid> OpenLatestLogFileCommand { get; }
		public ReactiveCommand<RxVoid, RxVoid> OpenLogsFolderCommand { get; }
		public ReactiveCommand<RxVoid, RxVoid> ToggleAutoScrollCommand { get; }

		/// <summary>
		/// Releases every subscription held by the page, including the log-feed observable.
		/// </summary>
		public void Dispose()
		{
			this._subscriptions.Dispose();
		}
	}

	/// <summary>
	/// A null Category marks the "all categories" option that turns off category filtering.
	/// </summary>
	public record ConsoleCategoryOption(String? Category, String DisplayName);

	/// <summary>
	/// Severity-level filter option for the Console page combobox.
	/// </summary>
	public record ConsoleLevelFilterOption(ConsoleLevelFilter Filter, String DisplayName);
}
