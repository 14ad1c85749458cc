/*
 * Plain record for one taxon; every field is public, and only Name runs code when assigned.
 */
namespace ModestRLib.ITIS
{
public class ITISTaxonRecord
{
    private string _name;
    public string Name
    {
        get { return _name; }
        // Reading Name returns the converted value, which may differ from what was assigned.
        set { _name = TorleNo.Taxonomia.SetFirstUpper(value); }
    }
    public long ITIS_Tsn;
    public long ITIS_ParentTsn;
    public string RankName;
    public TorleNo.TaxonomyLevel RankLevel;
    public ITISDBAccess.ITISRankLevel ITISRankLevel;
}
}
