using System;

namespace LannoDor.Core.Models.SmartPath
{
    /// <summary>
    /// One row of a takeoff legend: a takeoff template with its look and the quantity measured
    /// with it.
    /// </summary>
    public class EstimateLegendItem
    {
        public int TakeoffTemplateId { get; set; }

        public string TakeoffTemplateName { get; set; }

        public Guid DrawingToolId { get; set; }

        public string SymbolTypeUnicode { get; set; }

        public string FillColor { get; set; }

        public string LineColor { get; set; }

        public string DisplayUnit { get; set; }

        public double TotalMeasuredQty { get; set; }
    }
}
