/*
 * Contract for a balancer settings control that receives balance states and exposes an editable,
 * resettable settings object.
 */
using System.Collections.Generic;
using DrivePool.Integration.Info.Balancing;

namespace DrivePool.Integration.Balancing.UI
{
    public interface ISettingsControl
    {
        IEnumerable<BalanceStateInfo> BalanceStates { get; set; }
        object SettingsState { get; set; }
        void ResetSettingsStateToDefault();
    }
}
