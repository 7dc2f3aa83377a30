/*
 * Starts the desktop app as a single instance, or runs a console-only administrator credential
 * reset when asked. Main checks for the reset flag first. Otherwise it takes a named mutex: a
 * later process sends "SHOW" over the named pipe to the running one and exits, while the first
 * process runs the Avalonia lifetime and cancels PipeCancel once that returns. The reset path
 * builds the infrastructure services against the per-user database, migrates it, and rewrites one
 * admin user's name and password hash.
 */
using Avalonia;
using ZendaVo.Presentation.Avalonia;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZendaVo.Presentation.Avalonia;

class Program
{
    // Cancellation token source que se cancela al salir para detener el listener IPC
    internal static readonly CancellationTokenSource PipeCancel = new();

    /// <summary>
    /// Both ends of the pipe must use this name, or the "SHOW" message cannot connect.
    /// </summary>
    internal const string PipeName = "ZendaVoTool_IPC";

    /// <summary>
    /// Only RunResetAdmin calls this, and only on Windows.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int dwProcessId);

    [STAThread]
    public static int Main(string[] args)
    {
        // The flag is checked before the mutex is taken, so a reset still runs while the app is
        // open. The match is case-insensitive and the flag may appear anywhere in args.
        if (args.Contains("--reset-admin", StringComparer.OrdinalIgnoreCase))
            return RunResetAdmin();

        // ── Instancia única ───────────────────────────────────────────────
        using var mutex = new Mutex(true, @"ZendaVoTool_SingleInstance", out bool isFirst);

        // isFirst is true only when this process created the mutex with initial ownership.
        if (!isFirst)
        {
            // Ya hay una instancia corriendo: notificarle que se muestre
            try
            {
                using var client = new NamedPipeClientStream(
                    ".", PipeName, PipeDirection.Out);
                // Connect throws if no server accepts within 500 ms, and the empty catch swallows
                // that.
                client.Connect(timeout: 500);
                using var writer = new StreamWriter(client);
                writer.Write("SHOW");
                writer.Flush();
            }
            catch { /* si falla, simplemente cierra */ }
            // Returns 0 whether or not the message was delivered.
            return 0;
        }

        // ── Primera instancia ─────────────────────────────────────────────
        GC.KeepAlive(mutex);   // mantiene el mutex vivo toda la sesión
        // Blocks until the desktop lifetime ends, and its exit code becomes the process result.
        int result = BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        PipeCancel.Cancel();   // detiene el listener IPC al salir
        return result;
    }

    /// <summary>
    /// Avalonia's design-time tooling also looks up this public static method by name.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    // ── Comando de emergencia ──────────────────────────────────────────────
    // Ejecutar desde línea de comandos con el argumento --reset-admin
    private static int RunResetAdmin()
    {
        // En Windows WinExe no se tiene consola: adjuntar la del proceso padre
        // (cmd.exe, PowerShell o Bash) para que Console.WriteLine sí funcione.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            AttachConsole(-1); // ATTACH_PARENT_PROCESS

        // ApplicationData is per user, for example the roaming AppData folder on Windows.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var dbPath = Path.Combine(appData, "ZendaVo", "app.db");

        Console.WriteLine();
        Console.WriteLine("=== ZenleMex Configuration Tool — Restablecer administrador ===");
        Console.WriteLine();

        // Checked before Migrate runs, so a missing file yields exit code 1 rather than a newly
        // created empty database.
        if (!File.Exists(dbPath))
        {
            Console.WriteLine("ERROR: No se encontró la base de datos en:");
            Console.WriteLine("       " + dbPath);
            Console.WriteLine("       Inicie la aplicación al menos una vez antes de usar este comando.");
            Console.WriteLine();
            return 1;
        }

        try
        {
            var services = new Microsoft.Extensions.DependencyInjection.ServiceCollection();
            // LogLevel.None keeps framework logging off the console, so only the tool's own
            // messages appear.
            services.AddLogging(b => b.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.None));
            ZendaVo.Infrastructure.DependencyInjection
                .AddInfrastructure(services, $"Data Source={dbPath}");

            using var provider = services.BuildServiceProvider();
            using var scope = provider.CreateScope();

            var db = scope.ServiceProvider.GetRequiredService<ZendaVo.Infrastructure.Data.AppDbContext>();
            var userRepo = scope.ServiceProvider
                               .GetRequiredService<ZendaVo.Core.Interfaces.Repositories.IUserRepository>();

            // Applies any pending migrations so the user table matches the current model before it
            // is queried.
            db.Database.Migrate();

            // Buscar al usuario admin
            var user = userRepo.GetByUsernameAsync("admin").GetAwaiter().GetResult()
                    ?? userRepo.GetAllAsync().GetAwaiter().GetResult()
                               .FirstOrDefault(u => u.Role == ZendaVo.Core.Enums.UserRole.Admin);

            if (user is null)
            {
                Console.WriteLine("ERROR: No se encontró ningún usuario administrador en la base de datos.");
                Console.WriteLine("       Contacte a soporte técnico.");
                Console.WriteLine();
                return 1;
            }

            var oldUsername = user.Username;
            // Renaming to "admin" lets a later reset find this user through the direct username
            // lookup.
            user.Username = "admin";
            // BCrypt generates a new random salt on each call, so the stored hash differs on every
            // reset.
            user.PasswordHash = BCrypt.Net.BCrypt.HashPassword("Admin1234!");
            user.UpdatedAt = DateTime.UtcNow;

            userRepo.UpdateAsync(user).GetAwaiter().GetResult();
            // Only SaveChangesAsync writes the update to the database.
            userRepo.SaveChangesAsync().GetAwaiter().GetResult();

            Console.WriteLine("✓ Credenciales restablecidas correctamente.");
            Console.WriteLine();
            if (oldUsername != "admin")
                Console.WriteLine($"  Nombre de usuario anterior : {oldUsername}  →  admin");
            Console.WriteLine("  Usuario   : admin");
            Console.WriteLine("  Contraseña: Admin1234!");
            Console.WriteLine();
            Console.WriteLine("  Inicie la aplicación y cambie su contraseña desde");
            Console.WriteLine("  Herramientas → Configuración → Cuenta de usuario.");
            Console.WriteLine();
            return 0;
        }
        catch (Exception ex)
        {
            // A failure in service setup, migration or saving is reported here and gives exit code
            // 1.
            Console.WriteLine($"ERROR: {ex.Message}");
            Console.WriteLine();
            return 1;
        }
    }
}
