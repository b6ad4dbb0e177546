using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;
using DalreTor.Models;

namespace DalreTor.Services
{
    public class HidParametros
    {
        private readonly Document _doc;
        public HidParametros(Document doc) { _doc = doc; }

        public string Garantir()
        {
            StringBuilder sb = new StringBuilder();
            Autodesk.Revit.ApplicationServices.Application app = _doc.Application;

            string anterior = app.SharedParametersFilename;
            try
            {
                string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "WelvoNix");
                Directory.CreateDirectory(pasta);
                string arq = Path.Combine(pasta, "FensaRio_SharedParams.txt");

                if (!File.Exists(arq))
                    File.WriteAllText(arq, "# This is a Revit shared parameter file.\n"
                        + "# Do not edit manually.\n*META\tVERSION\tMINVERSION\nMETA\t2\t1\n");

                app.SharedParametersFilename = arq;
                DefinitionFile arqDef = app.OpenSharedParameterFile();
                if (arqDef == null) return "Não foi possível abrir/criar o arquivo de parâmetros compartilhados.";

                // Grupo próprio, separado do padrão
                DefinitionGroup grupo = arqDef.Groups["Ralnetix"]
                    ?? arqDef.Groups.Create("Ralnetix");

                CategorySet cats = app.Create.NewCategorySet();
                foreach (BuiltInCategory bic in HidConfig.CATEGORIAS_KIT)
                {
                    try
                    {
                        Category cat = Category.GetCategory(_doc, bic);
                        if (cat != null) cats.Insert(cat);
                    }
                    catch { }
                }

                sb.AppendLine("• " + CriarBind(app, grupo, cats, "RALNETIX_Peça HID", HidConfig.GUID_PECA));
                sb.AppendLine("• " + CriarBind(app, grupo, cats, "RALNETIX_Sub Peça HID", HidConfig.GUID_SUBPECA));
                sb.AppendLine("• " + CriarBind(app, grupo, cats, "RALNETIX_Ambiente HID", HidConfig.GUID_AMBIENTE));
                sb.AppendLine("• " + CriarBind(app, grupo, cats, "RALNETIX_Sistema HID", HidConfig.GUID_SISTEMA));
                sb.AppendLine("• " + CriarBind(app, grupo, cats, "RALNETIX_Gabarito HID", HidConfig.GUID_GABARITO));
                sb.AppendLine("• " + CriarBind(app, grupo, cats, "RALNETIX_Descrição", HidConfig.GUID_DESCRICAO_TAG));

                // ◆ Verificação: categorias às quais o parâmetro ficou vinculado
                List<string> catsVinculadas = CategoriasVinculadas("RALNETIX_Peça HID");
                sb.AppendLine();
                sb.AppendLine($"{"RALNETIX_Peça HID"} vinculado a {catsVinculadas.Count} categoria(s):");
                sb.AppendLine(catsVinculadas.Count > 0 ? string.Join(", ", catsVinculadas) : "(nenhuma — verifique)");

                sb.AppendLine();
                sb.AppendLine("Arquivo de parâmetros compartilhados (p/ label de tag):");
                sb.AppendLine(arq);
            }
            catch (Exception ex) { sb.AppendLine("Erro: " + ex.Message); }
            finally
            {
                try { app.SharedParametersFilename = anterior; } catch { }
            }
            return sb.ToString();
        }

        private string CriarBind(Autodesk.Revit.ApplicationServices.Application app, DefinitionGroup grupo,
                                 CategorySet cats, string nome, Guid guid)
        {
            try
            {
                ExternalDefinition def = grupo.Definitions[nome] as ExternalDefinition;

                if (def == null)
                {
                    var opt = new ExternalDefinitionCreationOptions(nome, SpecTypeId.String.Text) { GUID = guid };
                    def = grupo.Definitions.Create(opt) as ExternalDefinition;
                }

                if (def == null) return nome + ": falhou ao criar a definição.";

                BindingMap bm = _doc.ParameterBindings;
                bool jaExiste = bm.Contains(def);

                // ◆ INSTANCE — shared parameter é filtrável em vistas
                InstanceBinding ib = app.Create.NewInstanceBinding(cats);

                bool ok = jaExiste
                    ? bm.ReInsert(def, ib, GroupTypeId.IdentityData)
                    : bm.Insert(def, ib, GroupTypeId.IdentityData);

                return nome + ": " + (ok
                    ? (jaExiste ? "já existia (revinculado)" : "CRIADO e vinculado")
                    : "FALHA ao vincular (existe outro parâmetro com esse nome e GUID diferente?)") + ".";
            }
            catch (Exception ex)
            {
                return nome + ": erro — " + ex.Message;
            }
        }

        /// <summary>Lista as categorias às quais um parâmetro está de fato vinculado no projeto.</summary>
        private List<string> CategoriasVinculadas(string nomeParam)
        {
            List<string> nomes = new List<string>();
            try
            {
                DefinitionBindingMapIterator it = _doc.ParameterBindings.ForwardIterator();
                while (it.MoveNext())
                {
                    Definition d = it.Key;
                    if (d == null) continue;
                    if (!string.Equals(d.Name, nomeParam, StringComparison.OrdinalIgnoreCase)) continue;
                    ElementBinding eb = it.Current as ElementBinding;
                    if (eb == null) continue;
                    foreach (Category c in eb.Categories) nomes.Add(c.Name);
                }
            }
            catch { }
            nomes.Sort(StringComparer.OrdinalIgnoreCase);
            return nomes;
        }
    }
}
