/*
 * Implements IAgentLog with members that all do nothing, for callers that need a log but should
 * record nothing.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using TaldaLin;
using DalneVia.EaseFilter;

namespace DalneVia.Common
{
	/// <summary>
	/// Members are implemented explicitly, so they are reachable only through an IAgentLog
	/// reference.
	/// </summary>
	public class EmptyAgentLog : IAgentLog
	{
		#region IAgentLog Members

		void IAgentLog.AddLine(string text, string process)
		{
		}

		void IAgentLog.AddIterationOperLine(object obj, bool lastIteration, string text, string process)
		{
		}

		void IAgentLog.PublishError(Exception ex, bool isWarning, string process)
		{
		}

		void IAgentLog.PublishErrorMessage(string message, bool isWarning, string process)
		{
		}

		void IAgentLog.AddEncryptionLine(string fileName, string operation, string processName, string errorMessage)
		{
		}

		#endregion
	}
}
