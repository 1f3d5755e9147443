/*
 * Maps a file name or path to an icon resource string by its extension. Related formats share one
 * icon: spreadsheets, word-processing files, slides, images, videos, CAD drawings and model files
 * are grouped under a few icons each. Unknown extensions get the plain text icon.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;

namespace LannoDor.Core.Converters
{
    public class FileToIconConverter : MvxValueConverter<string>
    {
        protected override object Convert(string value, Type targetType, object parameter, CultureInfo culture)
        {
            // GetExtension keeps the leading dot and only the last extension, and lowercasing
            // makes the match ignore case. For example, "Site Plan.DWG" gives ".dwg" and so
            // res:icon_file_dwg, while "backup.tar.gz" gives ".gz". A null path gives null, which
            // no case matches.
            var extension = System.IO.Path.GetExtension(value)?.ToLower();

            switch (extension)
            {
                case ".pdf":
                    return "res:icon_file_pdf";
                // Excel formats share one icon, while .csv and .ods are grouped under the csv
                // icon.
                case ".xls":
                case ".xlsx":
                    return "res:icon_file_xls";
                case ".csv":
                case ".ods":
                    return "res:icon_file_csv";
                case ".doc":
                case ".docx":
                    return "res:icon_file_doc";
                case ".ppt":
                case ".pptx":
                    return "res:icon_file_ppt";
                // Plain text and .odt share the text icon, which is also the default below.
                case ".txt":
                case ".odt":
                    return "res:icon_file_txt";
                case ".eml":
                    return "res:icon_file_eml";
                case ".odp":
                    return "res:icon_file_odp";
                // All raster image formats share the jpg icon.
                case ".jpg":
                case ".jpeg":
                case ".gif":
                case ".bmp":
                case ".tif":
                case ".tiff":
                case ".png":
                    return "res:icon_file_jpg";
                case ".psd":
                    return "res:icon_file_psd";
                // All listed video formats share the mov icon.
                case ".mp4":
                case ".wmv":
                case ".mov":
                case ".avi":
                case ".flv":
                    return "res:icon_file_mov";
                // The DWG family and the IFC/DXF group get separate icons even though both hold
                // drawings or models.
                case ".dwg":
                case ".dwf":
                case ".dwfx":
                case ".dwt":
                    return "res:icon_file_dwg";
                case ".ifc":
                case ".ifcxml":
                case ".dxf":
                    return "res:icon_file_ifc";
                case ".rvt":
                case ".rfa":
                    return "res:icon_file_rvt";
                case ".nwd":
                case ".nwf":
                case ".nwc":
                    return "res:icon_file_nwd";
                case ".mpp":
                    return "res:icon_file_mpp";
                case ".vsd":
                case ".vsdx":
                    return "res:icon_file_vsd";
                case ".indd":
                    return "res:icon_file_indd";
                case ".svg":
                    return "res:icon_file_svg";
                case ".eps":
                    return "res:icon_file_eps";
                case ".ai":
                    return "res:icon_file_ai";
                case ".pln":
                    return "res:icon_file_pln";
                case ".xer":
                    return "res:icon_file_xer";
				case ".dgn":
					return "res:icon_file_microstation";
				// Unknown, missing or null extensions reuse the text icon, so every input gets
				// some icon.
				default:
                    return "res:icon_file_txt";
            }
        }
    }
}
