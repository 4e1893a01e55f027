// Stand-in for the media server's media manager: bins and assets are folders under the working folder.
// The bin "edl/cmf//local/V:/default" is the folder V:/media/default, the asset "edl/cmf//local/V:/default/News"
// is the folder V:/media/default/News.cmf.
using System.IO;
using GrassValley.Mseries.Editor;

namespace GrassValley.Mseries.MediaMgr
{
    public interface IMediaMgr
    {
        bool BinExists(string binName);
        void CreateBin(string volumeName, string binName);
        bool AssetExists(string assetName);
        object CreateEditor(string assetName);
        void DeleteAsset(string assetName);
    }

    public class LocalMediaMgr : IMediaMgr
    {
        private const string LocalPrefix = "edl/cmf//local/";

        public bool BinExists(string binName)
        {
            return Directory.Exists(GetFolder(binName));
        }

        public void CreateBin(string volumeName, string binName)
        {
            Directory.CreateDirectory(Path.Combine(volumeName, "media", binName));
        }

        public bool AssetExists(string assetName)
        {
            return Directory.Exists(GetAssetFolder(assetName));
        }

        public object CreateEditor(string assetName)
        {
            string assetFolder = GetAssetFolder(assetName);
            Directory.CreateDirectory(assetFolder);
            return new LocalEditor(assetFolder);
        }

        public void DeleteAsset(string assetName)
        {
            Directory.Delete(GetAssetFolder(assetName), true);
        }

        private static string GetAssetFolder(string assetName)
        {
            return GetFolder(assetName) + ".cmf";
        }

        // "edl/cmf//local/<volume>/<path>" is the folder <volume>/media/<path>
        private static string GetFolder(string name)
        {
            string namePath = name.Substring(LocalPrefix.Length);
            int index = namePath.IndexOf('/');
            return Path.Combine(namePath.Substring(0, index), "media", namePath.Substring(index + 1));
        }
    }
}
