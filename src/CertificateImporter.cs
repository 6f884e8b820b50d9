/*
 * Adds an X.509 certificate to a current-user store unless one with the same thumbprint is found
 * there. Both methods take the same steps, one with a caller-chosen store and one always with the
 * root store, returning true when added or already present and false after printing an exception's
 * message.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace BelveRa
{
	public static class CertificateImporter
	{
		public static bool ImportCertificateToStore(X509Certificate2 certificate, StoreName storeName)
		{
			try
			{
				X509Store store = new X509Store(storeName, StoreLocation.CurrentUser);
				store.Open(OpenFlags.ReadWrite);
				// The final true restricts the search to certificates that pass validation, so a
				// stored copy that fails validation is not found and Add still runs.
				if(store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, true).Any())
				{
					store.Close();
					return true;
				}
				store.Add(certificate);
				store.Close();
				return true;
			}
			catch(Exception e)
			{
				Console.WriteLine(e.Message);
				return false;
			}
		}

		public static bool ImportIssuerToStore(X509Certificate2 certificate)
		{
			try
			{
				X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
				store.Open(OpenFlags.ReadWrite);
				if(store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, true).Any())
				{
					store.Close();
					return true;
				}
				store.Add(certificate);
				store.Close();
				return true;
			}
			catch(Exception e)
			{
				Console.WriteLine(e.Message);
				return false;
			}
		}
	}
}
