// TEMPORARY placeholders (helpers group); each is deleted when its real type is written.
namespace DalneVia.Helpers {
 public class ProtectionRuleCacheItem {}
 public class FileStatisticFilterEntry {}
 public class SyncEngineFolder {}
 public class ProtectionRuleChannelInfo {}
 public class RegistryUserProfile {}
 public interface IWaitObserver {}
 public enum WMIEnclosureChassisTypes {}
 public class SyncEngineRegistryBranch {}
 public enum RuleLoadMode {}
 public class ProtectionRuleFiltersCache {}
 public enum ContentFilterLoadMode {}
 public class CPUCounter {}
 public class FileLocker {}
 public class FileDataCache {}
 public class PrivilegeHelper {}
}
namespace DalneVia.Common {
 public class OtherFunc {}
 public class CommonConstants {}
 public enum AgentInitializationPlace {}
 public enum EEncryptionStatus {}
}
namespace DalneVia {
 public interface IAgentEngineQwner {}
 public interface IAgentKernelContext {}
 namespace Engines {} namespace DistributiveServers {} namespace Models {} namespace Helpers.Posting.FileSender {}
}
namespace Entities.Enrollment {} namespace Entities.Protocol.DeviceToServer.Notifications {}
