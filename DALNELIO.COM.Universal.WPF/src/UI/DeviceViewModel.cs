using DALNELIO.COM.Universal.Services;
using Lanrelia.Infrastructure;
using Lanrelia.IO.Embedded.Protocols;
using Lanrelia.IO.Embedded.Protocols.LR_Cal;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DALNELIO.COM.Universal.WPF.UI
{
    /// <summary>
    /// One device of the template: its live value, read about once a second in the background,
    /// its connection state and its settings panel.
    /// </summary>
    public sealed class DeviceViewModel : BindableBase, IDisposable
    {
        /// <summary>
        /// Raised off the UI thread for every reading of any device.
        /// </summary>
        public static event EventHandler<IProtocolData> ValueChanged;

        /// <summary>
        /// Raised when any device opens or closes its settings panel.
        /// </summary>
        public static event EventHandler AdvancedSettingsShownChanged;

        private readonly CancellationTokenSource polling = new CancellationTokenSource();
        private DataAcquisitionService service;

        public DeviceViewModel(Models.Device device, Action<Models.Device> remove)
        {
            Device = device;
            CreateService();
            DeviceSettingsViewModel = new DeviceSettingsViewModel(device, this);
            RemoveCommand = new RelayCommand(x => remove(Device));

            Task.Run(() => Poll(polling.Token));
        }

        public Models.Device Device { get; }

        public DeviceSettingsViewModel DeviceSettingsViewModel { get; }

        public RelayCommand RemoveCommand { get; }

        public string Name => Device.Name;

        public IProtocolData Value { get => Get(); private set => Set(value); }

        public bool ConnectionState => service?.IsConnected ?? false;

        /// <summary>
        /// The drivers whose stored readings can be downloaded.
        /// </summary>
        public bool HasMemoryStorage => Device.Protocol == ProtocolType.DALNELIO80 || Device.Protocol == ProtocolType.LFC80
            || Device.Protocol == ProtocolType.LHM || Device.Protocol == ProtocolType.TLDMM2;

        /// <summary>
        /// Closing the panel after a connection setting changed reconnects with the new settings.
        /// </summary>
        public bool IsSettingsShown
        {
            get => Get() ?? false;
            set
            {
                Set(value);
                AdvancedSettingsShownChanged?.Invoke(this, EventArgs.Empty);

                if (!value && DeviceSettingsViewModel.SerialPortSettingsChanged)
                {
                    service?.Dispose();
                    CreateService();
                    DeviceSettingsViewModel.SerialPortSettingsChanged = false;
                }
            }
        }

        public void SetEmptyValue() => Value = service.GetEmptyData();

        public void ClearLoadedUnits() => service.ClearLoadedUnits();

        /// <summary>
        /// The stored readings, or an empty list when the download fails.
        /// </summary>
        public Task<List<LrCalRecord>> DownloadRecordedDataAsync() => Task.Run(() =>
        {
            try
            {
                return service.DownloadData(CancellationToken.None) ?? new List<LrCalRecord>();
            }
            catch (Exception)
            {
                return new List<LrCalRecord>();
            }
        });

        private void CreateService()
        {
            service = new DataAcquisitionService(Device, new ProtocolSettings());
            service.ConnectionStatusChanged += (s, e) => OnPropertyChanged(nameof(ConnectionState));
            SetEmptyValue();
            OnPropertyChanged(nameof(ConnectionState));
        }

        private async Task Poll(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var value = service.GetData(Device.Channel, Device.Address);
                    if (value != null && !token.IsCancellationRequested)
                    {
                        Value = value;
                        ValueChanged?.Invoke(this, value);
                    }
                }
                catch (Exception)
                {
                    // A failed read leaves the last value shown.
                }

                try
                {
                    await Task.Delay(1000, token);
                }
                catch (TaskCanceledException)
                {
                }
            }
        }

        public void Dispose()
        {
            polling.Cancel();
            service?.Dispose();
            DeviceSettingsViewModel.ConnectionSettingsViewModel.Dispose();
        }
    }
}
