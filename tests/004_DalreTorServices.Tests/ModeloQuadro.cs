// Builds the JSON model of a small panel ("quadro 3D") for the tests: a fixed-mode family with the
// top row (DPS 1-8, main breaker, IDR), two busbar columns of 8 rows, neutral and earth bars, and
// optionally the conductor conduit types with their elbow and a conduit entering through the top;
// or a rail panel ("Vaga 1-32", two rails of 16 modules of 18 mm, parts growing to the right).
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using DalreTor.Services;

internal static class ModeloQuadro
{
    /// <summary>
    /// Element ids the tests look up: the panel instance (100), the six symbols offered in the
    /// slots (20–25) and the conduit entering the box (200).
    /// </summary>
    public const long Painel = 100, Livre = 20, Mono = 21, Bi = 22, Tri = 23, Dps = 24, Idr = 25, Boca = 200;

    /// <summary>
    /// Converts millimetres to feet, the unit the model's coordinates use, so every size below is
    /// written in mm: 304.8 mm becomes 1.0.
    /// </summary>
    static double F(double mm) => mm / 304.8;
    static JsonArray V(double x, double y, double z) => new JsonArray(F(x), F(y), F(z));
    /// <summary>
    /// An axis-aligned solid between two corners given in mm. A material is written only for a
    /// positive id, so the default -1 leaves it out.
    /// </summary>
    static JsonObject Caixa(double x0, double y0, double z0, double x1, double y1, double z1, long mat = -1)
    {
        var o = new JsonObject { ["min"] = V(x0, y0, z0), ["max"] = V(x1, y1, z1) };
        if (mat > 0) o["material"] = mat;
        return o;
    }
    static JsonObject Familia(long id, string nome, string cat = "OST_ElectricalFixtures") =>
        new JsonObject { ["id"] = id, ["class"] = "Family", ["name"] = nome, ["category"] = cat };
    /// <summary>
    /// A symbol of family fam whose geometry is the given boxes. With no boxes it gets an empty
    /// solids array, as ". Posição Livre" does.
    /// </summary>
    static JsonObject Tipo(long id, long fam, string nome, params JsonObject[] solidos) =>
        new JsonObject { ["id"] = id, ["class"] = "FamilySymbol", ["name"] = nome, ["familyId"] = fam, ["solids"] = new JsonArray(solidos) };

    /// <summary>
    /// comFiacao adds the conductor types and the entering conduit, comPente adds the phase-bar
    /// family, and trilhos replaces the fixed slots with 32 rail slots. In Peca each module is 18
    /// mm wide. For 2 modules, the fixed layout gives X −18..18, centred on the slot, and the rail
    /// layout gives X −9..27, starting at the module.
    /// </summary>
    public static string Json(bool comFiacao, bool comPente = false, bool trilhos = false)
    {
        // fixed: centred on the position, growing to the back (+Y); rails: from the module to the right, to the front (−Y)
        JsonObject Peca(int modulos) => trilhos ? Caixa(-9, -50, -40, 18 * modulos - 9, 0, 40) : Caixa(-9 * modulos, 0, -40, 9 * modulos, 50, 40);
        // View 1 becomes the active view. The breaker family holds symbols of 1, 2 and 3 modules,
        // and the neutral and earth bars share one box shape.
        var els = new JsonArray
        {
            new JsonObject { ["id"] = 1, ["class"] = "ViewPlan", ["name"] = "Piso" },
            new JsonObject { ["id"] = 2, ["class"] = "Level", ["name"] = "Térreo", ["elevation"] = 0.0 },
            Familia(30, "POSICAO"), Tipo(Livre, 30, ". Posição Livre"),
            Familia(31, "DISJUNTOR"),
            Tipo(Mono, 31, "MONOPOLAR 20A CURVA C", Peca(1)),
            Tipo(Bi, 31, "BIPOLAR 32A CURVA C", Peca(2)),
            Tipo(Tri, 31, "TRIPOLAR 63A CURVA C", Peca(3)),
            Familia(32, "DPS"), Tipo(Dps, 32, "DPS 275V 40KA", Peca(1)),
            Familia(33, "IDR"), Tipo(Idr, 33, "IDR TETRAPOLAR 63A 30MA", Peca(4)),
            Familia(34, "BARRAMENTO DE NEUTRO"), Tipo(26, 34, "Neutro", Caixa(-5, 30, -50, 5, 50, 50)),
            Familia(35, "BARRAMENTO DE TERRA"), Tipo(27, 35, "Terra", Caixa(-5, 30, -50, 5, 50, 50)),
        };
        // Every configurable slot accepts the same six symbols, including the free position.
        var aceitos = new JsonArray(Livre, Mono, Bi, Tri, Dps, Idr);
        var vagas = new JsonObject();
        var pars = new JsonObject();
        void Vaga(string nome, double x, double z, int coluna, double y = 0)
        {
            // DeepClone is needed because a JsonNode can have only one parent, so the shared array
            // cannot be attached to several slots.
            var v = new JsonObject { ["allowed"] = aceitos.DeepClone(), ["origin"] = V(x, y, z) };
            // Column slots are turned. For coluna 1, local X maps to +Z and local Z to −X; coluna
            // −1 mirrors both; coluna 0 keeps the default axes.
            if (coluna != 0)
            {
                v["basisX"] = new JsonArray(0.0, 0.0, (double)coluna);
                v["basisY"] = new JsonArray(0.0, 1.0, 0.0);
                v["basisZ"] = new JsonArray(-(double)coluna, 0.0, 0.0);
            }
            vagas[nome] = v;
            // A panel parameter named after the slot stores the placed symbol's ElementId and
            // starts on the free position.
            pars[nome] = new JsonObject { ["value"] = Livre, ["storage"] = "ElementId" };
        }
        // Top-row slot names with their X in mm; all of them sit at Z 200.
        var topo = new[] { ("DPS 1", -135), ("DPS 2", -117), ("DPS 3", -99), ("DPS 4", -81), ("Disjuntor Geral", -45), ("IDR", 18),
                           ("DPS 5", 63), ("DPS 6", 81), ("DPS 7", 99), ("DPS 8", 117) };
        // Rail slots 1–16 sit on the upper rail at Z 150 and slots 17–32 on the lower rail at Z 0,
        // stepping 18 mm from X −135 at Y 80. For example, k = 17 gives "Vaga 18" at X −135 + 18·1
        // = −117, Z 0.
        if (trilhos)
            for (int k = 0; k < 32; k++) Vaga($"Vaga {k + 1}", -135 + 18 * (k % 16), k < 16 ? 150 : 0, 0, 80);
        else
        {
            foreach (var (n, x) in topo) Vaga(n, x, 200, 0);
            // Odd positions go on the left at X −100 (coluna 1) and even ones on the right at X
            // 100 (coluna −1). Rows are 18 mm apart, from Z 100 down to Z 100 − 18·7 = −26.
            for (int i = 0; i < 8; i++) { Vaga($"Posição {2 * i + 1}", -100, 100 - 18 * i, 1); Vaga($"Posição {2 * i + 2}", 100, 100 - 18 * i, -1); }
        }
        // The bar slots have a fixed symbol instead of an allowed list and no panel parameter.
        vagas["Barra N"] = new JsonObject { ["symbol"] = 26, ["origin"] = V(-40, 0, -200) };
        vagas["Barra PE"] = new JsonObject { ["symbol"] = 27, ["origin"] = V(40, 0, -200) };
        // Type 11's box has a back plate at Y 90–100 and four 5 mm walls from Y 0 to 90, so it is
        // open at the front.
        els.Add(new JsonObject { ["id"] = 10, ["class"] = "Family", ["name"] = "QUADRO CEMAR", ["category"] = "OST_ElectricalEquipment", ["slots"] = vagas });
        els.Add(Tipo(11, 10, "QDC", Caixa(-200, 90, -300, 200, 100, 300), Caixa(-200, 0, -300, -195, 90, 300), Caixa(195, 0, -300, 200, 90, 300),
                     Caixa(-195, 0, 295, 195, 90, 300), Caixa(-195, 0, -300, 195, 90, -295)));
        // The panel instance sits at the origin and carries the slot parameters built above.
        els.Add(new JsonObject { ["id"] = Painel, ["class"] = "FamilyInstance", ["typeId"] = 11, ["point"] = V(0, 0, 0), ["parameters"] = pars });
        if (comFiacao)
        {
            // The elbow family has a 6 mm bend radius as an instance parameter, and its symbol 46
            // is the elbow of every conduit type.
            els.Add(Familia(45, "Curva Generica para condutor", "OST_ConduitFitting"));
            ((JsonObject)els[els.Count - 1])["instanceParameters"] = new JsonObject { ["Raio de curvatura"] = new JsonObject { ["value"] = F(6), ["storage"] = "Double" } };
            els.Add(new JsonObject { ["id"] = 46, ["class"] = "FamilySymbol", ["name"] = "Padrão", ["familyId"] = 45 });
            // The conductor types take ids 40–44 in colour order, so 40 is "Condutor Vermelho".
            long id = 40;
            foreach (var cor in new[] { "Vermelho", "Preto", "Branco", "Azul", "Verde" })
                els.Add(new JsonObject { ["id"] = id++, ["class"] = "ConduitType", ["name"] = "Condutor " + cor, ["elbow"] = 46, ["sizes"] = new JsonArray(4.0, 5.0, 6.0, 8.0, 10.0, 12.0) });
            els.Add(new JsonObject { ["id"] = 47, ["class"] = "ConduitType", ["name"] = "Eletroduto PVC", ["elbow"] = 46 });
            // Conduit 200 runs straight down at X −100, Y 45 from Z 600 to Z 320, above the box
            // top at Z 300. It has a 25 mm diameter and the comment C07.
            els.Add(new JsonObject
            {
                ["id"] = Boca, ["class"] = "Conduit", ["typeId"] = 47, ["curve"] = new JsonArray(V(-100, 45, 600), V(-100, 45, 320)),
                ["parameters"] = new JsonObject
                {
                    ["RBS_CONDUIT_DIAMETER_PARAM"] = new JsonObject { ["value"] = F(25), ["storage"] = "Double" },
                    ["ALL_MODEL_INSTANCE_COMMENTS"] = "C07",
                },
            });
        }
        if (comPente)
        {
            // The phase-bar family is named "Barramento de Fase", the name the wiring and
            // diagnostic reports refer to.
            els.Add(new JsonObject { ["id"] = 60, ["class"] = "Family", ["name"] = "Barramento de Fase", ["editable"] = true, ["placement"] = "WorkPlaneBased" });
            // Symbol 61 is Trifásico with 3 phases and 62 is Monofásico with 1; both have 12
            // connectors and no reduction.
            for (int k = 0; k < 2; k++)
                els.Add(new JsonObject
                {
                    ["id"] = 61 + k, ["class"] = "FamilySymbol", ["name"] = k == 0 ? "Trifásico" : "Monofásico", ["familyId"] = 60,
                    ["parameters"] = new JsonObject { ["Quantidade de conectores"] = 12, ["Diminuir barramento"] = 0, ["Fases"] = k == 0 ? 3 : 1 },
                    // the bar and two of its pins (pointing to −Z in the family)
                    ["solids"] = new JsonArray(Caixa(-54, -3, 0, 54, 3, 8), Caixa(-46, -1, -6, -44, 1, 0), Caixa(44, -1, -6, 46, 1, 0)),
                });
        }
        // Serialised to a string, the form Modelo.Abrir takes.
        return new JsonObject { ["title"] = "Quadro", ["activeView"] = 1, ["elements"] = els }.ToJsonString();
    }

    /// <summary>The scenario's load schedule: 380 V three-phase, main C63, DPS, IDR 40 A 4P and four circuits.</summary>
    public static Quadro Planilha() => new Quadro
    {
        Aba = "QDC", Tensao = 380, Fases = 3, DisjGeral = 63, Curva = "C", Dps = true, IdrIn = 40, IdrPolos = "4P", NumIdrs = 1,
        Circuitos = new List<Circuito>
        {
            new Circuito { Numero = "7", Nome = "Tomadas sala", NFases = 1, Disjuntor = 20, Curva = "C", Fase = "A", Bitola = "2,5" },
            new Circuito { Numero = "8", Nome = "Tomadas cozinha", NFases = 1, Disjuntor = 20, Curva = "C", Fase = "B", Bitola = "2,5" },
            new Circuito { Numero = "9", Nome = "Chuveiro", NFases = 2, Disjuntor = 32, Curva = "C", Fase = "AB", Bitola = "4" },
            new Circuito { Numero = "10", Nome = "Banheiro", NFases = 1, Disjuntor = 20, Curva = "C", Fase = "C", DR = "30", Bitola = "2,5" },
        },
    };
}
