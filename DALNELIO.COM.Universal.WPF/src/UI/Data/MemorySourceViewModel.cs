/*
 * Table source for data read from device memory. It hands the base its row count, a
 * MemoryDataSource named by the header and an empty device collection. It then builds its own
 * MemoryLoaderViewModel with fresh TableSettings. RemoveCommand passes its parameter, cast to this
 * type or null, to the supplied callback.
 */
using DALNELIO.COM.Universal.Models;
using Lanrelia.Infrastructure;
using System;
using System.Collections.ObjectModel;

namespace DALNELIO.COM.Universal.WPF.UI.Data
{
  public class MemorySourceViewModel : DataSourceViewModel<MemorySourceViewModel>
  {
    public RelayCommand RemoveCommand { get; }
    public MemorySourceViewModel(string header, int ethalonRows, Action<MemorySourceViewModel> removeAction) : base(ethalonRows, new MemoryDataSource(header), new ObservableCollection<DeviceViewModel>())
    {
      RemoveCommand = new RelayCommand(x =>
      {
        removeAction.Invoke(x as MemorySourceViewModel);
      });
      this.DataViewModel = new MemoryLoaderViewModel(this, new TableSettings(ethalonRows));
    }
  }
}
