/*
 * Gives true when a bound WorkflowFilterType differs from the one set on the converter, so one
 * instance per filter type can drive inverted visibility or enabled state.
 */
using MvvmCross.Converters;
using LannoDor.Client.Entities.Workflow.Filter;
using System;
using System.Globalization;

namespace LannoDor.Core.Converters
{
	public class WorkflowFilterTypeToBoolInvertConverter : MvxValueConverter<WorkflowFilterType>
	{
		/// <summary>
		/// Set this per converter instance; left unset it holds the enum's zero value.
		/// </summary>
		public WorkflowFilterType WorkflowFilterType { get; set; }

		protected override object Convert(WorkflowFilterType value, Type targetType, object parameter, CultureInfo culture)
		{
			// Example: with the property set to a type A, binding A gives false and any other type
			// gives true.
			return value != WorkflowFilterType;
		}
	}
}
