namespace DataTransfer.DTO
{
    /// <summary>
    /// A tax situation (CST) of the IBS, CBS and IS and the groups it calls for.
    /// </summary>
    public class SituacaoTributariaDTO
    {
        public int Id { get; set; }
        public string Cst { get; set; }
        public bool IsIbsCbs { get; set; }
        public bool IsTransfCred { get; set; }
        public bool IsCredPresIBSZFM { get; set; }
    }
}
