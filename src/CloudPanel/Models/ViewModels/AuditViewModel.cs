/*
 * Carries one audit entry (id, user, time and message) plus three request-kind flags. Action turns
 * those flags into a small coloured HTML label.
 */
using System;

namespace CloudPanel.Models.ViewModels
{
    public class AuditViewModel
    {
        public int ID { get; set; }
        public string Username { get; set; }
        public DateTime TimeStamp { get; set; }
        public string Message { get; set; }

        public bool IsPost { get; set; }
        public bool IsPut { get; set; }
        public bool IsDelete { get; set; }

        /// <summary>
        /// The checks run Post, then Put, then Delete, and each later match overwrites the earlier
        /// one, so Delete beats Put and Put beats Post. With IsPost and IsDelete both true the
        /// result is the red Delete span; with no flag set it is an empty div.
        /// </summary>
        public string Action
        {
            get
            {
                string action = "";
                if (IsPost)
                {
                    action = "<span style=\"color: green;\">Create/Update</span>";
                }
                if(IsPut)
                {
                    action = "<span style=\"color: blue;\">Update</span>";
                }
                if(IsDelete)
                {
                    action = "<span style=\"color: red;\">Delete</span>";
                }

                return $"<div>{action}</div>";
            }
        }

    }
}
