/*
 * Lets the user pick one device with memory storage and download its recorded values into the
 * memory table. The choice is kept as the only entry of the table's device list. The view model
 * listens to each device's settings and to the device collection, so protocol changes and added or
 * removed devices refresh AvailableDevices and the download command's state. A download disables
 * the main window behind a loader and fills one row per record with a valid checksum.
 */
using DALNELIO.COM.Universal.Models;
using DALNELIO.COM.Universal.WPF.UI.Common;
using Lanrelia.Infrastructure;
using Lanrelia.IO.Embedded.Protocols.LR_Cal;
using Lanrelia.UI.WPF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DALNELIO.COM.Universal.WPF.UI.Data
{
  public class MemoryLoaderViewModel : DataViewModelBase<MemorySourceViewModel>
  {
    public RelayCommand DownloadDataCommand { get; }

    public IEnumerable<DeviceViewModel> AvailableDevices
    {
      get
      {
        // The filter runs again on every get, so raising PropertyChanged for this property
        // refreshes the list.
        return MainViewModel.Devices.Where(x => x.HasMemoryStorage);
      }
    }

    public DeviceViewModel SelectedDevice
    {
      get
      {
        return tableViewModel.Devices.FirstOrDefault();
      }
      set
      {
        // Choosing a device resets the record count and replaces the table's devices with at most
        // one entry; null leaves none. The command may still be unassigned while construction
        // runs, hence the null check.
        tableViewModel.tableSettings.NumberOfRecords = 0;
        tableViewModel.deviceViewModels.Clear();
        if (value != null)
        {
          tableViewModel.deviceViewModels.Add(value);
        }

        DownloadDataCommand?.RaiseCanExecuteChanged();
      }
    }

    public MemorySourceViewModel TableViewModel { get; }

    private RecordStructure structure;

    public MemoryLoaderViewModel(MemorySourceViewModel tableViewModel, TableSettings tableSettings) : base(tableViewModel, tableSettings)
    {
      TableViewModel = tableViewModel;
      // Settings view models are tracked as well as subscribed, because a Reset notification
      // carries no old items to unsubscribe from.
      foreach (var device in MainViewModel.Devices)
      {
        device.DeviceSettingsViewModel.PropertyChanged += DeviceSettingsViewModel_PropertyChanged;
        trackedDeviceSettingsViewModels.Add(device.DeviceSettingsViewModel);
      }

      MainViewModel.Devices.CollectionChanged += Devices_CollectionChanged;

      structure = new RecordStructure(tableSettings.EthalonRows, "Note", 1);

      DownloadDataCommand = new RelayCommand(async x =>
      {
        // The main window stays disabled during the download. The finally block re-enables it and
        // closes the loader even if the download throws.
        var loader = new Loader() { Owner = Application.Current.MainWindow };
        loader.Show();
        Application.Current.MainWindow.IsEnabled = false;

        try
        {
          tableViewModel.Data.Clear();
          tableViewModel.tableSettings.NumberOfRecords = 0;
          var data = await SelectedDevice.DownloadRecordedDataAsync();

          // An empty result only shows an error; the loop then adds nothing and the count stays 0.
          if (data.Count == 0)
          {
            MessageBox.Show(loader, "Unable to download data.", "Error");
          }
          else if (data.Any(y => !y.IsValid))
          {
            // Example: 10 records with 2 bad checksums shows "Loaded: 10, valid: 8", and 8 rows
            // are filled.
            MessageBox.Show(loader, $"Some of the data had invalid check sum and are not being shown.\nLoaded: {data.Count}, valid: {data.Where(z => z.IsValid).Count()}", "Warning");
          }

          var filtered = data.Where(z => z.IsValid).ToList();
          // The record count is set to the valid count before the loop, which indexes Data
          // positions 0 to Count-1.
          tableViewModel.tableSettings.NumberOfRecords = filtered.Count;
          foreach (var record in filtered)
          {
            int index = filtered.IndexOf(record);
            tableViewModel.Data[index].DeviceData.Add(new Models.Data()
            {
              Value = (float)record.Value
            });
          }
        }
        finally
        {
          Application.Current.MainWindow.IsEnabled = true;
          loader.Close();
        }
      }, x => SelectedDevice?.ConnectionState ?? false);
    }

    private void Devices_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      OnPropertyChanged("AvailableDevices");
      DownloadDataCommand?.RaiseCanExecuteChanged();

      switch (e.Action)
      {
        case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
          foreach (var device in e.NewItems.Cast<DeviceViewModel>())
          {
            device.DeviceSettingsViewModel.PropertyChanged += DeviceSettingsViewModel_PropertyChanged;
            trackedDeviceSettingsViewModels.Add(device.DeviceSettingsViewModel);
          }
          break;
        case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
          foreach (var device in e.OldItems.Cast<DeviceViewModel>())
          {
            device.DeviceSettingsViewModel.PropertyChanged -= DeviceSettingsViewModel_PropertyChanged;
            trackedDeviceSettingsViewModels.Remove(device.DeviceSettingsViewModel);
          }
          break;
        case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
          // Reset unsubscribes every tracked settings view model and empties the list.
          foreach (var device in trackedDeviceSettingsViewModels)
          {
            device.PropertyChanged -= DeviceSettingsViewModel_PropertyChanged;
          }
          trackedDeviceSettingsViewModels.Clear();
          break;
        case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
          foreach (var deviceViewModel in e.OldItems.Cast<DeviceViewModel>())
          {
            deviceViewModel.DeviceSettingsViewModel.PropertyChanged -= DeviceSettingsViewModel_PropertyChanged;
            trackedDeviceSettingsViewModels.Remove(deviceViewModel.DeviceSettingsViewModel);
          }

          foreach (var deviceViewModel in e.NewItems.Cast<DeviceViewModel>())
          {
            deviceViewModel.DeviceSettingsViewModel.PropertyChanged += DeviceSettingsViewModel_PropertyChanged;
            trackedDeviceSettingsViewModels.Add(deviceViewModel.DeviceSettingsViewModel);
          }
          break;
      }
    }

    List<DeviceSettingsViewModel> trackedDeviceSettingsViewModels = new List<DeviceSettingsViewModel>();


    private void DeviceSettingsViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      var vm = sender as DeviceSettingsViewModel;

      // Only SelectedProtocol changes matter here; they refresh the device list and the download
      // command's state.
      if (e.PropertyName == nameof(vm.SelectedProtocol))
      {
        OnPropertyChanged("AvailableDevices");
        DownloadDataCommand?.RaiseCanExecuteChanged();
      }
    }
  }
}
