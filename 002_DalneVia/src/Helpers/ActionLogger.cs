/*
 * Records nested, timed sections of work for each managed thread and writes them to a log as an
 * XML-like tree. ActionLogger keeps one ActionLoggerItem per thread id. StartSubAction opens a
 * named node under the thread's current node and starts its stopwatch. CommitSubAction adds the
 * elapsed time and a count to that node and moves back to its parent, so the two calls must pair
 * in nesting order. PutComment replaces a thread's tree with a single text entry, and WriteToLog
 * emits one line per thread.
 */
using DalneVia.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace DalneVia.Helpers
{
  [DebuggerDisplay("Name={Name}, Count={Count}, Duration={Duration}")]
  public class ActionLoggerSubAction
  {
    public ActionLoggerSubAction() 
    {
      Name = "";
      StartTime = new DateTime();
      Stopwatch = new System.Diagnostics.Stopwatch();
      Count = 0;
      Duration = new TimeSpan(0);
      Error = false;
      Parent = null;
      Childs = null;
      IsComment = false;
    }

    public string Name;
    public DateTime StartTime { get; set; }
    public Stopwatch Stopwatch { get; set; }
    public int Count { get; set; }
    public TimeSpan Duration { get; set; }
    public bool Error { get; set; }
    public ActionLoggerSubAction Parent { get; set; }
    public Dictionary<string, ActionLoggerSubAction> Childs { get; set; }
    public bool IsComment { get; set; }

    /// <summary>
    /// Time spent in this node outside its direct children. For example, a Duration of 500 ms with
    /// children of 200 ms and 100 ms gives 200 ms. Only direct children are subtracted, because
    /// their durations already include the grandchildren.
    /// </summary>
    public TimeSpan SelfDuration
    {
      get
      {
        TimeSpan selfDuration = Duration;
        if (Childs != null)
        {
          foreach (var child in Childs)
          {
            selfDuration -= child.Value.Duration;
          }
        }

        return selfDuration;
      }
    }
  }

  [DebuggerDisplay("ThreadId={ThreadId}")]
  public class ActionLoggerItem
  {
    public ActionLoggerItem()
    {
      ThreadId = 0;
      SubActions = null;
      CurrentSubAction = null;
    }

    public int ThreadId { get; set; }
    public Dictionary<string, ActionLoggerSubAction> SubActions { get; set; }

    /// <summary>
    /// The node that the next StartSubAction nests under and that CommitSubAction closes; null
    /// means the next action is top level.
    /// </summary>
    public ActionLoggerSubAction CurrentSubAction { get; set; }
  }

  public class ActionLogger
  {
    public const string ColumnSeparator = "|*|";
    /// <summary>
    /// Keyed by managed thread id. The dictionary itself is guarded by lock(this), while each
    /// item's contents are guarded by locking that item.
    /// </summary>
    public Dictionary<int, ActionLoggerItem> Items { get; private set; }

    public ActionLogger()
    {
      Items = new Dictionary<int, ActionLoggerItem>();
    }

    public void Clear()
    {
      lock (this)
      {
        Items.Clear();
      }
    }

    /// <summary>
    /// Finds or creates the current thread's item under the logger lock, so two threads can't add
    /// the same id at the same time. Callers then lock the returned item separately.
    /// </summary>
    private ActionLoggerItem CheckItem()
    {
      int threadId = Thread.CurrentThread.ManagedThreadId;
      ActionLoggerItem item;

      lock (this)
      {
        if (!Items.ContainsKey(threadId))
        {
          item = new ActionLoggerItem();
          item.ThreadId = threadId;

          Items.Add(threadId, item);
        }
        else
          item = Items[threadId];
      }
      return item;
    }

    public void PutComment(string comment)
    {
      ActionLoggerItem item = CheckItem();
      lock (item)
      {
        // Replaces any existing tree for this thread, so the comment becomes the only entry and
        // CreateSubActionXml writes it as plain text instead of XML.
        item.SubActions = new Dictionary<string, ActionLoggerSubAction>();

        ActionLoggerSubAction newSubAction = new ActionLoggerSubAction();
        newSubAction.Name = comment;
        newSubAction.IsComment = true;

        item.SubActions.Add(comment.ToLower(), newSubAction);
      }
    }

    public void StartSubAction(string actionName)
    {
      ActionLoggerItem item = CheckItem();

      lock (item)
      {
        Dictionary<string, ActionLoggerSubAction> subActions;
        if (item.CurrentSubAction == null)
        {
          //top level
          if (item.SubActions == null)
            item.SubActions = new Dictionary<string, ActionLoggerSubAction>();

          subActions = item.SubActions;
        }
        else
        {
          //not top level
          if (item.CurrentSubAction.Childs == null)
            item.CurrentSubAction.Childs = new Dictionary<string, ActionLoggerSubAction>();

          subActions = item.CurrentSubAction.Childs;
        }

        ActionLoggerSubAction subAction;
        // Keys are lower-cased, so "Load" and "load" under the same parent share one node, which
        // keeps the spelling used the first time. Re-entering an existing name reuses that node,
        // so Count and Duration accumulate across repeated runs.
        if (!subActions.ContainsKey(actionName.ToLower()))
        {
          subAction = new ActionLoggerSubAction();
          subAction.Name = actionName;
          subAction.Parent = item.CurrentSubAction;

          subActions.Add(actionName.ToLower(), subAction);
        }
        else
          subAction = subActions[actionName.ToLower()];

        subAction.StartTime = DateTime.Now;
        // Restart zeroes the stopwatch, so each run measures only its own interval; the running
        // total lives in Duration.
        subAction.Stopwatch.Restart();

        item.CurrentSubAction = subAction;
      }
    }

    /// <summary>
    /// Must follow a matching StartSubAction on the same thread; with no open action
    /// CurrentSubAction is null and this throws.
    /// </summary>
    public void CommitSubAction()
    {
      ActionLoggerItem item = CheckItem();
      lock (item)
      {
        item.CurrentSubAction.Count += 1;
        // Elapsed is read before Stop and added to the node's total. For example, two 40 ms runs
        // leave Count 2 and Duration 80 ms.
        item.CurrentSubAction.Duration += item.CurrentSubAction.Stopwatch.Elapsed;
        item.CurrentSubAction.Stopwatch.Stop();

        item.CurrentSubAction = item.CurrentSubAction.Parent;
      }
    }

    /// <summary>
    /// Recursively renders each node as an item element with its children nested inside. Durations
    /// show only minutes, seconds and milliseconds, so 1 min 2.5 s prints as 01:02:500 and any
    /// hours part is not shown.
    /// </summary>
    private string CreateSubActionsXml(Dictionary<string, ActionLoggerSubAction> subActions)
    {
      string s = "";
      foreach(var subAction in subActions)
      {
        s += String.Format("<item name=\"{0}\" count=\"{1}\" duration=\"{2}\" selfduration=\"{3}\" error=\"{4}\">", 
            subAction.Value.Name, 
            subAction.Value.Count, 
            subAction.Value.Duration.ToString("mm\\:ss\\:fff"),
            subAction.Value.SelfDuration.ToString("mm\\:ss\\:fff"),
            subAction.Value.Error ? 1 : 0
            );
        if (subAction.Value.Childs != null)
          s += CreateSubActionsXml(subAction.Value.Childs);
        s += "</item>";
      }

      return s;
    }

    private string CreateSubActionXml(Dictionary<string, ActionLoggerSubAction> subActions)
    {
      if (subActions == null) return "";

      // A lone comment entry from PutComment is written as its raw text; anything else is wrapped
      // in a root element.
      if (subActions.Count == 1)
      {
        var subAction = subActions.Single();
        if (subAction.Value.IsComment)
        {
          return subAction.Value.Name;
        }
      }

      return "<root>" + CreateSubActionsXml(subActions) + "</root>";
    }

    public void WriteToLog(IAgentLog log)
    {
      lock (this)
      {
        foreach (var item in Items)
        {
          // Each line holds the thread id, the column separator, then the tree or the comment
          // text.
          log.AddLine(item.Value.ThreadId.ToString() + ColumnSeparator + CreateSubActionXml(item.Value.SubActions), "main");
        }
      }
    }

  }
}
