// Stand-in for the media server's log: ConsoleLog writes each message with its type to standard output.
using System;

namespace GrassValley.Mseries.AppServerLog
{
    public enum EntryPtMsgType
    {
        Information,
        Warning,
        Error,
        Exception,
        Fatal
    }

    public interface IAppServerLog
    {
        void LogMsg(EntryPtMsgType msgType, int msgCode, string msg);
    }

    public class ConsoleLog : IAppServerLog
    {
        public void LogMsg(EntryPtMsgType msgType, int msgCode, string msg)
        {
            Console.WriteLine("{0}: {1}", msgType, msg);
        }
    }
}
