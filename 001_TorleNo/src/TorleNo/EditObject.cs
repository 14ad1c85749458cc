/*
 * Holds public fields describing one editable map object; ToString returns Text, so controls
 * listing these objects show that text.
 */
namespace TorleNo
{
    public class EditObject
    {
        public override string ToString()
        {
            return Text;
        }

        public string FullPath = "";
        public string Text = "";
        public bool IsBigPg = true;
        public bool IsCellSubOb = false;
        public int StartIdx = -1;
        public int nPoints = -1;
        public string Tag = "";
        public int LOD = -1;

        public EditObject()
        {
        }
    }
}
