/*
 * Backs the template selection dialog: loads the stored templates from DataStorageService as
 * TemplateViewModels, most recently accessed first, and lets the user create a new one. Every view
 * model built here shares one removal callback that drops it from the displayed list and deletes
 * its template from storage.
 */
using DALNELIO.COM.Universal.Services;
using DALNELIO.COM.Universal.WPF.UI;
using Lanrelia.Infrastructure;
using Lanrelia.UI.WPF;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace DALNELIO.COM.Universal.WPF
{
    public class TemplateSelectionViewModel
    {
        private readonly DataStorageService dataStorage;
        private readonly DialogService dialogService;
        private readonly System.Action<TemplateViewModel> removeTemplateAction;

        public TemplateSelectionViewModel()
        {
            dataStorage = ServiceLocator.Get<DataStorageService>();
            dialogService = ServiceLocator.Get<DialogService>();
            removeTemplateAction = (x) =>
            {
                Templates.Remove(x);
                dataStorage.DeleteTemplate(x.Template);
            };

            // OrderBy sorts oldest access first, and Reverse turns that into newest first, so the
            // last used template heads the list.
            Templates = new ObservableCollection<TemplateViewModel>(dataStorage.GetAvailableTemplates().OrderBy(x => x.LastAccessDate).Reverse().Select(x => new TemplateViewModel(x, removeTemplateAction)));

            // A null name means the input dialog was cancelled. Otherwise the new template is
            // stored before being selected, so it is already in storage when it becomes active.
            // Selecting with a null parameter closes nothing, so the window passed as this
            // command's parameter is closed here through Exit, which avoids the shutdown in its
            // Closing handler.
            AddTemplateCommand = new RelayCommand(async x =>
            {
                string name = await dialogService.ShowInputDialogAsync(Constants.InputNameText);
                if (name != null)
                {
                    var template = new Models.Template(name);
                    dataStorage.StoreTemplate(template);

                    var viewModel = new TemplateViewModel(template, removeTemplateAction);
                    Templates.Add(viewModel);

                    viewModel.SelectTemplateCommand.Execute(null);

                    if (x is TemplateSelectionWindow window)
                    {
                        window.Exit();
                    }
                }
            });
        }

        public ObservableCollection<TemplateViewModel> Templates { get; }

        public ICommand AddTemplateCommand { get; }
        public ICommand DeleteTemplateCommand { get; }
        public ICommand RenameTemplateCommand { get; }
    }
}
