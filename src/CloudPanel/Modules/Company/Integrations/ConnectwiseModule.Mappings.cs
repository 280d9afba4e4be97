using CloudPanel.Base;
using CloudPanel.Base.Models.Database;
using CloudPanel.Database.EntityFramework;
using CloudPanel.Settings;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace CloudPanel.Modules.Company.Integrations
{
    public partial class ConnectwiseModule
    {
        private Negotiator CW_GET_MAPPINGS(dynamic _)
        {
            CloudPanelContext ctx = null;

            try
            {
                ctx = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));

                string companyCode = _.CompanyCode;

                var company = ctx.Companies.Include(x => x.CWCompany.Agreements.Select(a => a.ProductToSecurityGroup)).Single(x => x.CompanyCode == companyCode);

                return Negotiate.WithModel(company.CWCompany);
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error retrieving connectwise mappings: {0}", ex.ToString());
                return Negotiate.WithModel(new FailedModelResponse<string>(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError).WithView("Error/500.cshtml");
            }
            finally
            {
                ctx?.Dispose();
            }
        }

        private Negotiator CW_SET_MAPPINGS(dynamic _)
        {
            CloudPanelContext ctx = null;

            try
            {
                var mapping = this.Bind<tp_CWCompanies>();

                ctx = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));

                string companyCode = _.CompanyCode;

                var company = ctx.Companies.Include(x => x.CWCompany).Include(x => x.CWCompany.Agreements).Single(x => x.CompanyCode == companyCode);

                if (company.CWCompany == null)
                {
                    company.CWCompany = new tp_CWCompanies() { Agreements = new List<tp_CWAgreements>() };
                }

                company.CWCompany.CWCompanyId = mapping.CWCompanyId;
                company.CWCompany.CWCompanyName = mapping.CWCompanyName;

                foreach (var agreement in mapping.Agreements ?? new List<tp_CWAgreements>())
                {
                    if (!company.CWCompany.Agreements.Any(x => x.CWAgreementId == agreement.CWAgreementId))
                    {
                        company.CWCompany.Agreements.Add(new tp_CWAgreements() { CWAgreementId = agreement.CWAgreementId, CWAgreementName = agreement.CWAgreementName });
                    }
                }

                ctx.SaveChanges();

                AuditManager.LogAudit(Context, mapping.CWCompanyName, $"Connectwise mappings for {companyCode} have been set.");

                return Negotiate.WithModel(new ApiResponse<string>("Successfully set connectwise mappings.")).WithStatusCode(HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error configuring connectwise mappings: {0}", ex.ToString());
                return Negotiate.WithModel(new FailedModelResponse<string>(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError).WithView("Error/500.cshtml");
            }
            finally
            {
                ctx?.Dispose();
            }
        }

        private Negotiator CW_SET_MAPPINGS_SECURITYGROUP(dynamic _)
        {
            CloudPanelContext ctx = null;

            try
            {
                var mapping = this.Bind<tp_CWProductToSecurityGroup>();

                ctx = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));

                tp_CWAgreements agreement = Agreement(ctx, (string)_.CompanyCode, mapping.AgreementID);

                if (agreement == null)
                {
                    return Negotiate.WithModel(new FailedModelResponse<string>("The agreement was not found.")).WithStatusCode(HttpStatusCode.NotFound);
                }

                if (agreement.ProductToSecurityGroup == null)
                {
                    agreement.ProductToSecurityGroup = new tp_CWProductToSecurityGroup();
                }

                agreement.ProductToSecurityGroup.CWProductId = mapping.CWProductId;
                agreement.ProductToSecurityGroup.CWDescription = mapping.CWDescription;
                agreement.ProductToSecurityGroup.SecurityGroup = mapping.SecurityGroup;
                ctx.SaveChanges();

                AuditManager.LogAudit(Context, agreement.CWAgreementName, $"Connectwise product {mapping.CWDescription} has been mapped to security group {mapping.SecurityGroup}.");

                return Negotiate.WithModel(new ApiResponse<string>("Successfully mapped the security group.")).WithStatusCode(HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error mapping the connectwise security group: {0}", ex.ToString());
                return Negotiate.WithModel(new FailedModelResponse<string>(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError).WithView("Error/500.cshtml");
            }
            finally
            {
                ctx?.Dispose();
            }
        }

        private Negotiator CW_UPDATE_AGREEMENT(dynamic _)
        {
            CloudPanelContext ctx = null;

            try
            {
                var update = this.Bind<tp_CWAgreements>();

                ctx = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));

                tp_CWAgreements agreement = Agreement(ctx, (string)_.CompanyCode, update.ID);

                if (agreement == null)
                {
                    return Negotiate.WithModel(new FailedModelResponse<string>("The agreement was not found.")).WithStatusCode(HttpStatusCode.NotFound);
                }

                agreement.CWAgreementId = update.CWAgreementId;
                agreement.CWAgreementName = update.CWAgreementName;
                ctx.SaveChanges();

                AuditManager.LogAudit(Context, agreement.CWAgreementName, $"Connectwise agreement {agreement.CWAgreementName} has been updated.");

                return Negotiate.WithModel(new ApiResponse<string>("Successfully updated the connectwise agreement.")).WithStatusCode(HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error updating the connectwise agreement: {0}", ex.ToString());
                return Negotiate.WithModel(new FailedModelResponse<string>(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError).WithView("Error/500.cshtml");
            }
            finally
            {
                ctx?.Dispose();
            }
        }

        private static tp_CWAgreements Agreement(CloudPanelContext ctx, string companyCode, int agreementId)
        {
            return ctx.Companies.Where(x => x.CompanyCode == companyCode && x.CWCompany != null)
                .SelectMany(x => x.CWCompany.Agreements).Include(x => x.ProductToSecurityGroup).SingleOrDefault(x => x.ID == agreementId);
        }
    }
}
