/*
 * Saves and restores the montage screen's choices as key=value lines in a UTF-8 file under the
 * user's application data folder. Every read goes through LerTudo, which reloads the whole file
 * into a case-insensitive dictionary. Gravar reloads the file too, overwrites its own keys and
 * writes everything back, so entries it does not touch, such as other stamps' margins, are kept.
 * I/O errors are swallowed, so a failed read gives defaults and a failed write is silently lost.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DalreTor.Services;

namespace DalreTor.Views
{
    /// <summary>
    /// Guarda as ultimas escolhas feitas na tela de montagem, para reabrir a ultima
    /// sessao como estava. Arquivo pequeno em %APPDATA%\WelvoNix\pranchas-montagem.ini.
    ///
    /// As margens sao guardadas JUNTO do carimbo (chave:modelo), assim com dois carimbos
    /// diferentes cada um lembra os seus proprios valores de margem e lado.
    /// </summary>
    internal static class ConfigMontagem
    {
        private static readonly CultureInfo INV = CultureInfo.InvariantCulture;

        private static string Arquivo
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "WelvoNix", "pranchas-montagem.ini");
            }
        }

        private static Dictionary<string, string> LerTudo()
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(Arquivo))
                    foreach (var l in File.ReadAllLines(Arquivo, Encoding.UTF8))
                    {
                        // Splits at the first '=', so a value may itself contain '='. Lines with
                        // no '=' or starting with '=' are skipped, and a repeated key keeps its
                        // last value.
                        int i = l.IndexOf('=');
                        if (i > 0) d[l.Substring(0, i)] = l.Substring(i + 1);
                    }
            }
            catch { }
            return d;
        }

        /// <summary>Modelo de carimbo lembrado por ultimo.</summary>
        public static string UltimoCarimbo
        {
            // Returns an empty string when nothing has been saved yet.
            get { return LerTudo().TryGetValue("Carimbo", out var v) ? v : ""; }
        }

        /// <summary>Escolhas de enumeracao e espacamento, independentes do carimbo.</summary>
        public static OpcoesMontagem Ler()
        {
            var d = LerTudo();
            // Falls back to the given default when the key is missing or not an invariant-culture
            // number, e.g. "2.5" gives 2.5 but "2,5" keeps the default.
            double D(string k, double p) { return d.TryGetValue(k, out var v) && double.TryParse(v, NumberStyles.Float, INV, out var x) ? x : p; }
            var o = new OpcoesMontagem();
            o.Espaco       = D("Espaco", o.Espaco);
            // A missing key means true, and any stored value other than "1" means false.
            o.Centralizar  = !d.TryGetValue("Centralizar", out var c) || c == "1";
            // Unlike Centralizar, a missing key here means false.
            o.PorTamanho   = d.TryGetValue("PorTamanho", out var pt) && pt == "1";
            if (d.TryGetValue("Prefixo", out var pr)) o.Prefixo = pr;
            if (d.TryGetValue("Sufixo", out var su))  o.Sufixo = su;
            // Inicio and Digitos are parsed as doubles and truncated toward zero, so "3.9" gives
            // 3.
            o.Inicio       = (int)D("Inicio", o.Inicio);
            o.Digitos      = (int)D("Digitos", o.Digitos);
            // An empty stored name keeps the OpcoesMontagem default instead of blanking it.
            if (d.TryGetValue("Nome", out var n) && n.Length > 0) o.Nome = n;
            o.NumerarNome  = !d.TryGetValue("NumerarNome", out var nn) || nn == "1";
            return o;
        }

        /// <summary>Margens e lado do carimbo do modelo indicado; valores padrao se nunca foi usado.</summary>
        public static OpcoesMontagem Margens(string carimbo, OpcoesMontagem baseOp)
        {
            var d = LerTudo();
            var o = new OpcoesMontagem();
            // A stamp with no saved entry gets a fresh OpcoesMontagem with its default margins,
            // side and size.
            if (!d.TryGetValue("Margens|" + carimbo, out var v)) return o;
            var p = v.Split(';');
            // Fewer than six fields counts as no record; extra fields are ignored.
            if (p.Length < 6) return o;
            double N(string s, double padrao) { return double.TryParse(s, NumberStyles.Float, INV, out var x) ? x : padrao; }
            o.MargemEsq      = N(p[0], o.MargemEsq);
            o.MargemDir      = N(p[1], o.MargemDir);
            o.MargemTopo     = N(p[2], o.MargemTopo);
            o.MargemBase     = N(p[3], o.MargemBase);
            // The side is kept as raw text, with no parsing or checking.
            o.LadoCarimbo    = p[4];
            o.TamanhoCarimbo = N(p[5], o.TamanhoCarimbo);
            return o;
        }

        /// <summary>
        /// Marks the stamp as the last one used, replaces that stamp's margin entry and the shared
        /// options, then rewrites the whole file.
        /// </summary>
        public static void Gravar(string carimbo, OpcoesMontagem o)
        {
            try
            {
                var d = LerTudo();
                d["Carimbo"] = carimbo;
                // The field order here must match the indices Margens reads back: left, right,
                // top, bottom, side, size.
                d["Margens|" + carimbo] = string.Join(";",
                    o.MargemEsq.ToString(INV), o.MargemDir.ToString(INV), o.MargemTopo.ToString(INV),
                    o.MargemBase.ToString(INV), o.LadoCarimbo, o.TamanhoCarimbo.ToString(INV));
                d["Espaco"]       = o.Espaco.ToString(INV);
                d["Centralizar"]  = o.Centralizar ? "1" : "0";
                d["PorTamanho"]   = o.PorTamanho ? "1" : "0";
                d["Prefixo"]      = o.Prefixo;
                d["Sufixo"]       = o.Sufixo;
                d["Inicio"]       = o.Inicio.ToString(INV);
                d["Digitos"]      = o.Digitos.ToString(INV);
                d["Nome"]         = o.Nome;
                d["NumerarNome"]  = o.NumerarNome ? "1" : "0";
                // Creates the folder on the first save.
                Directory.CreateDirectory(Path.GetDirectoryName(Arquivo));
                // Written without a byte-order mark.
                File.WriteAllLines(Arquivo, d.Select(kv => kv.Key + "=" + kv.Value), new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
