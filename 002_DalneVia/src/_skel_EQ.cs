// TEMPORARY placeholders (EaseFilter engine types, queue data types); each is deleted when its real type is written.
namespace DalneVia.EaseFilter {
 public class EaseFilterEventInfo {}
 public enum EaseFilterEventKind {}
 public class EaseFilterSettings {}
 public class EaseFilterFolderSetting {}
 public enum EaseFilterFolderType {}
 public class EaseFilterWatcherLogItem {}
 public enum EaseFilterEventType {}
 public enum EaseFilterAccessFlag {}
 public interface IEaseFilterAdditionalInfo {}
}
namespace DalneVia.Queues {
 public class BaseQueue { public virtual void Prepare(){} }
 public class DeviceFileReadingBatch {}
 public enum EApplyFileReason {}
 public class DeviceFile {}
 public class BaseDeviceFile {}
 public class PersistentQueueFile {}
}
namespace DalneVia.Helpers {
 public class StandartWatcherEvent {}
 public class FolderRuleHelper {}
}
