using System;
using System.Globalization;
using Newtonsoft.Json.Linq;
using ObneLio.Legacy;

namespace ObneLio.PlantModels
{
    /// <summary>
    /// A port value: a signal name from the variable list, or a literal.
    /// </summary>
    internal sealed class Port
    {
        public string Signal;     // variable name, or null when a literal
        public double Constant;   // the literal

        public bool IsConstant => Signal == null;

        /// <summary>A concrete JToken: "Signal" (string) or a number/bool constant.</summary>
        public static Port Parse(JToken t, string where)
        {
            // A null token falls through to the error, as does any array, object or JSON null.
            switch (t?.Type)
            {
                case JTokenType.String:
                    var s = ((string)t).Trim();
                    if (s.Length == 0)
                        throw new PlantModelException(where + ": empty signal name.");
                    double d;
                    // A numeric string becomes a literal, so "2.5" is the constant 2.5 and never a
                    // signal named 2.5; the parse uses the invariant culture, so the decimal point
                    // is always '.'.
                    if (double.TryParse(s, NumberStyles.Float,
                                        CultureInfo.InvariantCulture, out d))
                        return new Port { Constant = d };
                    // Quote marks are stripped from the name, so a signal given as "\"Flow\""
                    // reads as Flow.
                    return new Port { Signal = s.Replace("\"", "") };
                case JTokenType.Integer:
                case JTokenType.Float:
                    return new Port { Constant = (double)t };
                case JTokenType.Boolean:
                    // A bool literal maps to 1.0 or 0.0, which GetBool reads back through its 0.5
                    // threshold.
                    return new Port { Constant = (bool)t ? 1.0 : 0.0 };
                default:
                    throw new PlantModelException(
                        where + ": expected a signal name, number or bool.");
            }
        }

        public override string ToString() =>
            Signal ?? Constant.ToString(CultureInfo.InvariantCulture);
    }
}
