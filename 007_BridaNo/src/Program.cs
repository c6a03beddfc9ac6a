/*
 * Command-line tool that either writes login settings or resets the local database file from a
 * stored copy. Main parses the arguments into a RestoreParams, validates them, and prints usage on
 * any failure; otherwise Restore runs. Restore first refuses to proceed while a process with the
 * service name is running, then dispatches on the restore type. Any exception from the chosen
 * action is printed, and the success message appears only when the action returned true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Entities;
using DalneVia.Helpers;
using System.IO;

namespace BridaNo
{
    public class Program
    {
        /// <summary>
        /// Compared case-insensitively against running process names, so any letter casing of a
        /// process matches.
        /// </summary>
        private const string WelravexServiceProcessName = "JalriNo";
        private const string DatabaseName = "Database.db3";
        private const string DatabaseCopyName = "Database.copy";

        private static void PrintHelp()
        {
            Console.WriteLine("");
            Console.WriteLine("Usage:");
            Console.WriteLine("");
            Console.WriteLine("BridaNo SetLogin InstallKey=<install key>");
            Console.WriteLine("  -- to setup login using install key");
            Console.WriteLine("or");
            Console.WriteLine("BridaNo SetLogin PartnerKey=<partner key> CustomerName=<customer name> SubscriptionType=<subscription type>");
            Console.WriteLine("  -- to setup login using partner key and customer name (SubscriptionType is not mandratory)");
            Console.WriteLine("");
            Console.WriteLine("BridaNo RestoreDatabase");
            Console.WriteLine("  -- to restore local database from empty copy");
        }

        /// <summary>
        /// Returns null for no arguments or for the first unrecognised token, so Main prints help.
        /// Keys and bare commands are matched case-insensitively. A repeated key overwrites the
        /// earlier value, so the last one wins.
        /// </summary>
        private static RestoreParams ParseArgs(string[] args)
        {
            if (args.Length == 0)
                return null;

            var par = new RestoreParams();
            foreach (var arg in args)
            {
                // A value containing '=' yields three or more parts and falls into the invalid
                // branch below.
                var splittedArg = arg.Split('=');
                if (splittedArg.Length == 1)
                {
                    switch (splittedArg[0].Trim().ToLower())
                    {
                        case "setlogin":
                            par.RestoreType = RestoreType.SetLogin;
                            break;
                        case "restoredatabase":
                            par.RestoreType = RestoreType.RestoreDatabase;
                            break;
                        default:
                            Console.WriteLine($"Invalid parameter {splittedArg[0]}");
                            return null;
                    }
                }
                else if (splittedArg.Length == 2)
                {
                    var value = splittedArg[1].Trim(new[] { ' ', '\"', '\'' }); // remove double and single quotes

                    switch (splittedArg[0].Trim().ToLower())
                    {
                        case "installkey":
                            par.InstallKey = value;
                            break;
                        case "partnerkey":
                            par.PartnerKey = value;
                            break;
                        case "customername":
                            par.CustomerName = value;
                            break;
                        case "subscriptiontype":
                            // "monitoring" maps to PreScan, which is also the default when the key
                            // is omitted.
                            if (value.ToLower() == "onetimescan")
                                par.SubscriptionType = ESubscriptionType.OneTimeScan;
                            else if (value.ToLower() == "monitoring")
                                par.SubscriptionType = ESubscriptionType.PreScan;
                            else
                            {
                                Console.WriteLine($"Invalid parameter value {value}");
                                return null;
                            }
                            break;
                        default:
                            Console.WriteLine($"Invalid parameter {splittedArg[0]}");
                            return null;
                    }
                }
                else
                {
                    Console.WriteLine($"Invalid parameter {arg}");
                    return null;
                }
            }

            return par;
        }

        private static bool CheckWelravexService()
        {
            List<Process> aFServices = Process.GetProcesses().Where(p => p.ProcessName.ToLower() == WelravexServiceProcessName.ToLower()).ToList();
            if (aFServices.Count > 0)
            {
                Console.WriteLine("Please stop Welravex Services and run Restorer again");
                return false;
            }

            return true;
        }

        private static bool SetLogin(RestoreParams restoreParams)
        {
            // Every field is written, including ones left at their empty default, so a SetLogin
            // with only an install key also writes empty partner and customer values.
            RegistryHelper.SetRegistryValue("Welravex Agent", "InstallKey", restoreParams.InstallKey, true);
            RegistryHelper.SetRegistryValue("Welravex Agent", "PartnerKey", restoreParams.PartnerKey, true);
            RegistryHelper.SetRegistryValue("Welravex Agent", "CustomerName", restoreParams.CustomerName, true);
            RegistryHelper.SetRegistryValue("Welravex Agent", "SubscriptionType", restoreParams.SubscriptionType, true);

            Console.WriteLine("Login has setup");

            return true;
        }

        /// <summary>
        /// The pattern matches the database file plus any files whose names extend it, such as side
        /// files sharing that prefix. The copy file does not start with that prefix, so it
        /// survives.
        /// </summary>
        private static void DeleteDatabaseFiles(string folderName)
        {
            var files = Directory.GetFiles(folderName, $"{DatabaseName}*");
            foreach (var file in files)
            {
                File.Delete(file);
            }
        }

        private static bool RestoreDatabase()
        {
            var federationFolderLocation = @"C:\Program Files (x86)\Welravex Agent\";
            // On systems using '/' as the separator, the drive prefix is dropped and backslashes
            // are converted, so the path becomes "/Program Files (x86)/Welravex Agent/".
            if (Path.DirectorySeparatorChar == '/')
                federationFolderLocation = federationFolderLocation.Substring(2).Replace('\\', '/');
            var databasePath = Path.Combine(federationFolderLocation, DatabaseName);
            var databaseCopyPath = Path.Combine(federationFolderLocation, DatabaseCopyName);

            if (!File.Exists(databaseCopyPath)) {
                Console.WriteLine("Database copy doen't exist");
                return false;
            }

            // Deletion must come first: File.Copy without overwrite throws if the destination
            // already exists. The copy's existence is checked above so the database is not deleted
            // with nothing to restore.
            DeleteDatabaseFiles(federationFolderLocation);
            File.Copy(databaseCopyPath, databasePath);

            Console.WriteLine("Database has restored");

            return true;
        }

        private static void Restore(RestoreParams restoreParams)
        {
            if (!CheckWelravexService())
                return;

            bool executedSuccessfully = false;
            try
            {
                // Unknown never reaches here because IsValid rejects it; if it did, no case
                // matches and nothing is printed.
                switch (restoreParams.RestoreType)
                {
                    case RestoreType.SetLogin:
                        executedSuccessfully = SetLogin(restoreParams);
                        break;
                    case RestoreType.RestoreDatabase:
                        executedSuccessfully = RestoreDatabase();
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR: {ex.ToString()}");
                executedSuccessfully = false;
            }

            if (executedSuccessfully)
                Console.WriteLine("Successfully finished. Please run Welravex services");
        }

        static void Main(string[] args)
        {
            var restoreParams = ParseArgs(args);

            // IsValid catches commands without required keys, for example SetLogin with only
            // PartnerKey.
            if (restoreParams == null || !restoreParams.IsValid())
            {
                PrintHelp();
                return;
            }

            Restore(restoreParams);
        }
    }
}
