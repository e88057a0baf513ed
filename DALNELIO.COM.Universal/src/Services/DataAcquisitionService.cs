/*
 * Wraps one device's serial connection and the protocol driver chosen from its protocol type. The
 * constructor starts connecting on a thread-pool task and builds the driver at once, so the driver
 * can exist before the port is open. Readings go through the driver in the device's unit and
 * prefix, and stored-data download is limited to one range of protocol types. GetEmptyData
 * supplies a zero value of a type that depends on the protocol. Dispose releases the connection.
 */
using DALNELIO.COM.Universal.Models;
using Lanrelia.IO.Embedded.Protocols;
using Lanrelia.IO.Embedded.Protocols.LR_Cal;
using Lanrelia.IO.Embedded.Protocols.SCPI;
using Lanrelia.IO.Embedded.Serial;
using Lanrelia.IO.Embedded.Units;
using Lanrelia.Infrastructure.Units;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DALNELIO.COM.Universal.Services
{
    public class DataAcquisitionService : IDisposable
    {
        private SerialPortConnection connection = new SerialPortConnection();
        private readonly Device device;
        private readonly ProtocolSettings protocolSettings;
        private IProtocol protocol;
        /// <summary>
        /// Subscriptions pass straight to the connection's ConnectionStateChanged, so handlers live
        /// on that connection object and are not stored here.
        /// </summary>
        public event EventHandler ConnectionStatusChanged
        {
            add { this.connection.ConnectionStateChanged += value; }
            remove { this.connection.ConnectionStateChanged -= value; }
        }
        public bool IsConnected => connection.IsConnected;

        public DataAcquisitionService(Device device, ProtocolSettings protocolSettings)
        {
            this.device = device;
            this.protocolSettings = protocolSettings;
            // The task is neither kept nor awaited. The constructor returns before Connect
            // finishes, and connection progress is visible only through IsConnected and
            // ConnectionStatusChanged.
            Task.Run(() => connection.Connect(device.SerialPortSettings));
            InitProtocol();
        }

        private void InitProtocol()
        {
            // Every driver gets the same connection and protocol settings. A protocol type not
            // listed leaves protocol null, so GetData returns null and ClearLoadedUnits does
            // nothing.
            switch (device.Protocol)
            {
                case ProtocolType.DALNELIO80: protocol = new DALNELIO80(connection, this.protocolSettings); break;
                case ProtocolType.LFC80: protocol = new LFC80(connection, this.protocolSettings); break;
                case ProtocolType.LHM: protocol = new LHM(connection, this.protocolSettings); break;
                case ProtocolType.TLDMM: protocol = new TLDMM(connection, this.protocolSettings); break;
                case ProtocolType.TLDMM2: protocol = new TLDMM2(connection, this.protocolSettings); break;
                case ProtocolType.LPC300: protocol = new LPC300(connection, this.protocolSettings); break;
                case ProtocolType.SCPI: protocol = new Scpi(connection, this.protocolSettings); break;
                case ProtocolType.PM111: protocol = new PM111(connection, this.protocolSettings); break;
                case ProtocolType.PM111_Battery: protocol = new PM111Battery(connection, this.protocolSettings); break;
                default:
                    break;
            }
        }

        public void ClearLoadedUnits()
        {
            protocol?.ClearLoadedUnits();
        }

        public IProtocolData GetData(int channel, int address)
        {
            // Channel and address come from the caller, while unit and prefix come from the
            // device's configuration.
            return protocol?.ReadCurrentValue(channel, address, device.PhysicalUnit, device.PhysicalPrefix);
        }

        public List<LrCalRecord> DownloadData(CancellationToken cancellationToken)
        {
            // Relies on the enum order: only the types declared from DALNELIO80 to LPC300 are cast to
            // LrCal for stored-data download, so reordering ProtocolType changes which devices can
            // download. Other types get an empty list.
            if (device.Protocol >= ProtocolType.DALNELIO80 &&
                device.Protocol <= ProtocolType.LPC300)
            {
                return ((LrCal)protocol)?.ReadStoredData(cancellationToken);
            }

            return new List<LrCalRecord>();
        }

        public void Dispose()
        {
            // The null-conditional call lets Dispose run a second time without error, because the
            // first call clears the field.
            this.connection?.Dispose();
            this.connection = null;
        }

        public IProtocolData GetEmptyData()
        {
            // LrCal-family types get a value built over an empty byte array and an empty unit map.
            // SCPI and LPC300 get a decimal zero, and PM111 variants get a float zero, all in Pa
            // with no prefix. Any other type gets null.
            switch (device.Protocol)
            {
                case ProtocolType.DALNELIO80:
                case ProtocolType.LFC80:
                case ProtocolType.LHM:
                case ProtocolType.TLDMM:
                case ProtocolType.TLDMM2:
                    return new LrCalDataValue(new byte[0], new Dictionary<int, (PhysicalUnit physicalUnit, PhysicalPrefix prefix)>(), PhysicalUnit.Pa, PhysicalPrefix.None);
                case ProtocolType.SCPI:
                case ProtocolType.LPC300:
                    return new ScpiDataValue(0.0M, PhysicalUnit.Pa, PhysicalPrefix.None, PhysicalUnit.Pa, PhysicalPrefix.None);
                case ProtocolType.PM111:
                case ProtocolType.PM111_Battery:
                    return new ModbusDataValue(0.0f, PhysicalUnit.Pa, PhysicalPrefix.None, PhysicalUnit.Pa, PhysicalPrefix.None);
                default: return null;
            }
        }
    }
}
