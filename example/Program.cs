using System;
using GrassValley.Mseries.AppServer;
using GrassValley.Mseries.TransferQueue;

namespace Example
{
    // Does the host's part: constructs the hot bin with the stand-in app server and transfer queue,
    // lets it run until Enter is pressed, then stops its monitor.
    public class Program
    {
        public static int Main()
        {
            MovieHotBin.MovieHotBin hotBin;
            try
            {
                hotBin = new MovieHotBin.MovieHotBin(new LocalAppServer(), new LocalXfrQueue());
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
            Console.WriteLine("MovieHotBin is running. Press Enter to stop.");
            Console.ReadLine();
            hotBin.StopImportMonitor();
            return 0;
        }
    }
}
