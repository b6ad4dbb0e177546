// Stand-in for the plug-in catalogue server of 011_WelvoNix: the command that starts it.
//   dotnet run --project stubs/CatalogServer -- <pasta> <porta> [usuario senha]
using System;
using System.Threading;

namespace CatalogServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 && args.Length != 4)
            {
                Console.Error.WriteLine("uso: CatalogServer <pasta> <porta> [usuario senha]");
                return 2;
            }
            using var servidor = new ServidorCatalogo(args[0], int.Parse(args[1]),
                args.Length == 4 ? args[2] : null, args.Length == 4 ? args[3] : null).Iniciar();
            Console.WriteLine($"Servindo {args[0]} em {servidor.UrlBase} (Ctrl+C para parar)");
            var fim = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; fim.Set(); };
            fim.Wait();
            return 0;
        }
    }
}
