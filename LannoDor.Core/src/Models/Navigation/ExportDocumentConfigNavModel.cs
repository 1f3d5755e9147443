/*
 * Navigation parameters that name the folders and documents to export, plus whether the export is
 * a share.
 */
using System;
using LannoDor.Core.Models;

namespace Models.Navigation
{
    public class ExportDocumentConfigNavModel
    {
        public Guid[] FolderIds { get; set; }

        public Guid[] DocumentIds { get; set; }

        public bool IsShare { get; set; }
    }
}
