/*
 * Tests of importing a single movie. Each test builds a hot bin over its own source folder with
 * TestBin and drops a movie XML plus its media there. The import runs either through FindNewFiles
 * or by calling the private ImportFile through reflection, which runs it synchronously. The checks
 * then look at the clip folder, the movie.xml saved in it and the captured log. Every media file
 * is 1000 zero bytes and every track spans frames 0 to 10, which fixes how many lines each index
 * file must have.
 */
using System.IO;
using System.Linq;
using System.Xml;
using GrassValley.Mseries.MediaMgr;
using GrassValley.Mseries.TransferQueue;
using Xunit;
using HotBin = MovieHotBin.MovieHotBin;

namespace MovieHotBin.Tests
{
    public class ImportTests
    {
        /// <summary>
        /// The timecode segment names no file, and the assertions below expect it to get neither an
        /// index file nor a FileType.
        /// </summary>
        private static readonly string TimecodeTrack = TestBin.Track("PdrTimeCodeTrack", "", "", "<TimecodeSegment DropFrame=\"1\" />");
        private static readonly string DvTrack = TestBin.Track("PdrDvcpro25Track", "News.dv");

        private static string AudioTrack(string fileName)
        {
            return TestBin.Track("PdrAudioTrack", fileName, "SampleSize=\"24\" SampleRate=\"48000\"", "<AudioSegment AudioFormat=\"Pcm\" />");
        }

        [Fact]
        public void MovieXmlBecomesAMovieInTheDestinationBin()
        {
            HotBin hotBin = TestBin.Create("import", new LocalXfrQueue());
            // The ampersand in the movie name is escaped by DropMovie, and the track label is
            // written already escaped. Both must come back decoded in the saved movie.xml (checked
            // at 416 and 417), so escaping is done once and not twice.
            string xmlFile = TestBin.DropMovie("import", "News & Sport", new[] { "News.dv", "News.m2v", "News.h264", "News_1.wav", "News_2.wav" },
                TimecodeTrack, DvTrack.Replace("TrackNumber=\"1\"", "TrackNumber=\"1\" TrackLabel=\"Q &amp; &quot;A&quot;\""),
                TestBin.Track("PdrMpegStdDefVideoTrack", "News.m2v", "", "<MpegSegment MpegCompressionType=\"D10\" />"),
                TestBin.Track("PdrAvcVideoTrack", "News.h264"),
                AudioTrack("News_1.wav"),
                AudioTrack("News_2.wav"));

            // The checks wait for the XML to leave the source bin rather than asserting at once,
            // so they still pass if the import completes after FindNewFiles returns.
            hotBin.FindNewFiles();

            string clipFolder = TestBin.ClipFolder("import", "News & Sport");
            TestBin.WaitFor(() => !File.Exists(xmlFile));
            // Each media file is moved in beside an index named after its base name and extension,
            // so News.dv gives News_dv.idx. Ordinal ordering puts the capitalised names ahead of
            // movie.xml.
            Assert.Equal(new[] { "News.dv", "News.h264", "News.m2v", "News_1.wav", "News_1_wav.idx", "News_2.wav", "News_2_wav.idx", "News_dv.idx", "News_h264.idx", "News_m2v.idx", "movie.xml" },
                Directory.GetFiles(clipFolder).Select(Path.GetFileName).OrderBy(f => f, System.StringComparer.Ordinal));
            Assert.Equal(10, File.ReadAllLines(Path.Combine(clipFolder, "News_dv.idx")).Length);
            XmlDocument movie = new XmlDocument();
            movie.Load(Path.Combine(clipFolder, "movie.xml"));
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(movie.NameTable);
            nsmgr.AddNamespace("ns", "PdrDB__1.0");
            // FileTypes follow the track order. The D10 MPEG track still maps to
            // FileTypeMpegVideo, and the timecode track adds nothing.
            Assert.Equal(new[] { "FileTypeDvcpro25Video", "FileTypeMpegVideo", "FileTypeAvcVideo", "FileTypeAudio", "FileTypeAudio" },
                movie.SelectNodes("//ns:Movie/ns:Track/ns:Segment/ns:MediaSegment/@FileType", nsmgr).Cast<XmlNode>().Select(a => a.Value));
            Assert.Equal("News & Sport", movie.SelectSingleNode("//ns:Movie/@MovieName", nsmgr).Value);
            Assert.Equal("Q & \"A\"", movie.SelectSingleNode("//ns:Movie/ns:Track/@TrackLabel", nsmgr).Value);
            // The asset name uses forward slashes; LocalMediaMgr maps it to the same folder that
            // ClipFolder("import", "News & Sport") gives.
            Assert.True(new LocalMediaMgr().AssetExists("edl/cmf//local/V:/import/News & Sport"));
            Assert.Empty(Directory.GetFiles(TestBin.SourceBin("import")));
        }

        [Fact]
        public void RefusedImportsLeaveTheMediaInTheSourceBin()
        {
            HotBin hotBin = TestBin.Create("refused", new LocalXfrQueue());
            string sourceBin = TestBin.SourceBin("refused");
            // Outside.dv sits in the run folder, one level above the source bin, so the Climbing
            // track's "../Outside.dv" points at it.
            File.WriteAllText(Path.Combine(TestBin.RunFolder, "Outside.dv"), "outside");

            string climbing = TestBin.DropMovie("refused", "Climbing", new string[0], TestBin.Track("PdrDvcpro25Track", "../Outside.dv"));
            string existing = TestBin.DropMovie("refused", "Existing", new[] { "News.dv" }, DvTrack);
            // A clip folder already holding a movie.xml makes Existing collide at the destination.
            Directory.CreateDirectory(TestBin.ClipFolder("refused", "Existing"));
            File.WriteAllText(Path.Combine(TestBin.ClipFolder("refused", "Existing"), "movie.xml"), "<XML />");
            // Again.xml holds the same movie under another file name; the log at 449 must name
            // this file.
            string existingMovie = Path.Combine(sourceBin, "Again.xml");
            File.Copy(existing, existingMovie);
            string unknownTrack = TestBin.DropMovie("refused", "Unknown", new[] { "Unknown.dv" }, TestBin.Track("PdrUnknownTrack", "Unknown.dv"));
            string empty = Path.Combine(sourceBin, "Empty.xml");
            File.WriteAllText(empty, "");

            string log = TestBin.CaptureLog(() =>
            {
                // Order matters: existing is refused before existingMovie is tried, and the clip
                // folder made at 431 must survive both attempts (450).
                foreach (string xmlFile in new[] { climbing, existing, existingMovie, unknownTrack, empty })
                {
                    TestBin.CallPrivate(hotBin, "ImportFile", xmlFile);
                }
            });

            Assert.Contains("is outside the source directory", log);
            Assert.Contains("Destination aleady contains clip Existing", log);
            Assert.Contains("Destination already contains movie Existing. Will not import " + existingMovie, log);
            Assert.True(File.Exists(Path.Combine(TestBin.ClipFolder("refused", "Existing"), "movie.xml")));
            Assert.Contains("Unsupported track type 'PdrUnknownTrack'", log);
            Assert.Contains("Empty.xml file size is 0. Will not import it", log);
            Assert.True(File.Exists(Path.Combine(TestBin.RunFolder, "Outside.dv")));
            // Every refused XML and its media must stay in the source bin.
            foreach (string file in new[] { climbing, existing, existingMovie, unknownTrack, empty, Path.Combine(sourceBin, "News.dv"), Path.Combine(sourceBin, "Unknown.dv") })
            {
                Assert.True(File.Exists(file), file);
            }
            // A refused movie must leave no asset folder behind.
            Assert.False(Directory.Exists(TestBin.ClipFolder("refused", "Climbing")));
            Assert.False(Directory.Exists(TestBin.ClipFolder("refused", "Unknown")));
            Assert.False(Directory.Exists(TestBin.ClipFolder("refused", "Empty")));
        }

        [Fact]
        public void FailedMoveBringsTheMediaBackAndDeletesTheAsset()
        {
            HotBin hotBin = TestBin.Create("failed", new LocalXfrQueue());
            // Missing.wav is never written, so the audio move fails after the DV track is handled.
            string xmlFile = TestBin.DropMovie("failed", "News", new[] { "News.dv" }, DvTrack,
                AudioTrack("Missing.wav"));

            string log = TestBin.CaptureLog(() => TestBin.CallPrivate(hotBin, "ImportFile", xmlFile));

            // The DV file is renamed on its way in; the failure must undo that and return it to
            // the source bin, keep the XML and delete the asset.
            Assert.Contains("File " + Path.Combine(TestBin.SourceBin("failed"), "News.dv") + " is renamed", log);
            Assert.Contains("Failed to move file", log);
            Assert.True(File.Exists(Path.Combine(TestBin.SourceBin("failed"), "News.dv")));
            Assert.True(File.Exists(xmlFile));
            Assert.False(new LocalMediaMgr().AssetExists("edl/cmf//local/V:/failed/News"));
        }
    }
}
