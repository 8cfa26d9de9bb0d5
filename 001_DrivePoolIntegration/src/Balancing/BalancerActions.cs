/*
 * Holds a single callback, BalanceNow, that is handed to a balancer.
 */
using System;

namespace DrivePool.Integration.Balancing
{
    public class BalancerActions
    {
        public Action BalanceNow { get; set; }
    }
}
