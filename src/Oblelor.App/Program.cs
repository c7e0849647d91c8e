/*
 * Chooses a mode at startup: with --mcp it serves the stdio bridge and exits, otherwise Velopack
 * hooks run before the WPF app starts.
 */
using System;
using System.Linq;
using System.Windows;
using Velopack;

namespace Oblelor.App;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The flag match ignores case, and this path returns without ever creating the WPF
        // application.
        if (args.Any(a => a.Equals("--mcp", StringComparison.OrdinalIgnoreCase)))
        {
            return Oblelor.Kopru.StdioKoprusu.CalistirAsync(UygulamaSurumu.Metin, default(System.Threading.CancellationToken)).GetAwaiter().GetResult();
        }

        // Velopack — kurulumdan çağrılan --veloapp-install hook'ları vb. burada keser
        VelopackApp.Build()
            .Run();

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
