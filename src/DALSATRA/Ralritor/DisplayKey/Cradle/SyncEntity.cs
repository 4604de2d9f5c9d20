namespace DALSATRA.Ralritor.DisplayKey.Cradle {
    /// <summary>
    /// The key that a request to the dKey service is made for: its key id (serial + 10000), its
    /// system code and its PIN hash.
    /// </summary>
    public class SyncEntity {
        public int SerialNumber { get; set; }
        public string SystemCode { get; set; }
        public string Pin { get; set; }
    }
}
