using System.Net;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiriNo.Pruebas;

/// <summary>Un sitio de prueba en 127.0.0.1: sirve lo que la prueba pone en <see cref="Archivos"/>, lo demás da 404.</summary>
internal sealed class SitioDePrueba
{
    private readonly HttpListener _oyente = new();
    public readonly Dictionary<string, byte[]> Archivos = new();
    public readonly List<string> Pedidos = new();
    public readonly string Url;

    public SitioDePrueba()
    {
        var libre = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        libre.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)libre.LocalEndpoint).Port;
        libre.Stop();
        _oyente.Prefixes.Add(Url + "/");
        _oyente.Start();
        Task.Run(Atender);
    }

    public void Poner(string ruta, string texto) => Archivos[ruta] = System.Text.Encoding.UTF8.GetBytes(texto);

    private async Task Atender()
    {
        while (true)
        {
            var c = await _oyente.GetContextAsync();
            string ruta = c.Request.Url!.AbsolutePath;
            lock (Pedidos) Pedidos.Add(ruta);
            if (Archivos.TryGetValue(ruta, out var datos))
                c.Response.OutputStream.Write(datos, 0, datos.Length);
            else
                c.Response.StatusCode = 404;
            c.Response.Close();
        }
    }
}

internal static class Ayuda
{
    // Las direcciones del launcher salen del entorno una sola vez: se fijan antes de tocar Ventana.
    public static readonly SitioDePrueba Principal = new(), Respaldo = new();
    public static readonly string Carpeta = AppDomain.CurrentDomain.BaseDirectory;

    static Ayuda()
    {
        Environment.SetEnvironmentVariable("MIRINO_SERVIDOR", Principal.Url);
        Environment.SetEnvironmentVariable("MIRINO_RESPALDO", Respaldo.Url);
    }

    public static T Campo<T>(object o, string nombre) =>
        (T)o.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    public static string Sha(byte[] datos)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(datos)).Replace("-", "");
    }

    public static async Task Hasta(Func<bool> condicion, int segundos = 30)
    {
        for (var reloj = System.Diagnostics.Stopwatch.StartNew(); !condicion(); await Task.Delay(50))
            Assert.True(reloj.Elapsed.TotalSeconds < segundos, "no se cumplió a tiempo");
    }

    // Un solo hilo de ventanas para todas las pruebas, con su bucle de mensajes, como el del programa.
    private static readonly Control HiloDeVentanas = ArrancarHilo();

    private static Control ArrancarHilo()
    {
        var listo = new ManualResetEventSlim();
        Control? control = null;
        var hilo = new Thread(() =>
        {
            control = new Control();
            control.CreateControl();
            listo.Set();
            Application.Run();
        }) { IsBackground = true };
        hilo.SetApartmentState(ApartmentState.STA);
        hilo.Start();
        listo.Wait();
        return control!;
    }

    /// <summary>Abre la Ventana real en el hilo de ventanas y corre la prueba en él.</summary>
    public static void EnVentana(Func<Ventana, Task> prueba)
    {
        var fin = new TaskCompletionSource<bool>();
        HiloDeVentanas.BeginInvoke(new Action(() =>
        {
            var ventana = new Ventana();
            ventana.Shown += async (_, _) =>
            {
                try { await prueba(ventana); fin.SetResult(true); }
                catch (Exception e) { fin.SetException(e); }
                if (!ventana.IsDisposed) ventana.Close();
            };
            ventana.Show();
        }));
        Assert.True(fin.Task.Wait(TimeSpan.FromSeconds(120)), "la ventana no terminó");
    }

    /// <summary>Abre la ventana, espera el fin de los chequeos y la devuelve para mirar.</summary>
    public static void Arrancada(Action<Ventana> prueba) =>
        EnVentana(async v => { await Hasta(() => Campo<Control>(v, "_jugar").Enabled); prueba(v); });

    /// <summary>Cierra los cuadros de mensaje que aparezcan y anota su texto.</summary>
    public static List<string> CerrarCuadros(Ventana ventana)
    {
        var vistos = new List<string>();
        var reloj = new System.Windows.Forms.Timer { Interval = 200, Enabled = true };
        ventana.Disposed += (_, _) => reloj.Dispose();
        reloj.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != ventana).ToList())
            {
                vistos.Add(f.Text);
                f.Close();
            }
        };
        return vistos;
    }
}
