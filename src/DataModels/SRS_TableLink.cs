namespace ZENVIVIK.DataModels
{
    /// <summary>
    /// Created to manage table links within the RptDocument
    /// </summary>
    public class SRS_TableLink
    {
        /// <summary>
        /// Aliases name the joined tables; SourceFields and TargetFields are paired by position.
        /// </summary>
        public string SourceTableAlias { get; set; }
        public string TargetTableAlias { get; set; }
        public string[] SourceFields { get; set; } 
        public string[] TargetFields { get; set; }
        public string JoinType { get; set; }
    }

}
