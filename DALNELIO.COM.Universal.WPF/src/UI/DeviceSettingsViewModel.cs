/*
 * Exposes one device's settings to the view and writes each choice straight into the shared Device
 * model, so there is no separate save step for those values. The channel, protocol and address
 * setters also set a private changed flag, and SerialPortSettingsChanged reports it together with
 * the flag kept by the nested connection view model. The unit choices are chosen by the physical
 * quantity of the latest packet in DeviceViewModel: it looks up UnitsMapping, and every
 * ValueChanged event from DeviceViewModel makes the view read the list and the selection again.
 * Changing the protocol can clear the chosen port, always rewrites parity and updates the
 * IsMultiChannel and IsModbus flags that depend on it.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using Lanrelia.Infrastructure;
using Lanrelia.Infrastructure.Units;
using Lanrelia.IO.Embedded.Protocols;
using Lanrelia.IO.Embedded.Units;
using DALNELIO.COM.Universal.Models;
using DALNELIO.COM.Universal.Services;

namespace DALNELIO.COM.Universal.WPF.UI
{
    public class DeviceSettingsViewModel : BindableBase
    {
        /// <summary>
        /// Built in the constructor; it ignores its parameter, resets the unit selection, empties
        /// the current value and loaded units, then makes the view read AvailableUnits again.
        /// </summary>
        public RelayCommand RefreshUnitsCommand { get; private set; }
        // view model for serial port settings
        public ConnectionSettingsViewModel ConnectionSettingsViewModel { get; }

        // channel to which device is connected
        public int SelectedChannel
        {
            // Reads the model on every call; there is no backing field, so the view always sees
            // the device's own value.
            get => device.Channel;
            set
            {
                // Raises no change notification, unlike the protocol setter; it only records that
                // the connection needs applying.
                device.Channel = value;
                serialPortSettingsChanged = true;
            }
        }

        // protocol used
        public ProtocolType SelectedProtocol
        {
            // The null guard matters because the constructor builds ConnectionSettingsViewModel
            // with this before assigning device, so a read in that window gets the enum default
            // instead of failing.
            get => device?.Protocol ?? default(ProtocolType);
            set
            {
                // Re-selecting the current protocol leaves port, parity and the changed flag as
                // they are and raises nothing.
                if (value == device.Protocol)
                    return;

                // Stored before the checks below and before the notifications, because
                // IsMultiChannel and IsModbus read SelectedProtocol, which reads device.Protocol.
                device.Protocol = value;
                // A port already in use by any of the four channel-reading protocols is cleared,
                // so the device never shares a port with one of them; the user has to pick a port
                // again.
                if (templateService.GetAllUsedPortsForProtocol(ProtocolType.SCPI)
                    .Concat(templateService.GetAllUsedPortsForProtocol(ProtocolType.LPC300))
                    .Concat(templateService.GetAllUsedPortsForProtocol(ProtocolType.PM111))
                    .Concat(templateService.GetAllUsedPortsForProtocol(ProtocolType.PM111_Battery))
                    .Contains(device.SerialPortSettings.Port))
                {
                    device.SerialPortSettings.Port = null;
                }

                // The two Modbus protocols need even parity and every other protocol needs none,
                // so switching protocol always rewrites parity and overrides any parity the user
                // chose earlier.
                if (value == ProtocolType.PM111 ||
                    value == ProtocolType.PM111_Battery)
                {
                    device.SerialPortSettings.SetParity(Parity.Even);
                }
                else
                {
                    device.SerialPortSettings.SetParity(Parity.None);
                }

                // The derived flags have no setters of their own, so they are announced here; for
                // example, switching from SCPI to LHM turns IsMultiChannel from true to false and
                // IsModbus stays false.
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsMultiChannel));
                OnPropertyChanged(nameof(IsModbus));
                // Set even when only parity changed, since parity is always rewritten above.
                serialPortSettingsChanged = true;
            }
        }

        // address to which device is connected
        public int SelectedAddress
        {
            get => device.Address;
            set
            {
                // Like the channel setter, no notification is raised and no range is enforced
                // here.
                device.Address = value;
                serialPortSettingsChanged = true;
            }
        }

        // the physical value of the dataview
        public PhysicalValue PhysicalValue
        {
            get
            {
                // Null until a packet has arrived; then the result is NotAssigned, which picks the
                // list holding only (None, None).
                var packet = DeviceViewModel.Value;
                return packet?.Value.Unit.ToQuantity() ?? PhysicalValue.NotAssigned;
            }
        }

        // all channels and protocols that can be selected by user
        public List<int> AvailableChannels { get; } = new List<int>() { 1, 2 };
        /// <summary>
        /// Nine protocols are offered; IsMultiChannel is true for four of them (SCPI, LPC300,
        /// PM111, PM111_Battery), and IsModbus for the two PM111 variants.
        /// </summary>
        public List<ProtocolType> AvailableProtocols { get; } = new List<ProtocolType>() {
            ProtocolType.SCPI, ProtocolType.PM111,
            ProtocolType.PM111_Battery, ProtocolType.DALNELIO80,
            ProtocolType.LFC80, ProtocolType.LHM,
            ProtocolType.TLDMM, ProtocolType.TLDMM2,
            ProtocolType.LPC300,
        };

        // the possible units based on the currently loaded one
        public IDictionary<PhysicalValue, List<(PhysicalUnit Unit, PhysicalPrefix Prefix)>> UnitsMapping { get; protected set; }
            = new Dictionary<PhysicalValue, List<(PhysicalUnit Unit, PhysicalPrefix Prefix)>>
        {
            {
                // Every list ends with (None, None) except the Number list, so the reset done by
                // RefreshUnitsCommand is always one of the offered entries apart from that case.
                // The setter is protected, so a derived class can replace the whole map. A
                // PhysicalValue with no key here makes the AvailableUnits indexer throw.
                PhysicalValue.Current, new List<(PhysicalUnit Unit, PhysicalPrefix Prefix)>
                {
                    (PhysicalUnit.A, PhysicalPrefix.m),
                    (PhysicalUnit.A, PhysicalPrefix.None),
                    (PhysicalUnit.mA, PhysicalPrefix.None),
                    (PhysicalUnit.uA, PhysicalPrefix.M),
                    (PhysicalUnit.uA, PhysicalPrefix.k),
                    (PhysicalUnit.uA, PhysicalPrefix.None),
                    (PhysicalUnit.nA, PhysicalPrefix.None),
                    (PhysicalUnit.pA, PhysicalPrefix.m),
                    (PhysicalUnit.pA, PhysicalPrefix.None),
                    (PhysicalUnit.μA, PhysicalPrefix.m),
                    (PhysicalUnit.μA, PhysicalPrefix.None),
                    (PhysicalUnit.None, PhysicalPrefix.None)
                }
            },
            {
                PhysicalValue.Voltage, new List<(PhysicalUnit Unit, PhysicalPrefix Prefix)>
                {
                    (PhysicalUnit.V, PhysicalPrefix.None),
                    (PhysicalUnit.V, PhysicalPrefix.k),
                    (PhysicalUnit.V, PhysicalPrefix.M),
                    (PhysicalUnit.mV, PhysicalPrefix.None),
                    (PhysicalUnit.µV, PhysicalPrefix.None),
                    (PhysicalUnit.nV, PhysicalPrefix.None),
                    (PhysicalUnit.U, PhysicalPrefix.None),
                    (PhysicalUnit.mU, PhysicalPrefix.None),
                    (PhysicalUnit.nU, PhysicalPrefix.None),
                    (PhysicalUnit.µU, PhysicalPrefix.None),
                    (PhysicalUnit.Vpp, PhysicalPrefix.None),
                    (PhysicalUnit.mVpp, PhysicalPrefix.None),
                    (PhysicalUnit.Vrms, PhysicalPrefix.None),
                    (PhysicalUnit.mVrms, PhysicalPrefix.None),
                    (PhysicalUnit.None, PhysicalPrefix.None)
                }
            },
            {
                PhysicalValue.Mass, new List<(PhysicalUnit Unit, PhysicalPrefix Prefix)>
                {
                    (PhysicalUnit.g, PhysicalPrefix.None),
                    (PhysicalUnit.g, PhysicalPrefix.k),
                    (PhysicalUnit.g, PhysicalPrefix.M),
                    (PhysicalUnit.t, PhysicalPrefix.None),
                    (PhysicalUnit.t, PhysicalPrefix.k),
                    (PhysicalUnit.lb, PhysicalPrefix.None),
                    (PhysicalUnit.oz, PhysicalPrefix.None),
                    (PhysicalUnit.None, PhysicalPrefix.None)
                }
            },
            {
                PhysicalValue.Temperature, new List<(PhysicalUnit Unit, PhysicalPrefix Prefix)>
                {
                    (PhysicalUnit.C, PhysicalPrefix.None),
                    (PhysicalUnit.F, PhysicalPrefix.None),
                    (PhysicalUnit.K, PhysicalPrefix.None),
                    (PhysicalUnit.R, PhysicalPrefix.None),
                    (PhysicalUnit.Re, PhysicalPrefix.None),
                    (PhysicalUnit.None, PhysicalPrefix.None)
                }
            },
            {
                PhysicalValue.DewPoint, new List<(PhysicalUnit Unit, PhysicalPrefix Prefix)>
                {
                    (PhysicalUnit.C, PhysicalPrefix.None),
                    (PhysicalUnit.None, PhysicalPrefix.None)
                }
            },
            {
                PhysicalValue.Power, new List<(PhysicalUnit Unit, PhysicalPrefix Prefix)>
                {
                    (PhysicalUnit.W, PhysicalPrefix.k),
                    (PhysicalUnit.W, PhysicalPrefix.None),
                    (PhysicalUnit.W, PhysicalPrefix.m),
                    (PhysicalUnit.W, PhysicalPrefix.µ),
                    (PhysicalUnit.None, PhysicalPrefix.None)
                }
            },
            {
                PhysicalValue.Volume, new List<(PhysicalUnit Unit, PhysicalPrefix Prefix)>
                {
                    (PhysicalUnit.L, PhysicalPrefix.None),
                    (PhysicalUnit.L, PhysicalPrefix.m),
                    (PhysicalUnit.L, PhysicalPrefix.µ),
                    (PhysicalUnit.None, PhysicalPrefix.None)
                }
            },
            {
                PhysicalValue.Pressure, new List<(PhysicalUnit Unit, PhysicalPrefix Prefix)>
                {
                    (PhysicalUnit.Pa, PhysicalPrefix.None),
                    (PhysicalUnit.Pa, PhysicalPrefix.k),
                    (PhysicalUnit.Pa, PhysicalPrefix.M),
                    (PhysicalUnit.None, PhysicalPrefix.None)
                }
            },
            {
                PhysicalValue.Frequency, new List<(PhysicalUnit Unit, PhysicalPrefix Prefix)>
                {
                    (PhysicalUnit.Hz, PhysicalPrefix.None),
                    (PhysicalUnit.Hz, PhysicalPrefix.k),
                    (PhysicalUnit.Hz, PhysicalPrefix.M),
                    (PhysicalUnit.Hz, PhysicalPrefix.G),
                    (PhysicalUnit.None, PhysicalPrefix.None)
                }
            },
            {
                PhysicalValue.Time, new List<(PhysicalUnit Unit, PhysicalPrefix Prefix)>
                {
                    (PhysicalUnit.s, PhysicalPrefix.None),
                    (PhysicalUnit.s, PhysicalPrefix.m),
                    (PhysicalUnit.s, PhysicalPrefix.µ),
                    (PhysicalUnit.s, PhysicalPrefix.n),
                    (PhysicalUnit.s, PhysicalPrefix.p),
                    (PhysicalUnit.None, PhysicalPrefix.None)
                }
            },
            {
                PhysicalValue.Amplification, new List<(PhysicalUnit Unit, PhysicalPrefix Prefix)>
                {
                    (PhysicalUnit.dB, PhysicalPrefix.None),
                    (PhysicalUnit.None, PhysicalPrefix.None)
                }
            },
            {
                PhysicalValue.Humidity, new List<(PhysicalUnit Unit, PhysicalPrefix Prefix)>
                {
                    (PhysicalUnit.rH, PhysicalPrefix.None),
                    (PhysicalUnit.gm3, PhysicalPrefix.None),
                    (PhysicalUnit.gm3, PhysicalPrefix.h),
                    (PhysicalUnit.None, PhysicalPrefix.None)
                }
            },
            {
                PhysicalValue.Length, new List<(PhysicalUnit Unit, PhysicalPrefix Prefix)>
                {
                    (PhysicalUnit.m, PhysicalPrefix.µ),
                    (PhysicalUnit.m, PhysicalPrefix.m),
                    (PhysicalUnit.m, PhysicalPrefix.c),
                    (PhysicalUnit.m, PhysicalPrefix.None),
                    (PhysicalUnit.m, PhysicalPrefix.k),
                    (PhysicalUnit.None, PhysicalPrefix.None)
                }
            },
            {
                // The only list without (None, None), so after a refresh the selection (None,
                // None) is not among its choices.
                PhysicalValue.Number, new List<(PhysicalUnit Unit, PhysicalPrefix Prefix)>
                {
                    (PhysicalUnit.Count, PhysicalPrefix.None)
                }
            },
            {
                // The key PhysicalValue returns when no packet exists, so the unit list resolves
                // before any data arrives.
                PhysicalValue.NotAssigned, new List<(PhysicalUnit Unit, PhysicalPrefix Prefix)>
                {
                    (PhysicalUnit.None, PhysicalPrefix.None)
                }
            }
        };

        /// <summary>
        /// all units available for the loaded physical values
        /// </summary>
        public List<(PhysicalUnit Unit, PhysicalPrefix Prefix)> AvailableUnits => UnitsMapping[PhysicalValue];

        /// <summary>
        /// The currently selected physical unit
        /// </summary>
        public (PhysicalUnit Unit, PhysicalPrefix Prefix) SelectedPhysicalValue
        {
            // Built fresh from two model fields on each read; the pair is only a view of the
            // model, not stored here.
            get => (device.PhysicalUnit, device.PhysicalPrefix);
            set
            {
                // The unit and the prefix are written as two separate model fields and announced
                // once, after both are set.
                device.PhysicalUnit = value.Unit;
                device.PhysicalPrefix = value.Prefix;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// defines how many decimal places the datapackets are showing
        /// </summary>
        public int NumberOfDecimalPlaces
        {
            get => device.DecimalPlaces;
            set
            {
                // Written to the model without any range check; packets are formatted with this
                // count of decimals.
                device.DecimalPlaces = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// the device this page is connected to
        /// </summary>
        public DeviceViewModel DeviceViewModel { get; }
        
        /// <summary>
        /// indicates if multiple channels can be selected in the settings page
        /// </summary>
        public bool IsMultiChannel => SelectedProtocol == ProtocolType.SCPI ||
            SelectedProtocol == ProtocolType.LPC300 ||
            SelectedProtocol == ProtocolType.PM111 ||
            SelectedProtocol == ProtocolType.PM111_Battery;

        /// <summary>
        /// True only for the two even-parity Modbus protocols, the ones read at an address.
        /// </summary>
        public bool IsModbus => SelectedProtocol == ProtocolType.PM111 ||
            SelectedProtocol == ProtocolType.PM111_Battery;

        /// <summary>
        /// The same model instance the constructor receives; every setter writes into it directly.
        /// </summary>
        private readonly Device device;
        
        /// <summary>
        /// Resolved once in the constructor and used only when the protocol changes, to find the
        /// ports already claimed by the channel-reading protocols.
        /// </summary>
        private readonly ActiveTemplateService templateService;


        /// <summary>
        /// The order matters: DeviceViewModel is assigned first because the handler and command use
        /// it, while device is only assigned after the connection view model is created.
        /// </summary>
        public DeviceSettingsViewModel(Device device, DeviceViewModel deviceViewModel)
        {
            this.DeviceViewModel = deviceViewModel;

            // create the view model for the serial port
            ConnectionSettingsViewModel = new ConnectionSettingsViewModel(this, device.SerialPortSettings);

            this.device = device;
            templateService = ServiceLocator.Get<ActiveTemplateService>();
            // Each new value from the device may change the physical quantity, and so the list of
            // units the view must offer.
            DeviceViewModel.ValueChanged += DeviceViewModel_ValueChanged;

            RefreshUnitsCommand = new RelayCommand((x) =>
            {
                // Goes through the property rather than the model so that the selection change is
                // announced.
                SelectedPhysicalValue = (PhysicalUnit.None, PhysicalPrefix.None);
                DeviceViewModel.SetEmptyValue();
                DeviceViewModel.ClearLoadedUnits();
                // Raised last, after the value and loaded units are cleared, so the view reads the
                // list for the emptied state.
                OnPropertyChanged(nameof(AvailableUnits));
            });
        }

        /// <summary>
        /// Handle Device ValueChanged event to update the available units
        /// </summary>
        private void DeviceViewModel_ValueChanged(object sender, IProtocolData e)
        {
            // The list is announced before the selection so the view re-matches the current unit
            // pair against the refreshed choices.
            OnPropertyChanged(nameof(AvailableUnits));
            OnPropertyChanged(nameof(SelectedPhysicalValue));
        }

        /// <summary>
        /// Set by the channel, protocol and address setters; it covers only the settings held on
        /// this view model.
        /// </summary>
        private bool serialPortSettingsChanged;

        public bool SerialPortSettingsChanged
        {
            // True when either this view model or the connection view model has recorded a change.
            get => serialPortSettingsChanged || ConnectionSettingsViewModel.SerialPortSettingsChanged;
            set
            {
                // Writes both flags, so writing false clears the combined state; if only one were
                // cleared, the getter would keep returning true from the other.
                serialPortSettingsChanged = value;
                ConnectionSettingsViewModel.SerialPortSettingsChanged = value;
            }
        }
    }
}
