/*
 * Defines the scan modes; Auto is first, so it is the enum's default value.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace TelleMex.Core;

public enum ScanMode
{
    Auto,
    Quick,
    Full,
    Refresh,
    FullScan,
    Verify,
    Repair
}
