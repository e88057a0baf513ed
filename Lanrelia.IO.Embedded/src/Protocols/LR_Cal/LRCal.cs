/*
 * Implements a request/reply protocol shared by a family of devices. Each command is ASCII text
 * ended by a carriage return, and each reply is read as a fixed byte count and parsed into a value
 * object that reports whether it is valid. All exchanges on a connection go through a static
 * queued lock keyed by connection id, and the GetData overloads retry up to the configured
 * RetryCount until the parsed result is valid. Settings are read and written with 'L' commands
 * that carry a five-digit value, live readings use "p000", and stored logs are fetched as a header
 * followed by records requested one at a time. Subclasses supply the unit-code mapping and decide
 * whether log download is supported.
 */
using Lanrelia.Infrastructure;
using Lanrelia.IO.Embedded.Readers;
using Lanrelia.IO.Embedded.Units;
using Lanrelia.Infrastructure.Units;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Lanrelia.IO.Embedded.Protocols.LR_Cal
{
  public abstract class LrCal : ProtocolBase
  {
    /// <summary>
    /// Static, so every instance shares it; keying by connection id serializes exchanges on one
    /// connection even across protocol objects.
    /// </summary>
    private static QueuedMultiLock queuedLock = new QueuedMultiLock();
    private readonly ProtocolType protocolType;

    public virtual IDictionary<int, (PhysicalUnit, PhysicalPrefix)> UnitsMapping { get; protected set; }

    public virtual IDictionary<string, (PhysicalUnit, PhysicalPrefix)> UnitsNames { get; protected set; }

    public LrCal(IConnection connection, ProtocolSettings settings, ProtocolType protocolType) 
      : base(connection, settings) => this.protocolType = protocolType;

    /// <summary>
    /// Channel and address are ignored; the "p000" reply is read as 19 bytes and decoded with the
    /// subclass's UnitsMapping.
    /// </summary>
    public override IProtocolData ReadCurrentValue(int channel, int address, PhysicalUnit targetUnit = PhysicalUnit.Unknown, PhysicalPrefix targetPrefix = PhysicalPrefix.Unknown)
    {
      return ReadValue("p000", targetUnit, targetPrefix);
    }

    public List<LrCalRecord> ReadStoredData(CancellationToken cancellationToken)
    {
      return GetRecords(cancellationToken);
    }

    public abstract List<LrCalRecord> GetRecords(CancellationToken cancellationToken, int maxRetryCount);

    /// <summary>
    /// Setting 8 holds the interval in whole seconds; a failed read yields TimeSpan.Zero.
    /// </summary>
    public TimeSpan GetMeasurementInteval()
    {
      return Get(8, x => TimeSpan.FromSeconds(x));
    }

    public int GetRecordsCount()
    {
      // Returns 0 on a failed read as well as for a real count of zero.
      return Get(2, x => x);
    }

    public bool IsMeasurementRunning()
    {
      var value = ReadValue(2, 0.ToString("D5"));
      // A null or unparsed reply gives false rather than an error.
      return value?.Status == "R";
    }

    private List<LrCalRecord> GetRecords(CancellationToken cancellationToken)
    {
      // Sends the same ";\r" bytes that end or abort a download before starting one, then allows
      // 10 as the retry limit.
      connection.WriteData(Encoding.ASCII.GetBytes(";\r"));
      return GetRecords(cancellationToken, 10);
    }

    protected LrCalLogHeader GetLogHeader(int count)
    {
      // Only when the header parses is "L200000" sent; its 10-byte reply goes to
      // header.ParseRecordsCount, and the value GetData returns is discarded.
      var header = GetData("L300000", count, (data) => new LrCalLogHeader(data, protocolType));

      if (header != null)
        GetData("L200000", 10, (data) => header?.ParseRecordsCount(data));

      return header;
    }

    protected void AbortDownloadIfRequired(CancellationToken cancellationToken)
    {
      if (cancellationToken.IsCancellationRequested)
      {
        var data = Encoding.ASCII.GetBytes(";\r");
        // The device is told to stop before the throw below, because ThrowIfCancellationRequested
        // raises OperationCanceledException and ends the caller's loop.
        connection.WriteData(data);
      }

      cancellationToken.ThrowIfCancellationRequested();
    }

    protected bool Set(int command, int value)
    {
      // For example, Set(8, 60) sends "L800060\r" and succeeds only if the reply is valid and
      // carries 60 back.
      var result = ReadValue(command, value.ToString("D5"));

      return result != null && result.IsValid && result.Value == value;
    }

    protected T Get<T>(int command, Func<int, T> func)
    {
      // Queries with the value 00000, so Get(2, ...) sends "L200000"; default(T) is returned when
      // the reply is missing or invalid.
      var value = ReadValue(command, 0.ToString("D5"));

      if (value != null && value.IsValid)
        return func(value.Value);

      return default(T);
    }

    protected LrCalValue ReadValue(int command, object value)
    {
      // Builds "L", the command number and the value text; the reply is read as 10 bytes.
      return GetData($"L{command}{value}", 10, (data) => new LrCalValue(data, command));
    }

    protected virtual LrCalDataValue ReadValue(string command, PhysicalUnit targetUnit, PhysicalPrefix targetPrefix)
    {
      return GetData(command, 19, (data) => new LrCalDataValue(data, UnitsMapping, targetUnit, targetPrefix));
    }

    protected virtual LrCalDataValue ReadValue(PhysicalUnit @override)
    {
      // Sends nothing and parses the next 19 bytes already arriving on the connection.
      return GetData(19, (bytes) => new LrCalDataValue(bytes, UnitsMapping, @override));
    }

    protected T GetData<T>(string command, int count, Func<byte[], T> func) where T : class, IValid
    {
      try
      {
        // The lock is held across every retry so no other caller on this connection can interleave
        // a write, and finally releases it even when NotConnectedException is thrown.
        queuedLock.Enter(connection.Id);

        if (!connection.IsConnected)
          throw new NotConnectedException();

        for (int i = 0; i < settings.RetryCount; i++)
        {
          var result = GetDataInternal(command, count, func);

          if (result != null && result.IsValid)
            return result;
        }

        // Returns null after RetryCount failed tries, and at once without sending anything if
        // RetryCount is 0.
        return default(T);
      }
      finally
      {
        queuedLock.Exit(connection.Id);
      }
    }

    protected T GetData<T>(string command, string retryCommand, string endCommand, int count, Func<byte[], T> func)
          where T : class, IValid
    {
      try
      {
        queuedLock.Enter(connection.Id);

        if (!connection.IsConnected)
          throw new NotConnectedException();

        var result = GetDataInternal(command, count, func);

        if (result == null || !result.IsValid)
        {
          // The first try uses command and the rest use retryCommand, so a RetryCount of 3 gives
          // one "L600000" and up to two "$".
          for (int i = 0; i < settings.RetryCount - 1; i++)
          {
            result = GetDataInternal(retryCommand, count, func);

            if (result != null && result.IsValid)
              break;
          }
        }

        // endCommand is sent only after every try has failed, and its reply is ignored.
        if (endCommand != String.Empty)
        {
          if (result == null || !result.IsValid)
            GetDataInternal(endCommand, count, func);
        }

        // Unlike the overload above, this may return a non-null result that is invalid.
        return result;
      }
      finally
      {
        queuedLock.Exit(connection.Id);
      }
    }

    /// <summary>
    /// Takes no lock, so callers must already hold it; an exception thrown by func propagates and
    /// ends the caller's retry loop.
    /// </summary>
    protected T GetDataInternal<T>(string command, int count, Func<byte[], T> func) where T : class, IValid
    {
      byte[] data = ConstructMessage(command);
      connection.WriteData(data);

      var result = connection.ReadData(count);

      Console.WriteLine("val: " + Encoding.ASCII.GetString(result));

      return func(result);
    }

    protected T GetData<T>(int count, Func<byte[], T> func) where T : class, IValid
    {
      try
      {
        queuedLock.Enter(connection.Id);

        if (!connection.IsConnected)
          throw new NotConnectedException();

        T parsedResult = default(T);

        for (int i = 0; i < settings.RetryCount; i++)
        {
          var result = connection.ReadData(count);
          parsedResult = func(result);

          if (parsedResult != null && parsedResult.IsValid)
            return parsedResult;
        }

        // Returns the last parse even when it is invalid, unlike the command-sending overload,
        // which returns null.
        return parsedResult;
      }
      finally
      {
        queuedLock.Exit(connection.Id);
      }
    }

    protected virtual byte[] ConstructMessage(string command)
    {
      char CR = '\r';
      var message = $"{command}{CR}";

      return Encoding.ASCII.GetBytes(message);
    }

    protected List<LrCalRecord> DownloadData(LrCalLogHeader header, int maxRetryCount,
      CancellationToken cancellationToken)
    {
      List<LrCalRecord> records = new List<LrCalRecord>();

      // A missing or invalid header gives an empty list and sends nothing more.
      if (header == null || !header.IsValid)
        return records;

      var interval = GetMeasurementInteval();

      // Record 0 is requested with "L600000" before the loop; later records use "@", and failed
      // tries resend "$".
      var record = GetData<LrCalRecord>("L600000", "$", "", header.BytesToTransit,
          (data) => new LrCalRecord(data, recordIndex: 0, recordDate: header.Date, unit: header.Unit));

      for (int i = 0; i < header.NumberOfRecords; i++)
      {
        AbortDownloadIfRequired(cancellationToken);

        // Dates are spaced by the device interval; with a 60 s interval, record 3 is stamped
        // header.Date plus 180 s.
        DateTime recordDate = header.Date + TimeSpan.FromTicks(interval.Ticks * i);

        if (i > 0)
        {
          record = GetData<LrCalRecord>("@", "$", "", header.BytesToTransit,
            (data) => new LrCalRecord(data, recordIndex: i, recordDate: recordDate, unit: header.Unit));
        }

        // Null replies are skipped, so the list can be shorter than NumberOfRecords.
        if (record != null)
          records.Add(record);
      }

      // Ends the download once every record has been requested.
      connection.WriteData(Encoding.ASCII.GetBytes(";\r"));

      return records;
    }
  }

  public class TLDMM : LrCal
  {
    /// <summary>
    /// Unit codes as this model reports them; LrCalDataValue uses them to decode live readings.
    /// </summary>
    public override IDictionary<int, (PhysicalUnit, PhysicalPrefix)> UnitsMapping { get; protected set; } = new Dictionary<int, (PhysicalUnit, PhysicalPrefix)>
    {
      {0, ( PhysicalUnit.Microampere, PhysicalPrefix.Unit )},
      {1, ( PhysicalUnit.Nanoampere, PhysicalPrefix.Mega )},
      {2, ( PhysicalUnit.Nanoampere, PhysicalPrefix.Kilo )},
      {3, ( PhysicalUnit.Millivolt, PhysicalPrefix.Unit )},
      {4, ( PhysicalUnit.Millivolt, PhysicalPrefix.Milli )},
    };

    public TLDMM(IConnection connection, ProtocolSettings settings) :
      base(connection, settings, ProtocolType.TLDMM)
    {
    }

    public override List<LrCalRecord> GetRecords(CancellationToken cancellationToken, int maxRetryCount)
    {
      // ReadStoredData on this model still sends ";\r" first and then throws here.
      throw new NotSupportedException();
    }
  }

  public class TLDMM2 : LrCal
  {
    public override IDictionary<int, (PhysicalUnit, PhysicalPrefix)> UnitsMapping { get; protected set; } = new Dictionary<int, (PhysicalUnit, PhysicalPrefix)>
    {
      {0, (PhysicalUnit.Millivolt, PhysicalPrefix.Unit)},
      {1, (PhysicalUnit.Millivolt, PhysicalPrefix.Milli)},
      {2, (PhysicalUnit.Microampere, PhysicalPrefix.Unit)},
      {3, (PhysicalUnit.Nanoampere, PhysicalPrefix.Mega)},
      {4, (PhysicalUnit.Nanoampere, PhysicalPrefix.Kilo)},
      {5, (PhysicalUnit.Picometer, PhysicalPrefix.Unit)},
      {6, (PhysicalUnit.Micrometer, PhysicalPrefix.Unit)},
      {7, (PhysicalUnit.Micrometer, PhysicalPrefix.Milli)},
      {8, (PhysicalUnit.Nanometer, PhysicalPrefix.Milli)},
      {9, (PhysicalUnit.Nanometer, PhysicalPrefix.Unit)},
    };

    public TLDMM2(IConnection connection, ProtocolSettings settings) :
      base(connection, settings, ProtocolType.TLDMM2)
    {
    }

    public override List<LrCalRecord> GetRecords(CancellationToken cancellationToken, int maxRetryCount)
    {
      // The header reply is read as 19 bytes before downloading its records.
      LrCalLogHeader header = GetLogHeader(19);

      return DownloadData(header, maxRetryCount, cancellationToken);
    }
  }
}
