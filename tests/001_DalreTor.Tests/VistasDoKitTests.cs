/*
 * Exercises the static helpers of KitEleVistas on one small model, Modelo3, which each test opens
 * anew. View creation and changes run through NaTransacao, which wraps the call in a committed
 * transaction and hands its result out, and the assertions read the views after the commit. The
 * checks cover locking and discipline of 3D views, clearing what a plan inherits, fitting a plan's
 * range to chosen elements, and the geometric and level lookups used around tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DalreTor.Services;
using Xunit;

/// <summary>The view work the window's handlers hand to KitEleVistas (the window itself cannot run here).</summary>
public class VistasDoKitTests
{
    // Level 0; two conduits along X at y = 0 (z = 4.9 ft, and one high at z = 12 ft); a luminaire
    // with a level parameter but no level of its own; a floor; 3D, floor-plan and drafting types.
    const string Modelo3 = @"{ ""elements"": [
        { ""id"": 1, ""class"": ""Level"", ""name"": ""Térreo"", ""elevation"": 0 },
        { ""id"": 2, ""class"": ""ViewFamilyType"", ""name"": ""3D"", ""viewFamily"": ""ThreeDimensional"" },
        { ""id"": 3, ""class"": ""ViewFamilyType"", ""name"": ""Planta"", ""viewFamily"": ""FloorPlan"" },
        { ""id"": 20, ""class"": ""Conduit"", ""levelId"": 1, ""curve"": [[0, 0, 4.9], [10, 0, 4.9]] },
        { ""id"": 21, ""class"": ""Conduit"", ""levelId"": 1, ""curve"": [[10, 0, 12], [10, 8, 12]] },
        { ""id"": 11, ""class"": ""FamilyInstance"", ""category"": ""OST_LightingFixtures"", ""family"": ""OCTOGONAL"", ""point"": [5, 3, 9],
          ""parameters"": { ""FAMILY_LEVEL_PARAM"": { ""value"": 1, ""storage"": ""ElementId"" } } },
        { ""id"": 12, ""class"": ""FamilyInstance"", ""category"": ""OST_LightingFixtures"", ""family"": ""OCTOGONAL"", ""point"": [6, 3, 9] },
        { ""id"": 40, ""class"": ""Element"", ""category"": ""OST_Floors"", ""bbox"": [[0, 0, -0.5], [20, 20, 0]] } ] }";

    static Document Abrir() => Modelo.Abrir(Modelo3).ActiveUIDocument.Document;
    static ElementId Id(long v) => new ElementId(v);

    /// <summary>
    /// Views and filters are created and changed inside a started transaction, and the result
    /// leaves the using block only after Commit.
    /// </summary>
    static T NaTransacao<T>(Document d, Func<T> f)
    {
        using (var t = new Transaction(d, "teste"))
        {
            t.Start();
            var r = f();
            t.Commit();
            return r;
        }
    }

    [Fact]
    public void OrganizarVistaTravaSoVista3DNaoTemporariaEMostraAsTagsPedidas()
    {
        var d = Abrir();
        // The flags differ per view. With the second flag set and the third clear, the view is
        // expected to be locked; with the third set, it stays unlocked. With only the first set,
        // the conduit tags hidden beforehand are shown again.
        var (fixa, temporaria, lista) = NaTransacao(d, () =>
        {
            var a = View3D.CreateIsometric(d, Id(2));
            KitEleVistas.OrganizarVista(a, false, true, false);
            var b = View3D.CreateIsometric(d, Id(2));
            KitEleVistas.OrganizarVista(b, false, true, true);
            var c = View3D.CreateIsometric(d, Id(2));
            c.SetCategoryHidden(new ElementId(BuiltInCategory.OST_ConduitTags), true);
            KitEleVistas.OrganizarVista(c, true, false, false);
            return (a, b, c);
        });
        Assert.True(fixa.IsLocked);
        Assert.False(temporaria.IsLocked);
        Assert.False(lista.IsLocked);
        // Every call, whatever its flags, sets the Electrical discipline.
        Assert.All(new[] { fixa, temporaria, lista }, v => Assert.Equal(ViewDiscipline.Electrical, v.Discipline));
        Assert.False(lista.GetCategoryHidden(new ElementId(BuiltInCategory.OST_ConduitTags)));
    }

    [Fact]
    public void LimparVisibilidadeHerdadaTiraFiltrosCategoriasOcultasESobreposicoes()
    {
        var d = Abrir();
        var conduites = new ElementId(BuiltInCategory.OST_Conduit);
        // Before the clean-up, the plan is given all three kinds of inherited visibility: a
        // filter, a hidden category and a red line override.
        var plan = NaTransacao(d, () =>
        {
            var p = ViewPlan.Create(d, Id(3), Id(1));
            var f = ParameterFilterElement.Create(d, "herdado", new List<ElementId> { conduites });
            p.AddFilter(f.Id);
            p.SetCategoryHidden(conduites, true);
            p.SetCategoryOverrides(conduites, new OverrideGraphicSettings().SetProjectionLineColor(new Color(255, 0, 0)));
            KitEleVistas.LimparVisibilidadeHerdada(p);
            return p;
        });
        Assert.Empty(plan.GetFilters());
        Assert.False(plan.GetCategoryHidden(conduites));
        // An invalid color means no projection line override remains.
        Assert.False(plan.GetCategoryOverrides(conduites).ProjectionLineColor.IsValid);
    }

    [Fact]
    public void FaixaDaPlantaAbreParaOKitEEscondeAsLajesNoModoEscopo()
    {
        var d = Abrir();
        var (texto, plan, semKit) = NaTransacao(d, () =>
        {
            var p = ViewPlan.Create(d, Id(3), Id(1));
            // AjustarViewRange's fixed range first (top 10, cut 9, bottom and depth −1 ft).
            var vr = p.GetViewRange();
            vr.SetOffset(PlanViewPlane.TopClipPlane, 10); vr.SetOffset(PlanViewPlane.CutPlane, 9);
            vr.SetOffset(PlanViewPlane.BottomClipPlane, -1); vr.SetOffset(PlanViewPlane.ViewDepthPlane, -1);
            p.SetViewRange(vr);
            // Worked range: the highest conduit, 21, is at z = 12 ft, so the top becomes 12 + 0.5
            // = 12.5. The cut stays at 9 and the bottom at −1, because the lowest conduit, at 4.9,
            // is already above them. The text gives metres with a decimal comma: −1 ft ≈ −0,30,
            // 12.5 ft ≈ 3,81 and 9 ft ≈ 2,74. The last flag adds the hidden floors.
            string t = KitEleVistas.AjustarFaixaAosElementos(p, new List<ElementId> { Id(20), Id(21) }, true);
            var vazio = ViewPlan.Create(d, Id(3), Id(1));
            // An empty list with the flag clear still yields a range text, without hiding floors.
            string s = KitEleVistas.AjustarFaixaAosElementos(vazio, new List<ElementId>(), false);
            return (t, p, s);
        });
        var faixa = plan.GetViewRange();
        Assert.Equal(12.5, faixa.GetOffset(PlanViewPlane.TopClipPlane), 6);   // conduit at 12 ft + 0.5
        Assert.Equal(9, faixa.GetOffset(PlanViewPlane.CutPlane), 6);
        Assert.Equal(-1, faixa.GetOffset(PlanViewPlane.BottomClipPlane), 6);   // lowest conduit is above it
        Assert.Equal("faixa -0,30 m a 3,81 m, corte 2,74 m, lajes ocultas", texto);
        Assert.True(plan.GetCategoryHidden(new ElementId(BuiltInCategory.OST_Floors)));
        Assert.StartsWith("faixa ", semKit);
        Assert.DoesNotContain("lajes", semKit);
    }

    [Fact]
    public void PontoLivreNivelDeReferenciaEResumoDasCategorias()
    {
        var d = Abrir();
        // LivreDeConduites: 0.3 ft beside a conduit is free (where InserirTags puts a tag), 0.1 ft is not.
        Assert.True(KitEleVistas.LivreDeConduites(d, new XYZ(5, 0.3, 4.9)));
        // A point 0.1 ft off conduit 20 in plan is blocked even at z = 0, 4.9 ft below the
        // conduit, so height does not make a point free. The same holds 0.1 ft beside conduit 21,
        // which runs along y at x = 10.
        Assert.False(KitEleVistas.LivreDeConduites(d, new XYZ(5, 0.1, 0)));
        Assert.False(KitEleVistas.LivreDeConduites(d, new XYZ(10.1, 4, 0)));

        // The conduit's level comes from its levelId. Luminaire 11 has no level of its own and is
        // found through FAMILY_LEVEL_PARAM, while 12 has neither and gives InvalidElementId.
        Assert.Equal(Id(1), KitEleVistas.NivelDeReferencia(d.GetElement(Id(20))));
        Assert.Equal(Id(1), KitEleVistas.NivelDeReferencia(d.GetElement(Id(11))));
        Assert.Equal(ElementId.InvalidElementId, KitEleVistas.NivelDeReferencia(d.GetElement(Id(12))));

        // Two conduits and one luminaire are counted; id 999, which has no element, adds nothing.
        Assert.Equal("2 Conduítes · 1 Luminárias", KitEleVistas.ResumoCategorias(d, new List<ElementId> { Id(20), Id(11), Id(21), Id(999) }));
    }
}
