/*
 * Tests the plant-model simulator on small JSON models built by PlantModelLoader. Each Step takes
 * the PLC's output values and a time step in milliseconds and returns the values meant for the
 * PLC. The tests cover integration, faults, reset, and which outputs reach the PLC. The last test
 * wires a model to DictIo, a case-insensitive dictionary that counts writes, through
 * PlantModelDriver and TraceRecorder, so it can see which tags were written, how often, and what
 * was sampled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using ObneLio.PlantModels;
using Xunit;

namespace ObneLio.Tests
{
    public class PlantModelTests
    {
        /// <summary>
        /// A tank of 2 m² cross-section whose inflow is read from the PLC tag q_in.
        /// </summary>
        const string TankJson = "{\"format\":\"obnelio-plant/1\",\"blocks\":[{\"type\":\"Tank\",\"name\":\"T1\",\"inflow\":\"q_in\",\"area_m2\":2}]}";

        static Dictionary<string, object> In(string k, object v) => new Dictionary<string, object> { [k] = v };
        /// <summary>
        /// Fails with the signal name as the message when the model has no such signal.
        /// </summary>
        static double Sig(PlantModel m, string n) { Assert.True(m.TryGetSignal(n, out var v), n); return v; }

        /// <summary>A PLC as a dictionary; counts writes per tag.</summary>
        internal sealed class DictIo : IPlcIo
        {
            public readonly Dictionary<string, object> Tags = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, int> WriteCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public object Read(string tag) => Tags[tag];
            /// <summary>
            /// Counts every write per tag, case-insensitively, so a test can show that unchanged
            /// values were not written again.
            /// </summary>
            public void Write(string tag, object value) { Tags[tag] = value; WriteCount[tag] = WriteCount.TryGetValue(tag, out var n) ? n + 1 : 1; }
        }

        [Fact]
        public void Tank_steps_takes_a_leak_fault_and_resets()
        {
            var m = PlantModelLoader.LoadFromPathOrJson(TankJson);
            m.Step(In("q_in", 7.2), 10000);
            Assert.Equal(new[] { "q_in" }, m.PlcOutputs);
            Assert.Equal(2.01, Sig(m, "T1.level_m"), 9);
            Assert.Equal(10000, m.TimeMs);

            m.ApplyFault(JObject.Parse("{\"block\":\"T1\",\"type\":\"leak\",\"m3h\":7.2}"));
            m.Step(In("q_in", 7.2), 10000);
            Assert.Equal(2.01, Sig(m, "T1.level_m"), 9);
            Assert.Contains(new KeyValuePair<double, string>(10000, "fault T1: leak 7.2 m3/h"), m.EventLog);

            m.Reset();
            // A zero-length step after Reset only reads the start state; time stays at zero.
            m.Step(In("q_in", 0), 0);
            Assert.Equal(2.0, Sig(m, "T1.level_m"), 9);
            Assert.Equal(0, m.TimeMs);
        }

        [Fact]
        public void Outputs_reach_the_PLC_by_kind_and_internal_ones_stay_on_the_bus()
        {
            var m = PlantModelLoader.LoadFromPathOrJson("{\"blocks\":[{\"type\":\"Constant\",\"name\":\"C\",\"value\":true,\"out\":\"Run\"}," +
                "{\"type\":\"AnalogSensor\",\"in\":\"x\",\"out\":\"IW64\",\"scaling\":\"rh\"}]}");
            var r = m.Step(In("x", 50.0), 0);
            Assert.Equal(true, r["Run"]);
            Assert.Equal(13824, r["IW64"]);

            var tank = PlantModelLoader.LoadFromPathOrJson(TankJson);
            Assert.Empty(tank.PlcInputs);
            Assert.Empty(tank.Step(In("q_in", 1.0), 1000));
        }

        [Fact]
        public void CoolStoreSection_cools_the_product_behind_the_air()
        {
            var m = PlantModelLoader.LoadFromPathOrJson("{\"blocks\":[{\"type\":\"CoolStoreSection\",\"name\":\"R1\",\"compressor\":\"K1\",\"initial_product_c\":10}]}");
            m.Step(In("K1", true), 0);
            Assert.Equal(10, Sig(m, "R1.T_product"), 9);
            // Sixty steps of 60000 ms are one hour with the compressor on. The air falls to about
            // 9.71 while the product lags behind at about 9.92.
            for (int i = 0; i < 60; i++) m.Step(In("K1", true), 60000);
            Assert.Equal(9.9195007858894, Sig(m, "R1.T_product"), 9);
            Assert.Equal(9.7085565221672, Sig(m, "R1.T_air"), 9);
        }

        [Fact]
        public void Driver_writes_changes_only_and_recorder_samples_tags_and_model_signals()
        {
            var m = PlantModelLoader.LoadFromPathOrJson("{\"blocks\":[{\"type\":\"Tank\",\"name\":\"T1\",\"inflow\":\"q_in\",\"area_m2\":2}," +
                "{\"type\":\"AnalogSensor\",\"name\":\"LT\",\"in\":\"T1.level_m\",\"out\":\"IW_level\",\"factor\":1000}]}");
            var io = new DictIo();
            io.Tags["q_in"] = 7.2;
            var d = new PlantModelDriver(m, io, 1000);
            d.Start(0);
            Assert.Equal(2000, io.Tags["IW_level"]);
            d.BeforeCycle(); d.AfterCycle(10000); d.BeforeCycle();
            Assert.Equal(2010, io.Tags["IW_level"]);
            Assert.Equal(2, io.WriteCount["IW_level"]);
            Assert.Equal(new[] { "IW_level" }, io.WriteCount.Keys);
            Assert.Equal(2, d.Steps);
            Assert.Equal(2, d.Trajectory.Count);

            // The channels are a plain tag, a model signal with the "model:" prefix, and a quoted
            // copy of IW_level. The CSV header lists IW_level once.
            var rec = new TraceRecorder(io, m, new[] { "IW_level", "model:T1.level_m", "\"IW_level\"" }, 1000);
            // The sample period is 1000 ms: 500 adds no row, 1000 adds one, and SampleNow adds a
            // row at 1200 regardless. With the start, that makes three rows.
            rec.Start(0); rec.AfterCycle(500); rec.AfterCycle(1000); rec.SampleNow(1200);
            var table = rec.ToTable();
            Assert.Equal("t_ms,IW_level,model:T1.level_m\n0,2010,2.01\n1000,2010,2.01\n1200,2010,2.01\n", table.ToCsv());
            Assert.Equal("svg", XDocument.Parse(TrajectoryChart.RenderSvg(table)).Root.Name.LocalName);
            // Parsing the CSV back gives the same three rows.
            Assert.Equal(3, TraceTable.ParseCsv(table.ToCsv()).Count);
        }
    }
}
