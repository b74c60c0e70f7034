// Stand-in del cliente del juego (Main.exe), no es el juego: una ventana chica que muestra
// la línea de comandos con la que la abrió el launcher, abierta hasta que se cierra.
namespace MiriNo.Juego;

internal static class Juego
{
    [STAThread]
    private static void Main(string[] args)
    {
        Application.Run(new Form
        {
            Text = "Main.exe (stand-in)",
            ClientSize = new Size(460, 80),
            Controls = { new Label { Text = string.Join(" ", args), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter } },
        });
    }
}
