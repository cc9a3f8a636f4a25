// Stand-in for the maker's core library (not served by any registry): finds the gateway's
// certificates in one folder, CERTIFICATE_DIRECTORY or "certificates" beside the program:
// the organization's as a .pfx (empty password) whose CN is the organization name, and the
// endpoint's as endpoint.cer. The organization id is the certificate subject's OU.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace MobiSolutions.Core
{
    public static class CertificateUtility
    {
        public static string CertificateDirectory =>
            Environment.GetEnvironmentVariable("CERTIFICATE_DIRECTORY") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certificates");

        public static X509Certificate2 GetOrganizationCertificate(string organizationName, bool validate)
        {
            if (!Directory.Exists(CertificateDirectory)) return null;
            return Directory.GetFiles(CertificateDirectory, "*.pfx")
                .Select(file => new X509Certificate2(file, "", X509KeyStorageFlags.Exportable))
                .Where(certificate => string.Equals(CN(certificate), organizationName, StringComparison.OrdinalIgnoreCase))
                .Where(certificate => !validate || (certificate.NotAfter > DateTime.Now && certificate.Verify()))
                .OrderByDescending(certificate => certificate.NotAfter)
                .FirstOrDefault();
        }

        public static X509Certificate2 GetEndPointCertificate()
        {
            var file = Path.Combine(CertificateDirectory, "endpoint.cer");
            return File.Exists(file) ? new X509Certificate2(file) : null;
        }

        public static Guid GetOrganizationId(X509Certificate2 certificate)
        {
            var organizationUnit = new X500DistinguishedName(certificate.SubjectName)
                .Decode(X500DistinguishedNameFlags.UseNewLines).Split('\n')
                .Select(part => part.Trim())
                .FirstOrDefault(part => part.StartsWith("OU="));
            return Guid.Parse(organizationUnit?.Substring(3) ?? throw new ArgumentException("The certificate carries no organization id (OU): " + certificate.Subject));
        }

        public static string CN(X509Certificate2 certificate)
        {
            return certificate?.GetNameInfo(X509NameType.SimpleName, false);
        }
    }
}
