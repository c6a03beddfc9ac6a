using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Active Directory queries: the machine's domain status and the backend's directory requests,
    /// through the domain's directory (LDAP serverless binding to the computer's domain).
    /// </summary>
    public static class ActiveDirectoryHelper
    {
        /// <summary>
        /// The naming context of the computer's domain; throws when no domain directory answers.
        /// </summary>
        private static string GetDomainNamingContext()
        {
            using (DirectoryEntry rootDse = new DirectoryEntry("LDAP://RootDSE"))
            {
                string namingContext = rootDse.Properties["defaultNamingContext"].Value as string;
                if (String.IsNullOrEmpty(namingContext))
                    throw new Exception("The directory has no default naming context");
                return namingContext;
            }
        }

        public static string GetDomainStatus()
        {
            try
            {
                return "Domain: " + GetDomainNamingContext();
            }
            catch (Exception ex)
            {
                return "Not joined to a domain (" + ex.Message + ")";
            }
        }

        /// <summary>
        /// The entries of the computer's domain that match the LDAP filter, each as its properties;
        /// a property with one value gives that value, one with several gives the list.
        /// </summary>
        public static List<Dictionary<string, object>> Search(string filter)
        {
            var result = new List<Dictionary<string, object>>();
            using (DirectoryEntry root = new DirectoryEntry("LDAP://" + GetDomainNamingContext()))
            using (DirectorySearcher searcher = new DirectorySearcher(root, filter))
            using (SearchResultCollection found = searcher.FindAll())
            {
                foreach (SearchResult item in found)
                {
                    var entry = new Dictionary<string, object>();
                    foreach (string name in item.Properties.PropertyNames)
                    {
                        ResultPropertyValueCollection values = item.Properties[name];
                        entry[name] = values.Count == 1 ? values[0] : values.Cast<object>().ToList();
                    }
                    result.Add(entry);
                }
            }
            return result;
        }
    }
}
