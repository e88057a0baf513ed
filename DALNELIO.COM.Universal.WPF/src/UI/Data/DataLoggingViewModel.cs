/*
 * Logs time-weighted averages of device readings into successive table rows. The first tick of the
 * interval timer comes one Interval after Start. Each tick, Log seeds one sample list per table
 * device with its current value and opens a window. ValueChanged appends readings while the window
 * is open. Integrate runs when the window closes, either from the one-shot integration timer or at
 * the next tick when the window is not shorter than the interval. It averages the samples over
 * time, writes them into row Index and advances the row. Locking data serializes the timer
 * callbacks and the event handler.
 */
using DALNELIO.COM.Universal.Models;
using DALNELIO.COM.Universal.Services;
using Lanrelia.Infrastructure;
using Lanrelia.IO.Embedded.Protocols;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows;

namespace DALNELIO.COM.Universal.WPF.UI.Data
{
  public class DataLoggingViewModel : DataViewModelBase<TableViewModel>
  {
    private Timer intervalTimer;
    private Timer integrationTimer;
    private int Index
    {
      get
      {
        return tableViewModel.Index;
      }
      set
      {
        tableViewModel.Index = value;
      }
    }

    /// <summary>
    /// Each key is a table device view model holding that device's samples for the current window.
    /// Integrate writes the averages into cells 1..n in the order it enumerates the keys.
    /// </summary>
    private Dictionary<object, List<IProtocolData>> data = new Dictionary<object, List<IProtocolData>>();
    /// <summary>
    /// start and end are the UTC bounds of the current window. They clip the first sample and
    /// normalize the weighted sum.
    /// </summary>
    private DateTimeOffset start;
    private DateTimeOffset end;
    private bool shouldIntegrate;

    public DataLoggingViewModel(TableViewModel tableViewModel, TableSettings tableSettings) : base(tableViewModel, tableSettings)
    {
      DeviceViewModel.ValueChanged += DeviceViewModel_ValueChanged;

      Interval = new TimeSpan(0, 1, 0);
      Integration = new TimeSpan(0, 0, 10);

      intervalTimer = new Timer(Interval.TotalMilliseconds);
      intervalTimer.Elapsed += IntervalTimer_Elapsed;

      integrationTimer = new Timer(Integration.TotalMilliseconds);
      integrationTimer.AutoReset = false;
      integrationTimer.Elapsed += IntegrationTimer_Elapsed;
      

      // Both timers are stopped and given the current Interval and Integration, so edits take
      // effect on the next Start. Only the interval timer is started here; Log starts the
      // integration timer for each window.
      StartCommand = new RelayCommand(x =>
      {
        integrationTimer.Stop();
        intervalTimer.Stop();

        intervalTimer.Interval = Interval.TotalMilliseconds;
        integrationTimer.Interval = Integration.TotalMilliseconds;

        intervalTimer.Start();
        RefreshCommandsExecutability();
      }, x => !intervalTimer.Enabled);

      // Stopping also closes the open window and drops its samples, so a later Start begins clean.
      StopCommand = new RelayCommand(x =>
      {
        integrationTimer.Stop();
        intervalTimer.Stop();
        shouldIntegrate = false;
        data.Clear();
        RefreshCommandsExecutability();
      }, x => intervalTimer.Enabled);
    }

    private void RefreshCommandsExecutability()
    {
      // Timer callbacks run off the UI thread, so the can-execute notifications are posted to the
      // dispatcher.
      Application.Current.Dispatcher.BeginInvoke(new Action(() =>
      {
        StartCommand.RaiseCanExecuteChanged();
        StopCommand.RaiseCanExecuteChanged();
        ClearTableCommand.RaiseCanExecuteChanged();
      }));
    }

    private void DeviceViewModel_ValueChanged(object sender, IProtocolData e)
    {
      lock (data)
      {
        // Keys are seeded only in Log, so readings of devices outside this table are skipped.
        if (shouldIntegrate && data.TryGetValue(sender, out var samples))
        {
          samples.Add(e);
        }
      }
    }

    public RelayCommand StartCommand { get; }

    public RelayCommand StopCommand { get; }

    public TimeSpan Interval { get => Get(); set => Set<TimeSpan>(value); }
    public TimeSpan Integration { get => Get(); set => Set<TimeSpan>(value); }

    private void IntervalTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      lock (data)
      {
        Log();
      }
    }

    private void IntegrationTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      lock (data)
      {
        Integrate();
      }
    }

    private void Integrate()
    {
      // Every row is already filled, so the row pointer is rewound and logging stops instead of
      // writing past the table.
      if (Index >= tableViewModel.Data.Count)
      {
        Index = 0;
        StopCommand.Execute(null);
        return;
      }

      end = DateTimeOffset.UtcNow;
      shouldIntegrate = false;

      Dictionary<object, decimal> integratedValues = new Dictionary<object, decimal>();
      
      foreach (object device in data.Keys)
      {
        integratedValues.Add(device, decimal.Zero);

        // With a single sample there is nothing to weight, so its value is used as is.
        if (data[device].Count == 1)
        {
          integratedValues[device] = (decimal)data[device][0].Value.Value;
        }
        else
        {
          // Each sample's value holds until the next sample arrives. Example: window 0 to 10000
          // ms, value 2 seeded before start and value 4 at 4000 ms gives 2·4000 + 4·6000 = 32000,
          // and 32000 / 10000 = 3.2.
          for (int i = 1; i < data[device].Count; i++)
          {
            IProtocolData previousData = data[device][i - 1];
            IProtocolData currentData = data[device][i];

            DateTimeOffset currentDataStart = previousData.DateTime;

            //if lower than start replace
            if (previousData.DateTime < start)
            {
              // The seed sample can be older than the window, so its span is clipped to start.
              currentDataStart = start;
            }

            integratedValues[device] += (decimal)previousData.Value.Value * (decimal)(currentData.DateTime - currentDataStart).TotalMilliseconds;
          }

          //perform for the rest
          IProtocolData lastEntry = data[device][data[device].Count - 1];
          integratedValues[device] += (decimal)lastEntry.Value.Value * (decimal)(end - lastEntry.DateTime).TotalMilliseconds;
          //normalize
          integratedValues[device] /= (decimal)(end - start).TotalMilliseconds;
        }
      }


      List<decimal> values = integratedValues.Values.ToList();
      
      var record = tableViewModel.Data[Index].DeviceData;

      // Cell 0 of the row holds the local timestamp as a note. It is created when the row has no
      // cells.
      if (record.Count == 0)
      {
        record.Add(new Models.Data());
      }

      record[0].Note = DateTime.Now.ToString();

      // The device averages go into cells 1..n. Missing cells are padded with empty Data so each
      // index exists.
      for (int i = 1; i < values.Count + 1; i++)
      {
        decimal number = values[i - 1];
        var deviceData = tableViewModel.Data[Index].DeviceData;

        while(deviceData.Count < i + 1)
        {
          deviceData.Add(new Models.Data());
        }

        deviceData[i].Value = (float)number;
      }

      tableViewModel.RefreshTableBinding();
      Index++;
    }

    /// <summary>
    /// Log rebuilds the sample lists from the table devices, reusing nothing from the last window.
    /// </summary>
    private void Log()
    {
      // With an integration window no shorter than the interval there is no room to wait, so the
      // window that this tick ends is closed right away and a new one starts; closing it may stop
      // logging once the table is full.
      if (shouldIntegrate && Interval.TotalMilliseconds <= Integration.TotalMilliseconds)
      {
        Integrate();
        if (!intervalTimer.Enabled)
        {
          return;
        }
      }

      data.Clear();

      foreach (var deviceViewModel in tableViewModel.Devices)
      {
        if(!data.ContainsKey(deviceViewModel))
        {
          data.Add(deviceViewModel, new List<IProtocolData>());
        }

        data[deviceViewModel].Add(deviceViewModel.Value);
      }

      shouldIntegrate = true;
      start = DateTimeOffset.UtcNow;
      // The one-shot integration timer closes the window only when it is shorter than the
      // interval. Otherwise the next tick closes it.
      if (Interval.TotalMilliseconds > Integration.TotalMilliseconds)
      {
        integrationTimer.Start();
      }
    }
  }
}
