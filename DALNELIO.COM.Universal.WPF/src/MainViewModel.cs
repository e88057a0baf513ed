/*
 * Keeps the main window's device list and data-source tabs in step with the template held by
 * ActiveTemplateService. When that service raises ActiveTemplateChanged, both collections are
 * rebuilt from the template's Devices and DataSources. Adding or removing a device changes the
 * template's model list and the view-model list together, and adding also saves the template. Menu
 * commands open the template and settings dialogs, save the template, copy it under a new name,
 * add memory tables and exit after saving.
 */
using DALNELIO.COM.Universal.Services;
using DALNELIO.COM.Universal.WPF.UI;
using DALNELIO.COM.Universal.WPF.UI.Data;
using Lanrelia.Infrastructure;
using Lanrelia.UI.WPF;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace DALNELIO.COM.Universal.WPF
{
    public class MainViewModel : BindableBase
    {
        private readonly DialogService dialogService;
        private readonly ActiveTemplateService templateService;

        public MainViewModel()
        {
            dialogService = ServiceLocator.Get<DialogService>();
            templateService = ServiceLocator.Get<ActiveTemplateService>();

            // Subscribed before anything else runs, so every later template switch rebuilds this
            // view model's collections.
            templateService.ActiveTemplateChanged += TemplateService_ActiveTemplateChanged;

            AddDeviceCommand = new RelayCommand(x =>
            {
                var device = new Models.Device(GetDeviceName(templateService.ActiveTemplate.Devices));
                templateService.ActiveTemplate.Devices.Add(device);

                // The removal callback changes the model list and the view-model list together,
                // matching the view model whose Device is d, so the two lists keep the same
                // devices.
                Devices.Add(new DeviceViewModel(device, (d) =>
                {
                    templateService.ActiveTemplate.Devices.Remove(d);
                    Devices.Remove(Devices.First((v) => v.Device == d));
                }));

                // Saving right after the add means a new device is stored with the template
                // without a separate save.
                templateService.SaveActiveTemplate();
            });
            ShowTemplateDialogCommand = new RelayCommand(x =>
            {
                var window = new TemplateSelectionWindow();
                window.ShowDialog();
            });
            SaveTemplateCommand = new RelayCommand(x => templateService.SaveActiveTemplate());
            // A null name means the input dialog was cancelled. Otherwise the active template's
            // content is copied into a new Template, and selecting it through a temporary
            // TemplateViewModel makes it active, which raises ActiveTemplateChanged and rebuilds
            // devices and tabs.
            SaveAsTemplateCommand = new RelayCommand(async x =>
            {
                string name = await dialogService.ShowInputDialogAsync(Constants.InputNameText);
                if (name != null)
                {
                    var template = new Models.Template(name);
                    template.CopyFrom(templateService.ActiveTemplate);
                    templateService.SaveActiveTemplate();

                    var viewModel = new TemplateViewModel(template, null);
                    // The null parameter means no selection window is closed by this call.
                    viewModel.SelectTemplateCommand.Execute(null);
                }
            });
            ExitCommand = new RelayCommand(x =>
            {
                // The template is saved before shutdown so current devices and data sources are
                // written out.
                templateService.SaveActiveTemplate();
                Application.Current.Shutdown();
            });
            SettingsCommand = new RelayCommand(x =>
            {
                var window = new SettingsWindow();
                window.ShowDialog();
            });
            // A memory table has no note columns and is taken out of the tabs by its close button.
            AddMemoryTableCommand = new RelayCommand(x =>
            {
                var memory = new MemorySourceViewModel("Memory", 0, m => DataSources.Remove(m));
                DataSources.Add(memory);
                SelectedDataSource = memory;
            });

            SetWindowName();
            // This is a static event, so KeyBindingsEnabled is re-raised whenever any device view
            // model toggles its advanced settings.
            DeviceViewModel.AdvancedSettingsShownChanged += DeviceViewModel_AdvancedSettingsShownChanged;
        }

        private void DeviceViewModel_AdvancedSettingsShownChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(KeyBindingsEnabled));
        }

        /// <summary>
        /// Starts counting at the list size and steps up until a name is free. With devices
        /// device1, device2 and device4, start is 3, so device4 is tried, found taken, and device5
        /// is returned; an empty list gives device1.
        /// </summary>
        private static string GetDeviceName(List<Models.Device> devices)
        {
            string name = string.Empty;
            var start = devices.Count;

            do
            {
                name = $"device{start + 1}";
                start += 1;
            } while (devices.Any(x => x.Name == name));

            return name;
        }
        /// <summary>
        /// Disposes the old device view models before clearing, then rebuilds the tabs and devices
        /// from the newly active template.
        /// </summary>
        private void TemplateService_ActiveTemplateChanged(object sender, EventArgs e)
        {
            foreach(var device in Devices)
            {
                device.Dispose();
            }

            Devices.Clear();
            DataSources.Clear();

            foreach(var dataSource in templateService.ActiveTemplate.DataSources)
            {
                // Each table receives the Devices collection object itself, so it also sees the
                // devices added to it in the loop below.
                DataSources.Add(new TableViewModel(dataSource, Devices));
            }

            foreach (var device in templateService.ActiveTemplate.Devices)
            {
                Devices.Add(new DeviceViewModel(device, (d) =>
                {
                    templateService.ActiveTemplate.Devices.Remove(d);
                    Devices.Remove(Devices.First((v) => v.Device == d));
                }));
            }

            // Selects the first tab, or null when the template has no data sources.
            SelectedDataSource = DataSources.FirstOrDefault();
            SetWindowName();
        }

        private void SetWindowName()
        {
            // If the entry assembly has no version, the null-conditional yields null and the title
            // simply ends after the product name.
            WindowName = $"DALNELIO-COM Universal {Assembly.GetEntryAssembly().GetName().Version?.ToString()}";

            if (templateService.ActiveTemplate != null)
            {
                WindowName += $" - {templateService.ActiveTemplate.Name}";
            }
        }

        public DataSourceViewModel SelectedDataSource { get => Get(); set => Set(value); }
        /// <summary>
        /// False while any device shows its settings; kept current by the
        /// AdvancedSettingsShownChanged handler above.
        /// </summary>
        public bool KeyBindingsEnabled => !Devices.Any(x => x.IsSettingsShown);
        public string Status => "Ready";

        public ICommand ExitCommand { get; }
        public ICommand AboutCommand { get; }
        public ICommand SettingsCommand { get; }
        public ICommand AddDeviceCommand { get; }
        public ICommand AddMemoryTableCommand { get; }
        public ICommand ShowTemplateDialogCommand { get; }
        public ICommand SaveTemplateCommand { get; }
        public ICommand SaveAsTemplateCommand { get; }

        public string WindowName { get => Get(); set => Set(value); }

        /// <summary>
        /// Static, so every MainViewModel instance and any other reader of MainViewModel.Devices
        /// share one list.
        /// </summary>
        public static ObservableCollection<DeviceViewModel> Devices { get; } = new ObservableCollection<DeviceViewModel>();
        public ObservableCollection<DataSourceViewModel> DataSources { get; } = new ObservableCollection<DataSourceViewModel>();
    }
}
