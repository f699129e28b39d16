namespace DataTransfer.DTO
{
    /// <summary>
    /// A tax classification code (cClassTrib) of the IBS, CBS and IS.
    /// </summary>
    public class ClasseTributariaDTO
    {
        public int Id { get; set; }
        public string Codigo { get; set; }
    }
}
