using System;
using System.Data.SQLite;
using System.IO;
using DalneVia.Common;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Creates the database file and its schema. The schema version is kept in PRAGMA
    /// user_version, so a database already at DatabaseVersion is left as it is.
    /// </summary>
    public static class DatabaseUpdater
    {
        public const int DatabaseVersion = 1;

        private const string Schema = @"
create table DeviceFiles (
    Id integer primary key autoincrement,
    FileName text not null,
    Size bigint not null,
    LastModified datetime not null,
    FileNameHash int not null,
    IsText int not null default 0,
    AmazonId text,
    Deleted int not null default 0,
    Extension text,
    IsEncrypted int,
    ParseResult int not null default 0,
    BrokenDescription text,
    ExtractedTextSize int
);
create index IX_DeviceFiles_FileNameHash on DeviceFiles(FileNameHash);

create table UploadQueue (
    FileId int not null primary key references DeviceFiles(Id) on delete cascade,
    PutTime datetime not null,
    ErrorKey int not null default 0,
    ErrorMessage text,
    SendTime datetime,
    AskingCount int not null default 0,
    AmazonId text
);

create table ContentSearchQueue (
    FileId int not null references DeviceFiles(Id) on delete cascade,
    FilterId int,
    primary key (FileId, FilterId)
);

create table ContentUploadQueue (
    FileId int not null primary key references DeviceFiles(Id) on delete cascade,
    PutTime datetime,
    SendTime datetime,
    AskingCount int not null default 0
);

create table ContentEntries (
    FileId int not null references DeviceFiles(Id) on delete cascade,
    FilterId int not null,
    EntryCount int not null default 0,
    UniqueEntryCount int not null default 0,
    primary key (FileId, FilterId)
);

create table ContentSetProcessedQueue (
    FilterId int,
    PutTime datetime
);

create table OnFlyEntries (
    FileName text not null,
    FilterId int not null
);

create table ContentCrashes (
    FileId int not null references DeviceFiles(Id) on delete cascade,
    SessionId bigint not null
);

create table EncryptionQueue (
    FileId int not null primary key references DeviceFiles(Id) on delete cascade,
    PutTime datetime
);

create table FailedCommitUploadQueue (
    Id integer primary key autoincrement,
    Operation int not null,
    FileName text,
    AmazonId text,
    SentTime datetime,
    PutTime datetime
);

create table CurrentState (
    LastScannedFile text,
    FirstScanFinished bit not null default 0,
    CloudFoldersNeedToSend bit not null default 0
);
insert into CurrentState(LastScannedFile) values (null);

create table Labels (
    ContentFileLabel text not null default '',
    ContentFileTenantId int,
    ContentFileDeviceName text
);
insert into Labels(ContentFileLabel) values ('');

create table UserSettings (
    Id integer primary key autoincrement,
    AgentKey text,
    DeviceName text,
    MacAddress text,
    UserId int,
    TenantId int,
    TenantName text,
    SubscriptionType int,
    EncryptPassword blob,
    DeviceId int,
    DeviceIdentifier text,
    AgentIconOn bit,
    DiscoveryEnabled bit,
    BackupEnabled bit,
    StatisticEnabled bit,
    EncryptionDisabled bit,
    IsBankUser bit,
    RemovableWatchLocked bit,
    DriverAltitude int,
    IconShellExtensionEnabled bit,
    MenuShellExtensionEnabled bit,
    BrowserExtensionEnabled bit,
    StoreFileRequestSize int,
    ContentSearchBatchSize int,
    DeviceSettings text,
    UpdateLastAccessed bit,
    HandDecryptMaxCount int,
    DeviceInfoCheckSumm int
);

create table Extensions (
    Id integer primary key,
    Extension text not null,
    ParseType int,
    CollectExtractedTextSize bit not null default 0
);

create table CloudSources (
    SourceType int not null,
    FolderPath text not null
);

create table ContentFilters (
    Id integer primary key,
    Name text,
    Caption text,
    FilterType int not null,
    SourceType int not null,
    Match int not null,
    DeviceId int,
    FolderName text,
    ChannelName text,
    SensitiveType int not null,
    Active bit not null,
    CompoundRootLogicalOperator int,
    CountUniqueEntries bit not null default 0,
    IsTemplate bit not null default 0,
    CostUSD decimal not null default 0,
    ParseResultSelection int not null default 0,
    Deleted bit not null default 0,
    Uncountable bit not null default 0
);

create table ContentFilterRules (
    FilterId int not null references ContentFilters(Id) on delete cascade,
    FilterType int not null,
    MinRepeat int not null,
    Text text,
    NearbyWords text,
    EntryCounter bit not null,
    CaseSensitive bit not null,
    CheckMethod int,
    CheckMethodScript text,
    ContentFilterRuleScopeTypes text
);

create table ContentFilterExtensions (
    FilterId int not null references ContentFilters(Id) on delete cascade,
    Extension text not null
);

create table ContentFilterCompoundGroups (
    Id integer primary key autoincrement,
    FilterId int not null references ContentFilters(Id) on delete cascade,
    LogicalOperator int not null,
    EntryCounter bit not null
);

create table ContentFilterCompoundGroupFilters (
    GroupId int not null references ContentFilterCompoundGroups(Id) on delete cascade,
    FilterId int not null
);

create table ContentFilterParseResults (
    FilterId int not null references ContentFilters(Id) on delete cascade,
    ParseResult int not null
);

create table ChangedContentFilters (
    FilterId int
);

create table StatisticChannels (
    IsSubservice bit not null,
    ServerId int,
    HumanName text,
    ProcessType int,
    ProcessName text,
    SubServicePattern text,
    IsSharedService bit not null default 0,
    DecryptPattern int not null default 0,
    DataUploadPermission int not null default 0,
    IgnoreEvents bit not null default 0,
    Deleted bit not null default 0
);

create table Rules (
    Id integer primary key autoincrement,
    FilterId int not null,
    Name text,
    EncryptionIsEnabled bit not null,
    EncryptionDelayDays int not null,
    OverrideOtherEncryptionRules bit not null,
    Deleted bit not null default 0
);

create table RuleTriggers (
    Id integer primary key autoincrement,
    RuleId int not null references Rules(Id) on delete cascade,
    ServerId int not null,
    TriggerType int not null,
    UploadFileProcessesSelection int,
    Prevent bit not null,
    Active bit not null
);

create table RuleTriggerUploadFileProcesses (
    TriggerId int not null references RuleTriggers(Id) on delete cascade,
    ProcessName text not null
);

create table RuleDecryptProcesses (
    RuleId int not null references Rules(Id) on delete cascade,
    ProcessName text not null
);

create table Folders (
    Id int not null primary key,
    RootId int,
    Name text
);

create table FolderRules (
    Id integer primary key autoincrement,
    Name text,
    RuleType int not null,
    Text text
);

create table EncryptionParams (
    Name text not null primary key,
    Value text
);
";

        public static string DeviceName { get; set; }

        private static int GetVersion(SQLiteConnection connection)
        {
            using (SQLiteCommand command = new SQLiteCommand("PRAGMA user_version", connection))
                return Convert.ToInt32(command.ExecuteScalar());
        }

        public static void CheckDatabaseVersion()
        {
            string fileName = SQLLiteHelper.GetDatabaseFileName();
            if (!File.Exists(fileName))
                SQLiteConnection.CreateFile(fileName);

            int version;
            using (SQLiteConnection connection = SQLLiteHelper.CreateConnection())
                version = GetVersion(connection);

            if (version > DatabaseVersion)
                throw new Exception($"Database version {version} is newer than {DatabaseVersion}");
        }

        public static void UpdateDatabase()
        {
            using (SQLiteConnection connection = SQLLiteHelper.CreateConnection())
            {
                if (GetVersion(connection) == DatabaseVersion)
                    return;

                AgentGlobal.Log.AddIterationOperLine(DeviceName, false, "Create database ...", "main");

                using (SQLiteCommand command = new SQLiteCommand("PRAGMA journal_mode=WAL", connection))
                    command.ExecuteNonQuery();

                using (SQLiteTransaction transaction = connection.BeginTransaction())
                using (SQLiteCommand command = new SQLiteCommand(Schema + $"PRAGMA user_version={DatabaseVersion};", connection, transaction))
                {
                    command.ExecuteNonQuery();
                    transaction.Commit();
                }

                AgentGlobal.Log.AddIterationOperLine(DeviceName, true, "Create database Ok", "main");
            }
        }
    }
}
