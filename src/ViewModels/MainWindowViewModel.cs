/*
 * Backs the installer window: at construction it checks the .NET Framework runtime, detects the
 * package manager through _choco, clears its cache and loads package lists, then offers commands
 * to install the package manager, a chosen package or the runtime, and to reload lists. Long
 * operations share the _busy flag set by SetBusy; several entry points return early while it is
 * set, and computed flags such as CanInstallApp and PackagesEnabled are re-announced by hand
 * whenever _busy, _hasChoco, _dotNetReady, the selection or the tab change. Search results fill
 * BradaRens and OtherPackages, installed packages fill InstalledPackages, and ApplyFilter copies
 * matching entries into the Filtered collections. Mode, branch and tab setters start reloads
 * without awaiting them, and service progress flows through CreateProgress into Status, Progress
 * and LogText.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.ComponentModel;
using ElneRel.Services;
using ElneRel;
using Avalonia.Threading;
using Microsoft.Win32;
using System.Runtime.Versioning;
using NuGet.Versioning;

namespace ElneRel.ViewModels
{
    // MainWindowViewModel: Central view model for the ElneRel UI.
    // Responsibilities:
    // - Manage package lists (Elvatia, other software and installed packages) and keep
    //   SelectedPackage and the Install button state in sync with the active tab.
    // - Carry application-level metadata (version, environment, branch, package filters).
    // - Provide commands for async actions: install package manager, install app, refresh lists.
    // - Raise PropertyChanged notifications so views can bind to properties.
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Each service is created once per view model and reused by every operation;
        /// BindInstallerUrl pushes the installer URL and insecure flag into _choco before it is
        /// used.
        /// </summary>
        private readonly ChocoService _choco = new ChocoService();
        private readonly NugetSearchService _search = new NugetSearchService();
        private readonly DotNetRuntimeService _dotNetService = new DotNetRuntimeService();
        public string AppVersion
        {
            get
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return version != null ? $"Version {version.Major}.{version.Minor}.{version.Build}.{version.Revision}" : "Version Unknown";
            }
        }
        /// <summary>
        /// Both environment values are set only in the constructor, from whether the test
        /// environment variable holds any non-empty value.
        /// </summary>
        public string CurrentEnvironment { get; }
        public bool IsTestEnvironment { get; }
        
        // Mode and Branch properties
        public ObservableCollection<ModeConfiguration> AvailableModes { get; } = new ObservableCollection<ModeConfiguration>(ModeConfiguration.All);
        
        /// <summary>
        /// Starts as Demo; the selected mode's AdditionalTags are added to the search tags in
        /// SearchAsync.
        /// </summary>
        private ModeConfiguration _selectedMode = ModeConfiguration.Demo;
        public ModeConfiguration SelectedMode 
        { 
            get => _selectedMode; 
            set 
            { 
                if (_selectedMode != value) 
                { 
                    _selectedMode = value; 
                    OnPropertyChanged(); 
                    // Started without awaiting, so the setter returns before the search ends; when
                    // OnModeChangedAsync skips because no package manager is found or an operation
                    // is busy, the new mode only takes effect at the next search.
                    _ = OnModeChangedAsync(); 
                } 
            } 
        }
        
        public ObservableCollection<BranchConfiguration> AvailableBranches { get; } = new ObservableCollection<BranchConfiguration>(BranchConfiguration.All);
        
        /// <summary>
        /// Starts as Release; its TargetPackages and TargetTags drive the main search.
        /// </summary>
        private BranchConfiguration _selectedBranch = BranchConfiguration.Release;
        public BranchConfiguration SelectedBranch 
        { 
            get => _selectedBranch; 
            set 
            { 
                if (_selectedBranch != value) 
                { 
                    _selectedBranch = value; 
                    OnPropertyChanged(); 
                    // As with the mode, the reload runs unawaited and is skipped while busy or
                    // without a package manager.
                    _ = OnBranchChangedAsync(); 
                } 
            } 
        }
        /// <summary>
        /// installer_url and insecure reach _choco only when BindInstallerUrl next runs, so changes
        /// made here apply at the next bind; allow_package_choice is read by SearchAsync to keep
        /// every result or only the top one.
        /// </summary>
        public string installer_url { get; set; }
        public bool allow_package_choice { get; set; }
        public bool insecure { get; set; }
        /// <summary>
        /// Filled with the same instances as BradaRens in SearchAsync but never filtered.
        /// </summary>
        public ObservableCollection<PackageDisplayInfo> FoundPackages { get; } =
            new ObservableCollection<PackageDisplayInfo>();
        /// <summary>
        /// BradaRens, OtherPackages and InstalledPackages hold unfiltered results; ApplyFilter
        /// rebuilds the three Filtered collections below from them.
        /// </summary>
        public ObservableCollection<PackageDisplayInfo> BradaRens { get; } =
            new ObservableCollection<PackageDisplayInfo>();
        public ObservableCollection<PackageDisplayInfo> OtherPackages { get; } =
            new ObservableCollection<PackageDisplayInfo>();
        public ObservableCollection<PackageDisplayInfo> InstalledPackages { get; } =
            new ObservableCollection<PackageDisplayInfo>();
        public ObservableCollection<PackageDisplayInfo> FilteredBradaRens { get; } =
            new ObservableCollection<PackageDisplayInfo>();
        public ObservableCollection<PackageDisplayInfo> FilteredOtherPackages { get; } =
            new ObservableCollection<PackageDisplayInfo>();
        public ObservableCollection<PackageDisplayInfo> FilteredInstalledPackages { get; } =
            new ObservableCollection<PackageDisplayInfo>();

        /// <summary>
        /// Tab indexes as used in this class: 0 pairs with FilteredBradaRens, 1 with
        /// FilteredOtherPackages and 2 with FilteredInstalledPackages, where CanInstallApp is
        /// always false.
        /// </summary>
        private int _selectedTabIndex = 0;
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                if (_selectedTabIndex != value)
                {
                    // Order matters below: SelectedPackage is cleared before FilterText, so the
                    // ApplyFilter run by clearing a non-empty filter finds no current selection
                    // and leaves it null; clearing an already empty filter runs no ApplyFilter at
                    // all.
                    _selectedTabIndex = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(CanInstallApp));
                    // Clear selection when switching between tabs
                    SelectedPackage = null;
                    // Clear filter when switching tabs so user can see all packages
                    FilterText = string.Empty;
                    // Refresh installed packages list when user switches to Installed tab
                    if (value == 2)
                    {
                        // Index 2 is the Installed tab. Its list is reloaded on every switch to it
                        // while nothing is busy, and is not cached.
                        _ = RefreshInstalledPackagesAsync();
                    }
                }
            }
        }

        private PackageDisplayInfo _selectedPackage;
        public PackageDisplayInfo SelectedPackage
        {
            get => _selectedPackage;
            set
            {
                // No equality check: assigning the same package still raises both notifications,
                // which ApplyFilter relies on when it re-assigns the current selection.
                _selectedPackage = value;
                OnPropertyChanged();
                // Raise CanInstallApp to update the Install button state
                OnPropertyChanged(nameof(CanInstallApp));
            }
        }

        private string _filterText = string.Empty;
        public string FilterText
        {
            get => _filterText;
            set
            {
                // Only a real change refilters; assigning null to an empty filter counts as a
                // change, and ApplyFilter treats null as no filter.
                if (_filterText != value)
                {
                    _filterText = value;
                    OnPropertyChanged();
                    ApplyFilter();
                }
            }
        }
        private string _logText = string.Empty;
        public string LogText { get => _logText; set { _logText = value; OnPropertyChanged(); } }
        private string _status = "Initializing";
        public string Status { get => _status; set { _status = value; OnPropertyChanged(); } }
        private bool _isIndeterminate;
        public bool IsIndeterminate { get => _isIndeterminate; set { _isIndeterminate = value; OnPropertyChanged(); } }
        private double _progress;
        public double Progress { get => _progress; set { _progress = value; OnPropertyChanged(); } }
        /// <summary>
        /// _busy is written only by SetBusy and _hasChoco only by UpdateHasChoco, so those two
        /// methods are where the flags computed from them get re-announced.
        /// </summary>
        private bool _busy;
        private bool _hasChoco;
        private bool _isSearching;
        public bool IsSearching { get => _isSearching; set { _isSearching = value; OnPropertyChanged(); } }

        public bool CanInstallPackageManager => !_hasChoco && !_busy;
        /// <summary>
        /// All five conditions must hold: with the package manager found, a package selected,
        /// nothing busy, tab 1 active and the runtime ready this is true, and switching to tab 2
        /// alone makes it false.
        /// </summary>
        public bool CanInstallApp => _hasChoco && SelectedPackage != null && !_busy && SelectedTabIndex != 2 && _dotNetReady;

        private bool _dotNetReady = false;
        public bool DotNetReady
        {
            get => _dotNetReady;
            set
            {
                // Raises its dependents too, because CanInstallApp, PackagesEnabled and
                // PackagesDisabled read this field and have no setters of their own to notify.
                _dotNetReady = value;
                OnPropertyChanged(nameof(DotNetReady));
                OnPropertyChanged(nameof(CanInstallApp));
                OnPropertyChanged(nameof(PackagesEnabled));
                OnPropertyChanged(nameof(PackagesDisabled));
            }
        }

        /// <summary>
        /// Unlike CanInstallApp this ignores _busy and the selection; PackagesDisabled is its exact
        /// inverse for bindings that need the negated value.
        /// </summary>
        public bool PackagesEnabled => _dotNetReady && _hasChoco;
        public bool PackagesDisabled => !PackagesEnabled;

        private bool _dotNetRequiresInstallation = false;
        public bool DotNetRequiresInstallation
        {
            get => _dotNetRequiresInstallation;
            set
            {
                // ShowDotNetWarning is computed from this property, so it is re-announced here as
                // well.
                _dotNetRequiresInstallation = value;
                OnPropertyChanged(nameof(DotNetRequiresInstallation));
                OnPropertyChanged(nameof(ShowDotNetWarning));
            }
        }

        private string _dotNetStatus = string.Empty;
        public string DotNetStatus
        {
            get => _dotNetStatus;
            set
            {
                _dotNetStatus = value;
                OnPropertyChanged(nameof(DotNetStatus));
            }
        }

        public bool ShowDotNetWarning => DotNetRequiresInstallation;

        /// <summary>
        /// One token source is shared by every service call made by this view model.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        public AsyncCommand InstallPackageManagerCommand { get; }
        public AsyncCommand InstallCommand { get; }
        public AsyncCommand RefreshInstalledCommand { get; }
        public AsyncCommand RefreshPackagesCommand { get; }
        public AsyncCommand CheckDotNetCommand { get; }
        public AsyncCommand InstallDotNetCommand { get; }
        // Design-time / parameterless constructor for XAML designer
        public MainWindowViewModel() : this("", true, false) { }

        /// <summary>
        /// The parameterless constructor above passes an empty URL, package choice allowed and
        /// insecure off.
        /// </summary>
        public MainWindowViewModel(string installer_url, bool allow_package_choice, bool insecure)
        {
            IsTestEnvironment = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ELVATIA_INSTALLER_TEST_ENVIRONMENT"));
            CurrentEnvironment = IsTestEnvironment ? "TEST ENVIRONMENT" : "PRODUCTION";
            this.installer_url = installer_url;
            this.allow_package_choice = allow_package_choice;
            this.insecure = insecure;
            
            // Commands are created before initialization starts, so they exist when the view
            // binds; their actions read _busy and _hasChoco at run time.
            InstallPackageManagerCommand = new AsyncCommand(InstallPackageManagerAsync);
            InstallCommand = new AsyncCommand(InstallAsync);
            RefreshInstalledCommand = new AsyncCommand(RefreshInstalledPackagesAsync);
            RefreshPackagesCommand = new AsyncCommand(RefreshPackagesAsync);
            CheckDotNetCommand = new AsyncCommand(CheckDotNetRuntimeAsync);
            InstallDotNetCommand = new AsyncCommand(InstallDotNetRuntimeAsync);
            
            // InitializeAsync runs unawaited: the post-reboot check below runs once initialization
            // reaches its first pending await, so the Status set by either can be replaced by the
            // other depending on when the awaited calls complete.
            _ = InitializeAsync();
            CheckAndCleanupPostRebootStartup();
        }

        /// <summary>
        /// Runs the startup steps in sequence; an exception escaping them is logged in full and
        /// leaves Status at the initialization error text, while SearchAsync catches its own
        /// failures.
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                // 1. Check .NET Framework runtime compatibility FIRST
                await CheckDotNetRuntimeInternalAsync();
                
                // 2. Check for existing packages manager
                Status = "Checking package manager...";
                // Synchronous despite the Task: it binds the installer settings, then sets
                // _hasChoco from whether an executable path resolves.
                await DetectChocoAsync();
                
                // 3. Load available packages if package manager is present
                if (_hasChoco)
                {
                    Status = "Clearing cache...";
                    // The cache is cleared before the first search, and only when the package
                    // manager exists.
                    await _choco.ClearCacheAsync(_cts.Token);
                    await SearchAsync();
                }
                else
                {
                    Status = "Package manager not installed";
                }

                // Re-raises the computed flags once both the runtime and the package manager
                // checks have set their fields.
                RefreshUIState();
            }
            catch (Exception ex)
            {
                AppendLog(ex.ToString());
                Status = "Initialization error";
            }
        }

        /// <summary>
        /// Same notifications as SetBusy plus DotNetReady, without touching _busy.
        /// </summary>
        private void RefreshUIState()
        {
            OnPropertyChanged(nameof(CanInstallPackageManager));
            OnPropertyChanged(nameof(CanInstallApp));
            OnPropertyChanged(nameof(PackagesEnabled));
            OnPropertyChanged(nameof(PackagesDisabled));
            OnPropertyChanged(nameof(DotNetReady));
        }

        private void SetBusy(bool value)
        {
            // A plain bool rather than a count: when RefreshPackagesAsync or
            // InstallPackageManagerAsync call SearchAsync, the SetBusy(false) in SearchAsync's
            // finally clears the flag before the caller's own finally runs.
            _busy = value;
            OnPropertyChanged(nameof(CanInstallPackageManager));
            OnPropertyChanged(nameof(CanInstallApp));
            OnPropertyChanged(nameof(PackagesEnabled));
            OnPropertyChanged(nameof(PackagesDisabled));
        }

        private void UpdateHasChoco()
        {
            // Presence is judged only by a non-null resolved path; no version or health check
            // happens here.
            _hasChoco = _choco.ResolveExistingChocoExe() != null;
            OnPropertyChanged(nameof(CanInstallPackageManager));
            OnPropertyChanged(nameof(CanInstallApp));
            OnPropertyChanged(nameof(PackagesEnabled));
            OnPropertyChanged(nameof(PackagesDisabled));
        }

        private void BindInstallerUrl()
        {
            // Copies the current public values into the service; callers run this before each
            // _choco operation that may need them.
            _choco.InstallerUrl = installer_url;
            _choco.Insecure = insecure;
        }

        private void AppendLog(string line)
        {
            // The separator is added only after existing text, so an empty log becomes just the
            // line and AppendLog("") adds a blank line; the whole string is rebuilt and
            // re-announced on every call.
            LogText = LogText + (LogText.Length == 0 ? string.Empty : Environment.NewLine) + line;
        }

        private IProgress<(string message, int? percent)> CreateProgress()
        {
            // Progress<T> posts each report to the synchronization context captured here, so
            // creating it on the UI thread routes service updates back to the UI-bound properties.
            return new Progress<(string message, int? percent)>(p =>
            {
                Status = p.message;
                // A report of ("Downloading", 40) shows a determinate bar at 40; a later
                // ("Extracting", null) switches to indeterminate and leaves Progress at 40. Every
                // message is also appended to the log.
                if (p.percent.HasValue)
                {
                    IsIndeterminate = false;
                    Progress = p.percent.Value;
                }
                else
                {
                    IsIndeterminate = true;
                }
                AppendLog(p.message);
            });
        }

        private Task DetectChocoAsync()
        {
            BindInstallerUrl();
            UpdateHasChoco();
            return Task.CompletedTask;
        }

        private async Task InstallPackageManagerAsync()
        {
            // Does not consult _busy; the presence flag alone decides whether anything happens.
            if (_hasChoco) return; // no action
            try
            {
                SetBusy(true);
                BindInstallerUrl();
                Status = "Installing package manager...";
                var ok = await _choco.EnsureCustomChocoAsync(CreateProgress(), _cts.Token);
                // Presence is re-read rather than taken from ok, so the buttons follow what is
                // actually found afterwards.
                UpdateHasChoco();
                Status = ok ? "Package manager installed" : "Package manager install failed";
                if (ok)
                {
                    // Any exception from the reconfiguration is discarded so that a successful
                    // install still goes on to load packages.
                    try { _choco.ReconfigureChocolateyEnvironment(IsTestEnvironment); } catch { }
                    await SearchAsync();
                }
            }
            catch (Exception ex)
            {
                AppendLog(ex.ToString());
                Status = "Install error";
            }
            finally { SetBusy(false); }
        }

        private async Task SearchAsync()
        {
            try
            {
                // This return still runs the finally block, so SetBusy(false) executes even though
                // this call never set the flag.
                if (!_hasChoco)
                {
                    return;
                }

                SetBusy(true);
                IsSearching = true;
                Status = "Searching packages...";
                IsIndeterminate = true;
                // Lists are emptied before fetching, so a failed search leaves them empty;
                // InstalledPackages is not touched.
                FoundPackages.Clear();
                BradaRens.Clear();
                OtherPackages.Clear();
                
                // Get packages from selected mode and branch
                var tags = SelectedMode.AdditionalTags
                    .Concat(SelectedBranch.TargetTags)
                    .ToArray();
                
                // The tag list is the mode's AdditionalTags followed by the branch's TargetTags,
                // searched against the branch's TargetPackages.
                var rawPackages = await _search.SearchAsync(
                    SelectedBranch.TargetPackages, tags, _cts.Token);
                // Sorted newest first by NuGet version rather than by text, so 1.10.0 precedes
                // 1.9.0; a version that fails to parse ranks as 0.0.0, and equal versions fall
                // back to Id order.
                var packages = rawPackages
                    .OrderByDescending(r => NuGetVersion.TryParse(r.Version, out var pv) ? pv : new NuGetVersion(0, 0, 0))
                    .ThenBy(r => r.Id)
                    .ToList();

                // With choice disabled only the first sorted entry, the highest version, is kept;
                // an empty result stays empty.
                if (!allow_package_choice)
                {
                    var latest = packages.FirstOrDefault();
                    if (latest != null)
                        packages = new List<PackageInfo> { latest };
                }

                foreach (var r in packages)
                {
                    // One instance is shared by FoundPackages and BradaRens, while Tags is copied
                    // into a new array.
                    var p = new PackageDisplayInfo
                    {
                        Id = r.Id,
                        Version = r.Version,
                        Description = r.Description,
                        Tags = r.Tags.ToArray(),
                        ReleaseNotes = r.ReleaseNotes,
                        Published = r.Published
                    };
                    FoundPackages.Add(p);
                    BradaRens.Add(p);
                }

                // Search for all other software
                try
                {
                    // The second search has its own try, so its failure logs only the message and
                    // keeps the main results already loaded.
                    var otherTags = new[] { "elvatia-installer" };
                    var otherPackages = await _search.SearchAllPackagesAsync(otherTags, _cts.Token);
                    foreach (var r in otherPackages)
                    {
                        var p = new PackageDisplayInfo
                        {
                            Id = r.Id,
                            Version = r.Version,
                            Description = r.Description,
                            Tags = r.Tags.ToArray(),
                            ReleaseNotes = r.ReleaseNotes,
                            Published = r.Published
                        };
                        OtherPackages.Add(p);
                    }
                }
                catch (Exception otherEx)
                {
                    AppendLog($"Error searching for other software: {otherEx.Message}");
                }

                // Apply filter to populate FilteredLists
                ApplyFilter();

                // Select the first visible Bradaren
                SelectedPackage = FilteredBradaRens.FirstOrDefault();
                // Counts are of the unfiltered lists, not the filtered views.
                Status = $"Found {BradaRens.Count} Bradaren(s), {OtherPackages.Count} other software";
                RefreshUIState();
            }
            catch (Exception ex)
            {
                AppendLog(ex.ToString());
                Status = "Search error";
            }
            finally
            {
                // Reset on every exit path, including the early return when no package manager is
                // present.
                IsIndeterminate = false;
                IsSearching = false;
                SetBusy(false);
            }
        }

        private void ApplyFilter()
        {
            // A filter of "  Core " becomes "core" and matches an Id such as App.Core; a null or
            // blank filter keeps every entry whose Id is non-null.
            var filter = FilterText?.Trim().ToLower() ?? string.Empty;
            // Captured before the three lists are cleared and rebuilt.
            var currentSelection = SelectedPackage;

            // Filter Elvatia packages
            FilteredBradaRens.Clear();
            foreach (var pkg in BradaRens)
            {
                // Entries with a null Id are always dropped, even with no filter; a null Version,
                // Description or RevisionDisplay counts as not matching.
                if (pkg?.Id == null) continue;
                if (string.IsNullOrEmpty(filter) ||
                    pkg.Id.ToLower().Contains(filter) ||
                    (pkg.Version?.ToLower().Contains(filter) ?? false) ||
                    (pkg.Description?.ToLower().Contains(filter) ?? false) ||
                    (pkg.RevisionDisplay?.ToLower().Contains(filter) ?? false))
                {
                    FilteredBradaRens.Add(pkg);
                }
            }

            // Filter Other packages
            FilteredOtherPackages.Clear();
            foreach (var pkg in OtherPackages)
            {
                if (pkg?.Id == null) continue;
                if (string.IsNullOrEmpty(filter) ||
                    pkg.Id.ToLower().Contains(filter) ||
                    (pkg.Version?.ToLower().Contains(filter) ?? false) ||
                    (pkg.Description?.ToLower().Contains(filter) ?? false) ||
                    (pkg.RevisionDisplay?.ToLower().Contains(filter) ?? false))
                {
                    FilteredOtherPackages.Add(pkg);
                }
            }

            // Filter Installed packages
            FilteredInstalledPackages.Clear();
            foreach (var pkg in InstalledPackages)
            {
                if (pkg?.Id == null) continue;
                if (string.IsNullOrEmpty(filter) ||
                    pkg.Id.ToLower().Contains(filter) ||
                    (pkg.Version?.ToLower().Contains(filter) ?? false) ||
                    (pkg.Description?.ToLower().Contains(filter) ?? false) ||
                    (pkg.RevisionDisplay?.ToLower().Contains(filter) ?? false))
                {
                    FilteredInstalledPackages.Add(pkg);
                }
            }

            // Keep the selection in the visible tab. Only update SelectedPackage if the
            // previously selected package is visible in the active tab; otherwise do nothing.
            if (currentSelection != null)
            {
                bool foundInVisible = false;
                // The tab index picks which filtered list counts as visible; any other index
                // leaves the selection untouched.
                if (SelectedTabIndex == 0)
                {
                    foundInVisible = FilteredBradaRens.Contains(currentSelection);
                }
                else if (SelectedTabIndex == 1)
                {
                    foundInVisible = FilteredOtherPackages.Contains(currentSelection);
                }
                else if (SelectedTabIndex == 2)
                {
                    foundInVisible = FilteredInstalledPackages.Contains(currentSelection);
                }

                if (foundInVisible)
                {
                    // Re-assign to keep UI synchronized
                    SelectedPackage = currentSelection;
                }
            }
        }

        private async Task RefreshInstalledPackagesAsync()
        {
            // This is skipped while another operation holds the busy flag, which that operation
            // clears itself.
            if (_busy) return;
            // The busy check above sits outside the try, so a skipped call never reaches the
            // finally and cannot clear a flag held by another operation.
            try
            {
                if (!_hasChoco)
                {
                    return;
                }

                SetBusy(true);
                IsSearching = true;
                Status = "Loading installed packages...";
                IsIndeterminate = true;
                InstalledPackages.Clear();

                // Each item is an (id, version) pair; the list is rebuilt from scratch and ordered
                // by id.
                var rawPackages = await _choco.ListInstalledPackagesAsync(_cts.Token);
                AppendLog($"RefreshInstalledPackages: Received {rawPackages.Count} packages from choco");
                foreach (var (id, version) in rawPackages.OrderBy(p => p.Item1))
                {
                    AppendLog($"  Adding: {id} {version}");
                    // Description is the fixed text "Installed package", so a filter of
                    // "installed" matches every entry in this list.
                    InstalledPackages.Add(new PackageDisplayInfo
                    {
                        Id = id,
                        Version = version,
                        Description = "Installed package"
                    });
                }
                AppendLog($"RefreshInstalledPackages: InstalledPackages.Count = {InstalledPackages.Count}");
                // ApplyFilter rebuilds all three filtered lists, not only the installed one.
                ApplyFilter();
                AppendLog($"RefreshInstalledPackages: After filter, FilteredInstalledPackages.Count = {FilteredInstalledPackages.Count}");
                Status = $"Found {InstalledPackages.Count} installed package(s)";
            }
            catch (Exception ex)
            {
                AppendLog(ex.ToString());
                Status = "Error loading installed packages";
            }
            finally
            {
                IsIndeterminate = false;
                IsSearching = false;
                SetBusy(false);
            }
        }

        private async Task RefreshPackagesAsync()
        {
            if (_busy) return;
            try
            {
                if (!_hasChoco)
                {
                    return;
                }

                SetBusy(true);
                IsSearching = true;
                Status = "Clearing cache and refreshing packages...";
                // If clearing the cache throws, SearchAsync never runs, so the catch below resets
                // IsSearching itself.
                await _choco.ClearCacheAsync(_cts.Token);
                await SearchAsync();
                // SearchAsync reports its own failure in the status, which is kept.
                if (Status != "Search error") Status = "Packages refreshed successfully";
            }
            catch (Exception ex)
            {
                AppendLog($"Error refreshing packages: {ex}");
                Status = "Error refreshing packages";
                IsSearching = false;
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async Task OnBranchChangedAsync()
        {
            // Skipped under the same conditions as a mode change; the filter is cleared first,
            // which refilters the old lists before the search replaces them.
            if (!_hasChoco || _busy) return;
            AppendLog($"Switched to {SelectedBranch.Name} branch");
            FilterText = string.Empty;
            await SearchAsync();
        }

        private async Task OnModeChangedAsync()
        {
            if (!_hasChoco || _busy) return;
            AppendLog($"Switched to {SelectedMode.Name} mode");
            FilterText = string.Empty;
            await SearchAsync();
        }

        private async Task InstallAsync()
        {
            try
            {
                if (SelectedPackage == null || !_hasChoco) return;
                SetBusy(true);
                // Id and version are read before any await, so changing the selection during the
                // install does not change what is installed.
                var id = SelectedPackage.Id;
                var ver = SelectedPackage.Version;

                BindInstallerUrl();
                
                // Install is supported on Windows only
                if (!OperatingSystem.IsWindows())
                {
                    // This return comes after SetBusy(true), so the finally still clears the flag.
                    AppendLog("Install is only supported on Windows.");
                    Status = "Unsupported platform";
                    return;
                }
                
                var prog = CreateProgress();
                var code = await _choco.InstallPackageAsync(id, prog, _cts.Token, ver);
                // Exit code 0 counts as success; any other value, say 5, shows "Install failed
                // (5)".
                Status = code == 0 ? "Install completed" : $"Install failed ({code})";
            }
            catch (Exception ex)
            {
                AppendLog(ex.ToString());
                Status = "Error";
            }
            finally { SetBusy(false); }
        }

        #region .NET Runtime Management

        private async Task CheckDotNetRuntimeInternalAsync()
        {
            // Does not set _busy itself; InitializeAsync calls this directly, and
            // CheckDotNetRuntimeAsync wraps it in the busy flag.
            try
            {
                Status = "Checking .NET Framework...";
                var result = await _dotNetService.CheckDotNetRuntimeAsync();
                
                DotNetStatus = result.StatusMessage;
                DotNetRequiresInstallation = result.RequiresInstallation;
                // DotNetReady is always the negation of RequiresInstallation in this method, and a
                // failed check also counts as needing installation, which blocks CanInstallApp and
                // PackagesEnabled.
                DotNetReady = !result.RequiresInstallation;
                
                if (result.RequiresInstallation)
                {
                    AppendLog($"⚠ .NET Framework Check: {result.StatusMessage}");
                    Status = ".NET Framework update required";
                }
                else
                {
                    AppendLog($"✓ .NET Framework Check: {result.StatusMessage}");
                    Status = ".NET Framework is compatible";
                }
            }
            catch (Exception ex)
            {
                AppendLog($"Error checking .NET Framework: {ex.Message}");
                DotNetStatus = $"Error checking .NET Framework: {ex.Message}";
                DotNetRequiresInstallation = true;
                DotNetReady = false;
                Status = ".NET Framework check failed";
            }
        }

        private async Task CheckDotNetRuntimeAsync()
        {
            // Command entry point: refused while busy, then holds the flag for the duration of the
            // check.
            if (_busy) return;
            try
            {
                SetBusy(true);
                await CheckDotNetRuntimeInternalAsync();
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async Task InstallDotNetRuntimeAsync()
        {
            if (_busy) return;
            try
            {
                SetBusy(true);
                AppendLog("");
                AppendLog("Starting .NET Framework 4.8 installation...");
                AppendLog("⚠ IMPORTANT: This installation may require a system reboot to complete.");
                AppendLog("The installer will show a progress window and will ask before restarting your computer.");
                AppendLog("Please save any unsaved work before proceeding.");
                AppendLog("");
                Status = "Installing .NET Framework 4.8...";
                
                var progress = CreateProgress();
                // A failed result is reported through Success, Message and Error; an exception
                // instead reaches the catch below.
                var result = await _dotNetService.InstallDotNetRuntimeAsync(progress, _cts.Token);
                
                if (result.Success)
                {
                    AppendLog($"✓ .NET Framework Installation: {result.Message}");
                    // The restart status and instructions are logged whenever Success is true,
                    // whether or not RequiresReboot is set.
                    Status = "RESTART REQUIRED - Relaunch Package Manager after restart";
                    AppendLog("");
                    AppendLog("🔄 RESTART REQUIRED 🔄");
                    AppendLog("═══════════════════════════════════════════════════════");
                    AppendLog("The .NET Framework 4.8 installation has completed successfully.");
                    AppendLog("═══════════════════════════════════════════════════════");
                    AppendLog("NEXT STEPS:");
                    AppendLog("1. Restart your computer now to complete .NET Framework setup");
                    AppendLog("2. After restarting, RELAUNCH this Package Manager application");
                    AppendLog("3. The Package Manager will detect .NET Framework and enable Elvatia Software installation");
                    AppendLog("4. Continue installing your Elvatia Software packages");
                    AppendLog("");
                    AppendLog("💡 IMPORTANT: You must relaunch this Package Manager app after the restart!");
                    AppendLog("💡 TIP: Save any unsaved work before restarting your computer.");
                    
                    if (result.RequiresReboot)
                    {
                        AppendLog("");
                        AppendLog("Note: The installer used /norestart to prevent automatic restart.");
                        AppendLog("This gives you control over when to restart your computer.");
                    }
                    
                    // Show restart dialog on UI thread
                    _ = Task.Run(async () =>
                    {
                        // The dialog is queued unawaited, so this method reaches SetBusy(false)
                        // while the dialog may still be open; with a main window it is modal
                        // through ShowDialog, otherwise it is shown non-modally.
                        try
                        {
                            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                            {
                                var dialog = new ElneRel.Views.RestartDialogWindow();
                                // Get the main window if available
                                var lifetime = Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
                                var mainWindow = lifetime?.MainWindow;
                                if (mainWindow != null)
                                {
                                    await dialog.ShowDialog(mainWindow);
                                }
                                else
                                {
                                    dialog.Show();
                                }
                            });
                        }
                        catch (Exception dialogEx)
                        {
                            // Logged through Post because AppendLog changes a bound property and
                            // this catch runs on a pool thread started by Task.Run.
                            Avalonia.Threading.Dispatcher.UIThread.Post(() => AppendLog($"Note: Could not show restart dialog: {dialogEx.Message}"));
                        }
                    });
                }
                else
                {
                    AppendLog($"⚠ .NET Framework Installation Failed: {result.Message}");
                    Status = "Installation failed";
                    
                    if (result.Error != null)
                    {
                        AppendLog($"Error details: {result.Error.Message}");
                    }
                    
                    // Provide specific help for compatibility issues
                    if (result.Message.Contains("5100") || result.Message.Contains("incompatible") || result.Message.Contains("not supported"))
                    {
                        // Reached only when Message contains one of the three substrings tested
                        // above, compared case-sensitively; the manual installation lines after
                        // this block are logged on every failure.
                        AppendLog("");
                        AppendLog("Troubleshooting steps for compatibility issues:");
                        AppendLog("1. Check if you're running Windows 10 version 1607+ or Windows Server 2016+");
                        AppendLog("2. Install Windows Updates and restart your computer");
                        AppendLog("3. Try running 'sfc /scannow' in an elevated command prompt");
                        AppendLog("4. Check if a newer .NET Framework version is already installed");
                        AppendLog("5. If the issue persists, try the offline installer instead");
                    }
                    
                    AppendLog("");
                    AppendLog("Manual installation options:");
                    AppendLog("1. Download from: https://dotnet.microsoft.com/en-us/download/dotnet-framework");
                    AppendLog("2. Look for '.NET Framework 4.8.1' and download the web installer");
                    AppendLog("3. Run the installer as Administrator");
                    AppendLog("4. Restart this application after installation");
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, while several other handlers in this
                // class log the full ToString.
                AppendLog($"⚠ Unexpected error during .NET installation: {ex.Message}");
                Status = "Installation error";
            }
            finally
            {
                SetBusy(false);
            }
        }

        public void OpenDotNetDownloadPage()
        {
            // A public method rather than a command: it runs without the busy check and logs after
            // the service call returns.
            _dotNetService.OpenDotNetDownloadPage();
            AppendLog("Opened .NET download page in web browser");
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name; derived properties are raised
        /// with explicit nameof values.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        #region Post-Reboot Detection
        
        /// <summary>
        /// Checks if the application was started after a reboot initiated by .NET Framework installation
        /// and sets an appropriate status message to inform the user.
        /// </summary>
        private void CheckAndCleanupPostRebootStartup()
        {
            try
            {
                if (!OperatingSystem.IsWindows())
                    return;

                // The flag matches only the exact text "true", so a stored "True" or 1 is ignored;
                // non-Windows systems return above, and any registry exception is ignored.
                using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\BradaRenManager");
                if (key?.GetValue("PostRebootStartup")?.ToString() == "true")
                {
                    AppendLog("🔄 Welcome back! Continuing Package Manager setup after restart...");
                    AppendLog("✓ .NET Framework installation completed successfully after restart.");
                    AppendLog("✓ Package Manager is now ready to install Elvatia Software packages.");
                    Status = "Ready - .NET Framework detected after restart";
                    
                    // Clean up the registry flag
                    CleanupAutoStartRegistry();
                }
            }
            catch (Exception)
            {
                // Ignore errors when checking startup state
            }
        }

        /// <summary>
        /// Removes the auto-start registry entry after successful startup recognition.
        /// </summary>
        private void CleanupAutoStartRegistry()
        {
            try
            {
                if (!OperatingSystem.IsWindows())
                    return;

                // Values under this Run key start programs at user logon, so deleting the entry
                // stops further automatic launches; a missing key yields null and skips the step.
                using var runKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", writable: true);
                if (runKey?.GetValue("BradaRenManager_PostReboot") != null)
                {
                    // Guarded by the GetValue check above, and passing false also keeps
                    // DeleteValue from throwing on a missing value.
                    runKey.DeleteValue("BradaRenManager_PostReboot", false);
                }

                // Also remove the special flag key
                using var flagKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\BradaRenManager", writable: true);
                // The flag is removed last, so if deleting the Run entry throws, this step is
                // skipped too and the welcome messages appear again at the next start.
                if (flagKey?.GetValue("PostRebootStartup") != null)
                {
                    flagKey.DeleteValue("PostRebootStartup", false);
                }
            }
            catch (Exception)
            {
                // Ignore cleanup errors
            }
        }

        #endregion
    }
}
