/*
 * Places Revit views as viewports on a sheet without overlap, and adds helpers for the window: tag
 * rules per category and family, growing a bounding box, reading text size, finding views by name
 * and measuring XY distance. SecaoNaFolha creates a viewport, applies a cached title or no-title
 * type and measures it. CaiuProxEscala and RetCouberamGrade then search for a free rectangle with
 * RetDentro. The three structs are passed by ref, so counters, cached type ids and occupied
 * rectangles build up across calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

using Microsoft.Win32;

using DalreTor.Models;
using DalreTor.Services;

namespace DalreTor.Views
{
    public partial class KitEleWindow : Window
    {
        /// <summary>
        /// Static brushes shared by every instance of the window; the RGB values give a dark slate,
        /// an amber and a red tone.
        /// </summary>
        private static readonly Brush COR_NORMAL = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42));
        private static readonly Brush COR_AVISO  = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 84, 9));
        private static readonly Brush COR_ERRO   = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 28, 28));

        // ================================================================
        // AUXILIARES
        // ================================================================

        // --- Regras de tag por categoria + família ---

        // Famílias que NÃO devem ser tagueadas em plantas
        private static readonly string[] FAMILIAS_NAO_TAGUEAR =
            { "PLACA", "Módulo de Tecla", "Caixa Elétrica", "Caixa_Laje",
              "Prolongador", "Posição Livre", "2 Tomadas" };

        /// <summary>Categoria, filtro de família, tag, tipo de tag</summary>
        private static readonly (BuiltInCategory, string, string, string)[] REGRAS_TAG =
        {
            (BuiltInCategory.OST_Conduit, "",                               "Ralnetix_fiação",                               ""),
            (BuiltInCategory.OST_LightingFixtures, "Ponto de Luz",          "Tag de Luminárias de Teto",                  "Tag de Luminárias de Teto"),
            (BuiltInCategory.OST_LightingDevices, "Interruptor",            "Tag para Interruptor",                       ""),
            (BuiltInCategory.OST_LightingDevices, "Pulsador",               "Tag para Interruptor",                       ""),
            (BuiltInCategory.OST_LightingDevices, "Campainha",              "Tag para Interruptor",                       ""),
            (BuiltInCategory.OST_ElectricalFixtures,"Tomada",               "Tag Composto_N°Circ_Legenda_Pot._Tomada",    ""),
            (BuiltInCategory.OST_ElectricalFixtures,"Ponto de Força",      "Tag Composto_N°Circ_Legenda_Pot._Tomada",    ""),
            (BuiltInCategory.OST_TelephoneDevices,"Tomada Telefone",       "Ralnetix_telefone",                             ""),
            (BuiltInCategory.OST_LightingFixtures, "OCTOGONAL",             "ZENMEVEX_ELE_TAG_LUMINÁRIA-CAIXA-OCTOGONAL",      ""),
            (BuiltInCategory.OST_LightingFixtures, "ARANDELA",              "ZENMEVEX_ELE_TAG_ARANDELA",                       ""),
            (BuiltInCategory.OST_LightingDevices, "MODULO-INTERRUPTOR",     "ZENMEVEX_ELE_TAG_INTERRUPTOR",                    "Circuito/Retorno"),
            (BuiltInCategory.OST_LightingDevices, "MODULO-PULSADOR",        "ZENMEVEX_ELE_TAG_INTERRUPTOR",                    "Circuito/Retorno"),
            (BuiltInCategory.OST_ElectricalFixtures,"MODULO-TOMADA",        "ZENMEVEX_ELE_TAG_PONTO-ELÉTRICO",                 "Circuito/Potência"),
            (BuiltInCategory.OST_ElectricalFixtures,"PONTO-DE-AR-CONDICIONADO","ZENMEVEX_ELE_TAG_PONTO-ELÉTRICO",              "Circuito/Potência"),
            (BuiltInCategory.OST_ElectricalFixtures,"CHUVEIRO",             "ZENMEVEX_ELE_TAG_PONTO-ELÉTRICO",                 "Circuito/Potência"),
            (BuiltInCategory.OST_NurseCallDevices, "PONTO-DE-INTERFONE",    "ZENMEVEX_ELE_TAG_NURSE-CALL-KIT",                 "Peça - Ponto de comunicação"),
            (BuiltInCategory.OST_CommunicationDevices, "PONTO-DE-COMUNICACAO","ZENMEVEX_ELE_TAG_NURSE-CALL-KIT",               "Peça - Ponto de comunicação"),
        };

        /// <summary>
        /// Grows the running min/max bounds to include p and sets any once a point counts; a null
        /// point changes nothing. Mins must start high and maxes low, e.g. bounds 0..1 with
        /// p=(2,-1,0.5) become maxX 2 and minY -1.
        /// </summary>
        private static void ExpandIfAvailable(XYZ p, ref (double minX,double minY,double minZ,double maxX,double maxY,double maxZ,bool any) a)
        {
            if (p == null) return;
            // Each if on these lines is a separate statement, so min and max are checked
            // independently.
            if (p.X<a.minX) a.minX=p.X; if (p.X>a.maxX) a.maxX=p.X;
            if (p.Y<a.minY) a.minY=p.Y; if (p.Y>a.maxY) a.maxY=p.Y;
            if (p.Z<a.minZ) a.minZ=p.Z; if (p.Z>a.maxZ) a.maxZ=p.Z; a.any=true;
        }

        /// <summary>
        /// Tamanho do texto do tipo, em mm; -1 se não for possível ler.
        /// </summary>
        internal static double TextoMmDoTipo(TextNoteType t)
        {
            // TEXT_SIZE is stored in internal feet and converted to millimetres, e.g. 0.0082021 ft
            // gives about 2.5 mm; a missing parameter or any exception yields -1.
            try { var bi = t.get_Parameter(BuiltInParameter.TEXT_SIZE); return bi == null ? -1 : UnitUtils.ConvertFromInternalUnits(bi.AsDouble(), UnitTypeId.Millimeters); }
            catch { return -1; }
        }

        /// <summary>
        /// Cria viewport na folha e aplica o tipo de viewport com ou sem título (tipos guardados em cache).
        /// Retorna (viewport, largura, altura, sobreTopoCentro); com título a altura inclui a faixa do título
        /// e o centro é deslocado para cima.
        /// </summary>
        private (Viewport vp, double w, double h, double sobreTopoCentro) SecaoNaFolha(ViewSheet f, ElementId vid, double x, double y, bool comTitulo, ref TiposTitulo tipos)
        {
            Viewport vp = null;
            // A failed creation is swallowed and a null viewport is returned with zero size, which
            // callers check before using it.
            try { vp = Viewport.Create(_doc, f.Id, vid, new XYZ(x, y, 0)); } catch {}
            if (vp == null) return (null, 0, 0, 0);

            // The type id is looked up only while the cached value is InvalidElementId and is
            // stored in tipos by ref, so later calls reuse it; if the lookup fails, the viewport
            // keeps its default type and the lookup runs again next time.
            if (comTitulo) { if (tipos.comTituloId == ElementId.InvalidElementId) tipos.comTituloId = TipoViewportComTitulo(vp);
                             if (tipos.comTituloId != ElementId.InvalidElementId) { try { vp.ChangeTypeId(tipos.comTituloId); } catch { } } }
            else { if (tipos.semTituloId == ElementId.InvalidElementId) tipos.semTituloId = TipoViewportSemTitulo(vp);
                   if (tipos.semTituloId != ElementId.InvalidElementId) { try { vp.ChangeTypeId(tipos.semTituloId); } catch { } } }
            // Measured after the type change, in sheet units, so the size reflects the applied
            // type.
            var r = vp.GetBoxOutline();
            double w = r.MaximumPoint.X - r.MinimumPoint.X, h = r.MaximumPoint.Y - r.MinimumPoint.Y;
            // A titled viewport reserves 0.03 more height and shifts its box centre up by half of
            // that, leaving the band below the box, e.g. a 0.5×0.3 box becomes 0.5×0.33 with
            // offset 0.015.
            return comTitulo ? (vp, w, h + 0.03, 0.015) : (vp, w, h, 0);
        }

        /// <summary>Retângulo dentro da área útil e sem sobrepor os já ocupados.</summary>
        private static bool RetDentro(double[] c, ref AreaFolha a)
        {
            // c is [minX, minY, maxX, maxY]; the 1e-6 tolerance lets a rectangle that exactly
            // touches an edge of the usable area pass.
            if (c[0] < a.esq - 1e-6 || c[2] > a.dir + 1e-6 || c[1] < a.uB - 1e-6 || c[3] > a.topo + 1e-6)
                return false;
            // Rejected if it overlaps any rectangle already placed on this sheet.
            foreach (var o in a.ocupados)
                if (RetsSobrepoem(c, o)) return false;
            return true;
        }

        /// <summary>Posiciona a viewport no primeiro candidato livre ou, se nenhum servir, numa grade
        /// varrida de cima para baixo e da direita para a esquerda. Se não couber, apaga a viewport.</summary>
        private bool RetCouberamGrade((Viewport vp, double, double, double) it, double[][] cands,
            ref Contadores cont, ref AreaFolha area)
        {
            // primeiro candidato livre
            double[] melhor = null;
            // Candidates are tried in the order given and the first free one wins; the grid search
            // below runs only if none fits.
            foreach (var c in cands) if (RetDentro(c, ref area)) { melhor = c; break; }
            // grade: topo→baixo, dir→esq, passo 0.02
            if (melhor == null)
                for (double y = area.topo - it.Item3; y >= area.uB - 1e-6 && melhor == null; y -= 0.02)
                    for (double x = area.dir - it.Item2; x >= area.esq - 1e-6; x -= 0.02)
                        { var c = new[] {x, y, x+it.Item2, y+it.Item3}; if (RetDentro(c, ref area)) { melhor = c; break; } }
            // The grid starts with the rectangle's top at area.topo and its right edge at
            // area.dir, stepping 0.02 left, then 0.02 down; e.g. with dir 0.8 and width 0.3 the
            // first x is 0.5.
            if (melhor != null)
            {
                // Item4 lifts the box centre above the rectangle's centre, so a titled viewport
                // keeps its title band inside the reserved rectangle.
                it.vp.SetBoxCenter(new XYZ((melhor[0]+melhor[2])/2, (melhor[1]+melhor[3])/2 + it.Item4, 0));
                // Recorded so later placements on the same sheet avoid it.
                area.ocupados.Add(melhor);
                return true;
            }
            // A viewport that fits nowhere is deleted and counted in naoCouberam; a failed delete
            // is ignored but still counted.
            try { _doc.Delete(it.vp.Id); } catch { }
            cont.naoCouberam++;
            return false;
        }

        /// <summary>Fator (até 1) para a viewport caber no retângulo r.</summary>
        internal static double FatorEncaixe(
            (Viewport vp, double w, double h, double sobreTopoCentro) k,
            double[] r) { return k.w <= 0 || k.h <= 0 ? 1 : Math.Min(1.0, Math.Min((r[2]-r[0])/k.w, (r[3]-r[1])/k.h)); }

        /// <summary>
        /// Aumenta a escala da vista até a viewport caber no retângulo r e a posiciona (topo centralizado ou grade).
        /// Se não couber, posiciona mesmo assim sobreposta e conta.
        /// </summary>
        private bool CaiuProxEscala(
            (Viewport vp, double w, double h, double sobreTopoCentro) k,
            View vista, double[] r,
            ref Contadores cont,
            ref TiposTitulo tipos,
            ref AreaFolha area)
        {
            // Target size; it starts as the rectangle r and may later shrink.
            double gw = r[2]-r[0], gh = r[3]-r[1];
            // Up to 4 rounds; each rescales, then tries the top of r and then the whole area, and
            // a failed round lowers the target to 80% of the current viewport size.
            for (int a = 0; a < 4 && k.vp != null; a++)
            {
                // Up to 6 rescales per round, stopping early once the viewport fits or when the
                // target is 0.03 or smaller.
                for (int i = 0; i < 6 && k.vp != null && gw > 0.03 && gh > 0.03; i++)
                {
                    if (k.w <= gw && k.h <= gh) break;
                    // nova escala proporcional ao excesso, com 3% de folga
                    int cur = vista.Scale > 0 ? vista.Scale : 100;
                    // A larger scale number draws the view smaller; e.g. scale 100, w 0.6 on gw
                    // 0.4, h 0.3 on gh 0.4 gives ratio 1.5, so 100×1.5×1.03=154.5, rounded up to
                    // 155.
                    int tv = (int)Math.Ceiling(cur * Math.Max(k.w / gw, k.h / gh) * 1.03);
                    // Ensures the scale grows by at least 5 each step even when rounding would
                    // not.
                    if (tv <= cur) tv = cur + 5;
                    // If the scale can't be set, rescaling stops and placement is tried at the
                    // current size.
                    try { vista.Scale = tv; } catch { break; }
                    // The old viewport's box reflects the old scale, so it is deleted; after
                    // Regenerate the view is placed again, always with a title, at the area's
                    // top-right corner and measured anew.
                    try { _doc.Delete(k.vp.Id); } catch { }
                    _doc.Regenerate(); k = SecaoNaFolha(area.folha, vista.Id, area.dir, area.topo, true, ref tipos);
                }
                // Recreation failed, so nothing remains to place.
                if (k.vp == null) return false;
                // centralizada no topo do retângulo
                double xc = (r[0]+r[2])/2;
                // Top-aligned to r and centred horizontally on it.
                double[] c = new[] {xc - k.w/2, r[3]-k.h, xc + k.w/2, r[3]};
                // Placement is tried first at the top of r.
                if (RetDentro(c, ref area))
                    { k.vp.SetBoxCenter(new XYZ(xc, r[3]-k.h/2+k.sobreTopoCentro, 0)); area.ocupados.Add(c); return true; }
                // grade varrida topo→baixo/dir→esq, passo 0.02
                for (double y = area.topo - k.h; y >= area.uB - 1e-6; y -= 0.02)
                {
    // The fallback grid covers the whole usable area, not just r, from top-right toward
    // bottom-left.
    for (double x = area.dir - k.w; x >= area.esq - 1e-6; x -= 0.02)
                    {
                        c = new[] {x, y, x + k.w, y + k.h};
                        if (RetDentro(c, ref area))
                            { k.vp.SetBoxCenter(new XYZ(x + k.w/2, y + k.h/2 + k.sobreTopoCentro, 0)); area.ocupados.Add(c); return true; }
                    }
                }
                // reduz o limite e tenta de novo
                gw = k.w*0.8; gh = k.h*0.8;
            }
            // Reached after all rounds fail; the viewport stays on the sheet at the top of r even
            // if it overlaps, and is not added to ocupados.
            if (k.vp == null) return false;
            // não coube: posiciona mesmo assim (sobreposta) e conta
            k.vp.SetBoxCenter(new XYZ((r[0]+r[2])/2, r[3]-k.h/2+k.sobreTopoCentro, 0));
            // Counts overlapping placements so the caller can report them.
            cont.sobrepostas++;
            return true;
        }

        // ---- Vista localizada por tipo e nome ----

        private View FindVista(System.Type t, string nm)
        {
            // Returns the first non-template view of the given class whose name matches ignoring
            // case; null if none does.
            foreach (var v in new FilteredElementCollector(_doc).OfClass(t).Cast<View>())
                if (!v.IsTemplate && v.Name.Equals(nm, StringComparison.OrdinalIgnoreCase)) return v;
            return null;
        }

        // ---- Peças por ID ----

        private IEnumerable<ElementId> ElementIdsDaPecaCompleto(PecaModel p)
        {
            // Delegates to the calculator using the piece's Id.
            return _calculator.ElementIdsDaPecaCompleto(p.Id);
        }

        /// <summary>
        /// The group key is ignored; only the element ids in the group shape the box.
        /// </summary>
        private BoundingBoxXYZ BoundingBoxDoGrupo(IGrouping<ElementId, ElementId> g)
        {
            return CalcularBoundingBox(g.ToList());
        }

        /// <summary>Distância no plano XY.</summary>
        internal static double DistanciaXY(XYZ a, XYZ b) { return Math.Sqrt((a.X-b.X)*(a.X-b.X) + (a.Y-b.Y)*(a.Y-b.Y)); }

        /// <summary>Distância no plano XY.</summary>
        internal static double DistanciaPlanar(XYZ a, XYZ b) { return Math.Sqrt((a.X-b.X)*(a.X-b.X) + (a.Y-b.Y)*(a.Y-b.Y)); }

        // --- Estado compartilhado do encaixe de viewports ---

        private struct Contadores
        {
            /// <summary>
            /// Viewports deleted because no free spot was found.
            /// </summary>
            public int naoCouberam;
            /// <summary>
            /// Viewports left in place overlapping others.
            /// </summary>
            public int sobrepostas;
        }

        /// <summary>
        /// Both ids must start as InvalidElementId for SecaoNaFolha to look up and cache the type.
        /// </summary>
        private struct TiposTitulo
        {
            public ElementId comTituloId;
            public ElementId semTituloId;
        }

        /// <summary>
        /// Usable area of one sheet: esq/dir bound x, uB/topo bound y, and ocupados holds placed
        /// rectangles as [minX, minY, maxX, maxY]; the list must exist before any placement adds to
        /// it.
        /// </summary>
        private struct AreaFolha
        {
            public ViewSheet folha;
            public double esq;
            public double dir;
            public double uB;
            public double topo;
            public List<double[]> ocupados;
        }
    }
}
