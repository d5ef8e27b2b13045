using System;
using System.Diagnostics;
using ZENMETRA.Common.Types.Patterns;

namespace ZENMETRA.Common.Utils.Diagnostics.Tracing
{
    /// <summary>
    /// Writes through System.Diagnostics.Trace, so the listeners of the host program get every
    /// entry; flush empties their buffers at once.
    /// </summary>
    public class NTrace : NSingleton<NTrace>
    {
        public void Error(string message, Exception exception, bool flush)
        {
            Trace.TraceError("{0} {1}", message, exception);
            if (flush) Trace.Flush();
        }

        public void Error(Exception exception, bool flush)
        {
            Error(exception.Message, exception, flush);
        }

        public void Verbose(string message, Exception exception, bool flush)
        {
            Trace.TraceInformation("{0} {1}", message, exception);
            if (flush) Trace.Flush();
        }

        public void Verbose(string message, bool flush)
        {
            Verbose(message, null, flush);
        }
    }
}
