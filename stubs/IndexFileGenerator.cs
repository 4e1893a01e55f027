// Stand-in for the media server's index file generator. It parses no essence: each method writes the index file
// at the path it is given, one line a frame from MediaIn to MediaOut; where it is given the media file, that file's
// length is spread evenly over the frames, offset and size on each line. The sample size is the size of a frame,
// the sample rate the number of frames; aspect ratio and codec parameters are plain.
using System.IO;

namespace Interop.IndexFileGenerator
{
    public class IndexFileGenObjClass
    {
        private const string PlainAspectRatio = "16:9";

        public void GenerateAncDataIndexFile(string indexFileName, string mediaFileName, int mediaIn, int mediaOut,
            out int sampleRate, out int sampleSize)
        {
            sampleSize = WriteIndexFile(indexFileName, mediaFileName, mediaIn, mediaOut);
            sampleRate = mediaOut - mediaIn;
        }

        public void GenerateAudioIndexFile(string indexFileName, string videoFormat, string audioFormat, int sampleSize,
            int mediaIn, int mediaOut)
        {
            WriteIndexFile(indexFileName, null, mediaIn, mediaOut);
        }

        public void GenerateDvVideoIndexFile(string indexFileName, string mediaFileName, string videoFormat, int mediaIn, int mediaOut,
            out string aspectRatio, out int d10, out int sampleRate)
        {
            WriteIndexFile(indexFileName, mediaFileName, mediaIn, mediaOut);
            aspectRatio = PlainAspectRatio;
            d10 = 0;
            sampleRate = mediaOut - mediaIn;
        }

        public void CreateMpegVideoIndexFile(string indexFileName, string mediaFileName, string videoFormat, int mediaIn, int mediaOut,
            int d10, out string aspectRatio, out int sampleRate, out int sampleSize, out string mpegParams)
        {
            GenerateVideoIndexFile(indexFileName, mediaFileName, mediaIn, mediaOut, out aspectRatio, out sampleRate, out sampleSize);
            mpegParams = string.Empty;
        }

        public void GenerateAvcIntraVideoIndexFile(string indexFileName, string mediaFileName, string videoFormat, int mediaIn, int mediaOut,
            out string aspectRatio, out int sampleRate, out int sampleSize)
        {
            GenerateVideoIndexFile(indexFileName, mediaFileName, mediaIn, mediaOut, out aspectRatio, out sampleRate, out sampleSize);
        }

        public void GenerateAvcVideoIndexFile(string indexFileName, string mediaFileName, string videoFormat, int mediaIn, int mediaOut,
            out string aspectRatio, out int sampleRate, out int sampleSize, out string avcParams)
        {
            GenerateVideoIndexFile(indexFileName, mediaFileName, mediaIn, mediaOut, out aspectRatio, out sampleRate, out sampleSize);
            avcParams = string.Empty;
        }

        public void GenerateDnxHdVideoIndexFile(string indexFileName, string mediaFileName, string videoFormat, int mediaIn, int mediaOut,
            out string aspectRatio, out int sampleRate, out int sampleSize, out string dnxHdParams)
        {
            GenerateVideoIndexFile(indexFileName, mediaFileName, mediaIn, mediaOut, out aspectRatio, out sampleRate, out sampleSize);
            dnxHdParams = string.Empty;
        }

        private static void GenerateVideoIndexFile(string indexFileName, string mediaFileName, int mediaIn, int mediaOut,
            out string aspectRatio, out int sampleRate, out int sampleSize)
        {
            sampleSize = WriteIndexFile(indexFileName, mediaFileName, mediaIn, mediaOut);
            aspectRatio = PlainAspectRatio;
            sampleRate = mediaOut - mediaIn;
        }

        // Writes one line a frame and returns the size of a frame; without a media file the offsets and sizes are 0.
        private static int WriteIndexFile(string indexFileName, string mediaFileName, int mediaIn, int mediaOut)
        {
            long frameSize = 0;
            if (mediaFileName != null)
            {
                frameSize = new FileInfo(mediaFileName).Length / (mediaOut - mediaIn);
            }
            using (StreamWriter writer = new StreamWriter(indexFileName))
            {
                for (int frame = mediaIn; frame < mediaOut; frame++)
                {
                    writer.WriteLine("{0} {1} {2}", frame, (frame - mediaIn) * frameSize, frameSize);
                }
            }
            return (int)frameSize;
        }
    }
}
