/*
 * Width and height as floats; Empty returns a new zero-size instance on each access.
 */
namespace LannoDor.Client.Entities.Annotations;

public class Size
{
    public Size()
    {
    }

    public Size(float width, float height)
    {
        Width = width;
        Height = height;
    }

    public static Size Empty => new Size(0, 0);

    public float Width { get; set; }

    public float Height { get; set; }
}
