// Stand-in for Revit's API (Autodesk.Revit.DB.ExtensibleStorage): the filter that finds elements
// carrying an entity of a schema (schemas and entities: stubs/RevitAPI/DB/ArmazenamentoEsquemas.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        internal bool TemEntidade(Guid guid) => entidades.ContainsKey(guid);
    }

    public partial class ExtensibleStorageFilter : ElementFilter
    {
        private readonly Guid guid;
        public ExtensibleStorageFilter(Guid schemaGuid) { guid = schemaGuid; }
        internal override bool Testa(Element e) => e.TemEntidade(guid);
    }
}
