/*
 * Reads and repairs the phase-busbar comb family loaded in a Revit project. DescreverFamiliaPente
 * builds a text report of the family and its types in the project. When the family is editable, it
 * also opens the family document and lists the parameters, arrays, solids, nested instances,
 * connectors, labelled dimensions and reference planes inside it. CorrigirFamiliaPente uses
 * AcharFamiliaPente and VersaoPente to skip families that are already corrected. Otherwise it
 * opens the family, runs ApagarDentesAntigos and then PorDentes in one transaction, and loads the
 * result back into the project. Both paths close the family document in a finally block without
 * saving it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace DalreTor.Services
{
    // As funções do Revit usadas pela fiação elétrica.
    public static partial class FiacaoRevit
    {
        public static string DescreverFamiliaPente(Document doc)
        {
            var sb = new StringBuilder();
            // Exact-name families sort before families that only share the prefix. Unlike
            // AcharFamiliaPente, there is no tie-break on type count, so among several prefixed
            // names the collector order decides.
            var fam = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .Where(f => Montador.Norm(f.Name).StartsWith("BARRAMENTO DE FASE"))
                .OrderBy(f => Montador.Norm(f.Name) == "BARRAMENTO DE FASE" ? 0 : 1).FirstOrDefault();
            if (fam == null)
            {
                // The Ralnetix comb type is checked only to choose which of the two "missing
                // family" messages to print.
                var sys = PenteRalnetix.Tipo(doc);
                sb.AppendLine(sys != null ? "  sem a 'Barramento de Fase'; Pente Ralnetix no projeto"
                                          : "  o projeto não tem a família de pente 'Barramento de Fase'");
                return sb.ToString();
            }
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var fmt = new ContextoFormato { inv = inv, doc = doc };
            var tipos = fam.GetFamilySymbolIds().Select(id => doc.GetElement(id) as FamilySymbol)
                .Where(x => x != null).ToList();
            sb.AppendLine(string.Format(inv, "  família '{0}' (id {1}) · categoria {2} · posicionamento {3} · editável {4}",
                fam.Name, fam.Id.Value, fam.FamilyCategory?.Name, fam.FamilyPlacementType, fam.IsEditable));
            sb.AppendLine("  tipos no projeto: " + string.Join(" | ", tipos.Select(x => x.Name)));
            var fpente = FamiliaPente.Achar(doc);
            if (fpente != null)
                sb.AppendLine(string.Format(inv, "  o plugin lê: monofásico até {0}, bifásico até {1}, trifásico até {2} ligações",
                    fpente.Maximo(1), fpente.Maximo(2), fpente.Maximo(3)));
            // VersaoPente returns 0 when the parameter is absent, so a family that was never
            // corrected always falls into the "NÃO corrigida" branch.
            int ver = VersaoPente(fam, doc);
            sb.AppendLine(ver >= VERSAO_PENTE
                ? string.Format(inv, "  CORRIGIDA pelo plugin (Versão Ralnetix {0}): dentes um a um, qualquer tamanho pelo 'Diminuir barramento', 'Pinos para cima'", ver)
                : "  ainda NÃO corrigida pelo plugin (os dentes são arranjos por fase: 4 e 5 pinos trifásico, 3 bifásico e 1 monofásico quebram) — o 'Montar' corrige");
            // EditFamily needs an editable family; for any other family the report stops after the
            // project-level summary.
            if (!fam.IsEditable) return sb.ToString();
            Document fd = null;
            try
            {
                // EditFamily opens a separate family document; the finally block closes it with
                // false, so nothing read here is saved.
                fd = doc.EditFamily(fam);
                var fm = fd.FamilyManager;
                var tipos2 = fm.Types.Cast<FamilyType>().ToList();
                sb.AppendLine(string.Format(inv, "  tipos na família ({0}): {1}", tipos2.Count, string.Join(" | ", tipos2.Select(x => x.Name))));
                // Vis gives the name of the family parameter bound to an element's visibility. It
                // returns an empty string when there is no such parameter or on any exception, and
                // callers then print "sempre".
                Func<Element, string> Vis = fd2 =>
                {
                    try
                    {
                        var vp = fd2.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM);
                        return fm.GetAssociatedFamilyParameter(vp)?.Definition.Name ?? "";
                    }
                    catch { return ""; }
                };
                sb.AppendLine("  PARÂMETROS — nome · tipo/instância · dado · fórmula · [valor em cada tipo, na ordem acima]:");
                foreach (FamilyParameter p in fm.Parameters.Cast<FamilyParameter>().OrderBy(x => x.Definition.Name))
                {
                    // Built-in parameters are skipped, so only parameters the family itself
                    // defines are listed.
                    if ((p.Definition as InternalDefinition) != null && ((InternalDefinition)p.Definition).BuiltInParameter != BuiltInParameter.INVALID) continue;
                    // The data-type id is cut after the last ':' and before the first '-'. For
                    // example, "autodesk.spec.aec:length-2.0.0" becomes "length". A hyphen at
                    // position 0 is kept because the check is h > 0.
                    string dt = ""; try { dt = p.Definition.GetDataType()?.TypeId ?? ""; int c = dt.LastIndexOf(':'); if (c >= 0) dt = dt.Substring(c + 1); int h = dt.IndexOf('-'); if (h > 0) dt = dt.Substring(0, h); } catch { }
                    // The bracketed values follow the order of tipos2, the same order printed in
                    // the "tipos na família" line.
                    sb.AppendLine(string.Concat("    '", p.Definition.Name, "' · ", (p.IsInstance ? "instância" : "tipo"), " · ", dt, " · ",
                        (string.IsNullOrEmpty(p.Formula) ? "sem fórmula" : "= " + p.Formula), " · [", string.Join(" | ", tipos2.Select(ft => fmt.ValorDoParametro(ft, p))), "]"));
                }
                sb.AppendLine("  ARRANJOS — id · classe · número · parâmetro do número · membros (classe:categoria@centro mm):");
                foreach (BaseArray a in new FilteredElementCollector(fd).OfClass(typeof(BaseArray)).Cast<BaseArray>())
                {
                    string num = ""; try { num = a.Label?.Definition.Name ?? ""; } catch { }
                    var membros = new List<string>();
                    try
                    {
                        // Members are capped at 30 per array so that one large array cannot make
                        // its line unbounded.
                        foreach (ElementId mid in a.GetOriginalMemberIds().Concat(a.GetCopiedMemberIds()).Take(30))
                        {
                            // The centre is the midpoint of the bounding box; elements without a
                            // box get no "@" part.
                            var el = fd.GetElement(mid); var bb = el?.get_BoundingBox(null);
                            membros.Add(string.Format(inv, "{0} {1}:{2}{3}", mid.Value, el?.GetType().Name, el?.Category?.Name,
                                bb != null ? "@" + fmt.Ponto((bb.Min + bb.Max) / 2.0) : ""));
                        }
                    }
                    catch { }
                    // num is the label parameter driving the array's count, left empty when
                    // unlabelled or when reading the label fails.
                    sb.AppendLine(string.Format(inv, "    arranjo {0} · {1} · {2} · '{3}' · {4}", a.Id.Value, a.GetType().Name, a.NumMembers, num, string.Join(", ", membros)));
                }
                sb.AppendLine("  PEÇAS SÓLIDAS — id · classe · caixa (mm) · visível por:");
                foreach (GenericForm g in new FilteredElementCollector(fd).OfClass(typeof(GenericForm)).Cast<GenericForm>())
                {
                    var bb = g.get_BoundingBox(null);
                    string v = Vis(g);
                    // A GenericForm whose IsSolid is false is a void, shown as "(vazio)".
                    sb.AppendLine(string.Format(inv, "    {0} · {1}{2} · {3} · {4}", g.Id.Value, g.GetType().Name, g.IsSolid ? "" : " (vazio)",
                        bb != null ? fmt.Ponto(bb.Min) + "…" + fmt.Ponto(bb.Max) : "sem caixa", v.Length > 0 ? "'" + v + "'" : "sempre"));
                }
                sb.AppendLine("  INSTÂNCIAS ANINHADAS — id · família : tipo · centro (mm) · visível por:");
                foreach (FamilyInstance fi in new FilteredElementCollector(fd).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
                {
                    var bb = fi.get_BoundingBox(null); string v = Vis(fi);
                    sb.AppendLine(string.Format(inv, "    {0} · {1} : {2} · {3} · {4}", fi.Id.Value, fi.Symbol?.FamilyName, fi.Symbol?.Name, bb != null ? fmt.Ponto((bb.Min + bb.Max) / 2.0) : "", v.Length > 0 ? "'" + v + "'" : "sempre"));
                }
                sb.AppendLine("  CONECTORES — id · domínio · origem (mm):");
                foreach (ConnectorElement c in new FilteredElementCollector(fd).OfClass(typeof(ConnectorElement)).Cast<ConnectorElement>())
                {
                    string o = ""; try { o = fmt.Ponto(c.Origin); } catch { }
                    sb.AppendLine(string.Format(inv, "    {0} · {1} · {2}", c.Id.Value, c.Domain, o));
                }
                sb.AppendLine("  COTAS COM RÓTULO — id · rótulo · valor:");
                foreach (Dimension d in new FilteredElementCollector(fd).OfClass(typeof(Dimension)).Cast<Dimension>())
                {
                    string rot = ""; try { rot = d.FamilyLabel?.Definition.Name ?? ""; } catch { }
                    // Unlabelled dimensions are not printed. A multi-segment dimension has no
                    // single Value, so it shows "multi".
                    if (rot.Length > 0) sb.AppendLine(string.Format(inv, "    {0} · '{1}' · {2}", d.Id.Value, rot, d.Value.HasValue ? fmt.Mm(d.Value.Value) + " mm" : "multi"));
                }
                sb.AppendLine("  PLANOS DE REFERÊNCIA — nome · ponto (mm) · normal:");
                foreach (ReferencePlane r in new FilteredElementCollector(fd).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>())
                    sb.AppendLine(string.Format(inv, "    '{0}' · {1} · {2}", r.Name, fmt.Ponto(r.BubbleEnd), fmt.Ponto(r.Normal)));
            }
            catch (Exception ex) { sb.AppendLine("  (não consegui abrir a família: " + ex.Message + ")"); }
            finally { try { fd?.Close(false); } catch { } }
            return sb.ToString();
        }

        // a família do 'Barramento de Fase' (a de nome exato primeiro) e, se houver mais de uma,
        // a que tem mais tipos
        internal static Family AcharFamiliaPente(Document doc)
        {
            // For example, "BARRAMENTO DE FASE" with 2 types beats a prefixed "BARRAMENTO DE FASE
            // 2" with 5 types. Only among equally ranked names does the family with more types
            // win.
            return new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .Where(f => Montador.Norm(f.Name).StartsWith("BARRAMENTO DE FASE"))
                .OrderBy(f => Montador.Norm(f.Name) == "BARRAMENTO DE FASE" ? 0 : 1)
                .ThenByDescending(f => f.GetFamilySymbolIds().Count)
                .FirstOrDefault();
        }

        // a versão que a correção deixa na família (o parâmetro "Versão Ralnetix" de um dos tipos)
        static int VersaoPente(Family fam, Document doc)
        {
            try
            {
                // Only the first resolvable type is read. A missing or non-integer parameter, or
                // any exception, yields 0, which counts as uncorrected.
                var tipo = fam.GetFamilySymbolIds().Select(id => doc.GetElement(id) as FamilySymbol)
                    .FirstOrDefault(x => x != null);
                var p = tipo?.LookupParameter("Versão Ralnetix");
                return p != null && p.StorageType == StorageType.Integer ? p.AsInteger() : 0;
            }
            catch { return 0; }
        }

        // liga ou desliga o booleano "Pinos para cima"; devolve true se ficou certo
        static bool DefinirPinosParaCima(FamilyInstance fi, bool cima)
        {
            var p = fi?.LookupParameter("Pinos para cima");
            if (p == null || p.IsReadOnly) return false;
            // Set is only called when the current value differs, so a parameter already at the
            // wanted value returns true without a write. A null instance, or a missing or
            // read-only parameter, returns false.
            try { return p.AsInteger() == (cima ? 1 : 0) || p.Set(cima ? 1 : 0); }
            catch { return false; }
        }

        // O 'Montar' corrige a família do pente que vem no projeto: os dentes do fabricante são arranjos por fase que o
        // 'Diminuir barramento' não acerta. Abre-se a família, apagam-se os dentes antigos, põem-se os dentes um a um e
        // recarrega-se no projeto. Uma família já corrigida (a "Versão Ralnetix" de 1 em diante) fica como está.
        public static string CorrigirFamiliaPente(Document doc)
        {
            // An empty string means there is nothing to report: no family, a family that cannot be
            // edited, or a family already at VERSAO_PENTE or above.
            var fam = AcharFamiliaPente(doc);
            if (fam == null || !fam.IsEditable) return "";
            if (VersaoPente(fam, doc) >= VERSAO_PENTE) return ""; // já corrigida
            // Revit does not allow EditFamily while the project document has an open transaction,
            // so this case is reported instead of attempted.
            if (doc.IsModifiable)
                return "pente: a família 'Barramento de Fase' precisa de correção, mas não dá no meio de uma transação";
            Document fd = null;
            try
            {
                fd = doc.EditFamily(fam);
                var fm = fd.FamilyManager;
                // ColetaErros is installed as the failures preprocessor with non-modal handling,
                // so failures are collected instead of raising dialogs. Any collected error is
                // treated as failure, even after a successful Commit.
                var erros = new ColetaErros();
                int apagados; int dentes; string vis;
                using (var t = new Transaction(fd, "Ralnetix: corrigir o pente"))
                {
                    var o = t.GetFailureHandlingOptions(); o.SetFailuresPreprocessor(erros); o.SetClearAfterRollback(true); o.SetForcedModalHandling(false); t.SetFailureHandlingOptions(o);
                    t.Start();
                    // The old teeth must be deleted before PorDentes adds the new ones; PorDentes
                    // also supplies the visibility text used in the message.
                    apagados = ApagarDentesAntigos(fd);
                    dentes = PorDentes(fd, fm, out vis);
                    var st = t.Commit();
                    // Returning here skips LoadFamily, and the finally block discards the family
                    // document, so the project keeps its old family.
                    if (st != TransactionStatus.Committed || erros.Erros.Count > 0)
                        return "pente: não consegui corrigir a família 'Barramento de Fase' — " + (erros.Erros.Count > 0 ? string.Join(" / ", erros.Erros) : "o Revit desfez (" + st.ToString() + ")");
                }
                // The edited family is loaded into the project only after the commit has
                // succeeded, using the CargaPente load options.
                fd.LoadFamily(doc, new CargaPente());
                return string.Format("pente: corrigi a família 'Barramento de Fase' e recarreguei no projeto — ", apagados) +
                    string.Format("tirei os arranjos por fase ({0} peça(s) apagadas), ", apagados) +
                    string.Format("pus {0} dentes um a um (qualquer tamanho pelo 'Diminuir barramento'), {1}, e o 'Pinos para cima'", dentes, vis);
            }
            catch (Exception ex) { return "pente: não consegui corrigir a família 'Barramento de Fase' — " + ex.Message; }
            finally { try { fd?.Close(false); } catch { } }
        }

        // os dentes do fabricante genérico estão em arranjos por fase: apagam-se, junto com os grupos que os reúnem
        // e os tipos desses grupos
        static int ApagarDentesAntigos(Document fd)
        {
            // Every array is gathered together with its original and copied members, so the teeth
            // disappear along with the array that generates them.
            var arr = new FilteredElementCollector(fd).OfClass(typeof(BaseArray)).Cast<BaseArray>().ToList();
            var ids = new List<ElementId>();
            foreach (var a in arr)
            {
                try { ids.AddRange(a.GetOriginalMemberIds()); ids.AddRange(a.GetCopiedMemberIds()); } catch { }
                ids.Add(a.Id);
            }
            var grupos = new FilteredElementCollector(fd).OfClass(typeof(Group)).Cast<Group>().ToList();
            // Group type ids are captured before deletion because they are deleted separately,
            // after their groups are gone.
            var tiposDeGrupo = grupos.Select(g => g.GroupType?.Id).Where(id => id != null).Distinct().ToList();
            ids.AddRange(grupos.Select(g => g.Id));
            // Distinct stops the same id from being passed to Delete twice when an element belongs
            // to several arrays or groups.
            ids = ids.Distinct().ToList();
            int n = 0;
            // apaga junto com o que depende — o arranjo traz peças e cotas que iriam sobrar
            try { n += fd.Delete(ids).Count; }
            catch { foreach (var id in ids) if (fd.GetElement(id) != null) try { n += fd.Delete(id).Count; } catch { } }
            // peças sólidas soltas, finas (até 8 mm de largura) e abaixo da origem, também se apagam
            foreach (var el in new FilteredElementCollector(fd).OfClass(typeof(GenericForm)).ToElements())
            {
                var bb = el.get_BoundingBox(null);
                // Lengths are scaled to millimetres with MM_PE. For example, a form 6 mm wide
                // along X with its lowest point at Z = -20 mm is deleted. A form 10 mm wide, or
                // one whose lowest point is at Z = 0, is kept.
                if (bb == null || (bb.Max.X - bb.Min.X) * MM_PE > 8.0 || bb.Min.Z * MM_PE > -1.0) continue;
                try { n += fd.Delete(el.Id).Count; } catch { }
            }
            // Group types already removed along with their groups are skipped. These deletions are
            // not added to n.
            foreach (var gt in tiposDeGrupo)
            {
                if (fd.GetElement(gt) == null) continue;
                try { fd.Delete(gt); } catch { }
            }
            return n;
        }
    }
}
