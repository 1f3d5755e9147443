/*
 * Shapes a hyperlink area can take: a rectangle or an ellipse.
 */
namespace LannoDor.Client.Entities;

public enum HyperlinkShape
{
    Rectangle,
    Ellipse,
}
