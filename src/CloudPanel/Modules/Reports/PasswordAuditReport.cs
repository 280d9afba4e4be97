using CloudPanel.Base.Models.Database;
using CloudPanel.Database.EntityFramework;
using CloudPanel.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace CloudPanel.Modules.Reports
{
    public static class PasswordAuditReport
    {
        public static List<doc_passwordaudit> PasswordAuditByUser(string companyCode, string userName)
        {
            return Audits(companyCode, x => x.User == userName);
        }

        public static List<doc_passwordaudit> PasswordAuditByPassword(string companyCode, int passwordId)
        {
            return Audits(companyCode, x => x.PasswordId == passwordId);
        }

        private static List<doc_passwordaudit> Audits(string companyCode, Expression<Func<doc_passwordaudit, bool>> filter)
        {
            using (var db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR")))
            {
                var passwordIds = from p in db.Doc_Password join c in db.Companies on p.CompanyId equals c.CompanyId where c.CompanyCode == companyCode select p.PasswordId;
                return db.Doc_PasswordAudit.Where(filter).Where(x => passwordIds.Contains(x.PasswordId)).OrderBy(x => x.TimeStamp).ToList();
            }
        }
    }
}
