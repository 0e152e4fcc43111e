/*
 * Tests TDatasourceSnelStart against TSnelStartServer on a loopback port. Each Import call serves
 * the given relations on a new server, points the API hosts at it through SNELSTART_URL, runs the
 * import as the host does, and stops the server. The tests check field order, the mapping of
 * relations to rows, paging, and the row limit. They also check the exceptions thrown for bad
 * settings, and that an unreadable page marks the import as failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CloudCTI.Datasource2;
using LanneVo;
using Newtonsoft.Json.Linq;
using SnelStart;
using Xunit;

namespace LanneVo.Tests
{
    /// <summary>
    /// One class, so that the tests run one at a time: the redirect is process-wide.
    /// </summary>
    public class TDatasourceSnelStartTests
    {
        /// <summary>
        /// Base64, as client keys are: '+', '/' and '=' must reach the server form-encoded.
        /// </summary>
        private const string Key = "sl+eu/tel==";
        /// <summary>
        /// The server's clientkey is Key, so any other KoppelingSleutel is refused at the token
        /// endpoint with status 400.
        /// </summary>
        private const string Settings = "{\"KoppelingSleutel\":\"" + Key + "\"}";

        private static JObject Relatie(string aCode, string aNaam, string aTelefoon, string aMobiel, string aSoort)
        {
            // A null aSoort leaves relatiesoort null instead of an array; the last test uses this
            // to make a page unreadable.
            return new JObject { ["relatiecode"] = aCode, ["naam"] = aNaam, ["telefoon"] = aTelefoon, ["mobieleTelefoon"] = aMobiel, ["relatiesoort"] = aSoort == null ? null : new JArray(aSoort) };
        }

        /// <summary>
        /// Starts the replacement on aRelaties at a free port, points SNELSTART_URL at it and imports
        /// as the host does.
        /// </summary>
        private static List<string[]> Import(TDatasourceSnelStart aDatasource, IEnumerable<JObject> aRelaties, string aSettings = Settings, int aRequestSize = int.MaxValue)
        {
            // Binding port 0 makes the OS pick a free port, and stopping the listener at once
            // leaves that port for HttpListener.
            TcpListener Free = new TcpListener(IPAddress.Loopback, 0);
            Free.Start();
            string Url = "http://127.0.0.1:" + ((IPEndPoint)Free.LocalEndpoint).Port + "/";
            Free.Stop();
            JObject Data = new JObject { ["clientkey"] = Key, ["companyInfo"] = new JObject { ["administratieIdentifier"] = "adm" }, ["relaties"] = new JArray(aRelaties) };
            TSnelStartServer Server = new TSnelStartServer(Data, Url);
            try
            {
                Environment.SetEnvironmentVariable("SNELSTART_URL", Url);
                // Each call re-registers, but the first creator of a prefix stays registered, so
                // this only moves the redirect target to this server's URL.
                TSnelStartRedirect.Register();
                return aDatasource.Import(aSettings, true, aRequestSize);
            }
            finally
            {
                // Stopping in finally frees the listener even when Import throws, as in
                // RefusedConnectionThrows.
                Server.Stop();
            }
        }

        [Fact]
        public void ConnectAndImport()
        {
            TDatasourceSnelStart Datasource = new TDatasourceSnelStart();
            List<string[]> Rows = Import(Datasource, new[]
            {
                Relatie("K1", "Klant", "010", null, "Klant"),
                Relatie("L1", "Leverancier", "", "06", "Leverancier"),
                Relatie("O1", "Overig", "020", null, "Overige"),
                Relatie("K2", "Zonder nummer", null, "", "Klant"),
            });
            Assert.Equal(new[] { "Naam", "Telefoon", "Mobiel", "PopUpUri" }, Datasource.Fields.Select(aField => aField.Identifier));
            // A null Mobiel becomes "" and empty strings pass through. K2, with neither number,
            // yields no row. Only Klant and Leverancier get a pop-up URL, built from
            // administratieIdentifier "adm", a section, and relatiecode, so Overige gets null.
            Assert.Equal(new[]
            {
                new[] { "Klant", "010", "", "https://web.snelstart.nl/adm/relations/customers/K1" },
                new[] { "Leverancier", "", "06", "https://web.snelstart.nl/adm/relations/suppliers/L1" },
                new[] { "Overig", "020", "", null },
            }, Rows);
            Assert.False(Datasource.Failed);
        }

        [Fact]
        public void PagingReadsEveryRelationOnceAndStopsAtTheRequestSize()
        {
            // 1203 relations mean that the last page is only partly filled, and comparing the
            // names in order shows that no relation is skipped or repeated across page boundaries.
            JObject[] Relaties = Enumerable.Range(0, 1203).Select(i => Relatie("C" + i, "R" + i, "0" + i, null, "Klant")).ToArray();
            Assert.Equal(Enumerable.Range(0, 1203).Select(i => "R" + i), Import(new TDatasourceSnelStart(), Relaties).Select(aRow => aRow[0]));
            // With a request size of 700 the import ends at 700 rows, even though the server still
            // has relations left.
            Assert.Equal(700, Import(new TDatasourceSnelStart(), Relaties, aRequestSize: 700).Count);
        }

        [Fact]
        public void RefusedConnectionThrows()
        {
            // A refused key and settings of JSON null each throw ArgumentException, with different
            // messages.
            Assert.Equal("Unable to get accesstoken.", Assert.Throws<ArgumentException>(() => Import(new TDatasourceSnelStart(), new JObject[0], "{\"KoppelingSleutel\":\"fout\"}")).Message);
            Assert.Equal("Invalid settings.", Assert.Throws<ArgumentException>(() => Import(new TDatasourceSnelStart(), new JObject[0], "null")).Message);
        }

        [Fact]
        public void UnreadablePageFailsTheImportAndKeepsEarlierRows()
        {
            TDatasourceSnelStart Datasource = new TDatasourceSnelStart();
            List<TDatasourceLogLevelEnum> Levels = new List<TDatasourceLogLevelEnum>();
            Datasource.LogEvent += (aLevel, aMessage) => Levels.Add(aLevel);
            // K2 has no relatiesoort. The import does not throw; it sets Failed, logs only Warning
            // entries, and keeps the one row read before the bad relation.
            List<string[]> Rows = Import(Datasource, new[] { Relatie("K1", "Klant", "010", null, "Klant"), Relatie("K2", "Zonder soort", "020", null, null) });
            Assert.True(Datasource.Failed);
            Assert.Equal(new[] { TDatasourceLogLevelEnum.Warning, TDatasourceLogLevelEnum.Warning }, Levels);
            Assert.Single(Rows);
        }
    }
}
