/*
 * Abstract base that a balancer derives from. The host calls Balance with the current per-unit
 * balance states, and the balancer identifies itself through Id, Name and Description. Setting
 * holds an arbitrary settings object. Actions carries host callbacks, set either through the
 * constructor overload or the property. Defaults are built lazily from the overridable
 * GetDefaultSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrivePool.Integration.Info.Balancing;

namespace DrivePool.Integration.Balancing
{
    public abstract class BalancerBase
    {
        private DefaultSettings _defaults = null; 
        /// <summary>
        /// Built on first read and cached per instance. If an override of GetDefaultSettings
        /// returns null, it is called again on every read.
        /// </summary>
        public DefaultSettings Defaults
        {
            get
            {
                if (_defaults == null)
                {
                    _defaults = GetDefaultSettings();
                }
                return _defaults;
            }
        }

        public abstract void Balance(IEnumerable<BalanceStateInfo> balanceStates);
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public abstract string Description { get; }
        public object Setting { get; set; }
        public BalancerActions Actions { get; set; }

        /// <summary>
        /// The base version yields not high priority, no balancers to insert above, and not
        /// enabled.
        /// </summary>
        protected virtual DefaultSettings GetDefaultSettings()
        {
            return new DefaultSettings();
        }

        /// <summary>
        /// Leaves Actions null until it is assigned.
        /// </summary>
        public BalancerBase() { }

        public BalancerBase(BalancerActions balancerActions) : this()
        {
            Actions = balancerActions;
        }

        public class DefaultSettings
        {
            private bool _isHighPriority = false;
            public bool IsHighPriority { get { return _isHighPriority; } set { _isHighPriority = value; } }
            private IEnumerable<Guid> _insertAboveBalancers = Enumerable.Empty<Guid>();
            public IEnumerable<Guid> InsertAboveBalancers { get { return _insertAboveBalancers; } set { _insertAboveBalancers = value; } }
            private bool _isEnabled = false;
            public bool IsEnabled { get { return _isEnabled; } set { _isEnabled = value; } }
        }
    }
}
