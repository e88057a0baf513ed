/*
 * View-model for a serial connection settings panel that keeps a list of selectable ports and
 * reads and writes the chosen port and speed in a shared SerialPortSettings object. The port list
 * is rebuilt by SynchronizePorts whenever the OS port set changes, the settings view is shown, or
 * the multi-channel flag changes. Pool allocation changes only refresh the displayed speed.
 * Dispose detaches the pool and watcher handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using Lanrelia.Infrastructure;
using Lanrelia.IO.Embedded.Serial;
using DALNELIO.COM.Universal.Services;

namespace DALNELIO.COM.Universal.WPF.UI
{

    public sealed class ConnectionSettingsViewModel : BindableBase, IDisposable
    {
        /// <summary>
        /// Set to true by any accepted write to SelectedPort or SelectedSpeed; nothing here resets
        /// it.
        /// </summary>
        public bool SerialPortSettingsChanged { get; set; }

        // Connection settings
        private readonly ObservableCollection<string> ports;

        private readonly DeviceSettingsViewModel deviceSettingsViewModel;
        private readonly SerialPortSettings settings;

        private readonly ActiveTemplateService templateService;

        /// <summary>
        /// Static, so every instance shares the one watcher singleton.
        /// </summary>
        private static readonly SerialPortWatcher portWatcher;
        /// <summary>
        /// Fixed baud rates offered for selection.
        /// </summary>
        public ObservableCollection<int> Speeds { get; set; } =
            new ObservableCollection<int>() { 9600, 19200, 38400, 57600, 115200 };

        static ConnectionSettingsViewModel()
        {
            portWatcher = SerialPortWatcher.Instance;
        }

        public ConnectionSettingsViewModel(DeviceSettingsViewModel deviceSettingsViewModel, SerialPortSettings settings)
        {
            this.deviceSettingsViewModel = deviceSettingsViewModel;
            this.settings = settings;

            this.ports = new ObservableCollection<string>();

            deviceSettingsViewModel.PropertyChanged += DeviceSettingsViewModel_PropertyChanged;
            deviceSettingsViewModel.DeviceViewModel.PropertyChanged += DeviceViewModel_PropertyChanged;

            this.templateService = ServiceLocator.Get<ActiveTemplateService>();

            SerialPortPool.Instance.PortsChanged += new EventHandler(Pool_PortsChanged);
            portWatcher.PortsChanged += new EventHandler(PortWatcher_PortsChanged);

            SynchronizePorts();
        }

        private void DeviceViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(deviceSettingsViewModel.DeviceViewModel.IsSettingsShown):
                    SynchronizePorts();
                    break;
            }
        }

        private void DeviceSettingsViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(deviceSettingsViewModel.IsMultiChannel):

                    SynchronizePorts();
                    break;
            }
        }

        public ObservableCollection<string> Ports => ports;

        public string SelectedPort
        {
            get { return settings.Port; }
            set
            {
                // A null value leaves both settings.Port and the change flag untouched.
                if (value != null)
                {
                    settings.Port = value;

                    SerialPortSettingsChanged = true;
                }
            }
        }

        public int SelectedSpeed
        {
            get
            {
                // A pool allocation on the same port takes precedence, so the speed actually in
                // use is shown rather than the stored one.
                var item = SerialPortPool.Instance.Allocated.FirstOrDefault(x => x.Port == settings.Port);
                if (item != null)
                    return item.Speed;

                return settings.Speed;
            }
            set
            {
                settings.Speed = value;

                SerialPortSettingsChanged = true;
            }
        }

        private void PortWatcher_PortsChanged(object sender, EventArgs e)
        {
            // Queued on the dispatcher so the bound ports collection is only changed on the UI
            // thread.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { SynchronizePorts(); }), new object[] { });
        }

        private void Pool_PortsChanged(object sender, EventArgs e)
        {
             // Pool allocations affect the SelectedSpeed getter, so bindings must re-read it.
             OnPropertyChanged(nameof(SelectedSpeed));
        }

        /// <summary>
        /// Example: OS ports {COM1,COM2,COM3}, list {COM1,COM4}, pool holds COM2, selected COM1:
        /// step one removes nothing, step two drops COM4, step three adds COM3 but skips allocated
        /// COM2; if a template uses COM2 the last step re-adds it, giving {COM1,COM3,COM2}.
        /// </summary>
        private void SynchronizePorts()
        {
            var systemPorts = portWatcher.ComPorts.ToList();
            // Intersect is deferred, so each later loop sees the list as it stands when that loop
            // starts.
            var deviceSharedPorts = ports.Intersect(systemPorts);

            // iterate only items allocated in serial port pool
            // remove only inactive items

            foreach (var item in SerialPortPool.Instance.Allocated.ToList().Select(x => x.Port))
            {
                // The currently selected port stays even if the pool has allocated it.
                if (item != SelectedPort)
                {
                    ports.Remove(item);
                }
            }          

            // removed port
            foreach (var item in ports.Except(deviceSharedPorts).ToList())
            {
                ports.Remove(item);
            }

            // added port
            foreach (var port in systemPorts.Except(deviceSharedPorts))
            {
                if (!SerialPortPool.Instance.Allocated.ToList().Any(x => x.Port == port))
                {
                    ports.Add(port);
                }
            }

            // if templates use some ports, add them to combo
            foreach (var item in templateService.GetAllUsedPortsForProtocol(deviceSettingsViewModel.SelectedProtocol).Intersect(systemPorts).Except(ports))
            {
                ports.Add(item);
            }
        }

        public void Dispose()
        {
            // A new delegate with the same target and method compares equal, so this removes the
            // handler added in the constructor.
            portWatcher.PortsChanged -= new EventHandler(PortWatcher_PortsChanged);
            SerialPortPool.Instance.PortsChanged -= new EventHandler(Pool_PortsChanged);
        }

    }
}
