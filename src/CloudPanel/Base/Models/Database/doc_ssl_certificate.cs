using System;

namespace CloudPanel.Base.Models.Database
{
    public class doc_ssl_certificate
    {
        public int ID { get; set; }
        public string Product { get; set; }
        public DateTime Expiry { get; set; }
        public string CertificateType { get; set; }
        public string CertificateBinary { get; set; }
        public string CertificateFullBinary { get; set; }
        public string KeyBinary { get; set; }
        public string CertificatePassword { get; set; }
        public string KeyFileName { get; set; }
        public int? CategoryId { get; set; }
        public string Reference { get; set; }
    }
}
