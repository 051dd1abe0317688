/*
 * Code-behind for the run dialog, with its DataContext bound to a view model supplied by the
 * caller. Most buttons forward straight to view-model methods. The instance checkboxes add
 * shift-click range selection, using the last clicked row as the anchor. Run copies the view-model
 * state into a RunOptions snapshot, asking for an output file first in export mode. The caller
 * reads Result after the dialog closes, and it is set only when DialogResult is true.
 */
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using DalviRo.BWICExtractor.Models;

namespace DalviRo.BWICExtractor.UI
{
    public partial class MainWindow : Window
    {
        private readonly MainWindowViewModel _viewModel;
        /// <summary>
        /// The row clicked most recently, which anchors the next shift-click range. It is null
        /// until the first checkbox click.
        /// </summary>
        private BWICInstanceInfo _rangeAnchor;

        internal MainWindow(MainWindowViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            // The DataContext is set right after InitializeComponent, so bindings resolve against
            // the view model before the window is shown.
            DataContext = _viewModel;
            LoadLogo();
        }

        /// <summary>
        /// Null until Run succeeds, and reset to null by Cancel.
        /// </summary>
        internal RunOptions Result { get; private set; }

        private void LoadLogo()
        {
            try
            {
                var asmPath  = Assembly.GetExecutingAssembly().Location;
                var asmDir   = Path.GetDirectoryName(asmPath);
                // If the assembly folder or the logo file is missing, the image is left as the
                // XAML defines it.
                if (asmDir == null) return;

                var logoPath = Path.Combine(asmDir, "Resources", "RaldaLiaLogo128.png");
                if (!File.Exists(logoPath)) return;

                // Cache on load to avoid a file lock while Revit is running
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource   = new System.Uri(logoPath);
                bmp.EndInit();
                // Freezing makes the bitmap read-only, so it can be shared without change
                // notifications.
                bmp.Freeze();

                LogoImage.Source     = bmp;
                LogoImage.Visibility = System.Windows.Visibility.Visible;
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// These handlers hold no logic; the view model applies each selection change.
        /// </summary>
        private void SelectAllButton_Click(object sender, RoutedEventArgs e) => _viewModel.SelectAllVisible();
        private void ClearSelectionButton_Click(object sender, RoutedEventArgs e) => _viewModel.ClearAllSelections();

        private void SelectAllCategoriesButton_Click(object sender, RoutedEventArgs e) => _viewModel.SelectAllCategories();
        private void ClearCategoriesButton_Click(object sender, RoutedEventArgs e) => _viewModel.ClearCategories();

        private void SelectAllServicesButton_Click(object sender, RoutedEventArgs e) => _viewModel.SelectAllServiceCategories();
        private void ClearServicesButton_Click(object sender, RoutedEventArgs e) => _viewModel.ClearServiceCategories();
        private void ResetServicesButton_Click(object sender, RoutedEventArgs e) => _viewModel.ResetServiceCategories();

        // Shift-click applies the clicked row's state to every visible row
        // between the previous clicked row and this one.
        private void InstanceCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox cb) return;
            if (cb.DataContext is not BWICInstanceInfo clicked) return;

            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift)   == ModifierKeys.Shift;

            // A range needs an earlier anchor that is a different row. A first click or a
            // shift-click on the anchor itself only moves the anchor.
            if (shift && _rangeAnchor != null && !ReferenceEquals(_rangeAnchor, clicked))
            {
                // Positions are taken from the currently visible rows. Rows hidden by the filter
                // are never touched, even if they sit between the two rows in the full list.
                var visible = _viewModel.VisibleInstances.ToList();
                int anchorIdx = visible.IndexOf(_rangeAnchor);
                int clickIdx  = visible.IndexOf(clicked);
                // If the anchor has been filtered out of view, IndexOf returns -1 and no range is
                // applied, but the anchor still moves to the clicked row.
                if (anchorIdx >= 0 && clickIdx >= 0)
                {
                    // Every row in the range gets the clicked row's value as read when Click
                    // fires. With the anchor at 5 and a click at 2, rows 2, 3, 4 and 5 all take
                    // that value.
                    bool state = clicked.IsSelected;
                    int from = anchorIdx < clickIdx ? anchorIdx : clickIdx;
                    int to   = anchorIdx < clickIdx ? clickIdx  : anchorIdx;
                    for (int i = from; i <= to; i++)
                        visible[i].IsSelected = state;

                    // Rows are changed one by one, then a single notification refreshes the
                    // selection-dependent state.
                    _viewModel.NotifySelectionChanged();
                }
            }

            // The anchor moves on every click, with or without Shift.
            _rangeAnchor = clicked;
        }

        private void RunButton_Click(object sender, RoutedEventArgs e)
        {
            // When the view model reports the run is not possible, the click does nothing and the
            // window stays open.
            if (!_viewModel.CanRun)
            {
                return;
            }

            // Export mode needs a destination workbook before the run can
            // proceed. If the user cancels the file dialog we keep the
            // window open so they can adjust settings.
            string exportFilePath = null;
            if (_viewModel.IsExportMode)
            {
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Save BWIC Extractor results",
                    Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                    FileName = "BWIC_DataExtract.xlsx"
                };

                if (saveDialog.ShowDialog(this) != true)
                {
                    return;
                }

                exportFilePath = saveDialog.FileName;
            }

            // ExportFilePath stays null in import mode. Mode is Export whenever import mode is not
            // selected.
            Result = new RunOptions
            {
                SelectedBwicInstanceIds = _viewModel.GetSelectedBwicInstances().Select(b => b.ElementId).ToList(),
                FamilyNameFilter = _viewModel.FamilyNameFilter,
                ActiveDocumentRoles = _viewModel.ActiveDocumentRoles,
                LinkRoles = _viewModel.LinkRoles,
                ServiceCategoryIds = _viewModel.SelectedServiceCategoryIds,
                Mode = _viewModel.IsImportMode ? RunMode.Import : RunMode.Export,
                ScanScope = _viewModel.ScanActiveView ? ScanScope.ActiveView : ScanScope.WholeModel,
                ActiveViewId = _viewModel.ActiveViewId,
                IntersectionMode = _viewModel.UseSolidMode ? IntersectionMode.Solid : IntersectionMode.BoundingBox,
                ToleranceMm = _viewModel.GetToleranceMm(),
                ExcludeRooms = _viewModel.ExcludeRooms,
                RequireSolidGeometry = _viewModel.RequireSolidGeometry,
                IncludeTotalsInExport = _viewModel.IncludeTotalsInExport,
                WriteTotalCountParameter = _viewModel.WriteTotalCountParameter,
                ExportFilePath = exportFilePath
            };

            // The caller sees true only on this path, after Result has been filled.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing Result means a stale snapshot is never read after a cancel.
            Result = null;
            DialogResult = false;
            Close();
        }
    }
}
