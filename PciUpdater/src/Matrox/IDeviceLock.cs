/*
 * Declares a contract for locking a device by an address string, and a delegate that runs command
 * batches.
 */
using System.Collections.Generic;

namespace Matrox
{
    public interface IDeviceLock
    {
        bool IsLocked { get; }
        string LockAddress { get; }
        bool IsAvailbleToMe(string address);
        bool Lock(string address, bool allowLockTakeOver = false);
        void Unlock();
    }

    public delegate int RunCommands(IEnumerable<string> commands, out List<string> response);
}
