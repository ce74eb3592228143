namespace selletia.Common.Models
{
    /// <summary>
    /// Common base for service requests: the transaction id, the gateway and WA accounts, the
    /// network and solution, and the paging, filter and update-columns fields.
    /// </summary>
    public class WARQBase
    {
        public string Tid { get; set; }
        public string TokenID { get; set; }
        public string GwUserCode { get; set; }
        public string GwPassword { get; set; }
        public string WAUserCode { get; set; }
        public string WAUserPassword { get; set; }
        public string NetworkID { get; set; }
        public string SolutionCode { get; set; }
        public string FuncType { get; set; }
        public string Ft_RecordStart { get; set; }
        public string Ft_RecordCount { get; set; }
        public string Ft_WhereClause { get; set; }
        public string Ft_Cols_Upd { get; set; }
    }
}
