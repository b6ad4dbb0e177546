using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.IO.Compression;
using WelvoNix.Models;

namespace WelvoNix.Services
{
    /// <summary>
    /// The HTTP clients and the config are static, so every instance shares one set of credentials
    /// and one catalog URL.
    /// </summary>
    public class PluginService : IPluginService
    {
        // ===== Catálogo remoto (HTTP) =====
        // URL do catalogo.json no servidor; definida pelo hub-config.json via CarregarConfig().
        private static string _urlCatalogo = string.Empty;

        // Credenciais Basic para acessar o servidor protegido (leitura + instalação). Ficam vazias até
        // o arquivo hub-config.json ser carregado via CarregarConfig().
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // Cliente sem credenciais para downloads fora da origem do catálogo.
        private static readonly HttpClient _httpSemAuth = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// This is set before the file is read, so a missing or broken hub-config.json is never
        /// retried during the process.
        /// </summary>
        private static bool _configLida;

        /// <summary>
        /// The folder is fixed to Revit 2024 under roaming AppData. Install, uninstall and the
        /// version lookup all resolve names inside it.
        /// </summary>
        private readonly string _addinsPath;
        private readonly string _tempPath;

        public PluginService()
        {
            // Onde os arquivos de plugins do Revit 2024 ficam instalados
            _addinsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins", "2024");
            
            // Pasta temporária para downloads
            _tempPath = Path.Combine(Path.GetTempPath(), "DalreTor");
        }

        /// <summary>
        /// The sources are tried in order: remote, then the last cached download, then the bundled
        /// copy. Only the remote result gets relative URLs resolved.
        /// </summary>
        public async Task<List<RevitPlugin>> GetCatalogAsync()
        {
            // Carrega hub-config.json, onde a URL do catálogo e a Basic Auth são definidas.
            string urlAtual = CarregarConfig();

            // 1) Tenta baixar o catálogo do servidor.
            //    Se a rede falhar ou não houver URL, usa o fallback local.
            if (!string.IsNullOrWhiteSpace(urlAtual))
            {
                try
                {
                    var json = await _http.GetStringAsync(urlAtual);
                    var remoto = Desserializar(json);
                    // An empty remote list counts as a failure, so the cache is tried instead.
                    if (remoto.Count > 0)
                    {
                        // UrlDownload relativo (.zip ao lado do catalogo.json) é resolvido
                        // para URL absoluta para o GET funcionar.
                        ResolverUrlsRelativas(remoto, urlAtual);

                        // Guarda cópia local (uso futuro offline)
                        try
                        {
                            // The cache is written after resolution, so cached entries already
                            // hold absolute download URLs.
                            await File.WriteAllTextAsync(CaminhoCatalogoCache,
                                JsonSerializer.Serialize(remoto, new JsonSerializerOptions { WriteIndented = true }));
                        }
                        catch
                        {
                            /* diretório da aplicação pode ser somente-leitura */
                        }

                        return remoto;
                    }
                }
                catch
                {
                    // Ignora erros de rede transitórios e cai no fallback local
                }
            }

            // 2) Último download do servidor que conseguiu ler (offline / servidor fora do ar).
            if (File.Exists(CaminhoCatalogoCache))
            {
                try
                {
                    var cache = Desserializar(await File.ReadAllTextAsync(CaminhoCatalogoCache));
                    // An empty cache falls through to the bundled copy. That copy is returned even
                    // when it is empty.
                    if (cache.Count > 0) return cache;
                }
                catch
                {
                    /* cache inválido -> próximo fallback */
                }
            }

            // 3) Cópia do catálogo empacotada junto do Hub (cenário totalmente offline).
            if (File.Exists(CaminhoCatalogoLocal))
            {
                try
                {
                    // Bundled entries keep relative UrlDownload values, which InstallPluginAsync
                    // resolves against the application folder.
                    return Desserializar(await File.ReadAllTextAsync(CaminhoCatalogoLocal));
                }
                catch
                {
                    return new List<RevitPlugin>();
                }
            }

            return new List<RevitPlugin>();
        }

        private static bool MesmaOrigemDoCatalogo(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var u)
                && Uri.TryCreate(_urlCatalogo, UriKind.Absolute, out var c)
                && Uri.Compare(u, c, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        private static void ResolverUrlsRelativas(List<RevitPlugin> lista, string urlCatalogo)
        {
            if (!Uri.TryCreate(urlCatalogo, UriKind.Absolute, out var baseUri)) return;
            foreach (var p in lista)
            {
                if (string.IsNullOrWhiteSpace(p.UrlDownload)) continue;
                if (p.UrlDownload.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    p.UrlDownload.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) continue;
                if (Uri.TryCreate(baseUri, p.UrlDownload, out var abs)) p.UrlDownload = abs.ToString();
            }
        }

        // ===== Catálogo local (fonte de fallback) =====
        private static string CaminhoCatalogoLocal =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalogo.json");

        private static string CaminhoCatalogoCache =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalogo-cache.json");

        /// <summary>
        /// A JSON null gives an empty list. Malformed JSON throws, and every caller catches it.
        /// </summary>
        private static List<RevitPlugin> Desserializar(string json)
        {
            return JsonSerializer.Deserialize<List<RevitPlugin>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? new List<RevitPlugin>();
        }

        // Lê hub-config.json (na pasta da aplicação): { "UrlCatalogo": "...", "Usuario": "...", "Senha": "..." }.
        private static string CarregarConfig()
        {
            if (_configLida) return _urlCatalogo;
            _configLida = true;
            try
            {
                var cfgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hub-config.json");
                if (File.Exists(cfgPath))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(cfgPath));
                    if (doc.RootElement.TryGetProperty("UrlCatalogo", out var u))
                        _urlCatalogo = u.GetString() ?? string.Empty;
                    var usuario = doc.RootElement.TryGetProperty("Usuario", out var us) ? us.GetString() ?? string.Empty : string.Empty;
                    var senha = doc.RootElement.TryGetProperty("Senha", out var sn) ? sn.GetString() ?? string.Empty : string.Empty;
                    // The header is added only when a user is given, and the password may be
                    // empty. For example, "ana" with no password encodes "ana:".
                    if (usuario.Length > 0)
                    {
                        var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes(usuario + ":" + senha));
                        // This sits on the shared client, so it applies to every later request
                        // made through _http.
                        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", basic);
                    }
                }
            }
            catch { /* segue sem config */ }
            return _urlCatalogo;
        }

        // ===== Dados de versão por plugin (sob o Hub) =====

        // Resolve 'nome' dentro de 'pasta'; retorna null se o caminho resultante sair da pasta.
        private static string? CaminhoDentroDe(string pasta, string nome)
        {
            var baseFull = Path.GetFullPath(pasta);
            // The trailing separator stops a sibling such as "2024x" from passing as inside
            // "2024".
            var prefixo = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
            // A name containing ".." or a rooted path resolves outside the folder and yields null.
            var full = Path.GetFullPath(Path.Combine(baseFull, nome));
            return full.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        /// <summary>
        /// Install and uninstall use this, so a bad id throws before any file is touched.
        /// </summary>
        private static string CaminhoObrigatorioDentroDe(string pasta, string nome)
        {
            return CaminhoDentroDe(pasta, nome)
                   ?? throw new InvalidOperationException($"Identificador de plugin inválido: '{nome}'.");
        }

        public string? GetInstalledVersion(string pluginId)
        {
            var path = CaminhoDentroDe(_addinsPath, $"{pluginId}.version");
            if (path == null || !File.Exists(path)) return null;
            // A file that cannot be read is reported like a missing one (null).
            try { return File.ReadAllText(path).Trim(); }
            catch { return null; }
        }

        // ===== Instalação / atualização de plugins (download de .zip + instalação de .addin/.dll) =====

        public async Task InstallPluginAsync(RevitPlugin plugin, Action<double>? progressCallback = null)
        {
            if (!Directory.Exists(_addinsPath)) Directory.CreateDirectory(_addinsPath);
            if (!Directory.Exists(_tempPath)) Directory.CreateDirectory(_tempPath);

            // Both paths are checked before the download, so an Id or Versao that escapes its
            // folder fails early.
            string tempZipPath = CaminhoObrigatorioDentroDe(_tempPath, $"{plugin.Id}-{plugin.Versao}.zip");
            var versionFile = CaminhoObrigatorioDentroDe(_addinsPath, $"{plugin.Id}.version");
            
            // Progress scale: 10 at start, 10–80 while downloading, 80 for the check, 90 after
            // extraction, 100 when done.
            progressCallback?.Invoke(10); // Iniciando download

            if (plugin.UrlDownload.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || plugin.UrlDownload.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Makes sure the auth header is set even if GetCatalogAsync never ran.
                CarregarConfig();

                // Solicitação HTTP real de download
                var cliente = MesmaOrigemDoCatalogo(plugin.UrlDownload) ? _http : _httpSemAuth;
                // ResponseHeadersRead streams the body to disk instead of buffering it all, which
                // allows progress reports.
                using var response = await cliente.GetAsync(plugin.UrlDownload, HttpCompletionOption.ResponseHeadersRead);
                // 401 is checked before EnsureSuccessStatusCode so that it gets its own message.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    throw new InvalidOperationException(
                        $"O servidor recusou o download de '{plugin.Nome}' (401 - não autorizado).\n\nUsuário ou senha do 'hub-config.json' não conferem com os do servidor. Peça a configuração atualizada a quem publicou o DalreTor.");
                response.EnsureSuccessStatusCode();

                // Without Content-Length the value is -1, so progress stays at 10 until the jump
                // to 80.
                var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                using var fileStream = new FileStream(tempZipPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);
                using var contentStream = await response.Content.ReadAsStreamAsync();
                
                var buffer = new byte[8192];
                var isMoreToRead = true;
                long totalRead = 0;

                do
                {
                    var read = await contentStream.ReadAsync(buffer, 0, buffer.Length);
                    if (read == 0)
                    {
                        isMoreToRead = false;
                    }
                    else
                    {
                        await fileStream.WriteAsync(buffer, 0, read);
                        totalRead += read;

                        if (totalBytes != -1)
                        {
                            // For example, 3 MB read of 6 MB gives 0.5 × 70 + 10 = 45.
                            double progress = ((double)totalRead / totalBytes) * 70 + 10; // 10% a 80%
                            progressCallback?.Invoke(progress);
                        }
                    }
                } while (isMoreToRead);
            }
            else
            {
                // Cópia local para plugins empacotados no próprio Hub
                string sourceZipPath = Path.IsPathRooted(plugin.UrlDownload)
                    ? plugin.UrlDownload
                    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, plugin.UrlDownload);

                if (!File.Exists(sourceZipPath))
                {
                    throw new FileNotFoundException($"Arquivo de origem não encontrado: {sourceZipPath}");
                }

                progressCallback?.Invoke(30);
                // The delays only keep the progress steps visible.
                await Task.Delay(500); // Simula roundtrip de rede
                
                File.Copy(sourceZipPath, tempZipPath, true);
                progressCallback?.Invoke(70);
                await Task.Delay(300);
            }

            progressCallback?.Invoke(80);
            // Integridade: se o catálogo informa o SHA-256 do .zip, confere antes de extrair.
            if (!string.IsNullOrWhiteSpace(plugin.Sha256))
            {
                // The computed hex is lowercase. The expected value is trimmed and compared
                // ignoring case.
                var recebido = await Task.Run(() => CalcularSha256(tempZipPath));
                if (!recebido.Equals(plugin.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // The mismatching zip is removed before throwing.
                    try { File.Delete(tempZipPath); } catch { /* ignora */ }
                    throw new InvalidOperationException(
                        $"O pacote de '{plugin.Nome}' NÃO confere com o catálogo (SHA-256).\n\n" +
                        $"Esperado: {plugin.Sha256}\nRecebido: {recebido}\n\n" +
                        "O download pode ter corrompido, ou o arquivo no servidor foi alterado. Instalação cancelada por segurança.");
                }
            }

            // Descompactação real usando IO.Compression com sobrescrita forçada
            await Task.Run(() => ZipFile.ExtractToDirectory(tempZipPath, _addinsPath, true));
            
            progressCallback?.Invoke(90);
            await Task.Delay(200);

            // Escreve arquivo de versão de controle para detecção de futuras atualizações no Hub
            await File.WriteAllTextAsync(versionFile, plugin.Versao);

            // Limpa cache temporário do instalador
            if (File.Exists(tempZipPath)) File.Delete(tempZipPath);
            
            progressCallback?.Invoke(100);
        }

        /// <summary>
        /// Returns 64 lowercase hex characters.
        /// </summary>
        private static string CalcularSha256(string caminho)
        {
            using var sha = SHA256.Create();
            using var fs = File.OpenRead(caminho);
            return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
        }

        /// <summary>
        /// Deletes only {Id}.version, {Id}.addin and the {Id} folder. Other files extracted from
        /// the zip remain.
        /// </summary>
        public async Task UninstallPluginAsync(string pluginId)
        {
            // Remove arquivos do diretório do Revit de forma isolada
            if (!Directory.Exists(_addinsPath)) return;

            // All three paths are resolved before any deletion, so an invalid id deletes nothing.
            var versionFile = CaminhoObrigatorioDentroDe(_addinsPath, $"{pluginId}.version");
            var addinFile = CaminhoObrigatorioDentroDe(_addinsPath, $"{pluginId}.addin");
            var pluginFolderPath = CaminhoObrigatorioDentroDe(_addinsPath, pluginId);

            // Deleta o arquivo de versão
            if (File.Exists(versionFile)) File.Delete(versionFile);

            // Deleta .addin manifesto do revit
            if (File.Exists(addinFile)) File.Delete(addinFile);

            // Deleta pasta de binários dedicada
            if (Directory.Exists(pluginFolderPath))
            {
                await Task.Run(() => Directory.Delete(pluginFolderPath, true));
            }
        }
    }

}
