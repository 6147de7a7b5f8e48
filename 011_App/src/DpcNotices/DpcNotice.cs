/*
 * Holds a DPC notice's compliance status, title and message. Title and Message start as empty
 * strings, and the Get and Set methods read and write the same ComplianceStatus property.
 */
using DorlaTor.Service.DPCService.consts;

namespace DpcNotices
{
    public class DpcNotice
    {
        public DPCComplianceStatus ComplianceStatus { get; set; }
        public DPCComplianceStatus GetComplianceStatus() { return ComplianceStatus; }
        public void SetComplianceStatus(DPCComplianceStatus value) { ComplianceStatus = value; }

        public string Title { get; set; }

        public string Message { get; set; }

        public DpcNotice()
        {
            Title = string.Empty;
            Message = string.Empty;
        }
    }
}
