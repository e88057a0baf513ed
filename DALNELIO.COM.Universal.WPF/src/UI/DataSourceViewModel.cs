using DALNELIO.COM.Universal.Models;
using DALNELIO.COM.Universal.Services;
using Lanrelia.Infrastructure;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace DALNELIO.COM.Universal.WPF.UI
{
    /// <summary>
    /// One table: its rows over the devices it shows, sized by its table settings, with clear and
    /// store.
    /// </summary>
    public class DataSourceViewModel : BindableBase
    {
        internal readonly ObservableCollection<DeviceViewModel> deviceViewModels;
        internal readonly TableSettings tableSettings;
        private readonly DataSource dataSource;
        private readonly SettingsService settingsService;
        private RecordStructure structure;

        public DataSourceViewModel(int ethalonRows, DataSource dataSource, ObservableCollection<DeviceViewModel> deviceViewModels)
        {
            this.dataSource = dataSource;
            this.deviceViewModels = deviceViewModels;
            settingsService = ServiceLocator.Get<SettingsService>();

            var (cycles, records) = DefaultSettings();
            tableSettings = new TableSettings(ethalonRows, cycles, records);
            BuildData();

            tableSettings.PropertyChanged += (s, e) => BuildData();
            deviceViewModels.CollectionChanged += (s, e) => BuildData();
            SettingsService.SettingsChanged += (s, e) =>
            {
                (tableSettings.NumberOfCycles, tableSettings.NumberOfRecords) = DefaultSettings();
            };

            ClearDataCommand = new RelayCommand(x => BuildData());
            StoreDataCommand = new RelayCommand(x =>
            {
                var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = dataSource.Path ?? Header };
                if (dialog.ShowDialog() == true)
                {
                    dataSource.Path = dialog.FileName;
                    ServiceLocator.Get<DataStorageService>().ExportData(Data, structure, dataSource.Path);
                }
            });
        }

        public string Header => dataSource.Header;

        public ObservableCollection<DeviceViewModel> Devices => deviceViewModels;

        public RecordsList Data { get => Get(); private set => Set(value); }

        /// <summary>
        /// The panel that drives this table: logging, memory download or calibration settings.
        /// </summary>
        public BindableBase DataViewModel { get; protected set; }

        public RelayCommand ClearDataCommand { get; }

        public RelayCommand StoreDataCommand { get; }

        private (int NumberOfCycles, int NumberOfRecords) DefaultSettings()
            => dataSource.GetDefaultSettingsForDatasource(settingsService.Settings.DefaultNumberOfCycles, settingsService.Settings.DefaultNumberOfRecords);

        /// <summary>
        /// Empty rows, one note cell per ethalon row and a value per device and cycle.
        /// </summary>
        private void BuildData()
        {
            structure = new RecordStructure(tableSettings.EthalonRows, "Note", tableSettings.NumberOfCycles);
            structure.Devices.AddRange(deviceViewModels.Select(x => x.Device));

            var data = new RecordsList();
            for (int i = 0; i < tableSettings.NumberOfRecords; i++)
            {
                data.Add(new Record(structure));
            }
            Data = data;
        }
    }

    public class DataSourceViewModel<T> : DataSourceViewModel where T : DataSourceViewModel<T>
    {
        public DataSourceViewModel(int ethalonRows, DataSource dataSource, ObservableCollection<DeviceViewModel> deviceViewModels)
            : base(ethalonRows, dataSource, deviceViewModels)
        {
        }
    }
}
