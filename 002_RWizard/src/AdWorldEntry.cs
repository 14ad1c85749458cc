namespace RWizard
{
    /// <summary>
    /// Candidate region for a name of the @_Build_AdWorld_ macro: its full name in the selections
    /// tree ("World>Europe>Spain") and the node.
    /// </summary>
    public class AdWorldEntry
    {
        public string Name;
        public TorleNo.MRSelectionNode Node;

        public AdWorldEntry(string Name, TorleNo.MRSelectionNode Node)
        {
            this.Name = Name;
            this.Node = Node;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Region resolved for a name of the @_Build_AdWorld_ macro: the node and the name as the
    /// script wrote it (the value of the Area column of the R data frame).
    /// </summary>
    public class AdWorldEntry2
    {
        public TorleNo.MRSelectionNode SelectionNode;
        public string FullName;

        public AdWorldEntry2(TorleNo.MRSelectionNode SelectionNode, string FullName)
        {
            this.SelectionNode = SelectionNode;
            this.FullName = FullName;
        }
    }
}
