using System;
using System.Timers;
using System.Security.Principal;
using Microsoft.Win32;

using DalneVia.Common;

namespace DalneVia.Timers
{
	/// <summary>
	/// sender identifies the originating timer service, so one handler can serve several services.
	/// </summary>
	public delegate void ServiceErrorHandle(TimerServiceBase sender, Exception ex, string process);
	public delegate bool ServiceWaitHandle(TimerServiceBase sender, int alltime);
}
