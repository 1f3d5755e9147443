/*
 * Keeps one rotation value for the current document in memory, starting at zero, with no range
 * checks.
 */
namespace LannoDor.Core.Services;

public class DocumentOrientationService
{
    private int _currentDocumentRotation = 0;

    public int GetCurrentDocumentRotation()
    {
        return _currentDocumentRotation;
    }

    public void SetCurrentDocumentRotation(int value)
    {
        _currentDocumentRotation = value;
    }
}
