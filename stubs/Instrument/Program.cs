// Runs the instrument stand-in on one end of a serial line (for example a socat pty pair) until
// Enter is pressed: dotnet run --project stubs/Instrument -- <port> <protocol> [reading] [unit code]
using System;
using System.Globalization;

namespace Instrument
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Instrument <port> <protocol> [reading] [unit code]");
                return 2;
            }

            using (var instrument = new Instrument(args[0], args[1]))
            {
                if (args.Length > 2)
                    instrument.Readings[0] = instrument.Readings[1] = double.Parse(args[2], CultureInfo.InvariantCulture);
                if (args.Length > 3)
                    instrument.UnitCodes[0] = instrument.UnitCodes[1] = int.Parse(args[3], CultureInfo.InvariantCulture);

                Console.WriteLine($"{args[1]} answering on {args[0]}; Enter stops it.");
                Console.ReadLine();
            }
            return 0;
        }
    }
}
