namespace LannoDor.Database.Entities
{
    public class TableInfo
    {
        public string Name { get; set; }

        public string Type { get; set; }
    }
}
