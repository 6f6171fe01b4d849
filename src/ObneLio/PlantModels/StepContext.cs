using ObneLio.Legacy;

namespace ObneLio.PlantModels
{
    /// <summary>
    /// One step's window on the model: reads inputs and writes declared
    /// outputs.
    /// </summary>
    internal sealed class StepContext
    {
        private readonly PlantModel _m;
        internal StepContext(PlantModel m) { _m = m; }

        public PlantRng Rng => _m.Rng;
        public double TimeMs => _m.TimeMs;

        /// <summary>
        /// A null port reads as 0.0, so an unset optional input acts as zero.
        /// </summary>
        public double Get(Port p) => p == null ? 0.0 : (p.IsConstant ? p.Constant : _m.Read(p.Signal));
        /// <summary>
        /// A value above 0.5 counts as true, so 1.0 is on and 0.0 is off.
        /// </summary>
        public bool GetBool(Port p) => Get(p) > 0.5;

        /// <summary>
        /// Writes go through the model, which decides which signals a step may set.
        /// </summary>
        public void Set(string signal, double value) => _m.WriteSignal(signal, value);
        public void Set(string signal, bool value) => _m.WriteSignal(signal, value ? 1.0 : 0.0);

        /// <summary>The model itself.</summary>
        public PlantModel Model => _m;
    }
}
