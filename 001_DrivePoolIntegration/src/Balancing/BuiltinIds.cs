/*
 * Fixed GUIDs for the built-in balancers. They can be compared against BalancerBase.Id, or listed
 * in DefaultSettings.InsertAboveBalancers to position a balancer relative to them.
 */
using System;

namespace DrivePool.Integration.Balancing
{
    public static class BuiltinIds
    {
        public static readonly Guid LimitBalancerId = new Guid("{58D9A4E7-5852-4276-ABD3-A5BC74409C4E}");
        public static readonly Guid DuplicationBalancerId = new Guid("{78D108D8-6016-48B9-8BE6-8C3E8C0408B4}");
        public static readonly Guid DriveFillBalancerId = new Guid("{69719706-A910-47EE-8591-757CDE908D6E}");
        public static readonly Guid ScannerBalancerId = new Guid("{2A2150D6-5998-4E68-974D-0F10FE288AEF}");
        public static readonly Guid DiskScannerBalancerId = new Guid("{84D7B143-5EB1-4D80-AF37-6A5FF14240A4}");
    }
}
