/*
 * Serves two password-audit reports as PDF downloads: one for a user name and one for a single
 * password id within a company. Each GET route first requires the SuperAdmin role or a passing
 * company-admin "ViewPassword" check, and otherwise redirects to /users. Each route then loads the
 * PasswordAudit.rdlc template into a LocalReport and sets the start-time, title and company
 * parameters. It attaches rows from PasswordAuditReport under the dsPasswordAudit dataset, renders
 * a PDF and returns the bytes. Parameters and the data source must both be set before Render is
 * called.
 */
using Nancy;
using Nancy.Security;
using System;
using Microsoft.Reporting.WebForms;
using log4net;
using System.Collections.Generic;
using System.Security.Claims;

namespace CloudPanel.Modules.Reports
{
    public class DocumentationReportModule : NancyModule
    {
        static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public DocumentationReportModule() : base("/reports/documentation")
        {
            // The company code comes from the caller's own "CompanyCode" claim rather than the
            // URL, so this report covers only the caller's company. A request ending in
            // "/auditbyuser/x.pdf" binds UserName to "x".
            Get("/pdf/password/auditbyuser/{UserName}.pdf", _ =>
            {
                // Make sure user is allowed to view passwords before generating report
                if (!Context.CurrentUser.HasClaim(x => x.Type == ClaimTypes.Role && x.Value == "SuperAdmin") &&
                    !Context.CurrentUser.HasClaim(x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, Context.CurrentUser.FindFirst("CompanyCode")?.Value, "ViewPassword")))
                    return Response.AsRedirect("/users", RedirectResponse.RedirectType.Temporary);
                var UserName = (string)_.UserName;

                LocalReport report = new LocalReport();
                var CompanyCode = Context.CurrentUser.FindFirst("CompanyCode")?.Value;
                report.ReportPath = AppDomain.CurrentDomain.BaseDirectory + "\\ReportTemplates\\PasswordAudit.rdlc";
                Company company = Company.Get(CompanyCode);
                // Create a list to hold the report parameters
                var reportParameters = new List<ReportParameter>();

                // The offset is subtracted from UTC, so an offset of 300 turns 17:00 UTC into
                // 12:00. The text uses the current culture's long date and long time formats.
                DateTime ReportStartTime = DateTime.UtcNow.AddMinutes(-Settings.LocalTimeOffsetMinutes);
                string ReportStartTimeString = ReportStartTime.ToLongDateString() + " " + ReportStartTime.ToLongTimeString();
                reportParameters.Add(new ReportParameter("ReportStartTime", ReportStartTimeString, false));
                // A non-empty user name is appended to the title in parentheses, for example
                // "PASSWORD AUDIT BY USER (x)".
                if (!string.IsNullOrEmpty(UserName))
                    reportParameters.Add(new ReportParameter("Title", "PASSWORD AUDIT BY USER (" + UserName + ")", false));
                else
                    reportParameters.Add(new ReportParameter("Title", "PASSWORD AUDIT BY USER", false));
                reportParameters.Add(new ReportParameter("Company", company.CompanyName, false));

                // Add parameters to report
                if (reportParameters.Count > 0)
                {
                    report.SetParameters(reportParameters);
                }

                //LocalReport can only be used for RDLC not RDL
                report.DataSources.Clear();

                string dataSetName = "dsPasswordAudit";
                // The dataset name must match the dataset declared in the rdlc template. Rows are
                // filtered by the loaded company's own code and by the requested user name.
                report.DataSources.Add(new ReportDataSource(dataSetName, PasswordAuditReport.PasswordAuditByUser(company.CompanyCode, UserName)));

                // The report is disposed only after rendering, because the PDF bytes are produced
                // by Render.
                var pdfContent = report.Render("PDF");   // "PDF", "Excel", "Image"
                report.Dispose();

                return Response.FromByteArray(pdfContent, "application/pdf");
            });

            // Here the company code is taken from the URL and passed to the permission check. The
            // ":int" constraint means a non-numeric id does not match this route.
            Get("/pdf/password/auditbypassword/{CompanyCode}/{PasswordId:int}.pdf", _ =>
            {
                // Make sure user is allowed to view passwords before generating report
                if (!Context.CurrentUser.HasClaim(x => x.Type == ClaimTypes.Role && x.Value == "SuperAdmin") && 
                    !Context.CurrentUser.HasClaim(x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "ViewPassword")))
                    return Response.AsRedirect("/users", RedirectResponse.RedirectType.Temporary);
                var CompanyCode = (string)_.CompanyCode;
                var PasswordId = (int)_.PasswordId;

                // An empty company code ends the request before any template or company lookup
                // takes place.
                if (string.IsNullOrEmpty(CompanyCode)) return null;

                LocalReport report = new LocalReport();
                report.ReportPath = AppDomain.CurrentDomain.BaseDirectory + "\\ReportTemplates\\PasswordAudit.rdlc";
                Company company = Company.Get(CompanyCode);
                // Create a list to hold the report parameters
                var reportParameters = new List<ReportParameter>();

                DateTime ReportStartTime = DateTime.UtcNow.AddMinutes(-Settings.LocalTimeOffsetMinutes);
                string ReportStartTimeString = ReportStartTime.ToLongDateString() + " " + ReportStartTime.ToLongTimeString();
                reportParameters.Add(new ReportParameter("ReportStartTime", ReportStartTimeString, false));
                // This title never includes the password id, unlike the user route's title.
                reportParameters.Add(new ReportParameter("Title", "PASSWORD AUDIT BY PASSWORD", false));
                reportParameters.Add(new ReportParameter("Company", company.CompanyName, false));

                // Add parameters to report
                if (reportParameters.Count > 0)
                {
                    report.SetParameters(reportParameters);
                }

                //LocalReport can only be used for RDLC not RDL
                report.DataSources.Clear();

                string dataSetName = "dsPasswordAudit";
                // The URL company code is used directly here, while the company name parameter
                // comes from the loaded company record.
                report.DataSources.Add(new ReportDataSource(dataSetName, PasswordAuditReport.PasswordAuditByPassword(CompanyCode, PasswordId)));

                var pdfContent = report.Render("PDF");   // "PDF", "Excel", "Image"
                report.Dispose();

                // The rendered bytes are returned with the "application/pdf" content type,
                // matching the ".pdf" suffix in both route patterns.
                return Response.FromByteArray(pdfContent, "application/pdf");
            });
        }

    }


}
