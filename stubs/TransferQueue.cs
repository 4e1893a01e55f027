// Stand-in for the media server's transfer queue: the hot bin only holds it and calls nothing on it.
namespace GrassValley.Mseries.TransferQueue
{
    public interface IXfrQueue
    {
    }

    public class LocalXfrQueue : IXfrQueue
    {
    }
}
