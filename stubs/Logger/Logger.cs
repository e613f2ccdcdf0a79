// Stand-in for the maker's utility logger (Quest.Windows.Utils.Logger), which is not available:
// it writes the library's errors and warnings to the trace listeners.
using System.Diagnostics;

namespace Quest.Windows.Utils.Logger
{
	public class Logger
	{
		public void WriteError(string message)
		{
			Trace.TraceError(message);
		}

		public void WriteWarning(string message)
		{
			Trace.TraceWarning(message);
		}
	}
}
