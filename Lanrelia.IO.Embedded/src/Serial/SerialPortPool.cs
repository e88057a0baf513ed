using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Lanrelia.IO.Embedded.Serial
{
	/// <summary>
	/// Serial port pool.
	/// </summary>
	public class SerialPortPool
	{
		/// <summary>
		/// Singleton.
		/// </summary>
		private static SerialPortPool instance = new SerialPortPool();

		/// <summary>
		/// Pool.
		/// </summary>
		private readonly List<SerialPort> pool = new List<SerialPort>();

		/// <summary>
		/// Ports count.
		/// </summary>
		private readonly Dictionary<SerialPort, int> poolInfo = new Dictionary<SerialPort, int>();

		/// <summary>
		/// Gets pool locker;
		/// </summary>
		public Dictionary<SerialPort, object> PoolLocker { get; private set; }
			= new Dictionary<SerialPort, object>();

		/// <summary>
		/// Prevents a default instance of the <see cref="SerialPortPool"/> class from
		/// being created.
		/// </summary>
		private SerialPortPool()
		{
		}

		/// <summary>
		/// Returns singleton.
		/// </summary>
		public static SerialPortPool Instance
		{
			get
			{
				if (instance == null)
				{
					instance = new SerialPortPool();
				}

				return instance;
			}
		}

		/// <summary>
		/// Gets all allocated ports.
		/// </summary>
		public IEnumerable<SerialPortSettings> Allocated
			=> pool.Select(x => new SerialPortSettings
			{
				Port = x.PortName,
				Speed = x.BaudRate,
				DataBits = x.DataBits,
				StopBits = x.StopBits,
				ParityType = x.Parity
			});

		/// <summary>
		/// Allocated ports has changed.
		/// </summary>
		public event EventHandler PortsChanged;

		/// <summary>
		/// Gets port from pool.
		/// </summary>
		/// <param name="settings">Port settings.</param>
		/// <returns>Port.</returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public SerialPort GetPort(SerialPortSettings settings)
		{
			// Settings of an already pooled port are overwritten by the latest caller, which
			// changes the port for every holder that shares it.
			if (settings == null)
			{
				throw new ArgumentNullException(nameof(settings));
			}

			// Find port if exists.
			var atPool = pool.FirstOrDefault(x => x.PortName == settings.Port);

			// Update port settings.
			if (atPool != null)
			{
				if (atPool.BaudRate != settings.Speed)
				{
					atPool.BaudRate = settings.Speed;
				}

				if (atPool.Parity != settings.ParityType)
				{
					atPool.Parity = settings.ParityType;
				}

				if (atPool.DataBits != settings.DataBits)
				{
					atPool.DataBits = settings.DataBits;
				}

				if (atPool.StopBits != settings.StopBits)
				{
					atPool.StopBits = settings.StopBits;
				}
			}

			if (atPool == null)
			{
				// A new port is created but not opened here. Pool, holder count and locker entries
				// are added together so all three stay keyed by the same port.
				atPool = new SerialPort(
					settings.Port,
					settings.Speed,
					settings.ParityType,
					settings.DataBits,
					settings.StopBits);

				atPool.ReadTimeout = 5000;
				atPool.WriteTimeout = 5000;

				pool.Add(atPool);
				poolInfo.Add(atPool, 0);
				PoolLocker.Add(atPool, new object());
			}

			// Counts holders. Each GetPort needs one matching ReturnInstance before the port is
			// disposed.
			poolInfo[atPool]++;
			// Raised on every call, including when an existing port is reused.
			PortsChanged?.Invoke(this, EventArgs.Empty);
			return atPool;
		}

		/// <summary>
		/// Return port to pool.
		/// </summary>
		/// <param name="serialPort">Port.</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void ReturnInstance(SerialPort serialPort)
		{
			if (serialPort == null)
			{
				return;
			}

			if (pool.Contains(serialPort))
			{
				poolInfo[serialPort]--;
			}

			// Only the last holder's return disposes the port and drops it from all three
			// collections.
			if (poolInfo[serialPort] <= 0)
			{
				serialPort.Dispose();

				PoolLocker.Remove(serialPort);
				poolInfo.Remove(serialPort);
				pool.Remove(serialPort);
				PortsChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}
}
