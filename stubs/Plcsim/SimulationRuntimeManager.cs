// Stand-in for the PLCSIM Advanced runtime API, used to run ObneLio on machines without PLCSIM Advanced.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Siemens.Simatic.Simulation.Runtime
{
    /// <summary>The instances registered in this process, by name.</summary>
    public static class SimulationRuntimeManager
    {
        /// <summary>
        /// Instances live only in this process's list, whereas in PLCSIM Advanced the Runtime
        /// Manager holds them, so other processes can see them as well.
        /// </summary>
        private static readonly List<SimulationInstance> Instances = new List<SimulationInstance>();
        private static int _lastId;

        public static ENetworkMode NetworkMode { get; set; }

        public static IInstance RegisterInstance(string in_InstanceName)
        {
            lock (Instances)
            {
                if (Find(in_InstanceName) != null)
                    throw new SimulationRuntimeException(ERuntimeErrorCode.AlreadyExists, "Instance '" + in_InstanceName + "' already exists.");
                var inst = new SimulationInstance(++_lastId, in_InstanceName);
                Instances.Add(inst);
                return inst;
            }
        }

        public static SInstanceInfo[] RegisteredInstanceInfo
        {
            get { lock (Instances) return Instances.Select(i => new SInstanceInfo { ID = i.ID, Name = i.Name }).ToArray(); }
        }

        /// <summary>Interface to a registered instance.</summary>
        public static IInstance CreateInterface(string in_InstanceName)
        {
            lock (Instances)
                return Find(in_InstanceName)
                    ?? throw new SimulationRuntimeException(ERuntimeErrorCode.DoesNotExist, "Instance '" + in_InstanceName + "' does not exist.");
        }

        internal static void Unregister(SimulationInstance inst) { lock (Instances) Instances.Remove(inst); }

        private static SimulationInstance Find(string name) => Instances.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}
