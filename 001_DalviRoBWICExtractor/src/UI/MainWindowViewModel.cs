/*
 * Holds the state behind the BWIC extraction window: the candidate instances and their selection,
 * category and family-name filtering, the scan scope, the host and service roles of the active
 * document and its links, the service categories, the engine options and the licence texts. The
 * constructor copies its inputs into observable collections, picks default selections, and
 * subscribes to every category, service option, instance and link, so that any change of theirs
 * ends in RaiseDerived. RaiseDerived re-announces the computed properties, which are rebuilt from
 * fields and collections on each read. BwicInstancesView filters the list with FilterBwicInstance.
 * It must be refreshed whenever the scope, the category selection or the family filter changes,
 * because the predicate reads those values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using Autodesk.Revit.DB;
using DalviRo.BWICExtractor.Core;
using DalviRo.BWICExtractor.Models;
using DalviRo.Licensing;

namespace DalviRo.BWICExtractor.UI
{
    /// <summary>
    /// No computed property caches its value. Each read recomputes from the fields and collections,
    /// so a computed property shows fresh values in bound controls only if PropertyChanged is
    /// raised for it, which is what RaiseDerived and the setters do.
    /// </summary>
    internal sealed class MainWindowViewModel : INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// Read only by the licence properties, to build the chip, banner and export-limit texts.
        /// </summary>
        private readonly Entitlement _entitlement;
        private readonly string _activeViewName;
        private readonly bool _canScanActiveView;
        /// <summary>
        /// Starts equal to _canScanActiveView and can only become true while that is true, because
        /// the ScanActiveView setter rejects true otherwise.
        /// </summary>
        private bool _scanActiveView;
        /// <summary>
        /// The list opens already narrowed to family names that contain this text, compared without
        /// regard to case.
        /// </summary>
        private string _familyNameFilter = "BWIC";
        private bool _activeDocumentAsHost = true;
        private bool _activeDocumentAsService = true;
        private bool _isImportMode = true;
        private bool _useBoundingBoxMode = true;
        /// <summary>
        /// Kept as raw text so the box can hold an entry that does not parse. IsToleranceValid and
        /// GetToleranceMm do the parsing.
        /// </summary>
        private string _toleranceMm = "10";
        private bool _excludeRooms = true;
        private bool _requireSolidGeometry = true;
        private bool _includeTotalsInExport = true;
        /// <summary>
        /// Off by default.
        /// </summary>
        private bool _writeTotalCountParameter;
        private string _statusText = string.Empty;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates the view-model.
        ///
        /// <paramref name="candidateInstances"/> are the family instances found in the
        /// allowed categories of the active document. <paramref name="linkInstances"/> are
        /// the Revit links of the model.
        /// </summary>
        public MainWindowViewModel(
            IReadOnlyList<BWICInstanceInfo> candidateInstances,
            IReadOnlyList<LinkOption> linkInstances,
            Entitlement entitlement,
            View? activeView)
        {
            _entitlement = entitlement;
            // A missing view leaves the name empty, and ScanScopeHint uses that empty name to tell
            // "no scannable view" apart from "a view that draws no BWIC".
            _activeViewName = activeView?.Name ?? string.Empty;
            ActiveViewId = activeView?.Id;
            // Example: a view named "Level 1" in which no candidate is visible gives false, so the
            // scope starts as whole model and cannot be switched back.
            _canScanActiveView = _activeViewName.Length > 0
                && candidateInstances.Any(i => i.VisibleInActiveView);
            _scanActiveView = _canScanActiveView;

            // The inputs are copied into observable collections and the input lists are not used
            // again.
            BwicInstances = new ObservableCollection<BWICInstanceInfo>(candidateInstances);
            Links = new ObservableCollection<LinkOption>(linkInstances);

            // Counts instances per category name, ignoring case, so "Generic Models" and "generic
            // models" share one key. Allowed names with no instances get a count of 0. Instances
            // whose category is not in the allowed list get no option, so the filter never shows
            // them.
            var instanceCountsByCategory = candidateInstances
                .GroupBy(i => i.CategoryName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            // Options are sorted by name, ignoring case, so the order does not depend on the order
            // in Constants.
            Categories = new ObservableCollection<CategoryOption>(
                Constants.AllowedCategoryDisplayNames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .Select(name => new CategoryOption
                    {
                        CategoryName = name,
                        InstanceCount = instanceCountsByCategory.TryGetValue(name, out int n) ? n : 0
                    }));
            // By default only Generic Models is selected. If that name is not among the allowed
            // categories, every category is selected instead, so the list never opens empty
            // through category choice alone.
            CategoryOption? generic = Categories.FirstOrDefault(
                c => string.Equals(c.CategoryName, "Generic Models", StringComparison.OrdinalIgnoreCase));
            if (generic != null)
            {
                generic.IsSelected = true;
            }
            else
            {
                foreach (CategoryOption category in Categories)
                {
                    category.IsSelected = true;
                }
            }

            // Each option starts selected exactly when it is on by default, so
            // ServiceCategoriesChanged is false when the window opens.
            ServiceCategoryOptions = new ObservableCollection<ServiceCategoryOption>(
                ServiceCategories.All.Select(d => new ServiceCategoryOption
                {
                    DisplayName = d.DisplayName,
                    CategoryId = d.CategoryId,
                    OnByDefault = d.OnByDefault,
                    IsSelected = d.OnByDefault
                }));
            // A service category does not decide which instances are listed. The handler therefore
            // raises the derived properties without refreshing the view.
            foreach (ServiceCategoryOption option in ServiceCategoryOptions)
            {
                option.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(ServiceCategoryOption.IsSelected))
                    {
                        RaiseDerived();
                    }
                };
            }

            // This runs after Categories and the scope fields are assigned, because the predicate
            // reads them as soon as the view evaluates it.
            BwicInstancesView = CollectionViewSource.GetDefaultView(BwicInstances);
            BwicInstancesView.Filter = FilterBwicInstance;

            // A category change alters which instances pass the filter. The view is refreshed
            // first, so VisibleInstances reflects the new list when the derived properties are
            // re-announced.
            foreach (CategoryOption category in Categories)
            {
                category.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(CategoryOption.IsSelected))
                    {
                        BwicInstancesView.Refresh();
                        RaiseDerived();
                    }
                };
            }

            // Selecting an instance does not change whether it passes the filter, so only the
            // derived properties are raised, with no view refresh.
            foreach (BWICInstanceInfo instance in BwicInstances)
            {
                instance.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(BWICInstanceInfo.IsSelected))
                    {
                        RaiseDerived();
                    }
                };
            }

            // Loaded links start in the service role. Unloaded links are left as they are, and
            // every link query below skips them anyway because it requires IsLoaded. This runs
            // before the handlers below are attached, so it raises no derived notifications.
            foreach (LinkOption link in Links.Where(l => l.IsLoaded))
            {
                link.UseAsService = true;
            }
            foreach (LinkOption link in Links)
            {
                // Any change a link reports raises the derived properties, whatever the property
                // name, unlike the other handlers.
                link.PropertyChanged += (_, _) => RaiseDerived();
            }

            // Runs only once, here. The status depends only on whether there are any candidates at
            // all.
            UpdateStatus();
        }

        #endregion

        #region Collections

        public ObservableCollection<BWICInstanceInfo> BwicInstances { get; }

        public ObservableCollection<LinkOption> Links { get; }

        public ObservableCollection<CategoryOption> Categories { get; }

        public ObservableCollection<ServiceCategoryOption> ServiceCategoryOptions { get; }

        /// <summary>
        /// Shares BwicInstances, filtered by FilterBwicInstance. VisibleInstances reads it in its
        /// current filtered order.
        /// </summary>
        public ICollectionView BwicInstancesView { get; }

        public string FamilyNameFilter
        {
            get => _familyNameFilter;
            set
            {
                // When Set reports no change, the refresh and the derived notifications are
                // skipped.
                if (!Set(ref _familyNameFilter, value))
                {
                    return;
                }
                BwicInstancesView.Refresh();
                RaiseDerived();
            }
        }

        #endregion

        #region Scan scope

        /// <summary>
        /// The id of the active view, or null when there is none.
        /// </summary>
        public ElementId? ActiveViewId { get; }

        /// <summary>
        /// False when the realised set is empty, for instance on a sheet, a schedule, a
        /// legend, or on a view that contains no BWIC instance.
        /// </summary>
        public bool CanScanActiveView => _canScanActiveView;

        /// <summary>
        /// The name of the active view, shown in the label so that it is clear what
        /// "this view" means at any moment.
        /// </summary>
        public string ActiveViewName => _activeViewName;

        /// <summary>
        /// Label of the active-view option.
        /// </summary>
        public string ActiveViewOptionLabel
            => _canScanActiveView
                ? "Scan active view (recommended)"
                : "Scan active view (not available here)";

        /// <summary>
        /// The consequence of the current choice, in words. It is recomputed from the two
        /// states and bound directly, so it cannot drift out of step with the option.
        /// </summary>
        public string ScanScopeHint
        {
            get
            {
                // Three cases give three texts: a scannable view in either scope, no view at all
                // (empty name), or a named view that draws no candidate instance.
                if (_canScanActiveView)
                {
                    return _scanActiveView
                        ? "Only what Revit draws in \"" + _activeViewName + "\": crop region, section "
                          + "box, view filters, hidden elements, phase and worksets all apply."
                        : "Every element in the project, whatever the active view shows. Slower, and "
                          + "the usual reason to choose it is a BWIC outside the current view.";
                }
                return _activeViewName.Length == 0
                    ? "The active view cannot be scanned (schedules, sheets and legends draw no model "
                      + "elements). Scanning the whole model instead."
                    : "No BWIC families are drawn in the active view, so there would be nothing to scan.";
            }
        }

        /// <summary>
        /// True when the scan is limited to what Revit draws in the active view. False
        /// examines every element in the project, whatever the active view shows.
        /// </summary>
        public bool ScanActiveView
        {
            get => _scanActiveView;
            set
            {
                // Ignored when the view is not scannable, so that the option cannot be
                // switched onto an empty realised set.
                if (!_canScanActiveView && value)
                {
                    return;
                }

                // Set raises ScanActiveView itself. The mirrored ScanWholeModel and the hint are
                // raised by hand, and the view is refreshed because the filter hides instances not
                // visible in the view when the scope is the active view.
                if (!Set(ref _scanActiveView, value))
                {
                    return;
                }
                OnPropertyChanged(nameof(ScanWholeModel));
                OnPropertyChanged(nameof(ScanScopeHint));
                BwicInstancesView.Refresh();
                RaiseDerived();
            }
        }

        /// <summary>
        /// The inverse of ScanActiveView, for a second option bound to the same state. Setting true
        /// always succeeds. Setting false on an unscannable view asks for ScanActiveView = true,
        /// which the setter rejects.
        /// </summary>
        public bool ScanWholeModel
        {
            get => !_scanActiveView;
            set => ScanActiveView = !value;
        }

        #endregion

        #region Filtering and selection

        /// <summary>
        /// The checks run in order: type, scope, category, family name. Any failing check hides the
        /// item.
        /// </summary>
        private bool FilterBwicInstance(object item)
        {
            if (!(item is BWICInstanceInfo info))
            {
                return false;
            }
            // Scoped to the active view: an instance that Revit does not draw there cannot
            // be contained by anything drawn there, so there is no point listing it.
            if (_scanActiveView && !info.VisibleInActiveView)
            {
                return false;
            }
            // Built again for each item, from the categories selected at the time the view is
            // refreshed, and matched without regard to case.
            HashSet<string> enabled = Categories.Where(c => c.IsSelected)
                .Select(c => c.CategoryName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!enabled.Contains(info.CategoryName))
            {
                return false;
            }
            // An empty or blank filter lets every instance that passed the earlier checks through.
            if (string.IsNullOrWhiteSpace(_familyNameFilter))
            {
                return true;
            }
            // A space separated filter, each term is required anywhere in the family
            // name. Terms are tested against the family name only, not the type name.
            string[] terms = _familyNameFilter.Split(
                new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return terms.All(term => info.FamilyName.IndexOf(
                term, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Neither refreshes nor raises anything itself. It relies on each option's IsSelected
        /// notification reaching the handler attached in the constructor.
        /// </summary>
        public void SelectAllCategories()
        {
            foreach (CategoryOption category in Categories)
            {
                category.IsSelected = true;
            }
        }

        public void ClearCategories()
        {
            foreach (CategoryOption category in Categories)
            {
                category.IsSelected = false;
            }
        }

        /// <summary>
        /// The instances that survive the current category selection and family name
        /// filter, in list order.
        /// </summary>
        public IReadOnlyList<BWICInstanceInfo> VisibleInstances
            => BwicInstancesView.Cast<BWICInstanceInfo>().ToList();

        /// <summary>
        /// Only instances passing the current filter are ticked, and hidden instances keep their
        /// state. RaiseDerived runs once more after the loop.
        /// </summary>
        public void SelectAllVisible()
        {
            foreach (BWICInstanceInfo info in VisibleInstances)
            {
                info.IsSelected = true;
            }
            RaiseDerived();
        }

        /// <summary>
        /// Clears the selection of every instance, not only of those visible. Earlier
        /// selections deliberately survive a change of the filter and the category
        /// selection, this is the way to discard them.
        /// </summary>
        public void ClearAllSelections()
        {
            foreach (BWICInstanceInfo info in BwicInstances)
            {
                info.IsSelected = false;
            }
            RaiseDerived();
        }

        /// <summary>
        /// Selection state is observed per instance, but the view does not refresh its
        /// DataTemplate triggers from the instance objects.
        /// </summary>
        public void NotifySelectionChanged() => RaiseDerived();

        /// <summary>
        /// In whole-model scope every instance is in scope. In active-view scope, only instances
        /// visible in that view are.
        /// </summary>
        private bool IsInScope(BWICInstanceInfo info) => !_scanActiveView || info.VisibleInActiveView;

        /// <summary>
        /// Counts selected instances that are in scope, even when the category or family filter
        /// hides them. A selection made before the filter changed still counts.
        /// </summary>
        public int SelectedCount => BwicInstances.Count(b => b.IsSelected && IsInScope(b));

        /// <summary>
        /// Ignores the category and family-name filters and applies only the scope.
        /// </summary>
        public int TotalCount => BwicInstances.Count(IsInScope);

        public string SelectionSummary => string.Format(
            CultureInfo.InvariantCulture,
            "of {0} instances selected",
            TotalCount);

        public string FilterSummary
        {
            get
            {
                // Shows the filter trimmed, and shows nothing when the filter is blank.
                return string.IsNullOrWhiteSpace(_familyNameFilter)
                    ? string.Empty
                    : string.Format(
                        CultureInfo.InvariantCulture,
                        "filtered by “{0}”",
                        _familyNameFilter.Trim());
            }
        }

        #endregion

        #region Roles

        public bool ActiveDocumentAsHost
        {
            get => _activeDocumentAsHost;
            set { if (Set(ref _activeDocumentAsHost, value)) RaiseDerived(); }
        }

        public bool ActiveDocumentAsService
        {
            get => _activeDocumentAsService;
            set { if (Set(ref _activeDocumentAsService, value)) RaiseDerived(); }
        }

        /// <summary>
        /// The two ticks combine into flags: both give Hosts | Services, and neither gives None,
        /// which makes SearchInDocument false.
        /// </summary>
        public ScanRoles ActiveDocumentRoles
            => (ActiveDocumentAsHost ? ScanRoles.Hosts : ScanRoles.None)
               | (ActiveDocumentAsService ? ScanRoles.Services : ScanRoles.None);

        public bool SearchInDocument => ActiveDocumentRoles != ScanRoles.None;

        /// <summary>
        /// Unloaded links never count, whatever their ticks say.
        /// </summary>
        public bool SearchInLinks => Links.Any(l => l.IsLoaded && l.UseAsService);

        public bool SearchLinkedHostModels => Links.Any(l => l.IsLoaded && l.UseAsHost);

        /// <summary>
        /// Builds one request for each loaded link that has at least one role, as a new list on
        /// every read.
        /// </summary>
        public IReadOnlyList<LinkScanRequest> LinkRoles
            => Links.Where(l => l.IsLoaded && (l.UseAsHost || l.UseAsService))
                    .Select(l => new LinkScanRequest
                    {
                        LinkInstanceId = l.LinkInstanceId,
                        Roles = (l.UseAsHost ? ScanRoles.Hosts : ScanRoles.None)
                                | (l.UseAsService ? ScanRoles.Services : ScanRoles.None)
                    })
                    .ToList();

        public bool HasLinks => Links.Count > 0;

        #endregion

        #region Service categories

        /// <summary>
        /// The BuiltInCategory ids the selection collects as services.
        /// </summary>
        public IReadOnlyCollection<long> SelectedServiceCategoryIds
            => new HashSet<long>(ServiceCategoryOptions.Where(o => o.IsSelected).Select(o => o.CategoryId));

        public int SelectedServiceCategoryCount
            => ServiceCategoryOptions.Count(o => o.IsSelected);

        /// <summary>
        /// Spells out what is actually being collected, and where that differs from the
        /// default set, so the reader does not have to remember which boxes they had
        /// already changed.
        /// </summary>
        public string ServiceCategorySummary
        {
            get
            {
                // Example: five categories on by default, the user ticks one more and unticks two.
                // The text is "4 categories will be collected as services. Changed from the
                // default: 1 added, 2 removed."
                int selected = SelectedServiceCategoryCount;
                string count = string.Format(
                    CultureInfo.InvariantCulture,
                    selected == 1
                        ? "{0} category will be collected as a service."
                        : "{0} categories will be collected as services.",
                    selected);

                int added = ServiceCategoryOptions.Count(o => o.IsSelected && !o.OnByDefault);
                int removed = ServiceCategoryOptions.Count(o => !o.IsSelected && o.OnByDefault);

                if (added == 0 && removed == 0)
                {
                    return count + " This is the default set.";
                }

                var parts = new List<string>();
                if (added > 0)
                {
                    parts.Add(string.Format(CultureInfo.InvariantCulture, "{0} added", added));
                }
                if (removed > 0)
                {
                    parts.Add(string.Format(CultureInfo.InvariantCulture, "{0} removed", removed));
                }
                return count + " Changed from the default: " + string.Join(", ", parts) + ".";
            }
        }

        /// <summary>
        /// Whether the selection has been touched at all.
        /// </summary>
        public bool ServiceCategoriesChanged
            => ServiceCategoryOptions.Any(o => o.IsSelected != o.OnByDefault);

        public void SelectAllServiceCategories()
        {
            foreach (ServiceCategoryOption option in ServiceCategoryOptions)
            {
                option.IsSelected = true;
            }
        }

        /// <summary>
        /// Restores exactly the start state, after which ServiceCategoriesChanged is false again.
        /// </summary>
        public void ResetServiceCategories()
        {
            foreach (ServiceCategoryOption option in ServiceCategoryOptions)
            {
                option.IsSelected = option.OnByDefault;
            }
        }

        public void ClearServiceCategories()
        {
            foreach (ServiceCategoryOption option in ServiceCategoryOptions)
            {
                option.IsSelected = false;
            }
        }

        /// <summary>
        /// The one place this selection takes effect, stated where the reader is choosing it.
        /// </summary>
        public string ServiceCategoryEffectHint
        {
            get
            {
                // The first text is chosen when the active document has only the Services role, or
                // when any loaded link is a service without also being a host. Every other
                // combination gets the second text.
                bool anyServiceOnlyLink = Links.Any(l => l.IsLoaded && l.UseAsService && !l.UseAsHost);
                return (ActiveDocumentRoles == ScanRoles.Services) || anyServiceOnlyLink
                    ? "This list decides what the Services tick collects, and what "
                      + "BWIC_DataExtract_MEPTotCounts counts."
                    : "Every model above is ticked in both roles, so nothing is filtered out of the "
                      + "results. This list still decides what BWIC_DataExtract_MEPTotCounts counts.";
            }
        }

        #endregion

        #region Engine options

        public bool IsImportMode
        {
            get => _isImportMode;
            set
            {
                if (!Set(ref _isImportMode, value))
                {
                    return;
                }
                // Set raises only IsImportMode, so the mirrored IsExportMode is raised here.
                // ShowExportLimitNote, which depends on the mode, comes through RaiseDerived.
                OnPropertyChanged(nameof(IsExportMode));
                RaiseDerived();
            }
        }

        public bool IsExportMode
        {
            get => !_isImportMode;
            set => IsImportMode = !value;
        }

        public bool UseBoundingBoxMode
        {
            get => _useBoundingBoxMode;
            set
            {
                if (!Set(ref _useBoundingBoxMode, value))
                {
                    return;
                }
                OnPropertyChanged(nameof(UseSolidMode));
                OnPropertyChanged(nameof(IsToleranceRelevant));
                RaiseDerived();
            }
        }

        public bool UseSolidMode
        {
            get => !_useBoundingBoxMode;
            set => UseBoundingBoxMode = !value;
        }

        /// <summary>
        /// The tolerance only applies to the bounding-box mode, so the input can be disabled in
        /// solid mode.
        /// </summary>
        public bool IsToleranceRelevant => _useBoundingBoxMode;

        public string ToleranceMm
        {
            get => _toleranceMm;
            set { if (Set(ref _toleranceMm, value)) RaiseDerived(); }
        }

        /// <summary>
        /// In solid mode the text is not checked, so a bad entry does not block a run. Parsing uses
        /// the invariant culture: "2.5" passes, while "2,5", "abc" and "-1" fail.
        /// </summary>
        public bool IsToleranceValid
        {
            get
            {
                if (!_useBoundingBoxMode)
                {
                    return true;
                }
                return double.TryParse(
                    _toleranceMm,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double value)
                    && value >= 0.0;
            }
        }

        /// <summary>
        /// Returns the parsed value, or 10 when the text is invalid or negative. For example, "0"
        /// gives 0, and "abc" or "-3" give 10.
        /// </summary>
        public double GetToleranceMm()
        {
            return double.TryParse(
                _toleranceMm,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double value)
                && value >= 0.0
                    ? value
                    : 10.0;
        }

        public bool ExcludeRooms
        {
            get => _excludeRooms;
            // No computed property reads this option, so only its own notification is raised, with
            // no RaiseDerived.
            set => Set(ref _excludeRooms, value);
        }

        public bool RequireSolidGeometry
        {
            get => _requireSolidGeometry;
            set => Set(ref _requireSolidGeometry, value);
        }

        public bool IncludeTotalsInExport
        {
            get => _includeTotalsInExport;
            set => Set(ref _includeTotalsInExport, value);
        }

        /// <summary>
        /// When on, each instance's BWIC total count is also written to a parameter of
        /// the model. Off by default, it modifies the model.
        /// </summary>
        public bool WriteTotalCountParameter
        {
            get => _writeTotalCountParameter;
            set => Set(ref _writeTotalCountParameter, value);
        }

        #endregion

        #region Licence

        /// <summary>
        /// True only on the free built-in evaluation.
        /// </summary>
        public bool IsTrial => _entitlement.IsTrial;

        /// <summary>
        /// Short text for the head of the window, for instance "Trial — 12 days left".
        /// </summary>
        public string LicenceChipText
        {
            get
            {
                if (!_entitlement.IsTrial)
                {
                    return _entitlement.LicenseType == LicenseType.Unlimited
                        ? "Licensed"
                        : string.Format(CultureInfo.InvariantCulture,
                            "Licensed — {0}", _entitlement.LicenseType);
                }
                // A null day count gives the plain text "Trial". A count of 1 uses the singular
                // form.
                int? days = _entitlement.DaysRemaining(DateTimeOffset.UtcNow);
                return days is { } n
                    ? string.Format(
                        CultureInfo.InvariantCulture,
                        n == 1 ? "Trial — {0} day left" : "Trial — {0} days left",
                        n)
                    : "Trial";
            }
        }

        /// <summary>
        /// The banner is shown only during a trial that limits the export.
        /// </summary>
        public bool ShowTrialBanner => _entitlement.IsTrial && _entitlement.HasExportLimit;

        public string TrialBannerText
        {
            get
            {
                // With no row limit the banner text is empty. ShowTrialBanner governs whether the
                // banner is shown at all.
                if (_entitlement.ExportRowLimit is not int limit)
                {
                    return string.Empty;
                }
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "Free trial — each Excel file can contain at most {0} BWIC families. "
                    + "Analysis is not limited.",
                    limit);
            }
        }

        /// <summary>
        /// Shown only when exporting to Excel, because the limit concerns the exported file.
        /// </summary>
        public bool ShowExportLimitNote => IsExportMode && _entitlement.HasExportLimit;

        public string ExportLimitNoteText
        {
            get
            {
                if (_entitlement.ExportRowLimit is not int limit)
                {
                    return string.Empty;
                }
                // Example: with a limit of 50 and 80 selected families, the note reads "the file
                // will contain the first 50 of 80 selected families".
                return SelectedCount <= limit
                    ? string.Format(
                        CultureInfo.InvariantCulture,
                        "Trial: up to {0} BWIC families per file. The current selection is within the limit.",
                        limit)
                    : string.Format(
                        CultureInfo.InvariantCulture,
                        "Trial: the file will contain the first {0} of {1} selected families.",
                        limit,
                        SelectedCount);
            }
        }

        #endregion

        #region Summary

        /// <summary>
        /// Checks run in a fixed order and the first failure is returned. With no category ticked,
        /// that message wins even when the tolerance is also invalid.
        /// </summary>
        public string ValidationMessage
        {
            get
            {
                if (!Categories.Any(c => c.IsSelected))
                {
                    return "Select at least one category.";
                }
                if (SelectedCount == 0)
                {
                    return "Select at least one BWIC instance to run.";
                }
                if (!SearchInDocument && !SearchInLinks && !SearchLinkedHostModels)
                {
                    return "Choose where to look: the active document, a linked model, or both.";
                }
                if (SelectedServiceCategoryCount == 0)
                {
                    return "Tick at least one category under \"What counts as a service\".";
                }
                if (!IsToleranceValid)
                {
                    return "Tolerance must be a number in millimetres.";
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// The empty string means every check passed.
        /// </summary>
        public bool CanRun => ValidationMessage.Length == 0;

        public string RunSummary
        {
            get
            {
                if (!CanRun)
                {
                    return string.Empty;
                }

                var parts = new List<string>();
                if (SearchInDocument)
                {
                    // When both roles are ticked, the flags match neither single case and fall to
                    // the plain "active document".
                    parts.Add(ActiveDocumentRoles switch
                    {
                        ScanRoles.Hosts    => "active document (hosts)",
                        ScanRoles.Services => "active document (services)",
                        _                  => "active document"
                    });
                }
                // A loaded link ticked in both roles counts once as a host link and once as a
                // service link.
                int hostLinks = Links.Count(l => l.IsLoaded && l.UseAsHost);
                int serviceLinks = Links.Count(l => l.IsLoaded && l.UseAsService);
                if (hostLinks > 0)
                {
                    parts.Add(string.Format(
                        CultureInfo.InvariantCulture,
                        hostLinks == 1 ? "{0} host link" : "{0} host links",
                        hostLinks));
                }
                if (serviceLinks > 0)
                {
                    parts.Add(string.Format(
                        CultureInfo.InvariantCulture,
                        serviceLinks == 1 ? "{0} service link" : "{0} service links",
                        serviceLinks));
                }

                // CanRun has already required a valid tolerance here. For example, "10" gives
                // "intersection +10 mm" and "0" gives "true intersection".
                string mode = UseBoundingBoxMode
                    ? (GetToleranceMm() > 0.0
                        ? string.Format(CultureInfo.InvariantCulture, "intersection +{0} mm", GetToleranceMm())
                        : "true intersection")
                    : "solid intersection";
                string target = IsImportMode ? "BWIC_DataExtract" : "Excel";

                // Example: "3 instances · active view · active document + 1 service link ·
                // intersection +10 mm → BWIC_DataExtract".
                string summary = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} {1} · {2} · {3} · {4} → {5}",
                    SelectedCount,
                    SelectedCount == 1 ? "instance" : "instances",
                    ScanActiveView ? "active view" : "whole model",
                    string.Join(" + ", parts),
                    mode,
                    target);

                if (ServiceCategoriesChanged)
                {
                    summary += string.Format(
                        CultureInfo.InvariantCulture,
                        " · services: {0} categories (not the default)",
                        SelectedServiceCategoryCount);
                }
                return summary;
            }
        }

        public string StatusText
        {
            get => _statusText;
            set => Set(ref _statusText, value);
        }

        private void UpdateStatus()
        {
            // Empty when there are candidates. The message names the three categories that an
            // empty list refers to.
            StatusText = BwicInstances.Count == 0
                ? "No family instances in Generic Models, Mechanical Equipment or Specialty Equipment were found in this document."
                : string.Empty;
        }

        public bool HasNoCandidates => BwicInstances.Count == 0;

        public IReadOnlyList<BWICInstanceInfo> GetSelectedBwicInstances()
        {
            // Uses the same test as SelectedCount, so the returned list has exactly the count
            // shown, including selected instances that the filter currently hides.
            return BwicInstances.Where(b => b.IsSelected && IsInScope(b)).ToList();
        }

        #endregion

        #region Change notification

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Derived properties change whenever a selection or an engine option does.
        /// Centralised so that no caller can update the count and forget the summary line.
        /// </summary>
        private void RaiseDerived()
        {
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(TotalCount));
            OnPropertyChanged(nameof(SelectionSummary));
            OnPropertyChanged(nameof(FilterSummary));
            OnPropertyChanged(nameof(SearchInLinks));
            OnPropertyChanged(nameof(SearchLinkedHostModels));
            OnPropertyChanged(nameof(SearchInDocument));
            OnPropertyChanged(nameof(ActiveDocumentRoles));
            OnPropertyChanged(nameof(LinkRoles));
            OnPropertyChanged(nameof(IsToleranceValid));
            OnPropertyChanged(nameof(ValidationMessage));
            OnPropertyChanged(nameof(CanRun));
            OnPropertyChanged(nameof(RunSummary));
            OnPropertyChanged(nameof(ShowExportLimitNote));
            OnPropertyChanged(nameof(ExportLimitNoteText));
            OnPropertyChanged(nameof(SelectedServiceCategoryIds));
            OnPropertyChanged(nameof(SelectedServiceCategoryCount));
            OnPropertyChanged(nameof(ServiceCategorySummary));
            OnPropertyChanged(nameof(ServiceCategoriesChanged));
            OnPropertyChanged(nameof(ServiceCategoryEffectHint));
        }

        /// <summary>
        /// Returns whether the value changed, and raises a notification only when it did.
        /// CallerMemberName makes the calling property's name the one announced.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged(string? propertyName)
        {
            // Each call raises one event for one name. Nothing is raised while no handler is
            // attached.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
