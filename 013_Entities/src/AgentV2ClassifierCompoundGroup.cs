/*
 * Groups classifier ids under one logical operator, And by default, with an EntryCounter flag that
 * starts false; the id list starts empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Entities
{
    [Serializable]
    [DebuggerDisplay("LogicalOperator={LogicalOperator}")]
    public class AgentV2ClassifierCompoundGroup
    {
        public AgentV2ClassifierCompoundGroup()
        {
            LogicalOperator = ECompoundLogicalOperator.And;
            EntryCounter = false;
            ClassifierIds = new List<Int32>();
        }

        public ECompoundLogicalOperator LogicalOperator { get; set; }
        public Boolean EntryCounter { get; set; }
        public List<Int32> ClassifierIds { get; set; }
    }
}
