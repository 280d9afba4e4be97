/*
 * Collects CSV import results with one entry per identity. AddResult merges each new status and
 * message into that entry, and creates the entry with a fresh GUID ID the first time the identity
 * appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CloudPanel.Models.ViewModels.Company
{
    public class CsvImportViewModel
    {
        public string ID { get; set; }
        public string Identity { get; set; }
        public int Status { get; set; }
        public List<string> Messages { get; set; }

        /// <summary>
        /// results must not be null, and identities match by case-sensitive string equality. Status
        /// changes only when it is still 0 or when the new status is 1: 0 then 3 gives 3, 2 then 3
        /// stays 2, 2 then 1 gives 1, and 1 then 2 stays 1.
        /// </summary>
        public static void AddResult(ref List<CsvImportViewModel> results, string identity, int status, string message)
        {
            var result = results.Where(x => x.Identity == identity).FirstOrDefault();
            if (result == null)
            {
                results.Add(new CsvImportViewModel()
                {
                    ID = Guid.NewGuid().ToString(),
                    Identity = identity,
                    Status = status,
                    Messages = new List<string>() { message }
                });
            }
            else
            {
                if (result.Status == 0 && status > 0)
                {
                    result.Status = status;
                }
                if (status == 1) // Good Status
                {
                    result.Status = 1; // Force to be a Good Status
                }

                // Every message is kept, including messages whose status did not change the
                // entry's status.
                result.Messages.Add(message);
            }
        }
    }
}
