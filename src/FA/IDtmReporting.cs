using System;
using Fdt.Dtm.Reporting;

namespace FA
{
    /// <summary>
    /// Raised with a generated report (the transaction id is empty for a report the host printed).
    /// </summary>
    public delegate void GenerateReportNotificationDelegate(string uniqueDeviceTag, Guid transactionId, object report,
        FAOperationStatusInfo operationStatus);

    /// <summary>
    /// Reports of a device.
    /// </summary>
    public interface IDtmReporting
    {
        event GenerateReportNotificationDelegate GenerateReportNotificationEvent;

        /// <summary>
        /// Starts generating the report and returns its transaction id.
        /// </summary>
        Guid GenerateReport(string uniqueDeviceTag, object functionItem);

        void CancelGenerateReport(Guid transactionId);

        ReportInfo GetAvailableReportInfos(string uniqueDeviceTag);
    }
}
