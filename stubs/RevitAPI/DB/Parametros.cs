// Stand-in for Revit's API (Autodesk.Revit.DB parameters): a parameter is a named, typed value held
// by its element; Set honours IsReadOnly and the open transaction, and is undone by a rollback.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract partial class Definition
    {
        public string Name { get; internal set; }
    }

    public partial class InternalDefinition : Definition
    {
        public BuiltInParameter BuiltInParameter { get; internal set; } = BuiltInParameter.INVALID;
        public bool VariesAcrossGroups { get; internal set; }
    }

    public partial class Parameter
    {
        private object valor;
        private static long proximoId = 900000000;

        internal Parameter(Element dono, string nome, StorageType tipo, object valorInicial)
        {
            Element = dono;
            StorageType = tipo;
            valor = valorInicial;
            Definition = new InternalDefinition { Name = nome };
            Id = new ElementId(System.Threading.Interlocked.Increment(ref proximoId));
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public ElementId Id { get; internal set; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; internal set; }
        public bool IsShared => GUID != Guid.Empty;
        public Guid GUID { get; internal set; }
        public bool HasValue => valor != null;
        public bool UserModifiable => !IsReadOnly;
        /// <summary>Stand-in only: the text AsValueString shows for a number, when the model gives one.</summary>
        internal string Exibicao { get; set; }
        internal object Valor => valor;

        public string AsString() => StorageType == StorageType.String ? (string)valor : null;
        public int AsInteger() => StorageType == StorageType.Integer && valor != null ? Convert.ToInt32(valor) : 0;
        public double AsDouble() => StorageType == StorageType.Double && valor != null ? Convert.ToDouble(valor) : 0.0;
        public ElementId AsElementId() => StorageType == StorageType.ElementId ? (ElementId)valor ?? ElementId.InvalidElementId : ElementId.InvalidElementId;

        public string AsValueString()
        {
            switch (StorageType)
            {
                case StorageType.String: return (string)valor;
                case StorageType.Integer: return valor == null ? null : AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.Double:
                    if (valor == null) return null;
                    // In this stub a number shows its stored internal value (feet for a length) to
                    // at most three decimals, or the model's display text; Revit instead formats
                    // it in the project's display units, with their symbol.
                    return Exibicao ?? AsDouble().ToString("0.###", CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    var id = AsElementId();
                    if (id == ElementId.InvalidElementId) return null;
                    return Element?.Document?.GetElement(id)?.Name ?? id.ToString();
            }
            return null;
        }

        public bool Set(string v) => Gravar(StorageType.String, v);
        public bool Set(int v) => Gravar(StorageType.Integer, v);
        public bool Set(double v) => Gravar(StorageType.Double, v);
        public bool Set(ElementId v) => Gravar(StorageType.ElementId, v);

        public bool SetValueString(string texto)
        {
            // The text is read here as an invariant-culture number in internal units, with no unit
            // conversion; Revit reads it in the project's display units.
            if (StorageType == StorageType.Double &&
                double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                return Gravar(StorageType.Double, d);
            if (StorageType == StorageType.Integer && int.TryParse(texto, out int i))
                return Gravar(StorageType.Integer, i);
            if (StorageType == StorageType.String) return Gravar(StorageType.String, texto);
            return false;
        }

        private bool Gravar(StorageType tipo, object v)
        {
            if (IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException($"O parâmetro '{Definition.Name}' é somente leitura.");
            if (tipo != StorageType) return false;
            Element?.Document?.ExigirTransacao();
            object antigo = valor;
            string exibicaoAntiga = Exibicao;
            valor = v;
            Exibicao = null;
            Element?.Document?.RegistrarDesfazer(() => { valor = antigo; Exibicao = exibicaoAntiga; });
            return true;
        }

        internal void DefinirSemTransacao(object v) => valor = v;
    }

    public partial class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> lista;
        internal ParameterSet(IEnumerable<Parameter> ps) { lista = ps.ToList(); }
        public int Size => lista.Count;
        public bool IsEmpty => lista.Count == 0;
        public bool Contains(Parameter p) => lista.Contains(p);
        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }
}
