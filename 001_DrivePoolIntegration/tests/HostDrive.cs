/*
 * Builds drives for the tests. Drive makes a one-part drive of 1000 total bytes, Part makes a part
 * with a fresh Guid, and Pool gives each drive the same array as its BalanceStates, so every drive
 * sees the whole pool, itself included. Every drive has disk id 0.
 */
using System;
using DrivePool.Integration.Info;
using DrivePool.Integration.Info.Balancing;

namespace DrivePool.Integration.Tests
{
    /// <summary>
    /// The balancing host's own drive type: only a subclass may join drives into one pool.
    /// </summary>
    internal class HostDrive : BalanceStateInfo
    {
        public HostDrive(params PoolPartInfo[] poolParts) : base(poolParts, 0) { }

        public static HostDrive Drive(ulong unprotectedBytes, ulong protectedBytes, ulong freeBytes)
        {
            return new HostDrive(Part(unprotectedBytes, protectedBytes, freeBytes, 1000));
        }

        public static PoolPartInfo Part(ulong unprotectedBytes, ulong protectedBytes, ulong freeBytes, ulong totalBytes)
        {
            return new PoolPartInfo(Guid.NewGuid(), "part", unprotectedBytes, protectedBytes, freeBytes, totalBytes, DateTime.Now);
        }

        public static HostDrive[] Pool(params HostDrive[] drives)
        {
            foreach (HostDrive drive in drives)
            {
                drive.BalanceStates = drives;
            }
            return drives;
        }
    }
}
