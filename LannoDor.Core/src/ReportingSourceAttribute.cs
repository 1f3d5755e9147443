namespace LannoDor.Core
{
    /// <summary>
    /// Marks a method as a source of error reports; with EnableAutomaticExceptionReporting off,
    /// its exceptions are left to the method's own handling instead of being reported on their own.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ReportingSourceAttribute : Attribute
    {
        public bool EnableAutomaticExceptionReporting { get; set; } = true;
    }
}
