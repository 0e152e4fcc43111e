/*
 * Runs one SnelStart import from the command line and prints the result as tab-separated text. It
 * installs the SNELSTART_URL redirect and sends log messages to standard error. It then imports
 * with the settings JSON and an optional row limit, and writes a header of field labels followed
 * by one line per row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanneVo;
using SnelStart;

namespace Example
{
    /// <summary>
    /// Does the host's part: SNELSTART_URL=... dotnet run --project example -- SETTINGS_JSON [REQUEST_SIZE]
    /// </summary>
    public class TProgram
    {
        public static int Main(string[] aArgs)
        {
            TSnelStartRedirect.Register();
            TDatasourceSnelStart Datasource = new TDatasourceSnelStart();
            Datasource.LogEvent += (aLevel, aMessage) => Console.Error.WriteLine(aLevel + ": " + aMessage);
            List<string[]> Rows;
            try
            {
                // With no second argument the limit is int.MaxValue, so every row the source
                // yields comes back.
                Rows = Datasource.Import(aArgs[0], true, aArgs.Length > 1 ? int.Parse(aArgs[1]) : int.MaxValue);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            // A failed import can still return earlier rows, but they are not printed; the exit
            // code is 1.
            if (Datasource.Failed)
            {
                Console.Error.WriteLine("Import failed.");
                return 1;
            }
            Console.WriteLine(string.Join("\t", Datasource.Fields.Select(aField => aField.FieldLabel)));
            foreach (string[] Row in Rows)
                Console.WriteLine(string.Join("\t", Row));
            return 0;
        }
    }
}
