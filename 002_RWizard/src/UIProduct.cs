using System.Collections.Generic;

namespace RWizard
{
    /// <summary>
    /// One product of the update catalogue (Helper.ParseUpdateXMLFile): its name, description and versions.
    /// </summary>
    public class UIProduct
    {
        public string Name = "";
        public string Description = "";
        public List<UIVersion> Versions = new List<UIVersion>();
    }

    /// <summary>
    /// One version of a catalogue product, with the file to fetch and its updates.
    /// </summary>
    public class UIVersion
    {
        public UIProduct Product;
        public string Name = "";
        public string Description = "";
        public string Number = "";
        public string Filetag = "";
        public string Platform = "";
        public string URL = "";
        public List<UIUpdate> Updates = new List<UIUpdate>();

        public UIVersion(UIProduct Product)
        {
            this.Product = Product;
        }
    }

    /// <summary>
    /// One update of a catalogue version (the same six fields as the version).
    /// </summary>
    public class UIUpdate
    {
        public UIVersion Version;
        public string Name = "";
        public string Description = "";
        public string Number = "";
        public string Filetag = "";
        public string Platform = "";
        public string URL = "";

        public UIUpdate(UIVersion Version)
        {
            this.Version = Version;
        }
    }
}
