/*
 * Turns a fetched Callout into a ParsedHyperlink. Build copies its identity fields, resolves which
 * Document it points to, and converts its fractional box into a rotated, scaled pixel rectangle.
 * Target resolution dispatches on the hyperlink type. Sheet-name links search document names first
 * verbatim and then with punctuation stripped, and break ties using the text left over around the
 * match.
 */
using System.Drawing;
using LannoDor.Client.Entities;
using LannoDor.Core.Entities;
using LannoDor.Core.Extensions;

namespace LannoDor.Core.Helpers;

public static class HyperlinkHelper
{
    /// <summary>
    /// Callout X, Y, Width and Height are multiplied by the frame size, so they act as fractions of
    /// it. For a 90 or 270 rotation the frame swaps the document's width and height, and each
    /// corner is turned back by the negated rotation. For right-angle rotations the turned corners
    /// stay axis-aligned, so the lowest (X, then Y) corner and the highest (X, then Y) corner are
    /// opposite corners of the result.
    /// </summary>
    public static Rectangle Rotate(Callout fetchedHyperlink, Document document)
    {
        var isRotated = fetchedHyperlink.Rotation == 90 || fetchedHyperlink.Rotation == 270;
        var originalRect = new Rectangle(0, 0, isRotated ? document.Height : document.Width, isRotated ? document.Width : document.Height);
        var center = Center(originalRect);

        var topLeft = new Point((int)(fetchedHyperlink.X * originalRect.Width), (int)(fetchedHyperlink.Y * originalRect.Height));
        var topRight = new Point((int)((fetchedHyperlink.X + fetchedHyperlink.Width) * originalRect.Width), (int)(fetchedHyperlink.Y * originalRect.Height));
        var bottomRight = new Point((int)((fetchedHyperlink.X + fetchedHyperlink.Width) * originalRect.Width), (int)((fetchedHyperlink.Y + fetchedHyperlink.Height) * originalRect.Height));
        var bottomLeft = new Point((int)(fetchedHyperlink.X * originalRect.Width), (int)((fetchedHyperlink.Y + fetchedHyperlink.Height) * originalRect.Height));

        var points = new List<Point>
        {
            Rotate(topLeft, center, -fetchedHyperlink.Rotation),
            Rotate(topRight, center, -fetchedHyperlink.Rotation),
            Rotate(bottomRight, center, -fetchedHyperlink.Rotation),
            Rotate(bottomLeft, center, -fetchedHyperlink.Rotation)
        };

        var minPoint = points
            .OrderBy(x => x.X)
            .ThenBy(x => x.Y)
            .First();

        var maxPoint = points
            .OrderByDescending(x => x.X)
            .ThenByDescending(x => x.Y)
            .First();

        var rect = new Rectangle(minPoint.X, minPoint.Y, maxPoint.X - minPoint.X, maxPoint.Y - minPoint.Y);

        return rect;
    }

    /// <summary>
    /// Uses the usual cos/sin rotation about center, but translates back with center's X and Y
    /// swapped at ±90 or ±270, because the turned frame has its width and height exchanged.
    /// Example: center (100, 50), point (0, 0), angle -90 gives cos 0 and sin -1, so X = 0 -
    /// (-1)(-50) + 50 = 0 and Y = (-1)(-100) + 0 + 100 = 200.
    /// </summary>
    private static Point Rotate(Point point, Point center, double angleDegree)
    {
        var theta = angleDegree.DegreesToRadians();
        var cos = Math.Cos(theta);
        var sin = Math.Sin(theta);

        var rotationCenter = Math.Abs(angleDegree) == 90 || Math.Abs(angleDegree) == 270
            ? new Point(center.Y, center.X)
            : center;

        return new Point((int)Math.Round(cos * (point.X - center.X) - sin * (point.Y - center.Y) + rotationCenter.X), (int)Math.Round(sin * (point.X - center.X) + cos * (point.Y - center.Y) + rotationCenter.Y));
    }

    /// <summary>
    /// Integer division, so a width of 201 gives an offset of 100.
    /// </summary>
    private static Point Center(Rectangle rect)
    {
        return new Point(rect.Left + (rect.Width / 2), rect.Top + (rect.Height / 2));
    }

    /// <summary>
    /// RawText is always set; sheet-name, document and page-number links may also set
    /// TargetDocumentId, and other types set nothing more.
    /// </summary>
    public static void ParseTargetForSmartLink(ParsedHyperlink hyperlink, Callout fetched, Document currentDocument, List<Document> documentsInSearchableArea)
    {
        hyperlink.RawText = fetched.Text;

        switch (fetched.HyperlinkType)
        {
            case HyperlinkType.Url:
                hyperlink.Url = fetched.Text;
                break;
            case HyperlinkType.SheetName:
                ParseTargetForSmartLinkSheetName(hyperlink, fetched, currentDocument, documentsInSearchableArea);
                break;
            case HyperlinkType.Document:
                ParseTargetForSmartLinkWithFileName(hyperlink, fetched, documentsInSearchableArea);
                break;
            case HyperlinkType.PageNumber:
                ParseTargetForSmartLinkWithPageNumber(hyperlink, fetched, currentDocument, documentsInSearchableArea);
                break;
        }
    }

    /// <summary>
    /// Stripped names are tried only when no exact match exists; with no candidates targetDocument
    /// stays null and the hyperlink is left as it was.
    /// </summary>
    private static void ParseTargetForSmartLinkSheetName(ParsedHyperlink hyperlink,
        Callout fetched,
        Document currentDocument,
        List<Document> documentsInSearchableArea)
    {
        Document targetDocument = null;
        var matchingDocuments = GetAllMatchingDocuments(fetched, documentsInSearchableArea, false);

        if (matchingDocuments.Count == 0)
            matchingDocuments = GetAllMatchingDocuments(fetched, documentsInSearchableArea, true);

        if (matchingDocuments.Count == 1)
        {
            targetDocument = matchingDocuments.First().Key;
        }
        else if (matchingDocuments.Count > 1)
        {
            targetDocument = ParseTargetForClosestMatchToCurrentDocument(currentDocument, matchingDocuments);
        }

        AssignDocumentIdToHyperlink(hyperlink, targetDocument);
    }

    /// <summary>
    /// Case-sensitive comparison with the original file name; the first match in list order wins.
    /// </summary>
    private static void ParseTargetForSmartLinkWithFileName(ParsedHyperlink hyperlink, Callout fetched, List<Document> documentsInSearchableArea)
    {
        var targetDocument = documentsInSearchableArea.FirstOrDefault(x => x.OriginalFileName == fetched.Text);

        AssignDocumentIdToHyperlink(hyperlink, targetDocument);
    }

    private static void ParseTargetForSmartLinkWithPageNumber(ParsedHyperlink hyperlink,
        Callout fetched,
        Document currentDocument,
        List<Document> documentsInSearchableArea)
    {
        // Text that is not an integer leaves the link without a target; otherwise a page of the
        // current document's original file is sought.
        if (!int.TryParse(fetched.Text, out var pageNumber))
            return;

        var document = documentsInSearchableArea.FirstOrDefault(x => x.OriginalFileName == currentDocument.OriginalFileName && x.OriginalPageNumber == pageNumber);
        AssignDocumentIdToHyperlink(hyperlink, document);
    }

    /// <summary>
    /// Texts at least as long as the sheet name pass unchecked. Otherwise both are stripped, and
    /// the text must occur in the name without sitting inside a run of letters or of non-letters.
    /// </summary>
    private static bool IsDocumentMatchValid(string hyperlinkText, string sheetname)
    {
        if (hyperlinkText.Length < sheetname.Length)
        {
            var indexOfMatch = -1;
            var matchEndIndex = -1;

            hyperlinkText = RemoveSpecialCharacters(hyperlinkText);
            sheetname = RemoveSpecialCharacters(sheetname);

            indexOfMatch = sheetname.IndexOf(hyperlinkText, StringComparison.OrdinalIgnoreCase);

            if (indexOfMatch < 0 || hyperlinkText.Length == 0)
            {
                return false;
            }

            matchEndIndex = indexOfMatch + hyperlinkText.Length - 1;

            //Match Found in the end of string

            if (indexOfMatch > 0
                && matchEndIndex == sheetname.Length - 1)
            {
                // Example: "A1" at the end of "XA1" fails because 'A' and 'X' are both letters,
                // while "A1" in "1A1" passes.
                if (char.IsLetter(hyperlinkText[0]) == char.IsLetter(sheetname[indexOfMatch - 1]))
                {
                    return false;
                }
            }

            //Match Found in the beginning of string
            else if (indexOfMatch == 0
                     && matchEndIndex < sheetname.Length - 1)
            {
                if (char.IsLetter(hyperlinkText[hyperlinkText.Length - 1]) == char.IsLetter(sheetname[matchEndIndex + 1]))
                {
                    return false;
                }
            }

            //Match found in the middle of string
            else if (indexOfMatch > 0 && matchEndIndex < sheetname.Length - 1)
            {
                // In the middle the match is rejected only when both edges fail the letter test.
                if (char.IsLetter(hyperlinkText[0]) == char.IsLetter(sheetname[indexOfMatch - 1]) && char.IsLetter(hyperlinkText[hyperlinkText.Length - 1]) == char.IsLetter(sheetname[matchEndIndex + 1]))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the longer side of src outside the first case-insensitive match, the prefix on a
    /// tie: "A101 Floor Plan" with "A101" gives " Floor Plan", and "Floor Plan A101" gives "Floor
    /// Plan ".
    /// </summary>
    private static string GetPrefixOrSuffix(string src, string substring)
    {
        var indexOfMatch = src.IndexOf(substring, StringComparison.OrdinalIgnoreCase);
        if (indexOfMatch < 0)
        {
            return null;
        }

        var endIndexOfMatch = indexOfMatch + substring.Length;
        if (indexOfMatch < src.Length - endIndexOfMatch)
        {
            //match found in the beginning
            return src[endIndexOfMatch..];
        }

        //match found in the ending
        return src[..indexOfMatch];
    }

    /// <summary>
    /// Returns null unless exactly one candidate's stored text occurs in the current name, ignoring
    /// case. Example: link "A101" with "Level1-A101" and "Level2-A101" stores "Level1-" and
    /// "Level2-", and current document "Level2-A100" selects the second.
    /// </summary>
    private static Document ParseTargetForClosestMatchToCurrentDocument(Document currentDocument, Dictionary<Document, string> matchingDocuments)
    {
        var count = 0;
        Document target = null;

        foreach (var document in matchingDocuments)
        {
            if (currentDocument.Name.IndexOf(document.Value, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                count++;
                target = document.Key;
            }
        }

        return count == 1 ? target : null;
    }

    /// <summary>
    /// Maps each candidate to the text used for tie-breaking. Smartlinks need a .pdf extension and
    /// a whole-name match ignoring case. The list must not repeat a document, since Add throws on a
    /// duplicate key.
    /// </summary>
    private static Dictionary<Document, string> GetAllMatchingDocuments(Callout fetched,
        List<Document> documentsInSearchableArea,
        bool removeSpecialChars)
    {
        var matchingDocuments = new Dictionary<Document, string>();

        foreach (var document in documentsInSearchableArea)
        {
            var docName = removeSpecialChars ? RemoveSpecialCharacters(document.Name) : document.Name;
            var hyperlink = removeSpecialChars ? RemoveSpecialCharacters(fetched.Text) : fetched.Text;
            if (fetched.IsSmartlink)
            {
                if (document.FileExtension.ToLower().Equals(".pdf") && docName.Equals(hyperlink, StringComparison.OrdinalIgnoreCase))
                {
                    matchingDocuments.Add(document, hyperlink);
                }
            }
            else if (docName.Length >= hyperlink.Length)
            {
                var prefixOrSuffix = GetPrefixOrSuffix(docName, hyperlink);

                if (prefixOrSuffix != null && IsDocumentMatchValid(hyperlink, docName))
                {
                    matchingDocuments.Add(document, prefixOrSuffix);
                }
            }
        }

        return matchingDocuments;
    }

    /// <summary>
    /// Deletes spaces and . - , _ ~ ; : | ' * " / so that "A-101_Plan" becomes "A101Plan".
    /// </summary>
    private static string RemoveSpecialCharacters(string name)
    {
        const string regex = @"[ .\-\,_~;:\|'*""\/]";
        return System.Text.RegularExpressions.Regex.Replace(name, regex, string.Empty);
    }

    /// <summary>
    /// A null document keeps any earlier TargetDocumentId.
    /// </summary>
    private static void AssignDocumentIdToHyperlink(ParsedHyperlink hyperlink, Document document)
    {
        if (document != null)
        {
            hyperlink.TargetDocumentId = document.Id;
        }
    }

    public static ParsedHyperlink Build(Callout fetchedHyperlink, Document document, List<Document> allDocumentsInSearchableArea, int scale)
    {
        var parsedHyperlink = new ParsedHyperlink
        {
            Id = fetchedHyperlink.Id,
            SourceDocumentId = fetchedHyperlink.DocumentId,
            HyperlinkType = fetchedHyperlink.HyperlinkType,
            Rotation = fetchedHyperlink.Rotation,
            HyperlinkShape = fetchedHyperlink.HyperlinkShape
        };

        ParseTargetForSmartLink(parsedHyperlink, fetchedHyperlink, document, allDocumentsInSearchableArea);

        // The rectangle is in document width/height units, and every coordinate is multiplied by
        // the integer scale.
        var scaledRect = Rotate(fetchedHyperlink, document);
        parsedHyperlink.X = scaledRect.X * scale;
        parsedHyperlink.Y = scaledRect.Y * scale;
        parsedHyperlink.Width = scaledRect.Width * scale;
        parsedHyperlink.Height = scaledRect.Height * scale;

        return parsedHyperlink;
    }
}
