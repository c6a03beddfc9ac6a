// TEMPORARY placeholders (classes owned by the job issues); each is replaced by its real declaration.
namespace DalneVia.EaseFilter { public class EaseFilterWatcher {} }
namespace DalneVia.Queues { public class ContentSearchQueue {} public class OnFlyFilterQueue {} public class FailedCommitUploadQueue {} }
namespace DalneVia.Helpers {
 public class UrlHistory {} public class ScanTask {} public class StandartWatcher {}
 public class RulesProcessor {} public class RegisterDeviceSender {} public class FileStatisticLogger {} public class EncryptionChangeBuilderNew {}
 public class ContentCrashesHelper {} public class DecryptFileStream {} public class ShellPropertyHelper {} public class FIPSHelper {} public class ActiveDirectoryHelper {}
}
namespace DalneVia.Timers { public class V2ActivityTimerService {} public class StatisticTimerService {} }
