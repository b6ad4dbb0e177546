// Part of the stand-in for Revit's API (added for part 006): worksets, Revit link types, model
// paths and opening a model with OpenOptions (worksets to open, detach from central), the
// application's FailuresProcessing event. A model's worksets are elements of the JSON form:
// {"class": "WorksetDoModelo", "worksetId": 1, "name": "...", "kind": "UserWorkset", "isOpen": true}.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    public enum WorksetKind { OtherWorkset = 0, UserWorkset = 1, FamilyWorkset = 2, StandardWorkset = 3, ViewWorkset = 4 }
    public enum WorksetConfigurationOption { OpenAllWorksets = 0, CloseAllWorksets = 1, OpenLastViewed = 2 }
    public enum DetachFromCentralOption { DoNotDetach = 0, DetachAndPreserveWorksets = 1, DetachAndDiscardWorksets = 2, ClearTransmittedSaveAsNewCentral = 3 }

    /// <summary>Stand-in only: how the in-memory model holds one workset (Revit keeps them in the file).</summary>
    internal class WorksetDoModelo : Element
    {
        internal int Numero;
        internal WorksetKind Tipo = WorksetKind.UserWorkset;
        internal bool Aberto = true;
        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            Numero = (int)o["worksetId"];
            Tipo = Enum.Parse<WorksetKind>((string)o["kind"] ?? "UserWorkset");
            Aberto = (bool?)o["isOpen"] ?? true;
        }
        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            o["worksetId"] = Numero; o["kind"] = Tipo.ToString(); o["isOpen"] = Aberto;
        }
    }

    public partial class WorksetId
    {
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public override bool Equals(object o) => o is WorksetId w && w.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
    }

    public partial class Workset
    {
        internal Workset(WorksetDoModelo w) { Id = new WorksetId(w.Numero); Name = w.Name; Kind = w.Tipo; IsOpen = w.Aberto; }
        public WorksetId Id { get; }
        public string Name { get; }
        public WorksetKind Kind { get; }
        public bool IsOpen { get; }
    }

    public partial class FilteredWorksetCollector : IEnumerable<Workset>
    {
        private IEnumerable<WorksetDoModelo> fonte;
        public FilteredWorksetCollector(Document document)
        {
            if (!document.IsWorkshared) throw new Autodesk.Revit.Exceptions.ArgumentException("O documento não é compartilhado.");
            fonte = document.Elementos.OfType<WorksetDoModelo>();
        }
        public FilteredWorksetCollector OfKind(WorksetKind worksetKind) { fonte = fonte.Where(w => w.Tipo == worksetKind); return this; }
        public IEnumerator<Workset> GetEnumerator() => fonte.Select(w => new Workset(w)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class WorksetConfiguration
    {
        internal readonly WorksetConfigurationOption Opcao;
        internal readonly HashSet<int> Abrir = new HashSet<int>();
        public WorksetConfiguration(WorksetConfigurationOption option) { Opcao = option; }
        public void Open(IList<WorksetId> worksetIds) { foreach (var w in worksetIds) Abrir.Add(w.IntegerValue); }
    }

    public partial class OpenOptions
    {
        internal WorksetConfiguration Worksets;
        /// <summary>
        /// OpenDocumentFile in this stub ignores Audit and AllowOpeningLocalByWrongUser; in Revit,
        /// Audit set to true makes the open run an audit of the model.
        /// </summary>
        public bool Audit { get; set; }
        public bool AllowOpeningLocalByWrongUser { get; set; }
        public DetachFromCentralOption DetachFromCentralOption { get; set; }
        public void SetOpenWorksetsConfiguration(WorksetConfiguration config) => Worksets = config;
    }

    public partial class ModelPath
    {
        internal ModelPath(string caminho) { Caminho = caminho; }
        internal string Caminho { get; }
        public bool Empty => string.IsNullOrEmpty(Caminho);
    }

    public static partial class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string strPath) => new ModelPath(strPath);
    }

    /// <summary>
    /// Empty in this stub; Revit's interface declares GetSaveModifiedLinksOption, which Unload
    /// calls to learn whether to save changed shared coordinates.
    /// </summary>
    public interface ISaveSharedCoordinatesCallback { }

    /// <summary>A linked Revit model's type; "loaded" (default true) and "nested" in the JSON form.</summary>
    public partial class RevitLinkType : ElementType
    {
        private bool carregado = true;
        public bool IsNestedLink { get; internal set; }

        public static bool IsLoaded(Document document, ElementId typeId) =>
            document.GetElement(typeId) is RevitLinkType t ? t.carregado
                : throw new Autodesk.Revit.Exceptions.ArgumentException($"{typeId} não é um tipo de vínculo.");

        /// <summary>Unloads the link; like Revit, not inside an open transaction.</summary>
        public void Unload(ISaveSharedCoordinatesCallback callback)
        {
            if (Document.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Não se descarrega um vínculo com uma transação aberta.");
            carregado = false;
        }

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            carregado = (bool?)o["loaded"] ?? true;
            IsNestedLink = (bool?)o["nested"] ?? false;
        }
        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            if (!carregado) o["loaded"] = false;
            if (IsNestedLink) o["nested"] = true;
        }
    }

    public partial class Document
    {
        public bool IsWorkshared => Elementos.OfType<WorksetDoModelo>().Any();
        public bool IsDetached { get; internal set; }
    }

    public partial class FailuresAccessor
    {
        internal readonly List<(bool Aviso, string Texto)> Falhas = new List<(bool, string)>();
        internal FailuresAccessor() { }
        public void DeleteAllWarnings() => Falhas.RemoveAll(f => f.Aviso);
    }
}

namespace Autodesk.Revit.DB.Events
{
    public partial class FailuresProcessingEventArgs : EventArgs
    {
        private readonly FailuresAccessor acessor;
        internal FailuresProcessingEventArgs(FailuresAccessor a) { acessor = a; }
        public FailuresAccessor GetFailuresAccessor() => acessor;
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

        /// <summary>
        /// Opens the model; for a workshared one the worksets configuration decides which user
        /// worksets are open, and a detach option leaves the copy detached from its central.
        /// </summary>
        public Document OpenDocumentFile(ModelPath modelPath, OpenOptions openOptions)
        {
            var d = OpenDocumentFile(modelPath.Caminho);
            if (openOptions?.Worksets != null && d.IsWorkshared)
                foreach (var w in d.Elementos.OfType<WorksetDoModelo>().Where(w => w.Tipo == WorksetKind.UserWorkset))
                    w.Aberto = openOptions.Worksets.Opcao == WorksetConfigurationOption.OpenAllWorksets || openOptions.Worksets.Abrir.Contains(w.Numero);
            // Any detach option only sets IsDetached here; with DetachAndDiscardWorksets Revit
            // also drops the worksets, which this stub keeps, so IsWorkshared stays true.
            if (openOptions != null && openOptions.DetachFromCentralOption != DetachFromCentralOption.DoNotDetach) d.IsDetached = true;
            return d;
        }
    }
}
