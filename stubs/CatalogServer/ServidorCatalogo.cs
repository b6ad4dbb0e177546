// Stand-in for the plug-in catalogue server of 011_WelvoNix: serves one folder (the catalogue, a
// top-level JSON array, and the zip packages) over HTTP on 127.0.0.1 at the port it is given.
// With a user and password it asks Basic auth on every route (401 otherwise); 404 for what the
// folder lacks.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace CatalogServer
{
    public sealed class ServidorCatalogo : IDisposable
    {
        private readonly string _pasta;
        private readonly string _autorizacao;
        private readonly HttpListener _listener = new HttpListener();

        public ServidorCatalogo(string pasta, int porta, string usuario = null, string senha = null)
        {
            _pasta = Path.GetFullPath(pasta);
            Porta = porta;
            if (!string.IsNullOrEmpty(usuario))
                _autorizacao = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(usuario + ":" + senha));
            _listener.Prefixes.Add($"http://127.0.0.1:{porta}/");
        }

        public int Porta { get; }
        public string UrlBase => $"http://127.0.0.1:{Porta}/";

        public ServidorCatalogo Iniciar()
        {
            _listener.Start();
            _ = Task.Run(Atender);
            return this;
        }

        public void Parar()
        {
            if (_listener.IsListening) _listener.Stop();
            _listener.Close();
        }

        public void Dispose() => Parar();

        private async Task Atender()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                try { Responder(ctx); }
                catch { /* cliente desconectou */ }
                finally { try { ctx.Response.Close(); } catch { } }
            }
        }

        private void Responder(HttpListenerContext ctx)
        {
            var resp = ctx.Response;
            resp.KeepAlive = false;
            Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url.AbsolutePath}");

            if (_autorizacao != null && ctx.Request.Headers["Authorization"] != _autorizacao)
            {
                resp.StatusCode = 401;
                resp.AddHeader("WWW-Authenticate", "Basic realm=\"catalogo\"");
                return;
            }

            var relativo = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/');
            var caminho = Path.GetFullPath(Path.Combine(_pasta, relativo));
            if (ctx.Request.HttpMethod != "GET" || !caminho.StartsWith(_pasta + Path.DirectorySeparatorChar) || !File.Exists(caminho))
            {
                resp.StatusCode = 404;
                return;
            }

            var bytes = File.ReadAllBytes(caminho);
            resp.StatusCode = 200;
            resp.ContentType = Path.GetExtension(caminho).ToLowerInvariant() switch
            {
                ".json" => "application/json; charset=utf-8",
                ".zip" => "application/zip",
                _ => "application/octet-stream"
            };
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
