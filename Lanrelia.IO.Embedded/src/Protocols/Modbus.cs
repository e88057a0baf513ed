using Lanrelia.Infrastructure;
using Lanrelia.Infrastructure.Units;
using Lanrelia.IO.Embedded.Crc;
using Lanrelia.IO.Embedded.Readers;
using Lanrelia.IO.Embedded.Units;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrelia.IO.Embedded.Protocols
{
	/// <summary>
	/// Represents basic modbus protocol.
	/// </summary>
	public abstract class Modbus : ProtocolBase
	{
		/// <summary>
		/// Queued multi-lock.
		/// </summary>
		private static QueuedMultiLock queuedLock = new QueuedMultiLock();

		/// <summary>
		/// Physical units, one per channel.
		/// </summary>
		private PhysicalUnit[] physicalUnit = { PhysicalUnit.None, PhysicalUnit.None };

		/// <summary>
		/// Unit prefixes, one per channel.
		/// </summary>
		private PhysicalPrefix[] unitPrefix = { PhysicalPrefix.None, PhysicalPrefix.None };

		/// <summary>
		/// Initializes a new instance of the <see cref="Modbus"/>
		/// class.
		/// </summary>
		/// <param name="connection">Connection.</param>
		/// <param name="settings">Protocol settings</param>
		public Modbus(IConnection connection, ProtocolSettings settings)
			: base(connection, settings)
		{
		}

		/// <summary>
		/// Gets value item.
		/// </summary>
		protected abstract MemoryItem[] ValueItem { get; }

		/// <summary>
		/// Gets unit item.
		/// </summary>
		protected abstract MemoryItem[] UnitItem { get; }

		/// <summary>
		/// Gets unit coefficient.
		/// </summary>
		protected abstract MemoryItem[] UnitCoefficient { get; }

		/// <summary>
		/// Gets unit names.
		/// </summary>
		protected abstract IDictionary<int, PhysicalUnit> UnitsNames { get; }

		/// <summary>
		/// Gets prefix names.
		/// </summary>
		protected abstract IDictionary<int, PhysicalPrefix> PrefixNames { get; }

		/// <summary>
		/// Clears loaded unit.
		/// </summary>
		public override void ClearLoadedUnits()
		{
			// Only the unit is reset, but that is enough to make the next read fetch both unit and
			// prefix again. The prefix keeps its old value if the new code is unknown.
			base.ClearLoadedUnits();
			physicalUnit = new[] { PhysicalUnit.None, PhysicalUnit.None };
		}

		/// <summary>
		/// Reads current value.
		/// </summary>
		/// <param name="channel">Channel number.</param>
		/// <param name="address">Device address.</param>
		/// <param name="targetUnit">Target unit.</param>
		/// <param name="targetPrefix">Target prefix.</param>
		/// <returns>Value from device.</returns>
		public override IProtocolData ReadCurrentValue(int channel, int address, PhysicalUnit targetUnit = default(PhysicalUnit), PhysicalPrefix targetPrefix = PhysicalPrefix.None)
		{
			// Channel 1 or 2 selects element channel - 1 of the item arrays.
			if (channel < 1 || channel > 2)
			{
				throw new ArgumentOutOfRangeException("channel must be between 1 and 2");
			}

			// Each channel's unit and prefix are read once and cached. A unit code missing from
			// UnitsNames leaves None, so both are read again on the next call.
			if (physicalUnit[channel - 1] == PhysicalUnit.None)
			{
				var rawUnit = GetData(UnitItem[channel - 1], data => (int?)data, address);

				if (rawUnit != null && UnitsNames.ContainsKey(rawUnit.Value))
				{
					physicalUnit[channel - 1] = UnitsNames[rawUnit.Value];
				}

				var rawCoefficient = GetData(UnitCoefficient[channel - 1], data => (int?)data, address);

				if (rawCoefficient != null && PrefixNames.ContainsKey(rawCoefficient.Value))
				{
					unitPrefix[channel - 1] = PrefixNames[rawCoefficient.Value];
				}
			}

			// Unboxing to float needs a boxed float. Any other parsed type throws inside GetData
			// and counts as a failed attempt; when every attempt fails no value is read.
			var data = GetData(ValueItem[channel - 1], value => (float?)value, address) ?? throw new InvalidDataException();

			return new ModbusDataValue(
				data,
				physicalUnit[channel - 1],
				unitPrefix[channel - 1],
				targetUnit,
				targetPrefix);
		}

		/// <summary>
		/// Gets data from device.
		/// </summary>
		/// <typeparam name="T">Type of data.</typeparam>
		/// <param name="item">Memory item.</param>
		/// <param name="func">Func to convert read object to type T.</param>
		/// <returns>Data.</returns>
		protected T GetData<T>(MemoryItem item, Func<object, T> func, int deviceAddress)
		{
			try
			{
				// The lock is static and keyed by connection id, so instances sharing a connection
				// never interleave their requests and replies.
				queuedLock.Enter(this.connection.Id);

				if (!connection.IsConnected)
				{
					throw new NotConnectedException();
				}

				// A bad reply or any exception moves on to the next attempt. After RetryCount
				// failures, or with no attempt when it is zero, default(T) is returned: null for
				// int? and float?.
				for (int i = 0; i < settings.RetryCount; i++)
				{
					try
					{
						var buffer = ReadData(connection, item, deviceAddress);

						if (!IsDataOk(buffer, item, deviceAddress))
						{
							continue;
						}

						var readData = GetDataFromReadBuffer(buffer, item);
						return func(readData);
					}
					catch
					{
					}
				}
			}
			finally
			{
				queuedLock.Exit(this.connection.Id);
			}

			return default(T);
		}

		private byte[] ReadData(IConnection port, MemoryItem item, int deviceAddress)
		{
			var request = CreateReadRequest(item, deviceAddress);
			var buffer = CreateReadBuffer(item);

			port.WriteData(request);
			buffer = port.ReadData(buffer.Length);

			return buffer;
		}

		/// <summary>
		/// Writes data to device.
		/// </summary>
		/// <param name="data">Object to write.</param>
		/// <param name="port">Serial port.</param>
		/// <param name="item">Memory item.</param>
		/// <param name="deviceAddress">Device address.</param>
		/// <returns>True if success.</returns>
		public bool WriteData(object data, IConnection port, MemoryItem item, int deviceAddress)
		{
			var parsedData = DataParser.ParseData(data, item);

			return WriteData(parsedData, port, item, deviceAddress);
		}

		/// <summary>
		/// Writes data to device.
		/// </summary>
		/// <param name="data">Data.</param>
		/// <param name="port">Serial port.</param>
		/// <param name="item">Memory item.</param>
		/// <param name="deviceAddress">Device address.</param>
		/// <returns>True if success.</returns>
		private bool WriteData(byte[] data, IConnection port, MemoryItem item, int deviceAddress)
		{
			var request = CreateWriteRequest(data, item, deviceAddress);
			var buffer = new byte[8];

			port.WriteData(request);
			// The write reply is read as exactly 8 bytes.
			buffer = port.ReadData(buffer.Length);

			return IsDataOk(buffer, request, item, deviceAddress);
		}

		/// <summary>
		/// Converts read data from device to object.
		/// </summary>
		/// <param name="buffer">Buffer.</param>
		/// <param name="item">Memory item.</param>
		/// <returns>Parsed object.</returns>
		private object GetDataFromReadBuffer(byte[] buffer, MemoryItem item)
		{
			// A reply is address, function, byte count, data and two CRC bytes. Dropping the first
			// three and last two leaves the data, so a 9-byte reply gives data at indexes 3 to 6.
			return DataParser.ParseData(buffer
				.Take(buffer.Length - 2)
				.Skip(3)
				.ToArray(), item);
		}

		/// <summary>
		/// Creates read buffer.
		/// </summary>
		/// <param name="item">Memory item.</param>
		/// <returns>Buffer.</returns>
		private byte[] CreateReadBuffer(MemoryItem item)
		{
			// Data, plus two CRC bytes, one byte count, and the address and function bytes: Size 4
			// gives 9.
			return new byte[item.Size + 2 + 1 + 2];
		}

		/// <summary>
		/// Creates read request.
		/// </summary>
		/// <param name="item">Memory item.</param>
		/// <param name="deviceAddress">Device address.</param>
		/// <returns>Request.</returns>
		private byte[] CreateReadRequest(MemoryItem item, int deviceAddress)
		{
			var addrLength = 2;
			var lengthLength = 2;
			// Address, function, two-byte register address, two-byte count and two-byte CRC:
			// always 8 bytes.
			var request = new byte[1 + 1 + addrLength + lengthLength + 2];

			request[0] = (byte)deviceAddress;
			request[1] = (byte)item.ReadCommand;

			for (int i = 0; i < addrLength; i++)
			{
				// Reversed indexing emits the high byte first, which gives big-endian fields on a
				// little-endian host.
				request[2 + i] = BitConverter.GetBytes(item.DataAddress)[addrLength - 1 - i];
			}

			for (int i = 0; i < lengthLength; i++)
			{
				request[2 + addrLength + i] = BitConverter.GetBytes(item.Size)[lengthLength - 1 - i];
			}

			// The CRC covers every byte except the last two, which receive it.
			var crc = Crc16.ModbusCRC(request, (byte)(request.Length - 2));

			// The CRC goes low byte first, unlike the fields above.
			request[request.Length - 2] = BitConverter.GetBytes(crc)[0];
			request[request.Length - 1] = BitConverter.GetBytes(crc)[1];

			return request;
		}

		/// <summary>
		/// Creates write request.
		/// </summary>
		/// <param name="data">Data.</param>
		/// <param name="item">Memory item.</param>
		/// <param name="deviceAddress">Device address.</param>
		/// <returns>Request.</returns>
		private byte[] CreateWriteRequest(byte[] data, MemoryItem item, int deviceAddress)
		{
			var addrLength = 2;
			var lengthLength = 2;
			// Same header as a read, then a byte count, Size data bytes and the CRC: Size 4 gives
			// 13 bytes.
			var request = new byte[item.Size + 1 + 1 + addrLength + lengthLength + 1 + 2];

			request[0] = (byte)deviceAddress;
			request[1] = (byte)item.ReadCommand;

			for (int i = 0; i < addrLength; i++)
			{
				request[2 + i] = BitConverter.GetBytes(item.DataAddress)[addrLength - 1 - i];
			}

			for (int i = 0; i < lengthLength; i++)
			{
				request[2 + addrLength + i] = BitConverter.GetBytes(item.Size)[lengthLength - 1 - i];
			}

			var dataOffset = 1 + 1 + addrLength + lengthLength;

			// data must hold at least Size bytes.
			request[dataOffset] = (byte)(item.Size);

			for (int i = 0; i < item.Size; i++)
			{
				request[dataOffset + 1 + i] = data[i];
			}

			var crc = Crc16.ModbusCRC(request, (byte)(request.Length - 2));

			request[dataOffset + 1 + item.Size] = BitConverter.GetBytes(crc)[0];
			request[dataOffset + 2 + item.Size] = BitConverter.GetBytes(crc)[1];

			return request;
		}

		/// <summary>
		/// Return true if data is correct.
		/// </summary>
		/// <param name="buffer">Buffer.</param>
		/// <param name="item">Memory item.</param>
		/// <param name="deviceAddress">Device address.</param>
		/// <returns>True if data correct.</returns>
		private bool IsDataOk(byte[] buffer, MemoryItem item, int deviceAddress)
		{
			if (buffer == null || buffer.Length == 0)
			{
				return false;
			}

			var size = item.Size;
			var crc = Crc16.ModbusCRC(buffer, (byte)(buffer.Length - 2));

			// A Size of 0 takes the expected byte count from the reply itself, so that check
			// always passes.
			if (size == 0)
			{
				size = buffer[2];
			}

			// Device address 0 accepts a reply from any address. The CRC is compared low byte
			// first.
			return true
				&& buffer[buffer.Length - 2] == BitConverter.GetBytes(crc)[0]
				&& buffer[buffer.Length - 1] == BitConverter.GetBytes(crc)[1]
				&& (deviceAddress == 0 || buffer[0] == deviceAddress)
				&& buffer[1] == (byte)item.ReadCommand
				&& buffer[2] == size;
		}

		/// <summary>
		/// Return true if data is correct.
		/// </summary>
		/// <param name="rec_buffer">Rec buffer.</param>
		/// <param name="send_buffer">Send buffer.</param>
		/// <param name="item">Memory item.</param>
		/// <param name="deviceAddress">Device address.</param>
		/// <returns>True if data correct.</returns>
		private bool IsDataOk(byte[] rec_buffer, byte[] send_buffer, MemoryItem item, int deviceAddress)
		{
			if (rec_buffer == null)
			{
				return false;
			}

			byte[] compare_buffer = new byte[rec_buffer.Length];
			// The reply must echo the request's leading bytes. Its CRC slots are overwritten with
			// the CRC computed over the reply, so the loop below checks the echo and the checksum
			// together. A reply longer than the request makes Array.Copy throw.
			Array.Copy(send_buffer, compare_buffer, rec_buffer.Length);

			var crc = Crc16.ModbusCRC(rec_buffer, (byte)(rec_buffer.Length - 2));

			compare_buffer[rec_buffer.Length - 2] = BitConverter.GetBytes(crc)[0];
			compare_buffer[rec_buffer.Length - 1] = BitConverter.GetBytes(crc)[1];

			if (deviceAddress != 0 && rec_buffer[0] != deviceAddress)
			{
				return false;
			}

			// Byte 0 was checked above so that address 0 matches any device. Indexes 1 to 7
			// require a reply of at least 8 bytes.
			for (byte i = 1; i < 8; i++)
			{
				if (rec_buffer[i] != compare_buffer[i])
				{
					return false;
				}
			}

			return true;
		}
	}
}
