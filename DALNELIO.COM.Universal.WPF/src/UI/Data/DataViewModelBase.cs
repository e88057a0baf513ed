/*
 * Base for the data page view models. It keeps the table view model and its TableSettings, and
 * forwards the clear and store commands, header, and cycle and record counts to them. Setting
 * NumberOfCycles or NumberOfRecords writes straight into the shared settings object.
 */
using DALNELIO.COM.Universal.Models;
using DALNELIO.COM.Universal.Services;
using Lanrelia.Infrastructure;

namespace DALNELIO.COM.Universal.WPF.UI.Data
{
  public class DataViewModelBase<T> : BindableBase where T : DataSourceViewModel<T>
  {
    protected readonly T tableViewModel;
    readonly TableSettings tableSettings;

    public DataViewModelBase(T tableViewModel, TableSettings tableSettings)
    {
      this.tableViewModel = tableViewModel;
      this.tableSettings = tableSettings;
    }

    public RelayCommand ClearTableCommand { get => tableViewModel.ClearDataCommand; }
    public RelayCommand StoreDataCommand { get => tableViewModel.StoreDataCommand; }
    public string Header { get => tableViewModel.Header; }
    public int NumberOfCycles { get => tableSettings.NumberOfCycles; set => tableSettings.NumberOfCycles = value; }
    public int NumberOfRecords { get => tableSettings.NumberOfRecords; set => tableSettings.NumberOfRecords = value; }
  }
}
