// Stand-in for the licence server. It always refuses: no licence is ever found.
namespace Interop.LicenseServer
{
    public interface ILicenseHandler
    {
        uint LcFindLicense(string licenseName, uint flags);
    }

    public class LicenseHandlerClass : ILicenseHandler
    {
        public uint LcFindLicense(string licenseName, uint flags)
        {
            return 0;
        }
    }
}
