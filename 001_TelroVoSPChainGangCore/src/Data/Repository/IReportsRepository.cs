/*
 * Report storage contract: create a named report container, then add records into that container,
 * beside the common repository operations.
 */
using Microsoft.SharePoint;
using TelroVo.SPChainGang.Core.Data.Entity;

namespace TelroVo.SPChainGang.Core.Data.Repository
{
    public interface IReportsRepository<TRecordsContainer, TReportRecord>
        : IRepositoryBase<ReportRecord>
    {
        TRecordsContainer CreateNewReport(string reportName);

        TReportRecord AddReportRecord(TRecordsContainer reportFolder);
    }
}
