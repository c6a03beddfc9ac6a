/*
 * Settings handed to an agent for its current user: file types, pull interval and request size,
 * storage and blob connection details, PST options, keys, branding, driver altitude, debug level,
 * a FIPS change request and backend settings. GetExtensionsArray turns the semicolon-separated
 * FileTypes string into a set.
 */
using System;
using System.Collections.Generic;

namespace Entities
{
    public class AgentUserInfoEntity
    {
        public AgentUserInfoEntity()
        {            
            CurrentUser = null;
            FileTypes = String.Empty;
            PullInterval = 0;
            StoreFileRequestSize = 0;
            StorageServerUri = String.Empty;
            PstFilesEnabled = false;
            PstFilesTime = TimeSpan.Zero;
            PstFilesLastDate = String.Empty;
            AzureBlobConnectionString = String.Empty;
            EaseLicenseKey = String.Empty;
            EncryptPassword = String.Empty;
            BrandName = String.Empty;
            // A non-zero default; the other numeric settings start at zero.
            DriverAltitude = 186200;
            DebugLevel = 0;
            FipsChangeRequest = FipsRequest.NoChanges;
            BackendSettings = new Entities.BackendSettings();
        }
        
        public SessionUser CurrentUser { get; set; }
        public String FileTypes { get; set; }
        public int PullInterval { get; set; }
        public int StoreFileRequestSize { get; set; }
        public String StorageServerUri { get; set; }
        public bool PstFilesEnabled { get; set; }
        public TimeSpan PstFilesTime { get; set; }
        public String PstFilesLastDate { get; set; }
        public String AzureBlobConnectionString { get; set; }
        public String EaseLicenseKey { get; set; }
        /// <summary>
        /// IgnoreProcesses is not set by the constructor, so it stays null until assigned.
        /// </summary>
        public HashSet<String> IgnoreProcesses { get; set; }
        public String EncryptPassword { get; set; }
        public String BrandName { get; set; }
        public int DriverAltitude { get; set; }
        public int DebugLevel { get; set; }
        public Entities.FipsRequest FipsChangeRequest { get; set; }

        /// <summary>
        /// Example: "*.DOC;*.pdf;" becomes "*.doc;*.pdf" after lowercasing and trimming, then
        /// "doc;pdf", then the set {"doc", "pdf"}. Entries carry no leading dot, unlike
        /// AgentContentFilter's set.
        /// </summary>
        public HashSet<String> GetExtensionsArray()
        {
            if (!String.IsNullOrEmpty(FileTypes))
            {
                // TrimEnd drops trailing semicolons so Split gives no empty last item; an inner
                // ";;" still adds an empty string.
                return new HashSet<string>(FileTypes.ToLower().TrimEnd(';').Replace("*.", String.Empty).Split(';'));
            }
            else
            {
                return new HashSet<string>();
            }
        }

        public BackendSettings BackendSettings { get; set; }
    }
}
