using System;
using System.Data.SqlTypes;

namespace DalneVia.Common
{
    /// <summary>
    /// Fixed values shared by the queues and timers.
    /// </summary>
    public class CommonConstants
    {
        /// <summary>
        /// The earliest file time the server stores (its datetime minimum, 1753-01-01); earlier
        /// times are raised to it.
        /// </summary>
        public static readonly DateTime MinFileDate = SqlDateTime.MinValue.Value;
    }

    /// <summary>
    /// How far the engine's start has come; the order is compared, so members must stay in it.
    /// </summary>
    public enum AgentInitializationPlace
    {
        NotInitialized,
        Authorized,
        Initialized
    }

    /// <summary>
    /// A file's encryption state as the shell API returns it (as int).
    /// </summary>
    public enum EEncryptionStatus
    {
        NotEncrypted = 0,
        IsAlreadyEncrypted = 1
    }
}
