/*
 * Describes a takeoff template with an id, name, symbol and line and fill colors, all fixed in the
 * constructor. Equality and hashing look only at the id and the name.
 */
using System;

namespace LannoDor.Core.ViewModels.Takeoffs
{
    public class TakeoffTemplate
    {
        public string FillColor { get; }

        public int Id { get; }
        public string Name { get; }
        public string Symbol { get; }
        public string LineColor { get; }

        public TakeoffTemplate(int id, string name, string symbol, string lineColor, string fillColor)
        {
            Id = id;
            Name = name;
            Symbol = symbol;
            LineColor = lineColor;
            FillColor = fillColor;
        }

        /// <summary>
        /// Compares only Id and Name, so two templates that differ only in symbol or colors compare
        /// equal here.
        /// </summary>
        protected bool Equals(TakeoffTemplate other)
        {
            return Id == other.Id && Name == other.Name;
        }

        /// <summary>
        /// Hashes the same two fields that Equals compares, so templates equal by Id and Name get
        /// equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(Id, Name);
        }
    }
}
