/*
 * Report record kept as a CSV row rather than a list item: Update URL-encodes OriginPage and hands
 * it, with the detected link, replacement and extra info, to CSVReportHelper.AppendRow together
 * with CurrentFile.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using TelroVo.SPChainGang.Core.Util;

namespace TelroVo.SPChainGang.Core.Data.Entity
{
    public class ReportFileRecord : ReportRecord
    {
        public string CurrentFile { get; set; }
        public ReportFileRecord()
            : base(null)
        {

        }
        public ReportFileRecord(SPListItem item)
            : base(item)
        {
        }
        public override void Update()
        {
            var encodedOrigin = SPEncode.UrlEncodeAsUrl(OriginPage);
            CSVReportHelper.AppendRow(CurrentFile, encodedOrigin, DetectedLink, ReplacedWith,AdditionalInfo);
        }


    }
   
}
