/*
 * Picks an icon for a document. Multipage documents get a dedicated multipage PDF icon; everything
 * else is resolved from the document's file extension by a shared FileToIconConverter instance.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;
using LannoDor.Client.Entities;

namespace LannoDor.Core.Converters
{
    public class DocumentToIconConverter : MvxValueConverter<Document>
    {
        private readonly FileToIconConverter _fileToIconConverter = new FileToIconConverter();

        protected override object Convert(Document value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value.IsMultipage)
            {
                return "res:icon_file_pdf_multiple_page";
            }

            return _fileToIconConverter.Convert(value.FileExtension, typeof(string), parameter, culture);
        }
    }
}
