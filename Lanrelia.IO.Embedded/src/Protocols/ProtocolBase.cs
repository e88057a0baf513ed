/*
 * Abstract protocol base that keeps the connection and settings given at construction for
 * subclasses and leaves ReadCurrentValue to them.
 */
using Lanrelia.Infrastructure.Units;
using Lanrelia.IO.Embedded.Readers;
using Lanrelia.IO.Embedded.Units;

namespace Lanrelia.IO.Embedded.Protocols
{
    public abstract class ProtocolBase : IProtocol
    {
        protected readonly IConnection connection;
        protected readonly ProtocolSettings settings;

        public ProtocolBase(IConnection connection, ProtocolSettings settings)
        {
            this.connection = connection;
            this.settings = settings;
        }

        public abstract IProtocolData ReadCurrentValue(int channel, int address, PhysicalUnit targetUnit = PhysicalUnit.None, PhysicalPrefix targetPrefix = PhysicalPrefix.None);

        /// <summary>
        /// Does nothing by default; subclasses override it when they hold units to reset.
        /// </summary>
        public virtual void ClearLoadedUnits() { }
    }
}
