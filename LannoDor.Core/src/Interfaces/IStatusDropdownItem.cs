/*
 * A dropdown item that carries an optional fill color and border color as strings.
 */
namespace LannoDor.Core.Interfaces;

public interface IStatusDropdownItem : IDropdownItem
{
	string? Color { get; set; }

	string? BorderColor { get; set; }
}
