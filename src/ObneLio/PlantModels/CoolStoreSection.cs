/*
 * Simulates a cold room as a block whose state lives in the fields and carries from one call to
 * the next. Init seeds that state from the initial_ parameters and publishes it. Each Step reads
 * the wired inputs, picks a substep from the fastest time constant, and integrates air, product,
 * channel, evaporator, frost, CO2 and humidity state. Emit then writes every output, including
 * nine product sensor ports. ApplyFault sets a capacity factor or a door air-change rate that
 * later Steps use, and OnParamChanged overwrites parts of the live state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using static ObneLio.PlantModels.Kv;

namespace ObneLio.PlantModels {
    /// <summary>
    /// Cold store (cold room) for chilled or frozen goods. Two lumps sit behind
    /// the ports. The first is an evaporator with its frost and defrost cycle.
    /// The second is a product/air pair with capacity on both sides, so the
    /// product temperature follows the air with damping and lag. Outside air
    /// enters through the dampers, leakage and an open door, and changes the
    /// room's CO2 and humidity.
    /// </summary>
    internal sealed class CoolStoreSection : Block {
        /// <summary>
        /// Temperatures are in °C and _xa is a mixing ratio in g/kg. _coolFactor and _doorAch are
        /// set only by faults; both are reset by Init and by the "clear" fault.
        /// </summary>
        double _tp, _ta, _tc, _xa, _co2, _tevap, _ice, _coolFactor = 1.0, _doorAch;

        const double LatentFusion = 333.5; // kJ/kg
        const double Cp = 1.006;            // air, kJ/kg.K
        const double Rho = 1.2;             // kg/m3
        /// <summary>
        /// Nine sensor output ports always exist, and product_sensors is clamped to this count.
        /// </summary>
        const int MaxSensors = 9;

        protected override IEnumerable<KeyValuePair<string, double>> ParamDefaults => new[] {
            P("mass_t", 500),
            P("cp_product_kj_kgk", 3.6),
            P("resp_w_per_t", 15),        // respiration heat density of the produce
            P("resp_q10", 2.0),
            P("air_capacity_kj_k", 20000), // dry-air heat capacity of the room
            P("airflow_m3h", 50000),
            P("fan_kw", 15),
            P("cooling_kw", 60),
            P("evap_temp_c", -6),
            P("still_cooling_factor", 0.2), // coil cools still air at this fraction of the capacity
            P("defrost_kw", 10),
            P("defrost_temp_c", 30),
            P("evap_tau_s", 180),
            P("ua_wall_kw_k", 1.0),
            P("ha_still_kw_k", 3.0),
            P("ha_pile_kw_k", 150),
            P("channel_tau_s", 30),
            P("room_volume_m3", 3000),
            P("co2_outside_ppm", 420),
            P("co2_gen_ppm_h", 400),
            P("leakage_ach", 0.05),
            P("rh_product", 95),
            P("moisture_tau_s", 3600),
            P("product_sensors", 2),
            P("sensor_spread_c", 1.0),
            P("inlet_coupling", 0.3),
            P("initial_product_c", 10),
            P("initial_air_c", double.NaN),
            P("initial_channel_c", double.NaN),
            P("initial_co2_ppm", 800),
            P("initial_rh", 90),
            P("max_substep_s", 5),
            // Frost on the coil: it builds up while the coil cools moist air,
            // lowers the cooling capacity and is melted by the defrost cycle.
            // 0 = no frost.
            P("ice_gain_kg_per_kwh", 0),
            P("ice_half_kg", 150),          // heap size at which the capacity halves
            P("ua_evap_kw_k", 1.5),         // frost-side coupling at the coil
            P("initial_ice_kg", 0),
        };

        protected override IEnumerable<string> InputPorts => new[] {
            "compressor", "cooler_fan", "fan", "fan_speed", "damper", "damper2",
            "outside_temp", "outside_rh", "defrost", "heater",
        };

        protected override IEnumerable<Tuple<string, OutKind, string>> OutputPorts {
            get {
                var output = new List<Tuple<string, OutKind, string>> {
                    O("T_product", OutKind.Internal, "{name}.T_product"),
                    O("T_air", OutKind.Internal, "{name}.T_air"),
                    O("T_channel", OutKind.Internal, "{name}.T_channel"),
                    O("RH_channel", OutKind.Internal, "{name}.RH_channel"), // at the product
                    O("RH_air", OutKind.Internal, "{name}.RH_air"),         // bulk room air
                    O("CO2", OutKind.Internal, "{name}.CO2"),
                    O("T_evaporator", OutKind.Internal, "{name}.T_evaporator"),
                    O("flow_m3h", OutKind.Internal, "{name}.flow_m3h"),
                    O("outside_fraction", OutKind.Internal, "{name}.outside_fraction"),
                    O("Q_cool_kw", OutKind.Internal, "{name}.Q_cool_kw"),
                    O("ice_kg", OutKind.Internal, "{name}.ice_kg"),
                    O("capacity_factor", OutKind.Internal, "{name}.capacity_factor"),
                };
                // The sensor ports do not depend on product_sensors; Emit fills the unused ones
                // with the product temperature.
                for (int i = 1; i <= MaxSensors; i++)
                    output.Add(O("T_product_" + i, OutKind.Internal, "{name}.T_product_" + i));
                return output;
            }
        }

        public double ProductTemp => _tp;
        public double AirTemp => _ta;
        public double ChannelTemp => _tc;
        public double Co2 => _co2;

        /// <summary>
        /// Only these parameters move live state. A NaN initial air or channel value is ignored, so
        /// the running value stays, and initial_rh is applied only in Init.
        /// </summary>
        protected override void OnParamChanged(string p) {
            if (p.Equals("initial_product_c", StringComparison.OrdinalIgnoreCase))
                _tp = this["initial_product_c"];
            else if (p.Equals("initial_air_c", StringComparison.OrdinalIgnoreCase)
                     && !double.IsNaN(this["initial_air_c"]))
                _ta = this["initial_air_c"];
            else if (p.Equals("initial_channel_c", StringComparison.OrdinalIgnoreCase)
                     && !double.IsNaN(this["initial_channel_c"]))
                _tc = this["initial_channel_c"];
            else if (p.Equals("initial_co2_ppm", StringComparison.OrdinalIgnoreCase)) _co2 = this["initial_co2_ppm"];
            else if (p.Equals("initial_ice_kg", StringComparison.OrdinalIgnoreCase))
                _ice = Math.Max(0, this["initial_ice_kg"]);
        }

        // --- psychrometrics ---
        /// <summary>Saturation vapour pressure over water (Pa), Magnus form.</summary>
        public static double SatPressurePa(double t) => 610.94 * Math.Exp(17.625 * t / (t + 243.04));
        /// <summary>Mixing ratio at saturation (g/kg) at press=1 atm.</summary>
        public static double XSat(double t) {
            double pws = SatPressurePa(t);
            // The Max guard keeps the divisor positive when the vapour pressure nears one
            // atmosphere. At 0 °C, pws = 610.94 Pa, so XSat ≈ 622·610.94/100714 ≈ 3.77 g/kg.
            return 622 * pws / Math.Max(1.0, 101325 - pws);
        }
        /// <summary>
        /// rh is in percent and negative values count as 0; values above 100 are not clamped here.
        /// </summary>
        public static double X(double t, double rh) => Math.Max(0, rh) / 100 * XSat(t);

        public override void Init(StepContext ctx) {
            _tp = this["initial_product_c"];
            // NaN defaults chain: the air starts at the product temperature, and the channel
            // starts at the air temperature.
            _ta = double.IsNaN(this["initial_air_c"]) ? _tp : this["initial_air_c"];
            _tc = double.IsNaN(this["initial_channel_c"]) ? _ta : this["initial_channel_c"];
            _xa = X(_ta, this["initial_rh"]);
            _co2 = this["initial_co2_ppm"];
            _tevap = _ta;
            _ice = Math.Max(0, this["initial_ice_kg"]);
            _coolFactor = 1.0;
            _doorAch = 0;
            // Zero outside fraction, flow and cooling are emitted; with no outside values,
            // RH_channel uses room air alone.
            Emit(ctx, 0, 0, 0);
        }

        /// <summary>
        /// The compressor counts only while the cooler_fan input is unwired or true.
        /// </summary>
        public override void Step(StepContext ctx, double dtS) {
            // inputs
            bool compressor = ctx.GetBool(InPort("compressor")) && (!Wired("cooler_fan") || ctx.GetBool(InPort("cooler_fan")));
            // A defrost output, or the coil's own heater energised, starts the
            // defrost; a coil stuck heating stays in defrost.
            bool defrostRequest = Wired("defrost") && ctx.GetBool(InPort("defrost"));
            // An unwired heater follows the defrost request, and a wired heater that is on forces
            // defrost by itself. Heater power is added only while the heater is on.
            bool heaterOn = Wired("heater") ? ctx.GetBool(InPort("heater")) : defrostRequest;
            bool defrost = defrostRequest || (Wired("heater") && heaterOn);
            double extraKw = heaterOn ? Math.Max(0, this["defrost_kw"]) : 0;
            bool fanOn = Wired("fan") ? ctx.GetBool(InPort("fan")) : true;
            // Fan speed is clamped to 0–100 % and defaults to 100; a fan that is off forces it to
            // 0.
            double fanSpeed = Wired("fan_speed") ? Math.Max(0, Math.Min(100, ctx.Get(InPort("fan_speed")))) : 100;
            if (!fanOn) fanSpeed = 0;
            double dNow = 0; int nd = 0;
            // The damper openings are averaged over the wired dampers; for example 100 % and 0 %
            // give d = 0.5. With no dampers, no outside air is mixed in.
            if (Wired("damper")) { dNow += Clamp01(ctx.Get(InPort("damper")) / 100); ++nd; }
            if (Wired("damper2")) { dNow += Clamp01(ctx.Get(InPort("damper2")) / 100); ++nd; }
            double d = nd > 0 ? dNow / nd : 0;
            double tOut = Wired("outside_temp") ? ctx.Get(InPort("outside_temp")) : 5;
            double rhOut = Wired("outside_rh") ? ctx.Get(InPort("outside_rh")) : 80;

            // mdotCp is in kW/K. At full speed, 50000·1.2/3600·1.006 ≈ 16.77 kW/K.
            double vdot = this["airflow_m3h"] * fanSpeed / 100;
            double mdotCp = vdot * Rho / 3600 * Cp;
            // Fan heat follows the cube of speed, so 50 % speed gives 15·0.125 = 1.875 kW.
            double fanHeat = fanSpeed > 0 ? this["fan_kw"] * Math.Pow(fanSpeed / 100, 3) : 0;
            double capAir = Math.Max(1, this["air_capacity_kj_k"]);
            double capProd = Math.Max(1, this["mass_t"] * 1000 * this["cp_product_kj_kgk"]);
            double volume = Math.Max(1, this["room_volume_m3"]);
            // The damper air change rate per hour is d·vdot/volume; d = 0.5 at 50000 m³/h in 3000
            // m³ gives ≈ 8.3 ach.
            double damperAch = d * vdot / volume;
            double ach = damperAch + this["leakage_ach"] + _doorAch;
            // Door exchange as a conductance in kW/K: 2 ach gives 2·3000·1.2·1.006/3600 ≈ 2.01
            // kW/K.
            double doorMdot = _doorAch * volume * Rho * Cp / 3600; // door-driven exchange, off the coil
            // Without forced airflow the channel responds ten times slower.
            double tauChannel = this["channel_tau_s"] * (mdotCp > 1e-9 ? 1 : 10);
            // The substep tracks the fastest of four time constants: the channel, the evaporator,
            // the air lump (capAir over its conductances) and the air exchange. With the defaults,
            // totalCond ≈ 20.8/20000, about 963 s, so the 30 s channel constant governs.
            double totalCond = (mdotCp + this["ha_still_kw_k"] + this["ua_wall_kw_k"]) / capAir;
            double tauCool = Math.Min(tauChannel,
                Math.Min(this["evap_tau_s"], totalCond > 0 ? 1.0 / totalCond : 1e9));
            tauCool = Math.Min(tauCool, ach > 0 ? 3600.0 / ach : 1e9);
            // The step is 0.2 of that time constant, capped by max_substep_s and floored at 0.01
            // s. A 30 s constant gives 6 s, which the cap cuts to 5 s.
            double subDt = Math.Max(0.01, Math.Min(this["max_substep_s"], 0.2 * tauCool));
            // Substeps are capped at one million and evenly divide dtS, so 60 s becomes 12 steps
            // of 5 s. If dtS ≤ 0 nothing integrates, but outputs are still emitted.
            int subSteps = dtS <= 0 ? 0 : (int)Math.Min(1000000, Math.Ceiling(dtS / subDt));
            double ddt = subSteps > 0 ? dtS / subSteps : 0;

            double qcool = 0;
            // qcool is reset every substep, so Q_cool_kw reports the last substep only.
            double tEvapOutlet = _tc;
            for (int ss = 0; ss < subSteps; ss++) {
                double tMix = d * tOut + (1 - d) * _ta;

                // Respiration scales by Q10 around 10 °C. At 0 °C with q10 = 2 it is
                // 500·15·0.5/1000 = 3.75 kW, against respConstKw = 7.5 kW at the reference.
                double respKw = this["mass_t"] * this["resp_w_per_t"]
                                * Math.Pow(this["resp_q10"], (_tp - 10) / 10) / 1000;
                double respConstKw = this["mass_t"] * this["resp_w_per_t"] / 1000;

                double fluxProdToEvap = 0, flux = 0, tCoolSupply = _ta;
                qcool = 0;
                // Frost derates the coil hyperbolically: at ice_half_kg the capacity is 0.5.
                double evapCap = 1.0 / (1 + _ice / Math.Max(1e-6, this["ice_half_kg"]));
                double meltKw = 0, iceHeat = 0;
                // While frost remains, the defrost heat melts it and the coil
                // also draws heat from the passing air to do so.
                if (defrost) {
                    // With frost present, the melt power is the heater power plus heat drawn from
                    // the air. That draw is ua_evap times the inlet temperature, clamped at ≥0 and
                    // scaled 0.3 in still air, and it cools the air. Once the coil is bare, 30 %
                    // of the heater power warms the air.
                    if (_ice > 1e-6) {
                        double dq = this["ua_evap_kw_k"] * Math.Max(0, mdotCp > 1e-9 ? tMix : _ta)
                                    * (mdotCp > 1e-9 ? 1 : 0.3);
                        meltKw = extraKw + dq;
                        iceHeat = -dq;
                    } else iceHeat = 0.3 * extraKw;
                }
                if (mdotCp > 1e-9) {
                    double tAfterCoil = tMix;
                    if (compressor && !defrost) {
                        // The coil outlet is the warmer of two values: the capacity-limited
                        // temperature, and the evaporator temperature (or tMix if that is colder).
                        // So the coil never heats the air. Example: tMix 5 °C at 16.77 kW/K with
                        // 60 kW gives 5 − 3.58 = 1.42 °C, which beats −6 °C, so qcool = 60 kW.
                        tAfterCoil = Math.Max(tMix - this["cooling_kw"] * evapCap * _coolFactor / mdotCp,
                                              Math.Min(tMix, this["evap_temp_c"]));
                        qcool = (tMix - tAfterCoil) * mdotCp;
                    }
                    if (defrost) tAfterCoil = tMix + iceHeat / mdotCp;
                    // Fan heat is added after the coil, in the channel air.
                    tEvapOutlet = tAfterCoil + fanHeat / mdotCp;
                    // Pile effectiveness is 1 − exp(−NTU); 150/16.77 ≈ 8.9 gives nearly 1. flux is
                    // the heat from channel air into the product, and tCoolSupply is the air
                    // returning to the room.
                    double plateau = 1 - Math.Exp(-this["ha_pile_kw_k"] / mdotCp);
                    flux = mdotCp * plateau * (_tc - _tp);
                    tCoolSupply = _tc - flux / mdotCp;
                } else {
                    tEvapOutlet = _ta;
                    // In still air the coil works only while the room is above the evaporator
                    // temperature. It removes still_cooling_factor of its capacity directly from
                    // the room air; 0.2·60 gives 12 kW.
                    if (compressor && !defrost && _ta > this["evap_temp_c"]) {
                        qcool = this["still_cooling_factor"] * this["cooling_kw"] * evapCap * _coolFactor;
                        fluxProdToEvap = -qcool;
                    }
                    if (defrost) fluxProdToEvap += iceHeat;
                }

                // Explicit Euler energy balance. The air exchanges heat with the supply air, the
                // product by still-air transfer, and the outside through walls plus the door. The
                // product gains respiration and pile flux.
                double dTa = (mdotCp * (tCoolSupply - _ta)
                              + this["ha_still_kw_k"] * (_tp - _ta)
                              + (this["ua_wall_kw_k"] + doorMdot) * (tOut - _ta)
                              + fluxProdToEvap) / capAir;
                double dTp = (respKw + flux + this["ha_still_kw_k"] * (_ta - _tp)) / capProd;
                _ta += dTa * ddt;
                _tp += dTp * ddt;
                // Exponential relaxation stays bounded for any ddt.
                _tc += (tEvapOutlet - _tc) * (1 - Math.Exp(-ddt / Math.Max(1e-3, tauChannel)));
                // During defrost, frost holds the coil at 0 °C. A bare coil with the heater on
                // goes to defrost_temp_c; otherwise it goes to the air temperature. Outside
                // defrost, the compressor pulls it to evap_temp_c, or it follows room air.
                double targetEvap = defrost ? (_ice > 1e-6 ? 0 : (extraKw > 0 ? this["defrost_temp_c"]
                                                                  : (mdotCp > 1e-9 ? tMix : _ta)))
                                            : (compressor ? this["evap_temp_c"] : _ta);
                _tevap += (targetEvap - _tevap) * (1 - Math.Exp(-ddt / Math.Max(1e-3, this["evap_tau_s"])));

                // Frost: melted in the defrost cycle, gained where moist room
                // air is pulled over the cold coil.
                if (meltKw > 0) _ice = Math.Max(0, _ice - meltKw / LatentFusion * ddt);
                // Frost grows with the cooling energy, weighted by how near saturation the
                // entering air is (capped at 1). 60 kW at 1 kg/kWh over 5 s adds ≈ 0.083 kg, and
                // that water is taken out of the room air's mixing ratio.
                if (qcool > 0 && this["ice_gain_kg_per_kwh"] > 0) {
                    double xMix = d * X(tOut, rhOut) + (1 - d) * _xa;
                    double gain = Math.Min(1, xMix / Math.Max(1e-9, XSat(mdotCp > 1e-9 ? tMix : _ta)));
                    double frostKg = this["ice_gain_kg_per_kwh"] * qcool / 3600 * gain * ddt;
                    _ice += frostKg;
                    _xa = Math.Max(0, _xa - frostKg * 1000 / (Rho * volume));
                }

                // CO2: respiration in, exchange out. RH: the product holds its
                // humidity; the room air relaxes toward the damper's outside air.
                double dco2 = this["co2_gen_ppm_h"] * (respConstKw > 0 ? (respKw / respConstKw) : 0)
                              - ach * (_co2 - this["co2_outside_ppm"]);
                // CO2 generation scales with respiration relative to 10 °C, so at 0 °C with q10 =
                // 2 it is half of co2_gen_ppm_h. The value is floored at 0.
                _co2 += dco2 / 3600.0 * ddt;
                if (_co2 < 0) _co2 = 0;
                double xt = X(tOut, rhOut);
                double xp = X(_tp, this["rh_product"]);
                // Humidity relaxes toward the product surface over moisture_tau_s and toward
                // outside air through damper exchange alone. It is then clamped at saturation for
                // the current air temperature.
                _xa += ((xp - _xa) / Math.Max(1, this["moisture_tau_s"])
                        + damperAch / 3600.0 * (xt - _xa)) * ddt;
                _xa = Math.Max(0, Math.Min(_xa, XSat(_ta)));
            }

            // Outside conditions are passed so RH_channel reflects the mixed coil inlet air.
            Emit(ctx, d, vdot, qcool, tOut, rhOut);
        }

        static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

        /// <summary>
        /// f is the outside-air fraction. The tout/rhout defaults of NaN mean the room air alone is
        /// used.
        /// </summary>
        private void Emit(StepContext ctx, double f, double vdot, double qcool,
                           double tout = double.NaN, double rhout = double.NaN) {
            ctx.Set(Out["T_product"], _tp);
            ctx.Set(Out["T_air"], _ta);
            ctx.Set(Out["T_channel"], _tc);
            ctx.Set(Out["CO2"], _co2);
            ctx.Set(Out["T_evaporator"], _tevap);
            ctx.Set(Out["flow_m3h"], vdot);
            ctx.Set(Out["outside_fraction"], f);
            ctx.Set(Out["Q_cool_kw"], qcool);
            ctx.Set(Out["ice_kg"], _ice);
            // This reports the frost derating only; the cooling_loss factor is not included.
            ctx.Set(Out["capacity_factor"], 1.0 / (1 + _ice / Math.Max(1e-6, this["ice_half_kg"])));
            ctx.Set(Out["RH_air"], Math.Min(100, 100 * _xa / XSat(_ta)));
            double xRecirc = double.IsNaN(tout)
                ? _xa : f * X(tout, rhout) + (1 - f) * _xa;
            // The mixed moisture is capped at saturation at the channel temperature, so a cold
            // channel reads at most 100 %.
            double xChan = Math.Min(xRecirc, XSat(_tc));
            ctx.Set(Out["RH_channel"], Math.Min(100, 100 * xChan / XSat(_tc)));

            // The sensor count is rounded and clamped to 1–9.
            int n = (int)Math.Max(1, Math.Min(MaxSensors, Math.Round(this["product_sensors"])));
            double coupling = this["airflow_m3h"] > 0 ? Math.Min(1, vdot / this["airflow_m3h"]) : 0;
            for (int i = 0; i < MaxSensors; i++) {
                double v;
                if (i < n) {
                    // Sensors spread evenly across the pile; lower positions get more of the
                    // inlet-air pull. With n = 2, spread 1, coupling 0.3 at full flow, Tc = 0 and
                    // Tp = 10: sensor 1 reads 10 − 0.5 − 3 = 6.5, and sensor 2 reads 10.5.
                    double pos = n == 1 ? 0.5 : (double)i / (n - 1);
                    v = _tp + this["sensor_spread_c"] * (pos - 0.5)
                        + this["inlet_coupling"] * (1 - pos) * coupling * (_tc - _tp);
                } else v = _tp;
                ctx.Set(Out["T_product_" + (i + 1)], v);
            }
        }

        public override IEnumerable<string> FaultTypes => new[] { "cooling_loss", "door_open" };

        /// <summary>
        /// cooling_loss without a factor sets capacity to 0, and door_open defaults to 2 ach. These
        /// two cases return their own message. "clear" resets both faults and then defers to the
        /// base handling, as any other type does.
        /// </summary>
        public override string ApplyFault(string type, JObject args) {
            switch (type) {
                case "cooling_loss":
                    _coolFactor = Math.Max(0.0, Math.Min(1.0, args?["factor"] != null ? Num(args["factor"], "fault.factor") : 0));
                    Fault = type;
                    return "cooling capacity x " + _coolFactor.ToString(CultureInfo.InvariantCulture);
                case "door_open":
                    _doorAch = Math.Max(0.0, args?["ach"] != null ? Num(args["ach"], "fault.ach") : 2.0);
                    Fault = type;
                    return "door open, " + _doorAch.ToString(CultureInfo.InvariantCulture)
                           + " air changes/h with outside air";
                case "clear":
                    _coolFactor = 1; _doorAch = 0;
                    break;
            }
            return base.ApplyFault(type, args);
        }

        /// <summary>
        /// Invariant formatting keeps the decimal point independent of the culture.
        /// </summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "{0}: Tp={1:0.00} Ta={2:0.00} Tc={3:0.00} CO2={4:0}", Name, _tp, _ta, _tc, _co2);
    }
}
