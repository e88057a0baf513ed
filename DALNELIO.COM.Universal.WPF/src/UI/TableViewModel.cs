using DALNELIO.COM.Universal.Models;
using DALNELIO.COM.Universal.WPF.UI.Data;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;

namespace DALNELIO.COM.Universal.WPF.UI
{
    /// <summary>
    /// A template's calibration or logging table, with one note column.
    /// </summary>
    public class TableViewModel : DataSourceViewModel<TableViewModel>
    {
        public TableViewModel(DataSource dataSource, ObservableCollection<DeviceViewModel> devices) : base(1, dataSource, devices)
        {
            Index = 0;
            DataViewModel = dataSource is LoggingDataSource
                ? new DataLoggingViewModel(this, tableSettings)
                : new DataViewModelBase<TableViewModel>(this, tableSettings);
        }

        /// <summary>
        /// The row being logged.
        /// </summary>
        public int Index { get => Get(); set => Set(value); }

        /// <summary>
        /// Shows rows written off the UI thread.
        /// </summary>
        public void RefreshTableBinding()
            => Application.Current.Dispatcher.BeginInvoke(new Action(() => CollectionViewSource.GetDefaultView(Data).Refresh()));
    }
}
