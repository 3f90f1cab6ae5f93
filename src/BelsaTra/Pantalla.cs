/*
 * Drives a three-page window (start, progress, result) around a Motor that checks the machine and,
 * unless only checking, repairs it. The pagina field decides what the primary and secondary
 * buttons do. Empezar prepares the Motor once on a pool thread, then starts it on the UI thread
 * with two callbacks that post each output line to Linea and the exit code to Fin through the
 * window's Dispatcher. Linea turns status lines into Revision records in revisiones and shows them
 * as they arrive. Fin, guarded by terminado so it acts once per run, sums those records into a
 * headline, count pills and grouped sections.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.RegularExpressions;

namespace BelsaTra
{
    public class Pantalla
    {
        /// <summary>
        /// Shared window shell: each page builds its body with Cargar, shows it with Mostrar and
        /// sets the primary, secondary and link buttons with Botones.
        /// </summary>
        public AlbeRo.Ventana V;

        /// <summary>
        /// Set from the constructor argument and then by the toggle on the start page; read when a
        /// run starts and again when its results are summarized.
        /// </summary>
        bool soloRevisar;
        /// <summary>
        /// Set by Linea when the Motor reports the report was sent, and reset by Secundario before
        /// a repeat run, so the result text mentions sending only for the run that did it.
        /// </summary>
        bool informeEnviado;

        TextBlock actividad;
        TextBlock contador;
        StackPanel lista;
        ScrollViewer desplazar;
        AlbeRo.Barra barra;

        /// <summary>
        /// Makes Fin act only once per run and makes Linea drop lines that arrive after the result
        /// page is shown; Empezar clears it at the start of each run.
        /// </summary>
        bool terminado;
        /// <summary>
        /// Stays true after the first successful Preparar, so a repeat run from the result page
        /// skips preparation.
        /// </summary>
        bool preparado;
        /// <summary>
        /// 0 is the start page, 1 the running page and 2 the result page; Primario and Secundario
        /// do nothing on page 1.
        /// </summary>
        int pagina;

        /// <summary>
        /// Programa principal que se ofrece abrir al terminar sin fallas.
        /// </summary>
        const string FacturaExe = "C:\\belvatecPOS\\App\\Factura.exe";

        /// <summary>
        /// Si al terminar el botón principal abre el programa en vez de solo cerrar.
        /// </summary>
        bool puedeAbrir;

        readonly Motor motor = new Motor();
        /// <summary>
        /// Every status row parsed in the current run, in arrival order; Secundario clears it
        /// before a repeat run, and Fin counts and groups it.
        /// </summary>
        readonly List<Revision> revisiones = new List<Revision>();

        /// <summary>
        /// revisar preselects the check-only toggle. Closing only intervenes while the Motor is
        /// running: declining the question cancels the close, while accepting stops the Motor
        /// before the window goes. Closed then calls Limpiar however the window was closed.
        /// </summary>
        public Pantalla(bool revisar)
        {
            soloRevisar = revisar;
            V = new AlbeRo.Ventana(Programa.Nombre, "Diagnóstico y reparación", new[] { "Inicio", "Revisión", "Resultado" });
            V.PieLateral.Text = AlbeRo.Marca.Empresa + "  ·  v" + Programa.VERSION;
            V.MarcaTxt.Text = Programa.Nombre;
            V.Primario.Click += delegate { Primario(); };
            V.Secundario.Click += delegate { Secundario(); };
            V.Enlace.Click += delegate { AbrirInforme(); };
            V.W.Closing += delegate(object s, System.ComponentModel.CancelEventArgs e)
            {
                if (motor.Corriendo)
                {
                    if (!AlbeRo.Dialogo.Preguntar(V.W,
                        "¿Detener la revisión?",
                        "Si la detienes a mitad, alguna reparación puede quedar sin terminar. Lo mejor es esperar a que acabe.",
                        "Detener", "Seguir esperando"))
                    {
                        e.Cancel = true;
                        return;
                    }
                    motor.Detener();
                }
            };
            V.W.Closed += delegate { motor.Limpiar(); };
            PaginaInicio();
        }

        /// <summary>
        /// On the result page, the main program is started before the window closes, and only when
        /// Fin allowed it through puedeAbrir; otherwise the button just closes.
        /// </summary>
        void Primario()
        {
            if (pagina == 0)
            {
                Empezar();
            }
            else if (pagina == 2)
            {
                if (puedeAbrir)
                {
                    AbrirPrograma();
                }

                V.W.Close();
            }
        }

        /// <summary>
        /// Abre el programa principal a través del explorador; si eso falla, lo abre directamente.
        /// </summary>
        void AbrirPrograma()
        {
            try
            {
                // The quoted path is explorer's argument. If starting explorer throws, the second
                // attempt runs the executable itself with its own folder as working directory, and
                // a failure there is ignored too.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + FacturaExe + "\"")
                {
                    UseShellExecute = true
                });
            }
            catch
            {
                try
                {
                    Process.Start(new ProcessStartInfo(FacturaExe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(FacturaExe) });
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// On the result page the old rows and the sent flag are cleared before Empezar, so counts
        /// and messages cover only the new run.
        /// </summary>
        void Secundario()
        {
            if (pagina == 0)
            {
                V.W.Close();
            }
            else if (pagina == 2)
            {
                revisiones.Clear();
                informeEnviado = false;
                Empezar();
            }
        }

        void PaginaInicio()
        {
            pagina = 0;

            // Step 0 of the side progress; Empezar and Fin mark steps 1 and 2.
            V.MarcarPaso(0);
            FrameworkElement cuerpo = V.Cargar(
                "<StackPanel " + AlbeRo.Tema.NS + ">" +
                "  <TextBlock Style='{DynamicResource Titulo}' Text='Revisemos este equipo'/>" +
                "  <TextBlock Style='{DynamicResource Texto}' x:Name='Intro'/>" +
                "  <UniformGrid x:Name='Cosas' Columns='2' Margin='0,22,0,0'/>" +
                "  <Border Background='{DynamicResource Fondo}' CornerRadius='10' Padding='16,14' Margin='0,18,0,0'>" +
                "    <CheckBox x:Name='Solo' Style='{DynamicResource Interruptor}'>" +
                "      <StackPanel>" +
                "        <TextBlock Text='Solo revisar, sin cambiar nada' FontWeight='SemiBold'/>" +
                "        <TextBlock Text='Muestra lo que encuentre, pero no repara.' FontSize='12.5' Foreground='{DynamicResource Gris}'/>" +
                "      </StackPanel>" +
                "    </CheckBox>" +
                "  </Border>" +
                "  <TextBlock x:Name='Cierra' Margin='2,14,0,0' FontSize='13' Foreground='" + AlbeRo.Tema.Aviso + "'/>" +
                "</StackPanel>");

            ((TextBlock)cuerpo.FindName("Intro")).Text =
                Programa.Nombre + " revisa que " + AlbeRo.Marca.Programa + " funcione bien y arregla lo que encuentre. " +
                "Tarda un par de minutos y no borra tus datos.";
            ((TextBlock)cuerpo.FindName("Cierra")).Text =
                "Cierra " + AlbeRo.Marca.Programa + " en todas las sesiones antes de empezar.";

            UniformGrid cosas = (UniformGrid)cuerpo.FindName("Cosas");

            // Lo que revisa el motor.
            string[][] areas = new[] {
                new[] { AlbeRo.Iconos.Escudo,
                        "Programa y librerías", "Si el antivirus quitó algo, lo repone" },
                new[] { AlbeRo.Iconos.Nube,
                        "Bases de datos", "Las verifica y trae del respaldo las que falten" },
                new[] { AlbeRo.Iconos.Llave,
                        "Permisos y .NET", "Carpeta, Defender, SQLite y Excel" },
                new[] { AlbeRo.Iconos.Pulso,
                        "Hora, impresión y disco", "Lo que hace fallar el día a día" },
                new[] { AlbeRo.Iconos.Rayo,
                        "Apagones", "Preferencias dañadas por un apagado de golpe" },
                new[] { AlbeRo.Iconos.Info,
                        "Escritorio remoto", "Varias sesiones a la vez, si el equipo lo usa" },
            };

            foreach (string[] area in areas)
            {
                // Each area becomes a two-column grid: the fixed-size icon box in an auto-width
                // column and wrapping text in the rest. The UniformGrid from the markup places
                // them two per row.
                Grid uno = new Grid { Margin = new Thickness(0, 0, 14, 14) };
                uno.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                uno.ColumnDefinitions.Add(new ColumnDefinition());

                Border icono = new Border
                {
                    Width = 34,
                    Height = 34,
                    CornerRadius = new CornerRadius(9),
                    Background = Brushes.Transparent,
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Top
                };

                // Only the Pulso icon passes true as Simbolo's last argument.
                icono.Child = AlbeRo.Iconos.Simbolo(area[0], AlbeRo.Marca.Acento, 16,
                    area[0] == AlbeRo.Iconos.Pulso);
                uno.Children.Add(icono);

                StackPanel textos = new StackPanel();
                Grid.SetColumn(textos, 1);
                textos.Children.Add(new TextBlock
                {
                    Text = area[1],
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 13.5
                });
                textos.Children.Add(new TextBlock
                {
                    Text = area[2],
                    FontSize = 12.5,
                    Foreground = AlbeRo.Iconos.Pincel(AlbeRo.Tema.Gris),
                    TextWrapping = TextWrapping.Wrap
                });
                uno.Children.Add(textos);
                cosas.Children.Add(uno);
            }

            // The toggle keeps soloRevisar and the primary label in step while the page is open.
            // The label passed to Botones below follows the same rule, so it matches a preselected
            // toggle.
            CheckBox solo = (CheckBox)cuerpo.FindName("Solo");
            solo.IsChecked = soloRevisar;
            solo.Checked += delegate { soloRevisar = true; V.Primario.Content = "Revisar"; };
            solo.Unchecked += delegate { soloRevisar = false; V.Primario.Content = "Revisar y reparar"; };

            V.Mostrar(cuerpo);
            V.Botones(soloRevisar ? "Revisar" : "Revisar y reparar", "Cancelar", null);
        }

        void Empezar()
        {
            // Moving to page 1 disables both buttons' actions in Primario and Secundario. Clearing
            // terminado lets this run's Fin act.
            pagina = 1;
            terminado = false;
            V.MarcarPaso(1);

            FrameworkElement cuerpo = V.Cargar(
                "<Grid " + AlbeRo.Tema.NS + ">" +
                "  <Grid.RowDefinitions>" +
                "    <RowDefinition Height='Auto'/>" +
                "    <RowDefinition Height='Auto'/>" +
                "    <RowDefinition Height='Auto'/>" +
                "    <RowDefinition/>" +
                "  </Grid.RowDefinitions>" +
                "  <TextBlock Style='{DynamicResource Titulo}' x:Name='Tit'/>" +
                "  <TextBlock Grid.Row='1' x:Name='Actividad' Style='{DynamicResource Texto}' TextTrimming='CharacterEllipsis' TextWrapping='NoWrap'/>" +
                "  <Grid Grid.Row='2' Margin='0,16,0,6'>" +
                "    <Grid.ColumnDefinitions><ColumnDefinition/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions>" +
                "    <ContentControl x:Name='Barra' VerticalAlignment='Center' Focusable='False'/>" +
                "    <TextBlock Grid.Column='1' x:Name='Contador' Margin='14,0,0,0' FontSize='12.5' Foreground='{DynamicResource Gris}'/>" +
                "  </Grid>" +
                "  <ScrollViewer Grid.Row='3' x:Name='Desplazar' VerticalScrollBarVisibility='Auto' Margin='0,14,0,10' Focusable='False'>" +
                "    <StackPanel x:Name='Lista' Margin='0,0,10,0'/>" +
                "  </ScrollViewer>" +
                "</Grid>");

            ((TextBlock)cuerpo.FindName("Tit")).Text =
                soloRevisar ? "Revisando el equipo…" : "Revisando y reparando…";
            actividad = (TextBlock)cuerpo.FindName("Actividad");
            contador = (TextBlock)cuerpo.FindName("Contador");
            lista = (StackPanel)cuerpo.FindName("Lista");
            desplazar = (ScrollViewer)cuerpo.FindName("Desplazar");

            // A fresh bar each run, shown in its busy state until Fin replaces the page.
            barra = new AlbeRo.Barra(6);
            ((ContentControl)cuerpo.FindName("Barra")).Content = barra.Raiz;
            barra.Trabajando();

            actividad.Text = "Preparando…";
            V.Mostrar(cuerpo);
            V.Botones(null, null, null);

            // El motor corre en segundo plano para no congelar la ventana.
            Dispatcher mandar = V.W.Dispatcher;
            System.Threading.Tasks.Task.Run(delegate
            {
                try
                {
                    // Preparar runs on the pool thread. preparado is set only after it returns
                    // without throwing, so a failed preparation is tried again on the next run.
                    if (!preparado)
                    {
                        motor.Preparar();
                        preparado = true;
                    }

                    // Iniciar is called on the UI thread. Its line and exit callbacks both post
                    // through the Dispatcher, so Linea and Fin always run on the UI thread, in the
                    // order they were queued.
                    mandar.BeginInvoke(new Action(delegate
                    {
                        try
                        {
                            motor.Iniciar(soloRevisar, delegate(string l)
                            {
                                mandar.BeginInvoke(new Action(delegate { Linea(l); }));
                            }, delegate(int c)
                            {
                                mandar.BeginInvoke(new Action(delegate { Fin(c); }));
                            });
                        }
                        catch (Exception e)
                        {
                            // Already on the UI thread here, so Fin is called directly. With an
                            // error text given, Fin never shows the code, so -1 only fills the
                            // parameter.
                            Fin(-1, "No se pudo abrir PowerShell en este equipo: " + e.Message);
                        }
                    }));
                }
                catch (Exception e)
                {
                    // Preparation failed on the pool thread, so the error result is posted to the
                    // UI thread.
                    mandar.BeginInvoke(new Action(delegate
                    {
                        Fin(-1, "No se pudo preparar la revisión: " + e.Message);
                    }));
                }
            });
        }

        /// <summary>
        /// Lines that match fila become rows; any other line can only update the caption or the
        /// sent flag. Example: '[ FALLA ] Disco: poco espacio' is trimmed, matches, and gives
        /// Estado 'falla', Nombre 'Disco' and Detalle 'poco espacio'.
        /// </summary>
        void Linea(string linea)
        {
            if (terminado)
            {
                return;
            }

            Match m = fila.Match(linea.Trim());
            if (m.Success)
            {
                string estado = m.Groups[1].Value;
                // The '--' tag falls through to 'info', which FilaDe and Fin's last section both
                // handle.
                string clase = estado == "OK" ? "ok"
                             : estado == "REPARADO" ? "reparado"
                             : estado == "AVISO" ? "aviso"
                             : estado == "FALLA" ? "falla"
                             : "info";

                string rest = m.Groups[2].Value;
                string nombre = rest;
                string detalle = "";
                // Splits at the first ': ' only when it lies past position 0. 'Disco' and ': x'
                // keep the whole text as the name with an empty detail, and 'Ruta: a: b' gives
                // name 'Ruta' and detail 'a: b'.
                int p = rest.IndexOf(": ");
                if (p > 0)
                {
                    nombre = rest.Substring(0, p);
                    detalle = rest.Substring(p + 2);
                }

                // Accents are restored after the split, so Nombre and Detalle each go through
                // Acentos.
                nombre = Acentos(nombre);
                detalle = Acentos(detalle);

                Revision r = new Revision();
                r.Estado = clase;
                r.Nombre = nombre;
                r.Detalle = detalle;
                revisiones.Add(r);

                lista.Children.Add(FilaDe(r));
                // Each row is appended and scrolled into view as it arrives. The counter picks the
                // singular form only for 1: one row gives '1 revisión', two give '2 revisiones'.
                desplazar.ScrollToEnd();
                contador.Text = revisiones.Count + (revisiones.Count == 1 ? " revisión" : " revisiones");
                actividad.Text = "Revisado: " + nombre;
                return;
            }

            string t = linea.Trim();
            // Checked before the caption filter, so this line both sets the flag and still shows
            // as activity.
            if (t.StartsWith("Informe enviado", StringComparison.OrdinalIgnoreCase))
            {
                informeEnviado = true;
            }

            // Lines starting with the two header prefixes or 'Informe guardado' are kept out of
            // the caption. Trailing dots become one ellipsis, so 'Copiando archivos.' shows as
            // 'Copiando archivos…'.
            if (t.Length > 0 && !t.StartsWith("n·vitals ") && !t.StartsWith("BelsaTra ") &&
                !t.StartsWith("Informe guardado"))
            {
                actividad.Text = Acentos(t.TrimEnd('.')) + "…";
            }
        }

        /// <summary>
        /// Maps each of the five state classes to an icon and colour, and any other value gets the
        /// info look. Only 'reparado' changes the name, adding a suffix. Linea and Fin both use it,
        /// so live rows and final rows look alike.
        /// </summary>
        static FrameworkElement FilaDe(Revision r)
        {
            switch (r.Estado)
            {
                case "ok":
                    return AlbeRo.Fila.Resultado(AlbeRo.Iconos.Check,
                        AlbeRo.Tema.Ok, r.Nombre, r.Detalle, false);
                case "reparado":
                    return AlbeRo.Fila.Resultado(AlbeRo.Iconos.Llave,
                        AlbeRo.Marca.Acento, r.Nombre + " — reparado", r.Detalle, false);
                case "aviso":
                    return AlbeRo.Fila.Resultado(AlbeRo.Iconos.Exclamacion,
                        AlbeRo.Tema.Aviso, r.Nombre, r.Detalle, false);
                case "falla":
                    return AlbeRo.Fila.Resultado(AlbeRo.Iconos.Cruz,
                        AlbeRo.Tema.Falla, r.Nombre, r.Detalle, false);
                default:
                    return AlbeRo.Fila.Resultado(AlbeRo.Iconos.Info,
                        AlbeRo.Tema.Info, r.Nombre, r.Detalle, false);
            }
        }

        /// <summary>
        /// Acts once per run: the first call wins, whether it comes from the exit callback or from
        /// an error path. The headline is chosen by priority: an error text, then any failure, then
        /// any warning, else all clear. Repairs only change the title in the last two. Example: 2
        /// repaired, 1 warning and 0 failures give the warning colour, 'Listo: se arregló lo que
        /// hacía falta' and 'Hay un aviso para revisar cuando puedas.'
        /// </summary>
        void Fin(int codigo, string error = null)
        {
            if (terminado)
            {
                return;
            }
            terminado = true;
            pagina = 2;
            V.MarcarPaso(2);

            // Counts are taken by state string; 'info' rows fall into none of them, so they only
            // appear in the list.
            int fallas = revisiones.Count(r => r.Estado == "falla");
            int avisos = revisiones.Count(r => r.Estado == "aviso");
            int reparados = revisiones.Count(r => r.Estado == "reparado");
            int enOrden = revisiones.Count(r => r.Estado == "ok");

            // A run that ends without one parsed row is treated as an error that carries its exit
            // code. For example, code 1 with no rows gives '... (código 1). Puede que ...'.
            if (error == null && revisiones.Count == 0)
            {
                error = "La revisión terminó sin resultados (código " + codigo + "). " +
                    "Puede que el antivirus la haya detenido: avisa a " + AlbeRo.Marca.Soporte + ".";
            }

            FrameworkElement cuerpo = V.Cargar(
                "<Grid " + AlbeRo.Tema.NS + ">" +
                "  <Grid.RowDefinitions>" +
                "    <RowDefinition Height='Auto'/>" +
                "    <RowDefinition Height='Auto'/>" +
                "    <RowDefinition/>" +
                "  </Grid.RowDefinitions>" +
                "  <Grid>" +
                "    <Grid.ColumnDefinitions><ColumnDefinition Width='Auto'/><ColumnDefinition/></Grid.ColumnDefinitions>" +
                "    <ContentControl x:Name='Estado' Margin='0,0,16,0' VerticalAlignment='Top' Focusable='False'/>" +
                "    <StackPanel Grid.Column='1'>" +
                "      <TextBlock x:Name='Tit' Style='{DynamicResource Titulo}' Margin='0,0,0,4'/>" +
                "      <TextBlock x:Name='Sub' Style='{DynamicResource Texto}'/>" +
                "    </StackPanel>" +
                "  </Grid>" +
                "  <WrapPanel Grid.Row='1' x:Name='Cuentas' Margin='0,16,0,4'/>" +
                "  <ScrollViewer Grid.Row='2' VerticalScrollBarVisibility='Auto' Margin='0,8,0,10' Focusable='False'>" +
                "    <StackPanel x:Name='Lista' Margin='0,0,10,0'/>" +
                "  </ScrollViewer>" +
                "</Grid>");

            string color, simbolo, titulo, texto;
            if (error != null)
            {
                color = AlbeRo.Tema.Falla;
                simbolo = AlbeRo.Iconos.Cruz;
                titulo = "No se pudo terminar la revisión";
                texto = error;
            }
            else if (fallas > 0)
            {
                color = AlbeRo.Tema.Falla;
                simbolo = AlbeRo.Iconos.Exclamacion;
                // Singular wording only for exactly one: 3 failures give 'Quedan 3 problemas por
                // resolver'.
                titulo = fallas == 1 ? "Queda un problema por resolver" : "Quedan " + fallas + " problemas por resolver";
                texto = "Abajo está qué hacer con cada uno. Si no sabes cómo, avisa a " + AlbeRo.Marca.Soporte + ".";
            }
            else if (avisos > 0)
            {
                color = AlbeRo.Tema.Aviso;
                simbolo = AlbeRo.Iconos.Check;
                titulo = reparados > 0 ? "Listo: se arregló lo que hacía falta" : "El equipo está bien";
                texto = "Hay " + (avisos == 1 ? "un aviso" : avisos + " avisos") + " para revisar cuando puedas.";
            }
            else
            {
                color = AlbeRo.Tema.Ok;
                simbolo = AlbeRo.Iconos.Check;
                titulo = reparados > 0 ? "Listo: se arregló lo que hacía falta" : "Todo en orden";
                texto = AlbeRo.Marca.Programa + " está listo para trabajar en este equipo.";
            }

            // The check-only and report notes are added only without an error, so an error text is
            // shown unchanged.
            if (error == null && soloRevisar)
            {
                texto += " Fue solo una revisión: no se cambió nada.";
            }
            if (error == null)
            {
                texto += informeEnviado ? " El informe ya le llegó a " + AlbeRo.Marca.Soporte + "." : "";
            }

            ((ContentControl)cuerpo.FindName("Estado")).Content = AlbeRo.Iconos.Circulo(simbolo, color, 52, false);
            ((TextBlock)cuerpo.FindName("Tit")).Text = titulo;
            ((TextBlock)cuerpo.FindName("Sub")).Text = texto;

            WrapPanel cuentas = (WrapPanel)cuerpo.FindName("Cuentas");
            // Zero counts add no pill, and n picks the singular or plural word. The background is
            // the soft shade of the text colour, found by comparing colour strings; any colour
            // that matches none of the three theme colours gets the accent's soft shade.
            Action<int, string, string, string> cuenta = delegate(int n, string uno, string varios, string col)
            {
                if (n == 0)
                {
                    return;
                }
                Border pildora = new Border
                {
                    CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(12, 5, 12, 5),
                    Margin = new Thickness(0, 0, 8, 8),
                    Background = AlbeRo.Iconos.Pincel(col == AlbeRo.Tema.Ok ? AlbeRo.Tema.OkSuave
                        : col == AlbeRo.Tema.Aviso ? AlbeRo.Tema.AvisoSuave
                        : col == AlbeRo.Tema.Falla ? AlbeRo.Tema.FallaSuave
                        : AlbeRo.Marca.AcentoSuave)
                };
                pildora.Child = new TextBlock
                {
                    Text = n + " " + (n == 1 ? uno : varios),
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = AlbeRo.Iconos.Pincel(col)
                };
                cuentas.Children.Add(pildora);
            };
            // Pills are added in this order: repaired, failures, warnings, OK.
            cuenta(reparados, "arreglado", "arreglados", AlbeRo.Marca.Acento);
            cuenta(fallas, "problema", "problemas", AlbeRo.Tema.Falla);
            cuenta(avisos, "aviso", "avisos", AlbeRo.Tema.Aviso);
            cuenta(enOrden, "en orden", "en orden", AlbeRo.Tema.Ok);

            StackPanel resultados = (StackPanel)cuerpo.FindName("Lista");
            // Groups rows under a header by state, keeping arrival order within each group. A
            // state with no rows adds neither header nor rows.
            Action<string, string, string> seccion = delegate(string estado, string tit, string col)
            {
                List<Revision> deEstado = revisiones.Where(r => r.Estado == estado).ToList();
                if (deEstado.Count == 0)
                {
                    return;
                }
                resultados.Children.Add(AlbeRo.Fila.Seccion(tit, col));
                foreach (Revision una in deEstado)
                {
                    resultados.Children.Add(FilaDe(una));
                }
            };
            // Section order is failures, repairs, warnings, OK, then equipment data.
            seccion("falla", "Problemas que quedan", AlbeRo.Tema.Falla);
            seccion("reparado", "Lo que se arregló", AlbeRo.Marca.Acento);
            seccion("aviso", "Avisos", AlbeRo.Tema.Aviso);
            seccion("ok", "Revisado y en orden", AlbeRo.Tema.Ok);
            seccion("info", "Datos del equipo", AlbeRo.Tema.Info);

            V.Mostrar(cuerpo);
            // Offering to open the main program needs no error, a repairing run and the executable
            // on disk; otherwise the primary button only closes. The link button gets text only
            // when the report folder exists.
            puedeAbrir = error == null && !soloRevisar && File.Exists(FacturaExe);
            V.Botones(puedeAbrir ? "Abrir " + AlbeRo.Marca.Programa : "Cerrar", "Revisar de nuevo",
                Directory.Exists("C:\\belvatecPOS\\Vitals") ? "Abrir el informe completo" : null);
            // Brings the window to the front when the result page appears.
            V.W.Activate();
        }

        void AbrirInforme()
        {
            try
            {
                // Opens the report folder in Explorer; a failure to start it is ignored.
                Process.Start("explorer.exe", "C:\\belvatecPOS\\Vitals");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Filas del motor: [ESTADO] nombre: detalle.
        /// </summary>
        static readonly Regex fila = new Regex(@"^\[\s*(OK|REPARADO|AVISO|FALLA|--)\s*\]\s+(.+)$");

        /// <summary>
        /// PowerShell escribe las filas sin acentos; la interfaz les devuelve la forma correcta.
        /// </summary>
        static readonly string[][] tildes = new[] {
            new[] { "Excepcion", "Excepción" }, new[] { "excepcion", "excepción" },
            new[] { "Conexion", "Conexión" }, new[] { "conexion", "conexión" },
            new[] { "Librerias", "Librerías" }, new[] { "librerias", "librerías" },
            new[] { "Verificacion", "Verificación" }, new[] { "verificacion", "verificación" },
            new[] { "version", "versión" }, new[] { "Version", "Versión" },
            new[] { "compilacion", "compilación" }, new[] { "sesion", "sesión" },
            new[] { "impresion", "impresión" }, new[] { "Impresion", "Impresión" },
            new[] { "configuracion", "configuración" }, new[] { "Configuracion", "Configuración" },
            new[] { "actualizacion", "actualización" },
            new[] { "informacion", "información" }, new[] { "Informacion", "Información" },
            new[] { "danado", "dañado" }, new[] { "danada", "dañada" },
            new[] { "danados", "dañados" }, new[] { "danadas", "dañadas" },
            new[] { "Danado", "Dañado" }, new[] { "Danada", "Dañada" },
            new[] { "quedo", "quedó" }, new[] { "quito", "quitó" },
            new[] { "agrego", "agregó" }, new[] { "actualizo", "actualizó" },
            new[] { "creo", "creó" }, new[] { "podian", "podían" },
            new[] { "tenia", "tenía" }, new[] { "cierralo", "ciérralo" },
            new[] { "automatico", "automático" }, new[] { "electronica", "electrónica" },
            new[] { "Diagnostico", "Diagnóstico" }, new[] { "diagnostico", "diagnóstico" },
            new[] { "ultimo", "último" }, new[] { "ultima", "última" },
            new[] { "Ultimo", "Último" }, new[] { "mas", "más" },
            new[] { "tambien", "también" }, new[] { "linea", "línea" },
            new[] { "Linea", "Línea" }, new[] { "minimo", "mínimo" },
            new[] { "maximo", "máximo" }, new[] { "razon", "razón" },
            new[] { "vacio", "vacío" }, new[] { "invalido", "inválido" },
            new[] { "solucion", "solución" }, new[] { "restauro", "restauró" },
            new[] { "aparto", "apartó" }, new[] { "encontro", "encontró" },
            new[] { "dano", "daño" }, new[] { "despues", "después" },
            new[] { "aqui", "aquí" }, new[] { "segun", "según" },
            new[] { "metodo", "método" }, new[] { "codigo", "código" },
            new[] { "Codigo", "Código" }, new[] { "numero", "número" },
            new[] { "pagina", "página" }, new[] { "util", "útil" },
            new[] { "valido", "válido" }, new[] { "valida", "válida" },
            new[] { "habia", "había" }, new[] { "seguira", "seguirá" },
            new[] { "podra", "podrá" }, new[] { "hara", "hará" },
            new[] { "sera", "será" }, new[] { "volvera", "volverá" }
        };

        /// <summary>
        /// Applies every pair in table order as a whole-word, case-sensitive replacement, which is
        /// why capitalized forms need their own entries. The \b anchors protect longer words: 'mas'
        /// turns 'mas datos' into 'más datos' but leaves 'demasiado' alone. Null and empty strings
        /// are returned unchanged.
        /// </summary>
        static string Acentos(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            foreach (string[] par in tildes)
            {
                s = Regex.Replace(s, @"\b" + Regex.Escape(par[0]) + @"\b", par[1]);
            }
            return s;
        }
    }
}
