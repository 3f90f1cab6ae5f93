/*
 * Builds small WPF pieces for the rest of the program: result rows and section headings assembled
 * in code, a modal yes/no dialog parsed from XAML at run time, and a handler that reports an
 * unhandled UI exception and then closes the application. Colours come from Tema values turned
 * into brushes by Iconos.Pincel, and the dialog merges Tema.Recursos so its button styles resolve.
 */
using System;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Markup;
using Microsoft.Win32;

namespace AlbeRo {
  //  Una fila del tipo "icono a la izquierda, nombre, detalle gris debajo".
  public static class Fila {
    /// <summary>
    /// Column 0 sizes to the 24-pixel icon and column 1 takes the rest, so long text wraps instead
    /// of widening the row. A null or empty detalle gives a row with only the name.
    /// </summary>
    public static FrameworkElement Resultado(string geometria, string color, string nombre, string detalle, bool trazo = false) {
      Grid fila = new Grid { Margin = new Thickness(0, 0, 0, 12) };
      fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      fila.ColumnDefinitions.Add(new ColumnDefinition());
      FrameworkElement icono = Iconos.Circulo(geometria, color, 24, trazo);
      // Top alignment keeps the icon level with the name when the detail wraps onto several lines.
      icono.VerticalAlignment = VerticalAlignment.Top; icono.Margin = new Thickness(0, 1, 12, 0);
      fila.Children.Add(icono);
      StackPanel textos = new StackPanel();
      Grid.SetColumn(textos, 1);
      textos.Children.Add(new TextBlock { Text = nombre, FontWeight = FontWeights.SemiBold, FontSize = 14,
        Foreground = Iconos.Pincel(Tema.Tinta) });
      if (!string.IsNullOrEmpty(detalle)) {
        textos.Children.Add(new TextBlock { Text = detalle, FontSize = 13, Foreground = Iconos.Pincel(Tema.Gris),
          Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap });
      }
      fila.Children.Add(textos);
      return fila;
    }
    public static TextBlock Seccion(string texto, string color) {
      // A null texto throws here. Invariant casing keeps headings the same whatever the user's
      // culture.
      return new TextBlock { Text = texto.ToUpperInvariant(), FontSize = 11.5, FontWeight = FontWeights.Bold,
        Foreground = Iconos.Pincel(color), Margin = new Thickness(0, 10, 0, 10) };
    }
  }

  //  Un cuadro propio con título, texto y botones; no el cuadro gris con el icono de error de Windows.
  public static class Dialogo {
    public static bool Preguntar(Window duena, string titulo, string texto, string si, string no) {
      // The window itself is transparent and borderless so the inner Border can draw rounded
      // corners and a shadow; its 14-pixel margin leaves room for that shadow.
      const string xaml = "<Window " + Tema.NS + @" Width='440' SizeToContent='Height' WindowStartupLocation='CenterOwner' ResizeMode='NoResize'
   WindowStyle='None' AllowsTransparency='True' Background='Transparent' FontFamily='Segoe UI' ShowInTaskbar='False'>
  <Border Margin='14' CornerRadius='12' Background='White' BorderBrush='#D5DBE3' BorderThickness='1'>
    <Border.Effect><DropShadowEffect BlurRadius='22' ShadowDepth='4' Opacity='0.22'/></Border.Effect>
    <StackPanel Margin='28,24,24,20'>
      <TextBlock x:Name='T' FontSize='18' FontWeight='SemiBold' Foreground='" + Tema.Tinta + @"' TextWrapping='Wrap' Margin='0,0,0,10'/>
      <TextBlock x:Name='X' FontSize='14' Foreground='" + Tema.Gris + @"' TextWrapping='Wrap' LineHeight='21'/>
      <StackPanel Orientation='Horizontal' HorizontalAlignment='Right' Margin='0,22,0,0'>
        <Button x:Name='No' Style='{DynamicResource Secundario}' IsCancel='True'/>
        <Button x:Name='Si' Style='{DynamicResource Primario}' IsDefault='True'/>
      </StackPanel>
    </StackPanel>
  </Border>
</Window>";
      Window w = (Window)XamlReader.Parse(xaml);
      // Primario and Secundario are DynamicResource references, so they resolve once this
      // dictionary is merged after parsing.
      w.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Parse(Tema.Recursos()));
      ((TextBlock)w.FindName("T")).Text = titulo;
      ((TextBlock)w.FindName("X")).Text = texto;
      Button b1 = (Button)w.FindName("Si"); Button b0 = (Button)w.FindName("No");
      b1.Content = si; b0.Content = no;
      // Passing null for no leaves a single-button notice.
      if (no == null) b0.Visibility = Visibility.Collapsed;
      b1.Click += delegate { w.DialogResult = true; };
      b0.Click += delegate { w.DialogResult = false; };
      // The borderless window can be dragged from anywhere. DragMove throws if the button is no
      // longer pressed, so that error is ignored.
      w.MouseLeftButtonDown += delegate { try { w.DragMove(); } catch { } };
      // WPF refuses an Owner that has never been shown, so a hidden or null duena leaves the
      // dialog unowned.
      if (duena != null && duena.IsVisible) w.Owner = duena;
      // Only a click on Si gives true. No, Escape or any other close gives false.
      return w.ShowDialog() == true;
    }
  }

  //  Si el programa se cerrara en silencio, el usuario no sabría por qué. Aquí se avisa del error antes de cerrar.
  public static class Arranque {
    public static void Proteger(Application app, string nombre) {
      app.DispatcherUnhandledException += delegate(object s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) {
        // Marking the exception handled stops WPF's default crash. Each step has its own try, so a
        // failed message box still reaches Shutdown with exit code 3.
        e.Handled = true;
        try { MessageBox.Show(nombre + " encontró un error y tiene que cerrarse:\n\n" + e.Exception.Message,
          nombre, MessageBoxButton.OK, MessageBoxImage.Error); } catch { }
        try { app.Shutdown(3); } catch { }
      };
    }
  }
}
