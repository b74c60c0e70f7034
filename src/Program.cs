/*
 * Builds a fixed-size Windows Forms window that, once loaded, finds an update server that answers,
 * shows its live status and notices, updates the launcher itself and then the game files, and
 * finally enables a button that starts the game executable. Arrancar drives the whole sequence
 * from the Load event: it probes the main address and then the fallback, parses api.php into a
 * status line and a news list, and calls ActualizarseASiMismo and then, unless that replaced the
 * launcher, Actualizar. Actualizar compares SHA-256 hashes listed in lista.txt with files under
 * the launcher's folder, copies old files into _respaldo, and swaps in a download only when its
 * hash matches. The count of files that could not be fetched is kept in _faltan for AbrirJuego,
 * which tries up to three argument sets until the game process stays alive.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace MiriNo;

/// <summary>
/// Launcher del MiriNo — Season 6 Episodio 3.
///
/// • Se autoactualiza: al arrancar revisa su propia versión y, si el servidor tiene una más nueva,
///   se reemplaza a sí mismo y se reabre.
/// • Actualiza el cliente: compara por firma (SHA-256) cada archivo, baja los que faltan o están
///   desactualizados y respalda los viejos antes de reemplazarlos.
/// • Muestra los datos del servidor (estado, jugadores, cuentas, avisos).
/// • Abre el juego conectándolo al servidor.
/// </summary>
internal class Ventana : Form
{
    private static readonly string Servidor = Environment.GetEnvironmentVariable("MIRINO_SERVIDOR") ?? "https://mirino.example";
    private static readonly string Respaldo = Environment.GetEnvironmentVariable("MIRINO_RESPALDO") ?? "http://203.0.113.90";   // por si el DNS aún no propagó
    private const string Juego = "Main.exe";
    private const string Puerto = "44406";
    /// <summary>
    /// Host and Puerto are only used to build the connect arguments given to the game in
    /// AbrirJuego.
    /// </summary>
    private const string Host = "mirino.example";

    /// <summary>
    /// Every game file path, version.txt, the _respaldo backup tree and error_launcher.txt are
    /// resolved relative to the launcher's own directory.
    /// </summary>
    private static readonly string Carpeta = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// One shared client serves every request. The long timeout covers large file downloads, while
    /// the small text probes add their own 12-second cancellation token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private Image? _escudo;
    private Panel _noticias = null!;
    private Label _lblEstado = null!;
    private Label _lblProgreso = null!;
    private Label _lblVersion = null!;
    private Label _lblDetalle = null!;
    private BarraOro _barra = null!;
    private BotonOro _jugar = null!;
    /// <summary>
    /// Set from the ESTADO line of api.php; it only chooses the colour and text of the status
    /// label.
    /// </summary>
    private bool _servidorVivo;
    /// <summary>
    /// Stays 0 unless Actualizar ends with some downloads failing; AbrirJuego then asks for
    /// confirmation before starting the game.
    /// </summary>
    private int _faltan;

    private Point _arrastre;

    public Ventana()
    {
        Text = "Launcher CYVAREL";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(940, 580);
        BackColor = Marca.Fondo;
        DoubleBuffered = true;
        // Any failure while loading the embedded icon is swallowed, so the form keeps its default
        // icon.
        try { Icon = new Icon(typeof(Ventana).Assembly.GetManifestResourceStream("cyvarel.ico")!); } catch { }

        _escudo = Recurso("logo.png");

        // These builders must run before Load fires, because Arrancar writes straight into the
        // labels, bar, panel and button they create.
        ConstruirBarraTitulo();
        ConstruirEncabezado();
        ConstruirNoticias();
        ConstruirPie();
        ShowInTaskbar = true;
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

        // Arrancar starts only after the window exists. Its awaits resume on the UI thread, which
        // is why it can set label text directly in several places.
        Load += async (_, _) => await Arrancar();
    }

    // ---------------------- recursos ----------------------

    private static Image? Recurso(string nombre)
    {
        // Returns the first embedded resource whose name ends with the given text, ignoring case,
        // so "logo.png" also matches a namespaced resource name. Any failure yields null, and the
        // PictureBox then stays empty.
        try
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            foreach (var n in asm.GetManifestResourceNames())
                if (n.EndsWith(nombre, StringComparison.OrdinalIgnoreCase))
                {
                    using var flujo = asm.GetManifestResourceStream(n)!;
                    return Image.FromStream(flujo);
                }
        }
        catch { }
        return null;
    }

    // ---------------------- pintura ----------------------

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Paints a vertical gradient, then a soft gold glow. The ellipse extends past the window
        // on purpose: at width 940 it spans x from -260 to 1200 and y from -320 to 300, so only
        // its lower half shows, centred behind the header.
        var g = e.Graphics;
        using (var bg = new LinearGradientBrush(ClientRectangle,
            Color.FromArgb(22, 32, 47), Marca.Fondo, LinearGradientMode.Vertical))
            g.FillRectangle(bg, ClientRectangle);

        // resplandor dorado sobre el escudo
        var r = new Rectangle(-260, -320, ClientSize.Width + 520, 620);
        using (var path = new GraphicsPath())
        {
            path.AddEllipse(r);
            using var glow = new PathGradientBrush(path)
            {
                CenterColor = Color.FromArgb(34, Marca.Oro),
                SurroundColors = new[] { Color.FromArgb(0, Marca.Oro) }
            };
            g.FillPath(glow, path);
        }

        // The width and height are reduced by one because DrawRectangle includes the far edge,
        // which would otherwise fall outside the client area.
        using var borde = new Pen(Marca.Borde, 1);
        g.DrawRectangle(borde, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    // ---------------------- barra propia ----------------------

    private void ConstruirBarraTitulo()
    {
    }

    [Obsolete("Reemplazado por el marco de ventana de Windows")]
    private Label BotonVentana(string glifo, int desdeDerecha)
    {
        var b = new Label
        {
            Text = glifo,
            AutoSize = false,
            Size = new Size(46, 34),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Marca.Plata,
            Font = new Font("Segoe UI", 12, FontStyle.Bold),
            Cursor = Cursors.Hand,
            BackColor = Color.FromArgb(20, 27, 39),
            Location = new Point(ClientSize.Width - 46 * (desdeDerecha + 1) - 2, 0),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        b.MouseEnter += (_, _) => { b.ForeColor = Marca.Blanco; b.BackColor = Color.FromArgb(38, 48, 66); };
        b.MouseLeave += (_, _) => { b.ForeColor = Marca.Plata; b.BackColor = Color.FromArgb(20, 27, 39); };
        return b;
    }

    // ---------------------- encabezado ----------------------

    private void ConstruirEncabezado()
    {
        // Lays out the header at fixed pixel positions: the crest on the left, and the title,
        // subtitle and status label stacked to its right.
        var escudo = new PictureBox
        {
            Image = _escudo,
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(104, 104),
            Location = new Point(46, 52),
            BackColor = Color.Transparent
        };
        Controls.Add(escudo);

        Controls.Add(new Label
        {
            Text = "MIRINO",
            AutoSize = true,
            Location = new Point(168, 66),
            BackColor = Color.Transparent,
            ForeColor = Marca.Blanco,
            Font = Marca.Titulo(25, FontStyle.Bold),
        });

        Controls.Add(new Label
        {
            Text = "Season 6 Episodio 3  ·  Argentina y Uruguay",
            AutoSize = true,
            Location = new Point(172, 108),
            BackColor = Color.Transparent,
            ForeColor = Marca.Tenue,
            Font = Marca.Texto(9.5f),
        });

        // Placeholder text only; Arrancar replaces both the text and the colour once the server
        // has answered or failed.
        _lblEstado = new Label
        {
            Text = "Conectando...",
            AutoSize = true,
            Location = new Point(172, 130),
            BackColor = Color.Transparent,
            ForeColor = Marca.Tenue,
            Font = Marca.Texto(9.5f, FontStyle.Bold),
        };
        Controls.Add(_lblEstado);
    }

    // ---------------------- noticias ----------------------

    private void ConstruirNoticias()
    {
        Controls.Add(new Label
        {
            Text = "NOVEDADES",
            AutoSize = true,
            Location = new Point(48, 196),
            BackColor = Color.Transparent,
            ForeColor = Marca.Oro,
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
        });

        // AutoScroll lets a long news list scroll inside the fixed 252-pixel height. The Paint
        // handler draws a 1-pixel border, since a Panel has none of its own here.
        _noticias = new Panel
        {
            Location = new Point(46, 220),
            Size = new Size(848, 252),
            BackColor = Marca.Panel,
            AutoScroll = true,
            Padding = new Padding(18, 14, 18, 14),
        };
        _noticias.Paint += (_, e) =>
        {
            using var p = new Pen(Marca.Borde);
            e.Graphics.DrawRectangle(p, 0, 0, _noticias.Width - 1, _noticias.Height - 1);
        };
        Controls.Add(_noticias);
    }

    // ---------------------- pie: estado + jugar ----------------------

    private void ConstruirPie()
    {
        _lblProgreso = new Label
        {
            Text = "Iniciando...",
            AutoSize = true,
            Location = new Point(48, 496),
            BackColor = Color.Transparent,
            ForeColor = Marca.Plata,
            Font = Marca.Texto(9.5f),
        };
        Controls.Add(_lblProgreso);

        _lblDetalle = new Label
        {
            Text = "",
            AutoSize = true,
            Location = new Point(48, 516),
            BackColor = Color.Transparent,
            ForeColor = Marca.Tenue,
            Font = Marca.Texto(8.5f),
        };
        Controls.Add(_lblDetalle);

        // Estado feeds this bar fractions from 0.05 up to 1 as the startup steps advance.
        _barra = new BarraOro { Location = new Point(48, 540), Size = new Size(620, 6) };
        Controls.Add(_barra);

        _lblVersion = new Label
        {
            Text = "",
            AutoSize = true,
            Location = new Point(48, 556),
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(78, 84, 98),
            Font = Marca.Texto(8),
        };
        Controls.Add(_lblVersion);

        // The button starts disabled and Arrancar enables it only at the very end, so the game
        // cannot be started while files are still being replaced.
        _jugar = new BotonOro
        {
            Text = "JUGAR",
            Size = new Size(196, 54),
            Location = new Point(698, 496),
            Enabled = false,
        };
        _jugar.Click += (_, _) => AbrirJuego();
        Controls.Add(_jugar);
    }

    /// <summary>
    /// Clears the panel on every call. An empty list, whether the server was unreachable, api.php
    /// failed or no NOTICIA lines came back, shows a fixed fallback message instead.
    /// </summary>
    private void MostrarNoticias(List<(bool destacada, string texto)> lista)
    {
        _noticias.Controls.Clear();
        if (lista.Count == 0)
        {
            _noticias.Controls.Add(new Label
            {
                Text = "No se pudieron cargar las novedades.\nEntra a mirino.example para ver los avisos.",
                AutoSize = true,
                Location = new Point(18, 16),
                ForeColor = Marca.Tenue,
                Font = Marca.Texto(9.5f),
                BackColor = Color.Transparent,
            });
            return;
        }

        // Items stack vertically from y = 14. Each text label is 772 pixels wide on the 848-pixel
        // panel, and its height is measured with word wrapping; a label measured at 19 pixels
        // moves the next item from y 14 to 46.
        int y = 14;
        foreach (var (destacada, texto) in lista)
        {
            var punto = new Label
            {
                Text = "●",
                AutoSize = true,
                Location = new Point(18, y + 1),
                ForeColor = destacada ? Marca.Oro : Marca.Borde,
                Font = new Font("Segoe UI", 6f),
                BackColor = Color.Transparent,
            };
            var lbl = new Label
            {
                Text = texto,
                AutoSize = false,
                Location = new Point(38, y),
                Size = new Size(_noticias.Width - 76, 0),
                ForeColor = destacada ? Marca.Blanco : Marca.Plata,
                Font = Marca.Texto(9.5f, destacada ? FontStyle.Bold : FontStyle.Regular),
                BackColor = Color.Transparent,
            };
            // medir la altura que pide el texto
            lbl.Height = TextRenderer.MeasureText(texto, lbl.Font,
                new Size(lbl.Width, 0), TextFormatFlags.WordBreak).Height + 2;
            _noticias.Controls.Add(punto);
            _noticias.Controls.Add(lbl);
            y += lbl.Height + 13;
        }
    }

    // ---------------------- estado ----------------------

    private void Estado(string texto, string? detalle = null, double? progreso = null)
    {
        // Safe to call from any thread: off the UI thread, it re-queues itself with BeginInvoke. A
        // null detail or progress keeps the current value, while an empty detail string clears it.
        if (InvokeRequired) { BeginInvoke(new Action(() => Estado(texto, detalle, progreso))); return; }
        _lblProgreso.Text = texto;
        if (detalle != null) _lblDetalle.Text = detalle;
        if (progreso != null) _barra.Valor = progreso.Value;
    }

    // ---------------------- flujo principal ----------------------

    private async Task Arrancar()
    {
        // Noticias is filled while api.php is parsed and displayed even if parsing stops part way
        // through.
        var noticias = new List<(bool, string)>();
        string? baseUrl = null;

        Estado("Conectando con el servidor...", "", 0.05);

        // 1) qué servidor responde (dominio o IP de respaldo)
        foreach (var url in new[] { Servidor, Respaldo })
        {
            // Each candidate gets 12 seconds to return version.txt, and the first that answers
            // becomes baseUrl. Timeouts, DNS errors and non-success HTTP statuses all throw, so
            // the loop falls through to the next address.
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                await Http.GetStringAsync(url + "/actualizacion/version.txt", cts.Token);
                baseUrl = url;
                break;
            }
            catch { }
        }

        // 2) estado del servidor en vivo
        if (baseUrl != null)
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                string api = await Http.GetStringAsync(baseUrl + "/api.php", cts.Token);
                // The reply is read line by line and split on "|". For example, "ESTADO|1|37|500"
                // means online with 37 players and 500 accounts. "NOTICIA|1|a|b" becomes a
                // highlighted item whose text is "a|b", because every field after the second is
                // joined back together.
                int online = 0, cuentas = 0;
                foreach (var linea in api.Split('\n'))
                {
                    var p = linea.Trim().Split('|');
                    if (p.Length < 2) continue;
                    if (p[0] == "ESTADO" && p.Length >= 4)
                    {
                        _servidorVivo = p[1] == "1";
                        int.TryParse(p[2], out online);
                        int.TryParse(p[3], out cuentas);
                    }
                    else if (p[0] == "NOTICIA" && p.Length >= 3)
                        noticias.Add((p[1] == "1", string.Join("|", p, 2, p.Length - 2)));
                }
                // A reply without an ESTADO line leaves _servidorVivo false and shows the server
                // as offline.
                _lblEstado.ForeColor = _servidorVivo ? Marca.Verde : Marca.Rojo;
                _lblEstado.Text = _servidorVivo
                    ? $"●  En linea   ·   {online} jugando ahora   ·   {cuentas} cuentas"
                    : "●  Servidor fuera de linea";
            }
            catch { _lblEstado.Text = ""; }
        }
        else
        {
            _lblEstado.ForeColor = Marca.Tenue;
            _lblEstado.Text = "Sin conexion con el servidor";
        }
        // Runs in every branch, so the fallback news message appears when no server answered.
        MostrarNoticias(noticias);

        // 3) actualizaciones
        bool cambioElLauncher = baseUrl != null && await ActualizarseASiMismo(baseUrl);
        // Returns without enabling JUGAR: the window is already closing, and the helper script
        // restarts the new launcher.
        if (cambioElLauncher) return;   // el proceso ya se está reemplazando

        if (baseUrl != null)
        {
            // A failed file update still leaves the game playable with the files already present;
            // the button is enabled below in every case.
            try { await Actualizar(baseUrl); }
            catch { Estado("No se pudo completar la actualizacion.", "Podes jugar igual con lo que tenes.", 1); }
        }
        else
            Estado("No pude verificar actualizaciones.", "Podes jugar igual con lo que tenes.", 1);

        _jugar.Enabled = true;
        _jugar.Focus();
    }

    /// <summary>Revisa si hay versión nueva del propio launcher y, de ser así, se reemplaza y reabre.</summary>
    private async Task<bool> ActualizarseASiMismo(string baseUrl)
    {
        // launcher.txt holds "version|hash". Any failure while reading, downloading or launching
        // the helper returns false, and the normal file update continues.
        try
        {
            Estado("Revisando el launcher...", "", 0.08);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            string[] info = (await Http.GetStringAsync(baseUrl + "/actualizacion/launcher.txt", cts.Token)).Trim().Split('|');
            if (info.Length < 2) return false;
            string versionRemota = info[0].Trim();
            string firmaRemota = info[1].Trim().ToUpperInvariant();

            string local = Application.ExecutablePath;
            var miVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (!Version.TryParse(versionRemota, out var remota) || miVersion == null) return false;
            if (remota <= miVersion) return false;

            Estado("Actualizando el launcher a la version " + versionRemota + "...", "", 0.1);
            // The new executable goes to a side file, because the running .exe cannot be
            // overwritten. If its hash does not match, it is deleted and no replacement happens.
            string temp = local + ".nuevo";
            var bytes = await Http.GetByteArrayAsync(baseUrl + "/actualizacion/LauncherCYVAREL.exe");
            File.WriteAllBytes(temp, bytes);
            if (Firma(temp) != firmaRemota) { File.Delete(temp); return false; }

            // Un .bat se encarga de reemplazar el .exe cuando este ya se haya cerrado.
            string bat = Path.Combine(Path.GetTempPath(), "cyvarel_actualizar_launcher.cmd");
            // The script waits about two seconds with three local pings so this process can exit
            // and release the .exe. It then moves the new file over the old one, starts it, and
            // deletes itself through %~f0, its own full path.
            File.WriteAllText(bat,
                "@echo off\r\n" +
                "ping -n 3 127.0.0.1 >nul\r\n" +
                $"move /y \"{temp}\" \"{local}\" >nul\r\n" +
                "start \"\" \"" + local + "\"\r\n" +
                "del \"%~f0\"\r\n");
            // The script runs without a console window of its own.
            Process.Start(new ProcessStartInfo { FileName = bat, CreateNoWindow = true, UseShellExecute = false });
            Estado("Listo. El launcher se reabre solo.", "", 1);
            // The short delay leaves the final message visible. Closing the main form then ends
            // Application.Run, so the process exits before the script's move runs.
            await Task.Delay(600);
            Close();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Reads lista.txt line by line. Blank lines and lines starting with "#" are skipped, "-path"
    /// marks a retired file, and "path|HASH" marks a file to check. Entries that resolve outside
    /// the launcher folder are ignored in both forms.
    /// </summary>
    private async Task Actualizar(string baseUrl)
    {
        Estado("Verificando archivos...", "", 0.12);
        string versionRemota = (await Http.GetStringAsync(baseUrl + "/actualizacion/version.txt")).Trim();
        string archivoVersion = Path.Combine(Carpeta, "version.txt");
        // A missing version.txt counts as "0". It is only shown to the user and rewritten here; it
        // never decides which files are fetched.
        string actual = File.Exists(archivoVersion) ? File.ReadAllText(archivoVersion).Trim() : "0";
        var miVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // ToString(3) shows only major.minor.build of the launcher version.
        _lblVersion.Text = "Launcher " + miVersion?.ToString(3) + "   ·   datos " + actual;

        string lista = await Http.GetStringAsync(baseUrl + "/actualizacion/lista.txt");
        var pendientes = new List<(string ruta, string firma)>();   // lo que tengo que bajar o reparar
        var borrar = new List<string>();                           // lo retirado de la build
        int revisados = 0;

        foreach (var cruda in lista.Split('\n'))
        {
            string linea = cruda.Trim();
            if (linea.Length == 0 || linea.StartsWith("#")) continue;

            // Un archivo que salió de la build se borra solo, así un viejo opcional
            // no queda volando suelto después de la actualización.
            if (linea.StartsWith("-"))
            {
                string retirado = linea.Substring(1).Trim();
                if (DentroDeCarpeta(retirado)) borrar.Add(retirado);
                continue;
            }

            var partes = linea.Split('|');
            if (partes.Length < 2) continue;
            string ruta = partes[0].Trim();
            string firma = partes[1].Trim().ToUpperInvariant();
            // Rejects entries such as "..\x.exe" or absolute paths elsewhere, so the list can
            // neither write nor delete outside the game folder.
            if (!DentroDeCarpeta(ruta)) continue;
            string archivo = Path.Combine(Carpeta, ruta);

            revisados++;
            Estado("Verificando archivos... (" + revisados + ")", ruta, 0.12);
            // Hashing runs on the thread pool to keep the window responsive. The listed hash is
            // upper-cased above because Firma returns upper-case hex, which makes the comparison
            // case-insensitive.
            if (!File.Exists(archivo) || await Task.Run(() => Firma(archivo)) != firma)
                pendientes.Add((ruta, firma));
        }

        // A retired file is copied into _respaldo under the same relative path and then deleted.
        // Each file's errors are ignored, so one locked file does not stop the others.
        foreach (var ruta in borrar)
        {
            try
            {
                string archivo = Path.Combine(Carpeta, ruta);
                if (!File.Exists(archivo)) continue;
                string respaldo = Path.Combine(Carpeta, "_respaldo", ruta);
                Directory.CreateDirectory(Path.GetDirectoryName(respaldo)!);
                File.Copy(archivo, respaldo, overwrite: true);
                File.Delete(archivo);
            }
            catch { }
        }

        // version.txt is rewritten only when nothing is pending, so a partial failure leaves the
        // old value and the next run checks everything again.
        if (pendientes.Count == 0)
        {
            File.WriteAllText(archivoVersion, versionRemota);
            Estado("Todo verificado, estás al día.", $"{revisados} archivo(s) revisados. Tocá JUGAR para entrar.", 1);
            return;
        }

        int ok = 0, i = 0;
        var reloj = Stopwatch.StartNew();
        long bytesBajados = 0;
        foreach (var (ruta, firma) in pendientes)
        {
            i++;
            // The progress bar shows completed files over the 0.12 to 0.98 range. With 4 pending
            // files it reads 0.12 when the first starts and 0.335 once it is done.
            Estado("Actualizando  (" + i + " de " + pendientes.Count + ")", ruta, 0.12 + 0.86 * (i - 1) / pendientes.Count);
            try
            {
                string local = Path.Combine(Carpeta, ruta);
                string? dir = Path.GetDirectoryName(local);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // respaldo del viejo
                if (File.Exists(local))
                {
                    string respaldo = Path.Combine(Carpeta, "_respaldo", ruta);
                    Directory.CreateDirectory(Path.GetDirectoryName(respaldo)!);
                    // Each backup overwrites the previous copy in _respaldo, so only the most
                    // recently replaced version of a file is kept.
                    File.Copy(local, respaldo, true);
                }

                string temp = local + ".nuevo";
                string url = baseUrl + "/actualizacion/archivos/" + ruta.Replace('\\', '/');
                var bytes = await Http.GetByteArrayAsync(url);
                File.WriteAllBytes(temp, bytes);
                bytesBajados += bytes.Length;
                // The old file is replaced only after the download's hash matches. On a mismatch
                // the side file is deleted, the old file stays in place, and ok is not increased.
                if (await Task.Run(() => Firma(temp)) == firma)
                {
                    if (File.Exists(local)) File.Delete(local);
                    File.Move(temp, local);
                    ok++;
                }
                else File.Delete(temp);
            }
            catch { }

            // velocidad de descarga
            double mbps = reloj.Elapsed.TotalSeconds > 0.5
                ? (bytesBajados / 1048576.0) / reloj.Elapsed.TotalSeconds
                : 0;
            // The speed counts every byte downloaded since the loop began and is shown only after
            // half a second; for example, 30 MB in 6 seconds shows "5.0 MB/s". The second Estado
            // call also moves the bar to the completed count.
            if (mbps > 0)
                Estado("Actualizando  (" + i + " de " + pendientes.Count + ")",
                    ruta + "   ·   " + mbps.ToString("0.0") + " MB/s",
                    0.12 + 0.86 * i / pendientes.Count);
        }

        // Any failed download keeps version.txt unchanged and records the shortfall in _faltan,
        // which AbrirJuego reads later.
        if (ok == pendientes.Count)
        {
            File.WriteAllText(archivoVersion, versionRemota);
            _lblVersion.Text = "Launcher " + miVersion?.ToString(3) + "   ·   datos " + versionRemota;
            Estado("Actualizado.", $"Se repusieron {ok} archivo(s). Tocá JUGAR para entrar.", 1);
        }
        else
        {
            _faltan = pendientes.Count - ok;
            Estado($"Faltan {_faltan} archivo(s) y no se pudieron bajar.",
                   "El juego puede cerrarse al arrancar. Probá de nuevo en un rato.", 1);
        }
    }

    /// <summary>
    /// Both paths are made absolute, and the root is given a trailing separator so that a sibling
    /// folder with a longer name, such as "Juego2" next to "Juego", cannot pass the prefix test. A
    /// rooted path makes Combine return that path unchanged, and it passes only if it lies under
    /// the root.
    /// </summary>
    private static bool DentroDeCarpeta(string ruta)
    {
        string raiz = Path.GetFullPath(Carpeta);
        if (!raiz.EndsWith(Path.DirectorySeparatorChar)) raiz += Path.DirectorySeparatorChar;
        string completa = Path.GetFullPath(Path.Combine(raiz, ruta));
        return completa.StartsWith(raiz, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the 64-character upper-case hex SHA-256 of the file contents, the same form used in
    /// launcher.txt and lista.txt after upper-casing.
    /// </summary>
    private static string Firma(string archivo)
    {
        using var sha = SHA256.Create();
        using var flujo = File.OpenRead(archivo);
        return Convert.ToHexString(sha.ComputeHash(flujo));
    }

    // ---------------------- abrir el juego ----------------------

    /// <summary>
    /// Abre el juego sin ocultar su ventana. Espera un instante y confirma que siga vivo; si
    /// no, prueba otra forma de conectarse y, si ninguna anda, dice qué pasó y deja el
    /// detalle en error_launcher.txt.
    /// </summary>
    private void AbrirJuego()
    {
        // Checks that the executable is present first, so a partially extracted download gets a
        // clear message instead of a process error.
        string exe = Path.Combine(Carpeta, Juego);
        if (!File.Exists(exe))
        {
            MessageBox.Show(
                "No encuentro el juego en esta carpeta.\n\n" +
                "Asegurate de haber descomprimido TODO el archivo descargado,\n" +
                "y de abrir el launcher desde la carpeta descomprimida.",
                "MiriNo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Defaults to "No", so pressing Enter does not start the game when files are known to be
        // missing.
        if (_faltan > 0)
        {
            var sigue = MessageBox.Show(
                $"Faltan {_faltan} archivo(s) del juego y no pudimos bajarlos.\n\n" +
                "Si abrís así, es probable que el juego se cierre al cargar.\n\n" +
                "Lo recomendable es cerrar el launcher y volver a abrirlo en un rato.\n\n" +
                "¿Querés intentar abrirlo igual?",
                "MiriNo — faltan archivos",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (sigue != DialogResult.Yes) return;
        }

        // 1) con dominio, 2) con IP si el DNS no propagó, 3) sin parámetros
        var intentos = new[]
        {
            $"connect /u{Host} /p{Puerto}",
            $"connect /u{Respaldo.Replace("http://", "")} /p{Puerto}",
            ""
        };
        // Collects one line per failed attempt, for the final message box and for
        // error_launcher.txt.
        var problemas = new List<string>();

        bool bloqueadoPorWindows = false;
        foreach (var parametros in intentos)
        {
            try
            {
                // Arranque normal, sin ocultar la ventana del juego.
                WindowState = FormWindowState.Minimized;
                // UseShellExecute is true, so Windows can show its elevation prompt if the game
                // asks for one. Minimising the launcher first keeps the game window in front.
                var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = parametros,
                    WorkingDirectory = Carpeta,
                    UseShellExecute = true,
                });

                // This blocks the UI thread for 1.2 seconds per attempt, so the launcher does not
                // repaint in the meantime. A process that has already exited with a code counts as
                // a failed attempt.
                Thread.Sleep(1200);   // dar tiempo a que arranque o muera
                // A null Process, which shell execution can return, is treated as a successful
                // start.
                if (proc != null && proc.HasExited)
                {
                    problemas.Add($"[{(parametros == "" ? "sin parametros" : parametros)}] cerro solo, codigo {proc.ExitCode}");
                    continue;          // probar el siguiente método
                }

                // The game is still running at this point, so the launcher closes and the loop
                // ends.
                Close();               // el juego sigue vivo: listo
                return;
            }
            catch (Win32Exception wx) when (wx.NativeErrorCode == 1223)
            {
                // El usuario canceló el cartel azul de Windows. No hay que insistir
                // con los otros métodos: lo que faltaba era el permiso.
                bloqueadoPorWindows = true;
                // Breaking here skips the remaining argument sets, since they would show the same
                // prompt again.
                problemas.Add($"[{(parametros == "" ? "sin parametros" : parametros)}] permiso de Windows cancelado (1223)");
                break;
            }
            catch (Exception ex)
            {
                problemas.Add($"[{(parametros == "" ? "sin parametros" : parametros)}] {ex.Message}");
            }
            finally
            {
                // Restores the window after every attempt, including a successful one just before
                // the form closes.
                WindowState = FormWindowState.Normal;
            }
        }

        // A declined permission prompt gets its own explanation and writes no error file.
        if (bloqueadoPorWindows)
        {
            MessageBox.Show(
                "Windows te pidio permiso para abrir el juego y se cancelo.\n\n" +
                "Volve a tocar JUGAR y elegi \"Si\" cuando aparezca el cartel azul de Windows.\n\n" +
                "Si no ves ningun cartel, fijate en la barra de tareas: a veces queda\n" +
                "parpadeando ahi en vez de aparecer adelante.",
                "MiriNo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // guardar el detalle para poder ayudar
        try { File.WriteAllLines(Path.Combine(Carpeta, "error_launcher.txt"), problemas); } catch { }

        // Lists every attempt with its exit code or exception text, in the order tried.
        MessageBox.Show(
            "No se pudo abrir el juego.\n\n" + string.Join("\n", problemas) +
            "\n\nMientras lo resolvemos podes abrir Main.exe directamente.\n" +
            "Se guardo el detalle en error_launcher.txt: mandanoslo por Discord.",
            "MiriNo", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread for dialogs, drag and drop
    /// and the clipboard.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The message loop runs until Ventana closes, and the process then ends.
        // ActualizarseASiMismo and AbrirJuego both rely on this.
        Application.Run(new Ventana());
    }
}
