using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace UpdateKernel
{
    /// <summary>
    /// Agent type
    /// </summary>
    [DataContract]
    public enum EAgentType
    {
        /// <summary>
        /// Windows
        /// </summary>
        [EnumMember]
        Windows = 0,

        /// <summary>
        /// Mac
        /// </summary>
        [EnumMember]
        Mac = 1,

        /// <summary>
        /// Docker
        /// </summary>
        [EnumMember]
        Docker = 2
    }

    /// <summary>
    /// Subscription status
    /// </summary>
    [DataContract]
    public enum ESubscriptionStatus
    {
        /// <summary>
        /// Trial
        /// </summary>
        [EnumMember]
        Trial = 0,

        /// <summary>
        /// Active
        /// </summary>
        [EnumMember]
        Active = 1,

        /// <summary>
        /// Inactive
        /// </summary>
        [EnumMember]
        Inactive = 2,

        /// <summary>
        /// PendingCancel
        /// </summary>
        [EnumMember]
        PendingCancel = 3,
    }

}
