/*
 * Wraps one Template for the selection list and the main window, with remove, rename and select
 * commands. Removal is handed to the callback given by the creator. Renaming replaces the stored
 * template, and selecting stamps the access time and passes the template to ActiveTemplateService,
 * whose ActiveTemplateChanged event lets the main view model rebuild its devices and tabs.
 */
using DALNELIO.COM.Universal.Models;
using DALNELIO.COM.Universal.Services;
using Lanrelia.Infrastructure;
using Lanrelia.UI.WPF;
using System;
using System.Windows.Input;

namespace DALNELIO.COM.Universal.WPF
{
    public class TemplateViewModel : BindableBase
    {
        private readonly Action<TemplateViewModel> removeTemplateAction;
        private readonly DataStorageService dataStorage;
        private readonly DialogService dialogService;
        private readonly ActiveTemplateService templateService;

        public TemplateViewModel(Models.Template template, Action<TemplateViewModel> removeTemplateAction)
        {
            Template = template;
            this.removeTemplateAction = removeTemplateAction;
            dataStorage = ServiceLocator.Get<DataStorageService>();
            dialogService = ServiceLocator.Get<DialogService>();
            templateService = ServiceLocator.Get<ActiveTemplateService>();

            RemoveTemplateCommand = new RelayCommand(x => removeTemplateAction(this));
            // A null name means the dialog was cancelled. The stored template is deleted first,
            // and only when DeleteTemplate reports success is the name changed and the template
            // stored again; on failure nothing changes. Name is raised by hand because its value
            // is read from Template.
            RenameTemplateCommand = new RelayCommand(async x =>
            {
                string name = await dialogService.ShowInputDialogAsync(Constants.InputNameText);
                if (name != null)
                {
                    if (dataStorage.DeleteTemplate(template))
                    {
                        template.Name = name;
                        OnPropertyChanged(nameof(Name));
                        dataStorage.StoreTemplate(template);
                    }
                }
            });
            // LastAccessDate, which the selection list sorts by, is set before the template
            // becomes active. When the parameter is the selection window it is closed through
            // Exit, so the close does not shut the application down.
            SelectTemplateCommand = new RelayCommand(x =>
            {
                template.LastAccessDate = DateTime.Now;
                templateService.ActiveTemplate = template;

                if (x is TemplateSelectionWindow window)
                {
                    window.Exit();
                }
            });
        }

        public Template Template { get; set; }

        public string Name => Template.Name;

        public ICommand RemoveTemplateCommand { get; }
        public ICommand RenameTemplateCommand { get; }
        public ICommand SelectTemplateCommand { get; }
    }
}
