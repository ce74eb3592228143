/*
 * Used as the XmlSerializer target in VersionUtils.AnalyzeFileVer20191228, where the downloaded
 * XML is mapped onto these string properties. Only Version is compared there, against the
 * installed file's version.
 */
using System;

namespace selletia.Common.Models
{
    public class Versions
    {
        public string Title { get; set; }
        public string LinkFileXml { get; set; }
        public string Description { get; set; }
        public string Language { get; set; }
        public string Version { get; set; }
        public string LinkFileMSI { get; set; }
        public string LinkFileEXE { get; set; }
        public string FileNameMSI { get; set; }
        public string FileNameEXE { get; set; }
        public string PublishDate { get; set; }
        public string Vers { get; set; }
    }
}
