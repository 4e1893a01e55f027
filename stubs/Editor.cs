// Stand-in for the media server's movie editor: FromXml loads the movie XML (malformed XML throws)
// and saves it into the asset's folder as movie.xml.
using System.IO;
using System.Xml;

namespace GrassValley.Mseries.Editor
{
    public interface ISimpleEditor2
    {
        void FromXml(string movieXml);
        void SetProperty(string propertyName, int propertyValue);
        void Detach();
    }

    public class LocalEditor : ISimpleEditor2
    {
        private string m_assetFolder;

        public LocalEditor(string assetFolder)
        {
            m_assetFolder = assetFolder;
        }

        public void FromXml(string movieXml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(movieXml);
            doc.Save(Path.Combine(m_assetFolder, "movie.xml"));
        }

        public void SetProperty(string propertyName, int propertyValue)
        {
        }

        public void Detach()
        {
        }
    }
}
