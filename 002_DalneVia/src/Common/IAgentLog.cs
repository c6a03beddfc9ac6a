/*
 * Declares logging calls for plain lines, lines tied to an object, exceptions, warning or error
 * messages and encryption events, with the process defaulting to "main".
 */
using System;

namespace DalneVia.Common
{
	public interface IAgentLog
	{
		void AddLine(string text, string process = "main");
		void AddIterationOperLine(object obj, bool lastIteration, string text, string process = "main");
		void PublishError(Exception ex, bool isWarning, string process = "main");
		void PublishErrorMessage(string message, bool isWarning, string process = "main");
		void AddEncryptionLine(string fileName, string operation, string processName, string errorMessage);
	}
}
