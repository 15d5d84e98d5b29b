using GCHawkFirmwareUpgrader.UserControls;
using GCHawkFirmwareUpgrader.ViewModels;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace GCHawkFirmwareUpgrader
{
    /// <summary>
    /// Interaction logic for the main application window.
    /// </summary>
    public partial class MainWindow : Window
    {
        private static readonly ILogger log = Serilog.Log.ForContext<MainWindow>();

        public MainWindow()
        {
            InitializeComponent();

            // Hook collection changed events so column widths can be resized when the list changes.
            ((INotifyCollectionChanged)devicesListBox.Items).CollectionChanged += MainWindow_CollectionChanged;
        }

        /// <summary>
        /// This method updates the column widths of the device listview.
        /// </summary>
        private void UpdateDeviceListColumnSizes()
        {
            // Set the column widths to "Auto" so they are resized to fit the content
            if (devicesListBox.View is GridView gv)
            {
                foreach (var col in gv.Columns)
                {
                    // WPF's auto-resizing only works when the column width is set to NaN.  However, once this
                    // is done, the user cannot manually change the column width. This is a problem since we
                    // need the columns to be resizable in situations where the details don't fit the columns.

                    // Get the actual width of the column...
                    if (double.IsNaN(col.Width))
                    {
                        // Assigning NaN to a width that is already NaN raises no change, so a
                        // concrete width is set first to force WPF to measure the column again.
                        col.Width = col.ActualWidth;
                    }

                    // ...Now set the column width to NaN to enable auto-resizing
                    col.Width = double.NaN;
                }
            }
        }

        /// <summary>
        /// With no items the counts are equal (0 == 0), so an empty list shows the box as checked.
        /// A selection count above the item count leaves the box unchanged.
        /// </summary>
        private void UpdateSelectAllCheckBox(ListView lb)
        {
            if (lb != null)
            {
                CustomCheckBox cb = selectAllCheckBox;

                // Now compare against the number of DeviceViewModels in the ListBox to set the CheckBox's state
                if (lb.SelectedItems.Count.CompareTo(lb.Items.Count) == 0)
                {
                    // Return "true" as both lists are semantically identical 
                    cb.IsChecked = true;
                }
                else if (lb.SelectedItems.Count.CompareTo(lb.Items.Count) < 0)
                {
                    // Return "false" if NO devices are selected, otherwise return "null" (Indeterminate)
                    cb.IsChecked = lb.SelectedItems.Count != 0 ? null : (bool?)false;
                }
            }
        }

        // Update the device list column sizes when ListBox content changes (device list changes)
        private void MainWindow_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateDeviceListColumnSizes();
            UpdateSelectAllCheckBox(devicesListBox);
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                log.Debug("SelectionChanged enter (added={Added}, removed={Removed}, totalSelected={Total})",
                          e.AddedItems?.Count ?? 0,
                          e.RemovedItems?.Count ?? 0,
                          (sender as ListView)?.SelectedItems?.Count ?? -1);

                ListView lb = sender as ListView;
                if (lb == null) return;

                // Identify non-selectable devices before we update selection.
                List<DeviceViewModel> rejected = new List<DeviceViewModel>();
                // Only newly added items are checked; devices already selected keep their state.
                foreach (var item in e.AddedItems)
                {
                    if (item is DeviceViewModel dvm && !dvm.IsSelectable())
                    {
                        log.Debug("SelectionChanged: rejecting non-selectable device {Serial} (IsDev={IsDev})",
                                  dvm.Device?.DeviceInfo?.SerialNumber, dvm.IsDev);
                        rejected.Add(dvm);
                    }
                }

                // Repaint rows so the selection styling matches the current state.
                lb.InvalidateVisual();

                // The box reflects the selection before rejected devices are removed. The deferred
                // removal raises SelectionChanged again and updates it.
                UpdateSelectAllCheckBox(lb);

                // Post the reject step asynchronously so it runs after the current selection change has finished.
                if (rejected.Count > 0)
                {
                    // Changing SelectedItems inside this handler would re-enter it mid-change. The
                    // later removal raises SelectionChanged with removals only, so it never
                    // rejects again or loops.
                    Dispatcher.BeginInvoke(new Action(() => RejectNonSelectableDevices(lb, rejected)), DispatcherPriority.Background);
                }
                log.Debug("SelectionChanged exit");
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so a selection problem does not reach the
                // dispatcher's unhandled-exception handler.
                log.Error(ex, "ListBox_SelectionChanged failed");
            }
        }

        /// <summary>
        /// Deselects any non-selectable devices that the user tried to select (e.g. Prod build Dev boards)
        /// and shows the "First run the Firmware Upgrader" popup if so.
        /// </summary>
        private void RejectNonSelectableDevices(ListView lb, List<DeviceViewModel> rejected)
        {
            try
            {
                // One message is shown per batch, not per device, so selecting several dev devices
                // at once gives a single popup.
                foreach (DeviceViewModel dvm in rejected)
                {
                    lb.SelectedItems.Remove(dvm);
                    // Also clears the view model flag so any binding to IsSelected matches the
                    // list.
                    dvm.IsSelected = false;
                }

                string ver = FirmwareConstants.FWConfig.DevUpgradeVersion ?? "1.1.0.23";
                MessageBox.Show("First run the Firmware Upgrader for version " + ver + ". Then rerun this version of the Firmware Upgrader.",
                                "Unable to upgrade", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                log.Error(ex, "RejectNonSelectableDevices failed");
            }
        }

        private void SelectAllCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox)
            {
                // SelectAll also picks non-selectable devices; the selection handler then rejects
                // and removes them.
                devicesListBox.SelectAll();
            }
        }
        private void SelectAllCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox)
            {
                devicesListBox.UnselectAll();
            }
        }

        private void Control_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateDeviceListColumnSizes();
        }
    }
}
