/*
 * Holds the shared palette as fixed RGB colors plus two font factories, a serif one for titles and
 * a sans-serif one for body text, so every control draws with the same look.
 */
namespace MiriNo;

/// <summary>Colores y letras de la marca, los mismos en toda la ventana.</summary>
internal static class Marca
{
    public static readonly Color Fondo = Color.FromArgb(12, 17, 26);
    public static readonly Color Panel = Color.FromArgb(17, 24, 36);
    public static readonly Color Borde = Color.FromArgb(48, 58, 76);
    public static readonly Color Oro = Color.FromArgb(201, 162, 39);
    public static readonly Color Blanco = Color.FromArgb(240, 242, 245);
    public static readonly Color Plata = Color.FromArgb(176, 184, 196);
    public static readonly Color Tenue = Color.FromArgb(118, 128, 144);
    public static readonly Color Verde = Color.FromArgb(76, 187, 110);
    public static readonly Color Rojo = Color.FromArgb(214, 84, 84);

    /// <summary>
    /// Each call builds a new Font that belongs to the caller; BotonOro keeps the one it gets as
    /// its own Font.
    /// </summary>
    public static Font Titulo(float tamano, FontStyle estilo = FontStyle.Regular) => new("Georgia", tamano, estilo);

    public static Font Texto(float tamano, FontStyle estilo = FontStyle.Regular) => new("Segoe UI", tamano, estilo);
}
