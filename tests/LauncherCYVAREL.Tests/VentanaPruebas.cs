/*
 * xUnit tests that drive the real Ventana on Ayuda's shared window thread, reading and calling its
 * private members by reflection, against the two local sites whose URLs Ayuda put into
 * MIRINO_SERVIDOR and MIRINO_RESPALDO. Each test seeds the sites' Archivos with version, status,
 * news and file lists, then checks labels, files on disk and requests made. The constructor and
 * Dispose both delete everything the launcher may leave in the test folder. Tests run one at a
 * time, as the assembly attribute in Ayuda sets, because the sites and the folder are shared.
 */
using System.Diagnostics;
using System.Reflection;
using static MiriNo.Pruebas.Ayuda;

namespace MiriNo.Pruebas;

public class VentanaPruebas : IDisposable
{
    /// <summary>
    /// Includes ../fuera.txt, one level above the test folder, so a file written there through a
    /// path escape would also be removed.
    /// </summary>
    private static readonly string[] Dejados = { "Main.exe", "jugadas.txt", "error_launcher.txt", "version.txt", "datos", "_respaldo", "../fuera.txt" };

    public VentanaPruebas()
    {
        // Cleaning at the start as well means leftovers from a test that failed before its Dispose
        // cannot affect this one.
        Dispose();
        // Pedidos is locked because the listener loop appends to it from another thread.
        foreach (var sitio in new[] { Principal, Respaldo }) { sitio.Archivos.Clear(); lock (sitio.Pedidos) sitio.Pedidos.Clear(); }
    }

    public void Dispose()
    {
        foreach (var d in Dejados.Select(d => Path.Combine(Carpeta, d)))
            if (Directory.Exists(d)) Directory.Delete(d, true); else File.Delete(d);
    }

    private static string Texto(Ventana v, string etiqueta) => Campo<Label>(v, etiqueta).Text;

    /// <summary>
    /// Calls the private AbrirJuego as the play button would; an exception inside arrives wrapped
    /// in TargetInvocationException.
    /// </summary>
    private static void AbrirJuego(Ventana v) =>
        typeof(Ventana).GetMethod("AbrirJuego", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(v, null);

    // ---------------------- 1) arranque ----------------------

    [Fact]
    public void Arranque_muestra_la_ventana_y_sin_servidor_deja_jugar()
    {
        // Nothing is seeded, so both sites answer 404 and the launcher must still enable play
        // after its checks fail.
        EnVentana(async v =>
        {
            Assert.Equal("Launcher CYVAREL", v.Text);
            Assert.NotNull(Campo<Image?>(v, "_escudo"));
            Assert.Contains(Campo<Panel>(v, "_noticias"), v.Controls.Cast<Control>());
            Assert.False(Campo<Control>(v, "_jugar").Enabled);

            await Hasta(() => Campo<Control>(v, "_jugar").Enabled);
            Assert.Equal("Sin conexion con el servidor", Texto(v, "_lblEstado"));
            Assert.Equal("No pude verificar actualizaciones.", Texto(v, "_lblProgreso"));

            // Escape goes through the form's OnKeyDown and must close and dispose the window.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(v, new object[] { new KeyEventArgs(Keys.Escape) });
            Assert.True(v.IsDisposed);
        });
    }

    // ---------------------- 2) estado del servidor ----------------------

    [Fact]
    public void Estado_en_linea_muestra_jugadores_y_cuentas()
    {
        // Main reports online with 12 players and 345 accounts while backup reports offline; the
        // expected text uses main's figures, so main's answer must win.
        Principal.Poner("/actualizacion/version.txt", "1");
        Principal.Poner("/api.php", "ESTADO|1|12|345\n");
        Respaldo.Poner("/actualizacion/version.txt", "1");
        Respaldo.Poner("/api.php", "ESTADO|0|0|0\n");
        Arrancada(v =>
        {
            Assert.Equal("●  En linea   ·   12 jugando ahora   ·   345 cuentas", Texto(v, "_lblEstado"));
            Assert.Equal(Marca.Verde, Campo<Label>(v, "_lblEstado").ForeColor);
        });
    }

    [Fact]
    public void Estado_sin_el_dominio_usa_el_respaldo_y_muestra_fuera_de_linea()
    {
        // Only backup is seeded: main answers 404, the launcher falls back to backup, its flag 0
        // gives the red offline text, and no NOTICIA lines leave the could-not-load message as the
        // panel's first control.
        Respaldo.Poner("/actualizacion/version.txt", "1");
        Respaldo.Poner("/api.php", "ESTADO|0|0|345\n");
        Arrancada(v =>
        {
            Assert.Equal("●  Servidor fuera de linea", Texto(v, "_lblEstado"));
            Assert.Equal(Marca.Rojo, Campo<Label>(v, "_lblEstado").ForeColor);
            Assert.StartsWith("No se pudieron cargar las novedades.", Campo<Panel>(v, "_noticias").Controls[0].Text);
        });
    }

    // ---------------------- 3) noticias ----------------------

    [Fact]
    public void Noticias_destacadas_y_comunes_en_orden_con_su_texto_entero()
    {
        Principal.Poner("/actualizacion/version.txt", "1");
        // The first title contains " | " and must survive whole. Each news item adds two controls,
        // a bullet then its title: flag 1 gives a gold bullet and bold title, flag 0 a
        // border-colored bullet and regular title.
        Principal.Poner("/api.php", "ESTADO|1|1|1\nNOTICIA|1|Evento | doble experiencia\nNOTICIA|0|Mantenimiento\n");
        Arrancada(v =>
        {
            var c = Campo<Panel>(v, "_noticias").Controls;
            Assert.Equal(new[] { "●", "Evento | doble experiencia", "●", "Mantenimiento" }, c.Cast<Control>().Select(x => x.Text));
            Assert.Equal(Marca.Oro, c[0].ForeColor);
            Assert.True(c[1].Font.Bold);
            Assert.Equal(Marca.Borde, c[2].ForeColor);
            Assert.False(c[3].Font.Bold);
        });
    }

    // ---------------------- 4) el launcher se actualiza solo ----------------------

    private static readonly byte[] LauncherNuevo = System.Text.Encoding.UTF8.GetBytes("launcher nuevo");

    /// <summary>Corre el LauncherCYVAREL.exe compilado en su propio proceso, desde una copia, hasta que pide la lista del cliente.</summary>
    private static async Task<string> Autoactualizar(string launcherTxt)
    {
        Principal.Poner("/actualizacion/version.txt", "1");
        Principal.Poner("/actualizacion/launcher.txt", launcherTxt);
        Principal.Archivos["/actualizacion/LauncherCYVAREL.exe"] = LauncherNuevo;
        // A fresh temp folder per run keeps the copied exe's downloads and cmd away from the test
        // folder.
        string carpeta = Path.Combine(Path.GetTempPath(), "cyvarel-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(carpeta);
        File.Copy(Path.Combine(Carpeta, "LauncherCYVAREL.exe"), Path.Combine(carpeta, "LauncherCYVAREL.exe"));
        // The child inherits the MIRINO_ variables set by Ayuda, so it talks to the same local
        // sites.
        var inicio = new ProcessStartInfo("mono", "LauncherCYVAREL.exe") { WorkingDirectory = carpeta, UseShellExecute = false };
        inicio.EnvironmentVariables["TMPDIR"] = carpeta;
        using var proceso = Process.Start(inicio)!;
        // A request for lista.txt means the self-update step has finished; Kill in finally stops
        // the process even when the 60-second wait fails.
        try { await Hasta(() => { lock (Principal.Pedidos) return Principal.Pedidos.Contains("/actualizacion/lista.txt"); }, 60); }
        finally { proceso.Kill(); }
        return carpeta;
    }

    [Fact]
    public async Task Autoactualizacion_baja_la_version_nueva_y_deja_el_cmd_que_la_cambia()
    {
        string carpeta = await Autoactualizar("9.0.0.0|" + Sha(LauncherNuevo).ToLowerInvariant());
        string exe = Path.Combine(carpeta, "LauncherCYVAREL.exe");
        Assert.Equal(LauncherNuevo, File.ReadAllBytes(exe + ".nuevo"));
        string cmd = File.ReadAllText(Path.Combine(carpeta, "cyvarel_actualizar_launcher.cmd"));
        Assert.Contains($"move /y \"{exe}.nuevo\" \"{exe}\"", cmd);
        Assert.Contains($"start \"\" \"{exe}\"", cmd);
        Directory.Delete(carpeta, true);
    }

    [Fact]
    public async Task Autoactualizacion_descarta_firma_mala_y_no_baja_la_misma_version()
    {
        // The hash is of one zero byte, so the exe is downloaded but must be rejected without
        // leaving a .nuevo file.
        string carpeta = await Autoactualizar("9.0.0.0|" + Sha(new byte[1]));
        Assert.Contains("/actualizacion/LauncherCYVAREL.exe", Principal.Pedidos);
        Assert.False(File.Exists(Path.Combine(carpeta, "LauncherCYVAREL.exe.nuevo")));
        Directory.Delete(carpeta, true);

        // Cleared so the second run's check sees only its own requests.
        lock (Principal.Pedidos) Principal.Pedidos.Clear();
        carpeta = await Autoactualizar("1.0.0.0|" + Sha(LauncherNuevo));
        Assert.DoesNotContain("/actualizacion/LauncherCYVAREL.exe", Principal.Pedidos);
        Directory.Delete(carpeta, true);
    }

    // ---------------------- 5) actualizar el cliente ----------------------

    private static string Lista(params string[] archivos) =>
        "# lista de prueba\n\n" + string.Join("\n", archivos.Select(a =>
        {
            var datos = System.Text.Encoding.UTF8.GetBytes(a);
            // Each file's content is its own name, so Lista("a.txt") serves "a.txt" and yields "#
            // lista de prueba\n\ndatos/a.txt|HASH\n"; the comment and blank lines must be skipped
            // by the launcher.
            Principal.Archivos["/actualizacion/archivos/datos/" + a] = datos;
            return "datos/" + a + "|" + Sha(datos);
        })) + "\n";

    [Fact]
    public void Actualizacion_baja_repone_respalda_y_retira_archivos()
    {
        Directory.CreateDirectory(Path.Combine(Carpeta, "datos"));
        File.WriteAllText(Path.Combine(Carpeta, "datos", "b.txt"), "vieja");
        File.WriteAllText(Path.Combine(Carpeta, "datos", "retirado.txt"), "retirado");
        Principal.Poner("/actualizacion/version.txt", "7.1\n");
        Principal.Poner("/actualizacion/fuera.txt", "fuera");
        // Besides a and b, the list holds a ../fuera.txt entry with a valid hash and a "-" line
        // that retires datos/retirado.txt.
        Principal.Poner("/actualizacion/lista.txt", Lista("a.txt", "b.txt") + "../fuera.txt|" + Sha(Principal.Archivos["/actualizacion/fuera.txt"]) + "\n-datos/retirado.txt\n");
        Arrancada(v => Assert.Equal("Actualizado.", Texto(v, "_lblProgreso")));

        Assert.Equal("a.txt", File.ReadAllText(Path.Combine(Carpeta, "datos", "a.txt")));
        Assert.Equal("b.txt", File.ReadAllText(Path.Combine(Carpeta, "datos", "b.txt")));
        // Replaced and retired files are first copied under _respaldo, keeping their relative
        // path.
        Assert.Equal("vieja", File.ReadAllText(Path.Combine(Carpeta, "_respaldo", "datos", "b.txt")));
        Assert.Equal("retirado", File.ReadAllText(Path.Combine(Carpeta, "_respaldo", "datos", "retirado.txt")));
        Assert.False(File.Exists(Path.Combine(Carpeta, "datos", "retirado.txt")));
        Assert.False(File.Exists(Path.Combine(Carpeta, "..", "fuera.txt")));
        // The served "7.1\n" is stored without its newline.
        Assert.Equal("7.1", File.ReadAllText(Path.Combine(Carpeta, "version.txt")));
    }

    [Fact]
    public void Actualizacion_con_archivos_que_no_bajan_dice_cuantos_faltan()
    {
        Principal.Poner("/actualizacion/version.txt", "7.1");
        Principal.Poner("/actualizacion/lista.txt", Lista("a.txt") + "datos/c.txt|" + Sha(new byte[0]) + "\n");
        // Served after Lista, this overrides a.txt so its hash no longer matches; c.txt is never
        // served and answers 404, giving 2 missing files.
        Principal.Poner("/actualizacion/archivos/datos/a.txt", "otra firma");
        Arrancada(v =>
        {
            Assert.Equal("Faltan 2 archivo(s) y no se pudieron bajar.", Texto(v, "_lblProgreso"));
            Assert.Equal(2, Campo<int>(v, "_faltan"));
        });
        // After a failed update no version is recorded and no temporary .nuevo copy is left
        // behind.
        Assert.False(File.Exists(Path.Combine(Carpeta, "version.txt")));
        Assert.False(File.Exists(Path.Combine(Carpeta, "datos", "a.txt.nuevo")));
    }

    // ---------------------- 6) jugar ----------------------

    private static string Jugadas => Path.Combine(Carpeta, "jugadas.txt");

    /// <summary>Un Main.exe de prueba: anota sus parámetros y después hace <paramref name="despues"/>.</summary>
    private static void PonerJuego(string despues)
    {
        string juego = Path.Combine(Carpeta, "Main.exe");
        // A shell script that appends its arguments to jugadas.txt; with no arguments echo writes
        // an empty line.
        File.WriteAllText(juego, $"#!/bin/sh\necho \"$*\" >> \"{Jugadas}\"\n{despues}\n");
        Process.Start("chmod", "+x \"" + juego + "\"")!.WaitForExit();
    }

    [Fact]
    public void Jugar_abre_el_juego_conectado_y_cierra_el_launcher()
    {
        // exec sleep keeps the process alive for 5 seconds, so the launcher sees the game running
        // and closes.
        PonerJuego("exec sleep 5");
        Arrancada(v =>
        {
            AbrirJuego(v);
            Assert.True(v.IsDisposed);
        });
        // One line only: the first form, main host with port 44406, was enough.
        Assert.Equal(new[] { "connect /umirino.example /p44406" }, File.ReadAllLines(Jugadas));
    }

    [Fact]
    public void Jugar_prueba_tres_formas_y_anota_por_que_se_cerro()
    {
        // exit 3 makes every attempt close at once, so the launcher tries main, then the backup
        // URL without its scheme, then no parameters, logs each with its exit code, and shows one
        // MiriNo box.
        PonerJuego("exit 3");
        Arrancada(v =>
        {
            var cuadros = CerrarCuadros(v);
            AbrirJuego(v);
            Assert.Equal(new[] { "MiriNo" }, cuadros);
            Assert.False(v.IsDisposed);
        });
        string respaldo = $"connect /u{Respaldo.Url.Replace("http://", "")} /p44406";
        Assert.Equal(new[] { "connect /umirino.example /p44406", respaldo, "" }, File.ReadAllLines(Jugadas));
        Assert.Equal(new[]
        {
            "[connect /umirino.example /p44406] cerro solo, codigo 3",
            $"[{respaldo}] cerro solo, codigo 3",
            "[sin parametros] cerro solo, codigo 3",
        }, File.ReadAllLines(Path.Combine(Carpeta, "error_launcher.txt")));
    }

    [Fact]
    public void Jugar_no_abre_nada_sin_juego_ni_cuando_faltan_archivos_y_no_se_acepta()
    {
        Arrancada(v =>
        {
            var cuadros = CerrarCuadros(v);
            // No Main.exe yet, so only a MiriNo box appears.
            AbrirJuego(v);
            PonerJuego("exec sleep 5");
            // Pretends one file is missing; the box asking whether to play anyway is closed
            // without accepting, so nothing runs and nothing is logged.
            typeof(Ventana).GetField("_faltan", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(v, 1);
            AbrirJuego(v);
            Assert.Equal(new[] { "MiriNo", "MiriNo — faltan archivos" }, cuadros);
            Assert.False(v.IsDisposed);
        });
        Assert.False(File.Exists(Jugadas));
        Assert.False(File.Exists(Path.Combine(Carpeta, "error_launcher.txt")));
    }
}
