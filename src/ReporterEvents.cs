using System;
using System.Runtime.InteropServices;

namespace BugReporter
{
    /// <summary>
    /// COM event source interface of Reporter; fixed ID for the same reason as IReporter's. Reporter
    /// raises no events, so it has no members.
    /// </summary>
    [Guid("F3E8677C-C260-4C36-91FB-5309F7E4C5AF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ReporterEvents
    {
    }
}
