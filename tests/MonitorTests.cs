/*
 * Tests of the polling side of the hot bin. ImportMonitor runs on a background thread through
 * reflection and is ended by StopImportMonitor. GetLastCreatedFileInfo is called first so that an
 * XML already present counts as seen. Two tests call FindNewFiles directly: one for a new XML
 * whose time equals the last one's, one for purging old XML by age.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using GrassValley.Mseries.TransferQueue;
using Xunit;
using HotBin = MovieHotBin.MovieHotBin;

namespace MovieHotBin.Tests
{
    public class MonitorTests
    {
        private static Thread StartImportMonitor(HotBin hotBin)
        {
            // The thread is a background thread so a monitor that fails to stop does not hold the
            // test process open; callers use Join with a timeout to check that it ended.
            Thread importMonitorThread = new Thread(() => TestBin.CallPrivate(hotBin, "ImportMonitor"));
            importMonitorThread.IsBackground = true;
            importMonitorThread.Start();
            return importMonitorThread;
        }

        [Fact]
        public void MonitorImportsEachNewMovieOnceAndTakesTheOldXmlAsSeen()
        {
            HotBin hotBin = TestBin.Create("monitor", new LocalXfrQueue());
            string oldXml = TestBin.DropMovie("monitor", "Old", new[] { "Old.dv" }, TestBin.Track("PdrDvcpro25Track", "Old.dv"));
            TestBin.CallPrivate(hotBin, "GetLastCreatedFileInfo");

            string log = TestBin.CaptureLog(() =>
            {
                Thread importMonitorThread = StartImportMonitor(hotBin);
                Thread.Sleep(200);
                string newXml = TestBin.DropMovie("monitor", "News", new[] { "News.dv" }, TestBin.Track("PdrDvcpro25Track", "News.dv"));
                TestBin.WaitFor(() => !File.Exists(newXml));
                // Extra polls after the import mean a second import of the same movie would show
                // as a second success message, which 519 rules out.
                Thread.Sleep(300);
                hotBin.StopImportMonitor();
                Assert.True(importMonitorThread.Join(5000));
            });

            Assert.Single(Regex.Matches(log, "New movie '.*' is created successfully"));
            Assert.Contains("New movie 'edl/cmf//local/V:/monitor/News' is created successfully", log);
            Assert.True(File.Exists(oldXml));
        }

        [Fact]
        public void FindNewFilesImportsANewXmlWithTheTimeOfTheLastOne()
        {
            HotBin hotBin = TestBin.Create("sametime", new LocalXfrQueue());
            DateTime createTime = DateTime.Now.AddMinutes(-1);
            string lastXml = TestBin.DropMovie("sametime", "Last", new[] { "Last.dv" }, TestBin.Track("PdrDvcpro25Track", "Last.dv"));
            // Last and Same get the same write time, one minute back, so Same must be imported
            // although its time is not later than the recorded one.
            File.SetLastWriteTime(lastXml, createTime);
            TestBin.CallPrivate(hotBin, "GetLastCreatedFileInfo");
            string sameXml = TestBin.DropMovie("sametime", "Same", new[] { "Same.dv" }, TestBin.Track("PdrDvcpro25Track", "Same.dv"));
            File.SetLastWriteTime(sameXml, createTime);

            hotBin.FindNewFiles();

            TestBin.WaitFor(() => !File.Exists(sameXml));
            Assert.True(File.Exists(lastXml));
        }

        [Fact]
        public void FindNewFilesPurgesOldXmlButNotReadOnly()
        {
            HotBin hotBin = TestBin.Create("purge", new LocalXfrQueue());
            TestBin.CallPrivate(hotBin, "GetLastCreatedFileInfo");
            string oldXml = Path.Combine(TestBin.SourceBin("purge"), "Old.xml");
            string readOnlyXml = Path.Combine(TestBin.SourceBin("purge"), "ReadOnly.xml");
            foreach (string xmlFile in new[] { oldXml, readOnlyXml })
            {
                File.WriteAllText(xmlFile, "<XML />");
                // Eight days is older than the seven days (7*24*60*60) set as m_fileDelIntvl in
                // TestBin.Create.
                File.SetLastWriteTime(xmlFile, DateTime.Now.AddDays(-8));
            }
            new FileInfo(readOnlyXml).IsReadOnly = true;

            hotBin.FindNewFiles();

            Assert.False(File.Exists(oldXml));
            Assert.True(File.Exists(readOnlyXml));
        }

        [Fact]
        public void MonitorWithoutTransferQueueStopsAfterTenPolls()
        {
            // The transfer queue is null. The test never calls StopImportMonitor, so the monitor
            // must end on its own within the join's ten seconds and log the error. The short
            // interval set at 565 keeps its polls well inside that time.
            HotBin hotBin = TestBin.Create("noqueue", null);
            TestBin.SetField(hotBin, "m_newFileIntvl", 10);

            string log = TestBin.CaptureLog(() => Assert.True(StartImportMonitor(hotBin).Join(10000)));

            Assert.Contains("Error: XfrQueue is not initialized.", log);
        }
    }
}
