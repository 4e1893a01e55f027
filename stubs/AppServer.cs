// Stand-in for the media server: LocalAppServer hands out a ConsoleLog and a LocalMediaMgr.
using GrassValley.Mseries.AppServerLog;
using GrassValley.Mseries.MediaMgr;

namespace GrassValley.Mseries.AppServer
{
    public interface IAppServer
    {
        IAppServerLog CreateLog(string clientName);
        IMediaMgr CreateMediaMgr(string clientName);
    }

    public class LocalAppServer : IAppServer
    {
        public IAppServerLog CreateLog(string clientName)
        {
            return new ConsoleLog();
        }

        public IMediaMgr CreateMediaMgr(string clientName)
        {
            return new LocalMediaMgr();
        }
    }
}
