/*
 * Drives PluginService against a ServidorCatalogo on loopback. It covers the catalogue fetch with
 * its cache and bundled fallbacks, download with a SHA-256 check into the Revit 2024 Addins
 * folder, uninstall, and refusal of bad logins, missing packages and ids that leave the folder,
 * plus RevitService's process detection. The static constructor writes hub-config.json with a port
 * from PortaLivre before any service reads it. Each test instance then gets its own temp root,
 * points XDG_CONFIG_HOME there and clears the catalogue files beside the binaries. Pacote
 * publishes zips under _site, which Servidor serves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using CatalogServer;
using WelvoNix.Models;
using WelvoNix.Services;
using Xunit;

// PluginService as App.OnStartup builds it, against the stand-in catalogue server on loopback.
// hub-config.json is read once per process (static), so every test shares one port and one login.
public class PluginServiceTests : IDisposable
{
    /// <summary>
    /// Folder beside the test binaries, where hub-config.json is written and where the tests expect
    /// the catalogue cache and the bundled catalogue.
    /// </summary>
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Static field initialisers run before the static constructor body, so the port is already
    /// chosen when hub-config.json is written.
    /// </summary>
    private static readonly int Porta = PortaLivre();

    static PluginServiceTests()
    {
        // Written before any PluginService is built, so the service's single read of the config
        // sees this port and login.
        File.WriteAllText(Path.Combine(Bin, "hub-config.json"),
            $"{{ \"UrlCatalogo\": \"http://127.0.0.1:{Porta}/hub/catalogo.json\", \"Usuario\": \"hub\", \"Senha\": \"s3cr3t\" }}");
    }

    /// <summary>
    /// xUnit creates a new instance per test, so every path below hangs off a fresh temp folder.
    /// </summary>
    private readonly string _raiz = Directory.CreateTempSubdirectory("welvonix-").FullName;
    private readonly string _site, _addins;
    private readonly PluginService _servico;

    public PluginServiceTests()
    {
        // On Linux SpecialFolder.ApplicationData follows XDG_CONFIG_HOME (and must exist).
        var config = Directory.CreateDirectory(Path.Combine(_raiz, "config")).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        // Where the tests expect installs to land: ApplicationData/Autodesk/Revit/Addins/2024
        // under the redirected config folder.
        _addins = Path.Combine(config, "Autodesk", "Revit", "Addins", "2024");
        // Creates site/hub/pacotes in one call and keeps site as the server root; the two Parent
        // steps climb back from pacotes to site.
        _site = Directory.CreateDirectory(Path.Combine(_raiz, "site", "hub", "pacotes")).Parent.Parent.FullName;
        // Leftover files from another test would otherwise feed the fallback branches of
        // GetCatalogAsync; File.Delete does nothing when a file is absent.
        foreach (var f in new[] { "catalogo-cache.json", "catalogo.json" }) File.Delete(Path.Combine(Bin, f));
        _servico = new PluginService();
    }

    public void Dispose()
    {
        foreach (var f in new[] { "catalogo-cache.json", "catalogo.json" }) File.Delete(Path.Combine(Bin, f));
        Directory.Delete(_raiz, true);
    }

    /// <summary>
    /// Binding port 0 lets the OS pick a free loopback port; the listener is stopped at once so the
    /// port is released for ServidorCatalogo.
    /// </summary>
    private static int PortaLivre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }

    /// <summary>
    /// porta 0 means the configured port. Another port or password gives a server that the
    /// service's login does not match. Callers dispose the result in using blocks.
    /// </summary>
    private ServidorCatalogo Servidor(int porta = 0, string senha = "s3cr3t") =>
        new ServidorCatalogo(_site, porta == 0 ? Porta : porta, "hub", senha).Iniciar();

    // Zip as the catalogue publishes it: <Id>.addin and <Id>/ at the root. Returns its SHA-256.
    private string Pacote(string id)
    {
        // Placed under the served pacotes folder, under the same name that Plugin builds into
        // UrlDownload.
        var zip = Path.Combine(_site, "hub", "pacotes", $"{id}-1.2.0.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(z.CreateEntry($"{id}.addin").Open())) w.Write("<RevitAddIns/>");
            using (var w = new StreamWriter(z.CreateEntry($"{id}/{id}.dll").Open())) w.Write("dll");
        }
        // Hash of the whole zip file as lowercase hex; the install test passes it uppercased.
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip))).ToLowerInvariant();
    }

    /// <summary>
    /// porta 0 again means the configured port, so the download shares the catalogue's origin.
    /// </summary>
    private static RevitPlugin Plugin(string id, string sha, int porta = 0) => new RevitPlugin
    {
        Id = id, Nome = "Cota ELE", Versao = "1.2.0", Sha256 = sha,
        UrlDownload = $"http://127.0.0.1:{(porta == 0 ? Porta : porta)}/hub/pacotes/{id}-1.2.0.zip"
    };

    [Fact]
    public async Task CatalogoDoServidorGravaCacheEDepoisCaiNoCacheENoEmpacotado()
    {
        // The entry has lowercase keys and a relative urlDownload. The service must resolve it
        // against the catalogue URL, which gives the absolute url below.
        File.WriteAllText(Path.Combine(_site, "hub", "catalogo.json"),
            "[{\"id\":\"DalreTor.CotaEle\",\"nome\":\"Cota ELE\",\"versao\":\"1.2.0\",\"urlDownload\":\"pacotes/DalreTor.CotaEle-1.2.0.zip\"}]");
        var url = $"http://127.0.0.1:{Porta}/hub/pacotes/DalreTor.CotaEle-1.2.0.zip";

        using (Servidor())
        {
            var lista = await _servico.GetCatalogAsync();
            Assert.Equal("Cota ELE", Assert.Single(lista).Nome);
            Assert.Equal(url, lista[0].UrlDownload);
        }
        // The cache holds the resolved absolute URL under the PascalCase key, with a space after
        // the colon, which the Contains text depends on.
        Assert.Contains($"\"UrlDownload\": \"{url}\"", File.ReadAllText(Path.Combine(Bin, "catalogo-cache.json")));

        // Server down: the cache, with the resolved URL.
        Assert.Equal(url, Assert.Single(await _servico.GetCatalogAsync()).UrlDownload);

        // No cache either: the catalogue bundled beside the program; nothing at all: an empty list.
        File.Delete(Path.Combine(Bin, "catalogo-cache.json"));
        // The bundled catalogue's relative URL comes back as written, without resolution.
        File.WriteAllText(Path.Combine(Bin, "catalogo.json"), "[{\"Id\":\"Local\",\"UrlDownload\":\"pacotes/x.zip\"}]");
        Assert.Equal("pacotes/x.zip", Assert.Single(await _servico.GetCatalogAsync()).UrlDownload);
        File.Delete(Path.Combine(Bin, "catalogo.json"));
        // With server, cache and bundled file all absent, the result is an empty list, not an
        // exception.
        Assert.Empty(await _servico.GetCatalogAsync());
    }

    [Fact]
    public async Task InstalaPacoteConferidoEDesinstala()
    {
        var sha = Pacote("DalreTor.CotaEle");
        var progresso = new List<double>();
        Assert.Null(_servico.GetInstalledVersion("DalreTor.CotaEle"));

        // The catalogue hash is given uppercased, so the check must ignore case.
        using (Servidor())
            await _servico.InstallPluginAsync(Plugin("DalreTor.CotaEle", sha.ToUpperInvariant()), progresso.Add);

        Assert.Equal("<RevitAddIns/>", File.ReadAllText(Path.Combine(_addins, "DalreTor.CotaEle.addin")));
        Assert.True(File.Exists(Path.Combine(_addins, "DalreTor.CotaEle", "DalreTor.CotaEle.dll")));
        Assert.Equal("1.2.0", _servico.GetInstalledVersion("DalreTor.CotaEle"));
        // Exact progress sequence reported while installing, including 80 reported twice.
        Assert.Equal(new double[] { 10, 80, 80, 90, 100 }, progresso);
        // The downloaded zip under the temp DalreTor folder is gone after extraction.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "DalreTor", "DalreTor.CotaEle-1.2.0.zip")));

        // Uninstall removes both the .addin file and the plugin folder, and the installed version
        // reads null again.
        await _servico.UninstallPluginAsync("DalreTor.CotaEle");
        Assert.Empty(Directory.GetFileSystemEntries(_addins));
        Assert.Null(_servico.GetInstalledVersion("DalreTor.CotaEle"));
    }

    [Fact]
    public async Task ShaDivergenteRecusaENadaInstala()
    {
        Pacote("Bad");
        using (Servidor())
        {
            // A hash of '00' cannot match. The refusal must leave the Addins folder empty and
            // remove the downloaded zip too.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => _servico.InstallPluginAsync(Plugin("Bad", "00")));
            Assert.StartsWith("O pacote de 'Cota ELE' NÃO confere com o catálogo (SHA-256)", ex.Message);
        }
        Assert.Empty(Directory.GetFileSystemEntries(_addins));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "DalreTor", "Bad-1.2.0.zip")));
    }

    [Fact]
    public async Task ServidorRecusaLoginOuNaoTemOPacote()
    {
        var sha = Pacote("DalreTor.CotaEle");
        // A second free port whose server expects a different password, so the configured login
        // gets 401 there.
        var outra = PortaLivre();
        using (Servidor(outra, "outra-senha"))
        {
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => _servico.InstallPluginAsync(Plugin("DalreTor.CotaEle", sha, outra)));
            Assert.Contains("(401 - não autorizado)", ex.Message);
            Assert.Contains("'hub-config.json'", ex.Message);
        }
        // the login goes only to the catalogue's own origin: another port with the same password gets none
        using (Servidor(outra))
            Assert.Contains("(401 - não autorizado)", (await Assert.ThrowsAsync<InvalidOperationException>(() => _servico.InstallPluginAsync(Plugin("DalreTor.CotaEle", sha, outra)))).Message);
        // Nothing is published for 'Falta', and that failure surfaces as HttpRequestException
        // rather than the wrapped InvalidOperationException.
        using (Servidor())
            await Assert.ThrowsAsync<HttpRequestException>(() => _servico.InstallPluginAsync(Plugin("Falta", "")));
        Assert.Null(_servico.GetInstalledVersion("DalreTor.CotaEle"));
        Assert.Empty(Directory.GetFileSystemEntries(_addins));
    }

    [Fact]
    public async Task IdQueSaiDaPastaERecusado()
    {
        // The check runs on the built file name '<Id>-<Versao>.zip', which the message quotes. No
        // server is running, so the refusal comes before any download.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _servico.InstallPluginAsync(new RevitPlugin { Id = "../evil", Versao = "1.0", UrlDownload = "x.zip" }));
        Assert.Equal("Identificador de plugin inválido: '../evil-1.0.zip'.", ex.Message);
        // A version file sits one level above Addins, where '../evil' would resolve. It must still
        // read as not installed and must survive the refused uninstall.
        File.WriteAllText(Path.Combine(_addins, "..", "evil.version"), "9.9");
        Assert.Null(_servico.GetInstalledVersion("../evil"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _servico.UninstallPluginAsync("../evil"));
        Assert.True(File.Exists(Path.Combine(_addins, "..", "evil.version")));
    }

    [Fact]
    public void RevitAbertoEDetectadoPeloNomeDoProcesso()
    {
        var revitService = new RevitService();
        Assert.False(revitService.IsRevitRunning());
        // A copy of /bin/sleep named Revit, made executable, runs for 30 seconds so detection by
        // process name can be seen. finally kills it and waits, so it never outlives the test.
        var exe = Path.Combine(_raiz, "Revit");
        File.Copy("/bin/sleep", exe);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var revit = Process.Start(exe, "30");
        try { Assert.True(revitService.IsRevitRunning()); }
        finally { revit.Kill(); revit.WaitForExit(); }
    }
}
