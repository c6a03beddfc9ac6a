// TEMPORARY placeholders (filter driver SDK stand-in, written on branch h-easefilter); deleted when it lands.
namespace EaseFilterApi { public static class EaseFilterApi { public struct MessageSendData {} public enum MessageType {} public struct WIN32_FIND_DATAW {} public enum ProcessAccessFlags{} public enum ThreadAccess{} public enum ThreadInfoClass{} public enum EnumModuleTypes{} } public struct MessageSendData {} public class WinData {} }
namespace DalneVia.EaseFilter { public class WinData { public enum FileInfomationClass {} } }
