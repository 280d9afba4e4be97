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
            Get("/pdf/password/auditbyuser/{UserName}.pdf", _ =>
            {
                // Make sure user is allowed to view passwords before generating report
                if (!Context.CurrentUser.HasClaim(x => x.Type == ClaimTypes.Role && x.Value == "SuperAdmin") &&
                    !Context.CurrentUser.HasClaim(x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, Context.CurrentUser.FindFirst("CompanyCode")?.Value, "ViewPassword")))
                    return Response.AsRedirect("/users", RedirectResponse.RedirectType.Temporary);
                var UserName = (string)_.UserName;

                LocalReport fReport = new LocalReport();
                var CompanyCode = Context.CurrentUser.FindFirst("CompanyCode")?.Value;
                fReport.ReportPath = AppDomain.CurrentDomain.BaseDirectory + "\\ReportTemplates\\PasswordAudit.rdlc";
                Company company = Company.Get(CompanyCode);
                // Create a list to hold the report parameters
                var prm = new List<ReportParameter>();

                DateTime ReportStartTime = DateTime.UtcNow.AddMinutes(-Settings.LocalTimeOffsetMinutes);
                string ReportStartTimeString = ReportStartTime.ToLongDateString() + " " + ReportStartTime.ToLongTimeString();
                prm.Add(new ReportParameter("ReportStartTime", ReportStartTimeString, false));
                if (!string.IsNullOrEmpty(UserName))
                    prm.Add(new ReportParameter("Title", "PASSWORD AUDIT BY USER (" + UserName + ")", false));
                else
                    prm.Add(new ReportParameter("Title", "PASSWORD AUDIT BY USER", false));
                prm.Add(new ReportParameter("Company", company.CompanyName, false));

                // Add parameters to report
                if (prm.Count > 0)
                {
                    fReport.SetParameters(prm);
                }

                //LocalReport can only be used for RDLC not RDL
                fReport.DataSources.Clear();

                string fDataSetName = "dsPasswordAudit";
                fReport.DataSources.Add(new ReportDataSource(fDataSetName, PasswordAuditReport.PasswordAuditByUser(company.CompanyCode, UserName)));

                var pdfContent = fReport.Render("PDF");   // "PDF", "Excel", "Image"
                fReport.Dispose();

                return Response.FromByteArray(pdfContent, "application/pdf");
            });

            Get("/pdf/password/auditbypassword/{CompanyCode}/{PasswordId:int}.pdf", _ =>
            {
                // Make sure user is allowed to view passwords before generating report
                if (!Context.CurrentUser.HasClaim(x => x.Type == ClaimTypes.Role && x.Value == "SuperAdmin") && 
                    !Context.CurrentUser.HasClaim(x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "ViewPassword")))
                    return Response.AsRedirect("/users", RedirectResponse.RedirectType.Temporary);
                var CompanyCode = (string)_.CompanyCode;
                var PasswordId = (int)_.PasswordId;

                if (string.IsNullOrEmpty(CompanyCode)) return null;

                LocalReport fReport = new LocalReport();
                fReport.ReportPath = AppDomain.CurrentDomain.BaseDirectory + "\\ReportTemplates\\PasswordAudit.rdlc";
                Company company = Company.Get(CompanyCode);
                // Create a list to hold the report parameters
                var prm = new List<ReportParameter>();

                DateTime ReportStartTime = DateTime.UtcNow.AddMinutes(-Settings.LocalTimeOffsetMinutes);
                string ReportStartTimeString = ReportStartTime.ToLongDateString() + " " + ReportStartTime.ToLongTimeString();
                prm.Add(new ReportParameter("ReportStartTime", ReportStartTimeString, false));
                prm.Add(new ReportParameter("Title", "PASSWORD AUDIT BY PASSWORD", false));
                prm.Add(new ReportParameter("Company", company.CompanyName, false));

                // Add parameters to report
                if (prm.Count > 0)
                {
                    fReport.SetParameters(prm);
                }

                //LocalReport can only be used for RDLC not RDL
                fReport.DataSources.Clear();

                string fDataSetName = "dsPasswordAudit";
                fReport.DataSources.Add(new ReportDataSource(fDataSetName, PasswordAuditReport.PasswordAuditByPassword(CompanyCode, PasswordId)));

                var pdfContent = fReport.Render("PDF");   // "PDF", "Excel", "Image"
                fReport.Dispose();

                return Response.FromByteArray(pdfContent, "application/pdf");
            });
        }

    }


}
