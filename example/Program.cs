/*
 * Runs one Flight built from the cfg file named by the single argument, passing it each line of
 * standard input until the input ends, and then disposes it; any other argument count prints usage
 * and exits with 2.
 */
using System;
using System.IO;

namespace StructuralFatigue.Example
{
    /// <summary>
    /// The start: dotnet run --project example -- example/flight.cfg &lt; example/flight.txt
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- FLIGHT.cfg < COMMANDS.txt");
                return 2;
            }
            // The file is read again on every reload command.
            using (Flight flight = new Flight(() => File.ReadAllText(args[0])))
            {
                string line;
                while ((line = Console.ReadLine()) != null) flight.Run(line);
            }
            return 0;
        }
    }
}
