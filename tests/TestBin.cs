using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;
using GrassValley.Mseries.AppServer;
using GrassValley.Mseries.TransferQueue;
using Xunit;
using HotBin = MovieHotBin.MovieHotBin;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MovieHotBin.Tests
{
    // The licence stand-in always refuses, so the tests begin behind the licence check: the hot bin is made as its
    // constructor leaves it. Each run works in a folder of its own, which is its working folder and holds its
    // registry, a copy of the example's settings.
    internal static class TestBin
    {
        public static readonly string RunFolder = Path.Combine(Path.GetTempPath(), "MovieHotBinTests-" + Guid.NewGuid().ToString("N"));
        public static readonly LocalAppServer AppServer = new LocalAppServer();

        static TestBin()
        {
            string registry = Path.Combine(RunFolder, "registry");
            string settings = Path.Combine("LocalMachine", "software", "grass valley group", "xmlimport", "values.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(registry, settings)));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry", settings), Path.Combine(registry, settings));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            Directory.SetCurrentDirectory(RunFolder);
        }

        // Sets the fields that the constructor sets from the settings, then hands in the stand-ins as it does.
        public static HotBin Create(string name, IXfrQueue xfrQueue)
        {
            HotBin hotBin = (HotBin)FormatterServices.GetUninitializedObject(typeof(HotBin));
            SetField(hotBin, "m_sourceBin", SourceBin(name));
            SetField(hotBin, "m_destBin", "V:\\" + name);
            SetField(hotBin, "m_fileDelIntvl", 7 * 24 * 60 * 60);
            SetField(hotBin, "m_newFileIntvl", 50);
            SetField(hotBin, "m_doneFiles", new ArrayList());
            SetField(hotBin, "m_lastCreateFile", string.Empty);
            Directory.CreateDirectory(SourceBin(name));
            hotBin.SetAppServerLog(AppServer);
            hotBin.SetMediaManager(AppServer);
            hotBin.SetTransferQueue(xfrQueue);
            return hotBin;
        }

        public static string SourceBin(string name)
        {
            return Path.Combine(RunFolder, name);
        }

        public static string ClipFolder(string name, string movieName)
        {
            return Path.Combine(RunFolder, "V:", "media", name, movieName + ".cmf");
        }

        public static void SetField(HotBin hotBin, string fieldName, object value)
        {
            typeof(HotBin).GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(hotBin, value);
        }

        public static void CallPrivate(HotBin hotBin, string methodName, params object[] args)
        {
            typeof(HotBin).GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(hotBin, args);
        }

        public static string Track(string trackType, string fileName, string segmentAttributes = "", string segmentContent = "")
        {
            return string.Format("<Track TrackType=\"{0}\" TrackNumber=\"1\"><Segment><MediaSegment MediaIn=\"0\" MediaOut=\"10\" FileName=\"{1}\" {2}>{3}</MediaSegment></Segment></Track>",
                trackType, fileName, segmentAttributes, segmentContent);
        }

        // Writes the media files of the tracks, a few bytes each, then the movie XML.
        public static string DropMovie(string name, string movieName, string[] mediaFiles, params string[] tracks)
        {
            foreach (string mediaFile in mediaFiles)
            {
                File.WriteAllBytes(Path.Combine(SourceBin(name), mediaFile), new byte[1000]);
            }
            string xmlFile = Path.Combine(SourceBin(name), movieName + ".xml");
            File.WriteAllText(xmlFile, string.Format("<XML xmlns=\"PdrDB__1.0\"><Header Version=\"1.0\" /><Data><Movie MovieName=\"{0}\" MarkIn=\"0\" MarkOut=\"10\" VideoFormat=\"525i\">{1}</Movie></Data></XML>",
                SecurityElement.Escape(movieName), string.Concat(tracks)));
            return xmlFile;
        }

        // Runs the action with the console, where the log stand-in writes, captured.
        public static string CaptureLog(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }
    }
}
