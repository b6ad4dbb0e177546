// Stand-in for Revit's API: reading and writing the JSON model form (the stand-in's form of an
// .rvt), shared by the element classes. See README.md for the form.
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;

namespace Autodesk.Revit
{
    internal static partial class Json
    {
        public static ElementId Id(JsonNode n) => n == null ? ElementId.InvalidElementId : new ElementId((long)n);

        public static XYZ Xyz(JsonNode n)
        {
            var a = n.AsArray();
            return new XYZ((double)a[0], (double)a[1], a.Count > 2 ? (double)a[2] : 0);
        }

        public static JsonArray De(XYZ p) => new JsonArray(Math.Round(p.X, 9), Math.Round(p.Y, 9), Math.Round(p.Z, 9));

        /// <summary>A line as [[x,y,z],[x,y,z]].</summary>
        public static Curve Curva(JsonNode n) => Line.CreateBound(Xyz(n[0]), Xyz(n[1]));
        public static JsonArray De(Curve c) => new JsonArray(De(c.GetEndPoint(0)), De(c.GetEndPoint(1)));

        public static Color Cor(JsonNode n) => n == null ? Color.InvalidColorValue : new Color((byte)(int)n[0], (byte)(int)n[1], (byte)(int)n[2]);
        public static JsonNode De(Color c) => c == null || !c.IsValid ? null : new JsonArray(c.Red, c.Green, c.Blue);

        /// <summary>
        /// "Name": value (string → String, whole number → Integer, other number → Double), or
        /// "Name": {"value", "storage", "readOnly", "builtIn", "guid", "display"}. A name that is a
        /// BuiltInParameter is that built-in parameter.
        /// </summary>
        public static void LerParametro(Element e, string nome, JsonNode n)
        {
            JsonObject o = n as JsonObject;
            JsonNode v = o != null ? o["value"] : n;
            StorageType tipo;
            if (o?["storage"] != null) tipo = Enum.Parse<StorageType>((string)o["storage"]);
            else if (v == null) tipo = StorageType.String;
            else if (v.GetValueKind() == JsonValueKind.String) tipo = StorageType.String;
            else if (v.GetValueKind() == JsonValueKind.True || v.GetValueKind() == JsonValueKind.False) tipo = StorageType.Integer;
            else tipo = v.ToJsonString().IndexOfAny(new[] { '.', 'e', 'E' }) >= 0 ? StorageType.Double : StorageType.Integer;

            object valor = null;
            if (v != null)
            {
                switch (tipo)
                {
                    case StorageType.String: valor = v.GetValueKind() == JsonValueKind.String ? (string)v : v.ToJsonString(); break;
                    case StorageType.Integer: valor = v.GetValueKind() == JsonValueKind.True ? 1 : v.GetValueKind() == JsonValueKind.False ? 0 : (int)(double)v; break;
                    case StorageType.Double: valor = (double)v; break;
                    case StorageType.ElementId: valor = new ElementId((long)v); break;
                }
            }
            var bip = BuiltInParameter.INVALID;
            if (o?["builtIn"] != null) bip = Enum.Parse<BuiltInParameter>((string)o["builtIn"]);
            else if (Enum.TryParse(nome, out BuiltInParameter b) && nome.Any(char.IsUpper) && nome == nome.ToUpperInvariant()) bip = b;
            var p = e.AdicionarParametro(nome, tipo, valor, (bool?)o?["readOnly"] ?? false, bip);
            if (o?["guid"] != null) p.GUID = Guid.Parse((string)o["guid"]);
            if (o?["display"] != null) p.Exibicao = (string)o["display"];
            if (v != null && (v.GetValueKind() == JsonValueKind.True || v.GetValueKind() == JsonValueKind.False)) p.Definition.TipoDeDado = SpecTypeId.Boolean.YesNo;
        }

        public static JsonNode DeParametro(Parameter p)
        {
            JsonNode v = p.Valor == null ? null
                : p.StorageType == StorageType.ElementId ? JsonValue.Create(((ElementId)p.Valor).Value)
                : p.StorageType == StorageType.Double ? JsonValue.Create((double)p.Valor)
                : p.StorageType == StorageType.Integer && p.Definition.GetDataType() == SpecTypeId.Boolean.YesNo ? JsonValue.Create(Convert.ToInt32(p.Valor) == 1)
                : p.StorageType == StorageType.Integer ? JsonValue.Create(Convert.ToInt32(p.Valor))
                : JsonValue.Create((string)p.Valor);
            var bip = ((InternalDefinition)p.Definition).BuiltInParameter;
            bool simples = !p.IsReadOnly && p.GUID == Guid.Empty && p.Exibicao == null && v != null
                && (bip == BuiltInParameter.INVALID || bip.ToString() == p.Definition.Name)
                && !(p.StorageType == StorageType.Double && v.ToJsonString().IndexOfAny(new[] { '.', 'e', 'E' }) < 0)
                && p.StorageType != StorageType.ElementId;
            if (simples) return v;
            var o = new JsonObject { ["value"] = v, ["storage"] = p.StorageType.ToString() };
            if (p.IsReadOnly) o["readOnly"] = true;
            if (bip != BuiltInParameter.INVALID && bip.ToString() != p.Definition.Name) o["builtIn"] = bip.ToString();
            if (p.GUID != Guid.Empty) o["guid"] = p.GUID.ToString();
            if (p.Exibicao != null) o["display"] = p.Exibicao;
            return o;
        }

        public static string Texto(double d) => d.ToString(CultureInfo.InvariantCulture);
    }
}
