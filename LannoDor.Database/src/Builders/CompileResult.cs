/*
 * Pairs the SQL text compiled from an expression with a value.
 */
namespace LannoDor.Database.Builders
{
    public class CompileResult
    {
        public string CommandText { get; set; }

        public object Value { get; set; }
    }
}
