/*
 * Starts the calendar stub on a free loopback port in a background thread. Runs the built calendar
 * program under mono, passing it a new temporary folder and pointing http_proxy at the stub. Then
 * checks that the raw-data file the program writes matches the expected lines exactly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace MivoTro.Tests
{
    public class CalendarTests
    {
        /// <summary>
        /// Goes five folders up from the test binaries, to where the stubs and src folders sit.
        /// </summary>
        static readonly string sRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

        [Fact]
        public void WritesTheWeeksEventsFromTheCalendarPage()
        {
            // Port 0 makes the system choose a free port. Stopping the listener releases that port
            // so the stub can bind to it.
            TcpListener oFree = new TcpListener(IPAddress.Loopback, 0);
            oFree.Start();
            int iPort = ((IPEndPoint)oFree.LocalEndpoint).Port;
            oFree.Stop();

            string sEvents = Path.Combine(sRoot, "stubs/ForexFactory/events.txt");
            new Thread(() => ForexFactory.CalendarPage.Main(new[] { iPort.ToString(), sEvents })) { IsBackground = true }.Start();

            string sFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(sFolder);
            string sFile = Path.Combine(sFolder, "JALVALIX-Calendar-RawData.txt");
            // The file is filled with 4000 characters first. The expected text is much shorter, so
            // any leftover x would fail the equality, which proves the program replaces the file
            // instead of appending or partly overwriting it.
            File.WriteAllText(sFile, new string('x', 4000));

            ProcessStartInfo oStart = new ProcessStartInfo("mono");
            oStart.ArgumentList.Add(Path.Combine(sRoot, "src/JALVALIX-Calendar/bin/Debug/net48/JALVALIX-Calendar.exe"));
            oStart.ArgumentList.Add(sFolder);
            oStart.Environment["http_proxy"] = "http://127.0.0.1:" + iPort;
            using (Process oProgram = Process.Start(oStart))
            {
                // Fails if the program runs past one minute. The stub's 100 ms pause after each
                // row counts toward that limit.
                Assert.True(oProgram.WaitForExit(60000));
            }

            Assert.Equal(
                "0|Sunday December 6|4:30pm|NZD|LOW|Visitor Arrivals m/m|Green|2.1%|1.0%|NA|-0.4%|NA|\n" +
                "0|Sunday December 6|9:45pm|AUD|HIGH|Trade Balance & Current Account|Red|-1.2B|-0.8B|Green|-0.7B|Revised from -0.9B|\n" +
                "1|Monday December 7|All Day|JPY|NA|Bank Holiday|NA|NA|NA|NA|NA|NA|\n" +
                "2|Tuesday December 8|10:00am|USD|MEDIUM|JOLTS Job Openings|NA|7.1M|7.0M|Red|6.9M|Revised from 7.2M|\n" +
                "3|Friday December 11|8:30am|USD|HIGH|Core Retail Sales m/m|NA|NA|0.5%|NA|0.3%|NA|\n" +
                "4|Saturday December 12|9:00am|CNY|LOW|New Loans|Green|1.2T|1.1T|NA|0.9T|NA|\n",
                File.ReadAllText(sFile));
        }
    }
}
