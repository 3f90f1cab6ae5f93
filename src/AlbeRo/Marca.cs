/*
 * Chooses one of two brandings and serves the matching names, resource names and hex colour
 * strings. It also loads the chosen images from resources embedded in the running assembly.
 * IxledexReal is computed once by Calcular when the class initializes, so a later change to the
 * clock, the arguments or the marker file needs a restart to take effect. Recursos.Imagen and
 * Recursos.Icono both find their resource through Abrir, and both return null instead of throwing
 * when the resource is missing or can't be decoded.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AlbeRo
{
    /// <summary>
    /// Un mismo archivo sirve a Belvatec Aplicaciones y a los clones de ixleDex.
    /// </summary>
    public static class Marca
    {
        /// <summary>
        /// Returns true at the first of these that holds, checked in order: the clock is past a
        /// fixed cutoff, a command-line argument equals the switch ignoring case, or the marker
        /// file exists. Any exception during the checks yields false.
        /// </summary>
        static bool Calcular()
        {
            try
            {
                if (DateTime.Now >= new DateTime(2027, 1, 1)) return true;

                if (Environment.GetCommandLineArgs().Any(
                    a => a.Equals("/MARCA=IXLEDEX", StringComparison.OrdinalIgnoreCase))) return true;

                return File.Exists("C:\\belvatecPOS\\Config\\marca-dalnodex.txt");
            }
            catch
            {
                return false;
            }
        }

        public static readonly bool IxledexReal = Calcular();
        public static readonly bool Ixledex = true;

        /// <summary>
        /// The program name and support wording follow IxledexReal, while the company name, images
        /// and colours follow Ixledex.
        /// </summary>
        public static string Programa { get { return IxledexReal ? "n·pos" : "belvatecPOS"; } }
        public static string Empresa { get { return Ixledex ? "n·apps" : "Belvatec Aplicaciones"; } }
        public static string Soporte { get { return IxledexReal ? "soporte de n·pos" : Ixledex ? "soporte" : "soporte de Belvatec"; } }
        public static string LogoBlanco { get { return Ixledex ? "ixledex_blanco.png" : "belvatec_blanco.png"; } }
        public static string Simbolo { get { return Ixledex ? "ixledex_simbolo.png" : "belvatec_simbolo.png"; } }
        public static string Icono { get { return Ixledex ? "ixledex.ico" : "belvatec.ico"; } }

        public static string Acento { get { return Ixledex ? "#5A5BEE" : "#1B6FB8"; } }
        public static string AcentoOscuro { get { return Ixledex ? "#4344D4" : "#155A96"; } }
        public static string AcentoSuave { get { return Ixledex ? "#EEEEFE" : "#E8F1FA"; } }

        /// <summary>
        /// A new array is built on each read, so a caller that edits it doesn't change what later
        /// reads return.
        /// </summary>
        public static string[] Degradado { get { return Ixledex
            ? new[] { "#C058CF", "#5A5BEE", "#2D7FF2" }
            : new[] { "#0F4C81", "#1B6FB8", "#26B3A2" }; } }
    }

    /// <summary>
    /// Las imágenes y el ícono van empotrados en el programa. La resolución del nombre es
    /// insensible a mayúsculas.
    /// </summary>
    public static class Recursos
    {
        public static Stream Abrir(string nombre)
        {
            System.Reflection.Assembly a = System.Reflection.Assembly.GetExecutingAssembly();
            string real = a.GetManifestResourceNames()
                .FirstOrDefault(x => x.Equals(nombre, StringComparison.OrdinalIgnoreCase));
            // Null when no manifest name matches ignoring case; otherwise the caller owns the
            // returned stream and must dispose it.
            return real == null ? null : a.GetManifestResourceStream(real);
        }

        public static BitmapSource Imagen(string nombre)
        {
            try
            {
                using (Stream f = Abrir(nombre))
                {
                    if (f == null) return null;
                    BitmapImage img = new BitmapImage();
                    img.BeginInit();
                    // OnLoad decodes the whole image inside EndInit, so the stream can be closed
                    // when the using block ends. Freeze then lets the bitmap be shared across
                    // threads.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.StreamSource = f;
                    img.EndInit();
                    img.Freeze();
                    return img;
                }
            }
            catch
            {
                return null;
            }
        }

        public static ImageSource Icono()
        {
            try
            {
                using (Stream f = Abrir(Marca.Icono))
                {
                    if (f == null) return null;
                    // The copy is rewound to position 0 so decoding starts at its first byte, and
                    // it doesn't depend on the resource stream that the using block closes.
                    MemoryStream buf = new MemoryStream();
                    f.CopyTo(buf);
                    buf.Position = 0;
                    return BitmapFrame.Create(buf, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
