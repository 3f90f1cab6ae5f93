/*
 * Builds the program's WPF look in code instead of from compiled XAML. Tema holds the colour
 * strings and produces the shared styles as XAML text. Ventana parses a borderless window from its
 * own XAML text, merges Tema's dictionary into it, and exposes the named parts as fields for
 * callers to fill page by page. Iconos turns path strings into shapes painted with frozen brushes,
 * which Ventana and Barra also use for single brushes. Barra is a code-built progress bar that
 * switches between a fill driven by a known value and an endlessly sweeping band.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace AlbeRo
{
    // Colores de la aplicación. Aquí solo van los estados (OK, aviso, falla,
    // información); los colores del programa están en Marca.
    public static class Tema
    {
        /// <summary>
        /// Both xmlns declarations are spliced into every root element handed to XamlReader.Parse;
        /// without them Parse cannot resolve WPF element names or the x:Name and x:Key attributes.
        /// The values use single quotes, so the constant sits inside C# strings without escaping.
        /// </summary>
        public const string NS = "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'";

        /// <summary>
        /// Each state has a strong value and a Suave companion under the same prefix. XAML
        /// attributes and Iconos.Pincel both accept these hex strings as they are.
        /// </summary>
        public const string Ok         = "#1E9E5A";  // colores de estado
        public const string OkSuave    = "#E7F6EE";
        public const string Aviso      = "#C77C00";
        public const string AvisoSuave = "#FFF4E0";
        public const string Falla      = "#D93636";
        public const string FallaSuave = "#FDECEC";
        public const string Info       = "#7A8699";
        public const string InfoSuave  = "#F1F3F6";

        // Texto y bordes (la apariencia del componente; no la del programa).
        public const string Tinta  = "#0F1A2B";
        public const string Gris   = "#637083";
        public const string Linea  = "#E7EBF0";
        public const string Fondo  = "#F5F7FA";

        // Recursos de estilo compartidos por todas las ventanas.
        public static string Recursos()
        {
            // The XAML is returned as text, and each Ventana parses and merges its own copy.
            // Marca's values are concatenated in when the method is called, so they must be valid
            // colour strings or Parse throws. Keyed styles are looked up by name. The keyless
            // TextBlock, TextBox and ScrollBar styles apply to every such control inside the
            // window, so all text boxes uppercase what is typed. BotonCerrar refers to BotonTitulo
            // through StaticResource, which resolves in parse order, so BotonTitulo must stay
            // above it. The Interruptor knob jumps between alignments without animating.
            return
              "<ResourceDictionary " + NS + ">" +
              "\n  <SolidColorBrush x:Key='Acento' Color='" + Marca.Acento + "'/>" +
              "\n  <SolidColorBrush x:Key='AcentoOscuro' Color='" + Marca.AcentoOscuro + "'/>" +
              "\n  <SolidColorBrush x:Key='AcentoSuave' Color='" + Marca.AcentoSuave + "'/>" +
              "\n  <SolidColorBrush x:Key='Tinta' Color='" + Tinta + "'/>" +
              "\n  <SolidColorBrush x:Key='Gris' Color='" + Gris + "'/>" +
              "\n  <SolidColorBrush x:Key='Linea' Color='" + Linea + "'/>" +
              "\n  <SolidColorBrush x:Key='Fondo' Color='" + Fondo + "'/>" +

              "\n" +
              "\n  <Style TargetType='TextBlock'>" +
              "\n    <Setter Property='TextWrapping' Value='Wrap'/>" +
              "\n    <Setter Property='Foreground' Value='" + Tinta + "'/>" +
              "\n  </Style>" +
              "\n" +
              "\n  <Style x:Key='Titulo' TargetType='TextBlock'>" +
              "\n    <Setter Property='FontSize' Value='26'/>" +
              "\n    <Setter Property='FontWeight' Value='SemiBold'/>" +
              "\n    <Setter Property='Foreground' Value='" + Tinta + "'/>" +
              "\n    <Setter Property='TextWrapping' Value='Wrap'/>" +
              "\n    <Setter Property='Margin' Value='0,0,0,8'/>" +
              "\n  </Style>" +
              "\n" +
              "\n  <Style x:Key='Texto' TargetType='TextBlock'>" +
              "\n    <Setter Property='FontSize' Value='14'/>" +
              "\n    <Setter Property='Foreground' Value='" + Gris + "'/>" +
              "\n    <Setter Property='TextWrapping' Value='Wrap'/>" +
              "\n    <Setter Property='LineHeight' Value='21'/>" +
              "\n  </Style>" +
              "\n" +
              "\n  <Style x:Key='Etiqueta' TargetType='TextBlock'>" +
              "\n    <Setter Property='FontSize' Value='12'/>" +
              "\n    <Setter Property='FontWeight' Value='SemiBold'/>" +
              "\n    <Setter Property='Foreground' Value='" + Gris + "'/>" +
              "\n    <Setter Property='Margin' Value='0,0,0,6'/>" +
              "\n  </Style>" +
              "\n" +
              "\n  <Style x:Key='Primario' TargetType='Button'>" +
              "\n    <Setter Property='Foreground' Value='White'/>" +
              "\n    <Setter Property='FontSize' Value='14'/>" +
              "\n    <Setter Property='FontWeight' Value='SemiBold'/>" +
              "\n    <Setter Property='Cursor' Value='Hand'/>" +
              "\n    <Setter Property='MinWidth' Value='120'/>" +
              "\n    <Setter Property='Height' Value='40'/>" +
              "\n    <Setter Property='Padding' Value='22,0'/>" +
              "\n    <Setter Property='Margin' Value='10,0,0,0'/>" +
              "\n    <Setter Property='Template'><Setter.Value>" +
              "\n      <ControlTemplate TargetType='Button'>" +
              "\n        <Border x:Name='b' CornerRadius='8' Background='" + Marca.Acento + "' Padding='{TemplateBinding Padding}'>" +
              "\n          <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
              "\n        </Border>" +
              "\n        <ControlTemplate.Triggers>" +
              "\n          <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='" + Marca.AcentoOscuro + "'/></Trigger>" +
              "\n          <Trigger Property='IsPressed' Value='True'><Setter TargetName='b' Property='Opacity' Value='0.85'/></Trigger>" +
              "\n          <Trigger Property='IsEnabled' Value='False'><Setter TargetName='b' Property='Opacity' Value='0.45'/></Trigger>" +
              "\n          <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='" + Tinta + "'/><Setter TargetName='b' Property='BorderThickness' Value='2'/></Trigger>" +
              "\n        </ControlTemplate.Triggers>" +
              "\n      </ControlTemplate>" +
              "\n    </Setter.Value></Setter>" +
              "\n  </Style>" +
              "\n" +
              "\n  <Style x:Key='Secundario' TargetType='Button'>" +
              "\n    <Setter Property='Foreground' Value='" + Tinta + "'/>" +
              "\n    <Setter Property='FontSize' Value='14'/>" +
              "\n    <Setter Property='Cursor' Value='Hand'/>" +
              "\n    <Setter Property='MinWidth' Value='100'/>" +
              "\n    <Setter Property='Height' Value='40'/>" +
              "\n    <Setter Property='Padding' Value='18,0'/>" +
              "\n    <Setter Property='Margin' Value='10,0,0,0'/>" +
              "\n    <Setter Property='Template'><Setter.Value>" +
              "\n      <ControlTemplate TargetType='Button'>" +
              "\n        <Border x:Name='b' CornerRadius='8' Background='White' BorderBrush='#D5DBE3' BorderThickness='1' Padding='{TemplateBinding Padding}'>" +
              "\n          <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
              "\n        </Border>" +
              "\n        <ControlTemplate.Triggers>" +
              "\n          <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='" + Fondo + "'/><Setter TargetName='b' Property='BorderBrush' Value='#BAC3CF'/></Trigger>" +
              "\n          <Trigger Property='IsEnabled' Value='False'><Setter TargetName='b' Property='Opacity' Value='0.45'/></Trigger>" +
              "\n          <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='" + Marca.Acento + "'/></Trigger>" +
              "\n        </ControlTemplate.Triggers>" +
              "\n      </ControlTemplate>" +
              "\n    </Setter.Value></Setter>" +
              "\n  </Style>" +
              "\n" +
              "\n  <Style x:Key='Enlace' TargetType='Button'>" +
              "\n    <Setter Property='Foreground' Value='" + Marca.Acento + "'/>" +
              "\n    <Setter Property='FontSize' Value='13'/>" +
              "\n    <Setter Property='Cursor' Value='Hand'/>" +
              "\n    <Setter Property='Template'><Setter.Value>" +
              "\n      <ControlTemplate TargetType='Button'>" +
              "\n        <Border Background='Transparent' Padding='0,4'>" +
              "\n          <TextBlock x:Name='t' Text='{TemplateBinding Content}' Foreground='{TemplateBinding Foreground}'/>" +
              "\n        </Border>" +
              "\n        <ControlTemplate.Triggers>" +
              "\n          <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='t' Property='TextDecorations' Value='Underline'/></Trigger>" +
              "\n        </ControlTemplate.Triggers>" +
              "\n      </ControlTemplate>" +
              "\n    </Setter.Value></Setter>" +
              "\n  </Style>" +
              "\n" +
              "\n  <Style x:Key='BotonTitulo' TargetType='Button'>" +
              "\n    <Setter Property='Width' Value='46'/>" +
              "\n    <Setter Property='Height' Value='34'/>" +
              "\n    <Setter Property='Foreground' Value='" + Gris + "'/>" +
              "\n    <Setter Property='Focusable' Value='False'/>" +
              "\n    <Setter Property='Template'><Setter.Value>" +
              "\n      <ControlTemplate TargetType='Button'>" +
              "\n        <Border x:Name='b' Background='Transparent'>" +
              "\n          <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
              "\n        </Border>" +
              "\n        <ControlTemplate.Triggers>" +
              "\n          <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='#EEF1F5'/></Trigger>" +
              "\n        </ControlTemplate.Triggers>" +
              "\n      </ControlTemplate>" +
              "\n    </Setter.Value></Setter>" +
              "\n  </Style>" +
              "\n  <Style x:Key='BotonCerrar' TargetType='Button' BasedOn='{StaticResource BotonTitulo}'>" +
              "\n    <Setter Property='Template'><Setter.Value>" +
              "\n      <ControlTemplate TargetType='Button'>" +
              "\n        <Border x:Name='b' Background='Transparent'>" +
              "\n          <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
              "\n        </Border>" +
              "\n        <ControlTemplate.Triggers>" +
              "\n          <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='#E81123'/><Setter Property='Foreground' Value='White'/></Trigger>" +
              "\n        </ControlTemplate.Triggers>" +
              "\n      </ControlTemplate>" +
              "\n    </Setter.Value></Setter>" +
              "\n  </Style>" +
              "\n" +
              "\n  <Style TargetType='TextBox'>" +
              "\n    <Setter Property='FontSize' Value='18'/>" +
              "\n    <Setter Property='Foreground' Value='" + Tinta + "'/>" +
              "\n    <Setter Property='CharacterCasing' Value='Upper'/>" +
              "\n    <Setter Property='Template'><Setter.Value>" +
              "\n      <ControlTemplate TargetType='TextBox'>" +
              "\n        <Border x:Name='b' CornerRadius='8' Background='White' BorderBrush='#CDD4DE' BorderThickness='1.5' Padding='12,8'>" +
              "\n          <ScrollViewer x:Name='PART_ContentHost' VerticalAlignment='Center'/>" +
              "\n        </Border>" +
              "\n        <ControlTemplate.Triggers>" +
              "\n          <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#AEB8C6'/></Trigger>" +
              "\n          <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='" + Marca.Acento + "'/></Trigger>" +
              "\n        </ControlTemplate.Triggers>" +
              "\n      </ControlTemplate>" +
              "\n    </Setter.Value></Setter>" +
              "\n  </Style>" +
              "\n" +
              "\n  <!-- CheckBox como interruptor -->" +
              "\n  <Style x:Key='Interruptor' TargetType='CheckBox'>" +
              "\n    <Setter Property='Cursor' Value='Hand'/>" +
              "\n    <Setter Property='Template'><Setter.Value>" +
              "\n      <ControlTemplate TargetType='CheckBox'>" +
              "\n        <Grid Background='Transparent'>" +
              "\n          <Grid.ColumnDefinitions><ColumnDefinition Width='Auto'/><ColumnDefinition/></Grid.ColumnDefinitions>" +
              "\n          <Border x:Name='pista' Width='42' Height='24' CornerRadius='12' Background='#CDD4DE' VerticalAlignment='Top' Margin='0,1,14,0'>" +
              "\n            <Ellipse x:Name='bola' Width='18' Height='18' Fill='White' HorizontalAlignment='Left' Margin='3,0'/>" +
              "\n          </Border>" +
              "\n          <ContentPresenter Grid.Column='1' VerticalAlignment='Center'/>" +
              "\n        </Grid>" +
              "\n        <ControlTemplate.Triggers>" +
              "\n          <Trigger Property='IsChecked' Value='True'>" +
              "\n            <Setter TargetName='pista' Property='Background' Value='" + Marca.Acento + "'/>" +
              "\n            <Setter TargetName='bola' Property='HorizontalAlignment' Value='Right'/>" +
              "\n          </Trigger>" +
              "\n          <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.5'/></Trigger>" +
              "\n        </ControlTemplate.Triggers>" +
              "\n      </ControlTemplate>" +
              "\n    </Setter.Value></Setter>" +
              "\n  </Style>" +
              "\n" +
              "\n  <Style TargetType='ScrollBar'>" +
              "\n    <Setter Property='Width' Value='8'/>" +
              "\n    <Setter Property='MinWidth' Value='8'/>" +
              "\n    <Setter Property='Template'><Setter.Value>" +
              "\n      <ControlTemplate TargetType='ScrollBar'>" +
              "\n        <Track x:Name='PART_Track' IsDirectionReversed='True' Orientation='{TemplateBinding Orientation}'>" +
              "\n          <Track.Thumb>" +
              "\n            <Thumb>" +
              "\n              <Thumb.Template>" +
              "\n                <ControlTemplate TargetType='Thumb'><Border CornerRadius='4' Background='#CDD4DE' Margin='1,0'/></ControlTemplate>" +
              "\n              </Thumb.Template>" +
              "\n            </Thumb>" +
              "\n          </Track.Thumb>" +
              "\n        </Track>" +
              "\n      </ControlTemplate>" +
              "\n    </Setter.Value></Setter>" +
              "\n  </Style>" +
              "\n</ResourceDictionary>";
        }
    }

    // Íconos de máscara: figuras simples en vez de emojis.
    public static class Iconos
    {
        /// <summary>
        /// These are geometry strings in the WPF path mini-language, parsed by Geometry.Parse in
        /// Circulo and Simbolo. Both methods stretch the shape uniformly, so its coordinate range
        /// does not set the drawn size. Pulso has no closing Z, so it is drawn as a line when
        /// passed with trazo set to true.
        /// </summary>
        public const string Check = "M9,16.2 L4.8,12 L3.4,13.4 L9,19 L21,7 L19.6,5.6 Z";
        public const string Cruz = "M19,6.41 L17.59,5 L12,10.59 L6.41,5 L5,6.41 L10.59,12 L5,17.59 L6.41,19 L12,13.41 L17.59,19 L19,17.59 L13.41,12 Z";
        public const string Exclamacion = "M11,6 L13,6 L13,14 L11,14 Z M11,16 L13,16 L13,18 L11,18 Z";
        public const string Info = "M11,10 L13,10 L13,18 L11,18 Z M11,6 L13,6 L13,8 L11,8 Z";
        public const string Llave = "M14.7,6.3 A4,4 0 0 0 9.4,11.6 L3.5,17.5 L6.5,20.5 L12.4,14.6 A4,4 0 0 0 17.7,9.3 L15.3,11.7 L12.3,8.7 Z";
        public const string Pulso = "M2,12 L7,12 L9.5,5 L14,19 L16.5,12 L22,12";
        public const string Escudo = "M12,2 L20,5.5 L20,11.5 C20,16.5 16.6,20.6 12,22 C7.4,20.6 4,16.5 4,11.5 L4,5.5 Z";
        public const string Nube = "M7,18 A5,5 0 0 1 6.6,8.1 A6,6 0 0 1 18,9 A4.5,4.5 0 0 1 17.5,18 Z";
        public const string Rayo = "M13,2 L4,14 L11,14 L10,22 L20,9 L13,9 Z";

        /// <summary>
        /// Returns a square of side tam: a coloured ellipse with the geometry centred on top at
        /// half that side, drawn in white. For example, the default tam of 28 gives a 14 by 14
        /// glyph. An invalid geometry string makes Geometry.Parse throw, and an invalid colour
        /// makes Pincel throw.
        /// </summary>
        public static FrameworkElement Circulo(string geometria, string color, double tam = 28, bool trazo = false)
        {
            Grid r = new Grid();
            r.Width = tam;
            r.Height = tam;
            // A Grid without row or column definitions puts every child in one cell. The ellipse
            // is added first, so it fills the square behind the glyph.
            r.Children.Add(new Ellipse { Fill = Pincel(color) });
            Path p = new Path();
            p.Data = Geometry.Parse(geometria);
            p.Stretch = Stretch.Uniform;
            p.Width = tam * 0.5;
            p.Height = tam * 0.5;
            p.HorizontalAlignment = HorizontalAlignment.Center;
            p.VerticalAlignment = VerticalAlignment.Center;
            // Uniform stretch scales the geometry but not the pen, so the 2.2 stroke keeps its
            // thickness at any tam. The round caps and joins soften the ends of open shapes such
            // as Pulso.
            if (trazo)
            {
                p.Stroke = Brushes.White;
                p.StrokeThickness = 2.2;
                p.StrokeLineJoin = PenLineJoin.Round;
                p.StrokeStartLineCap = PenLineCap.Round;
                p.StrokeEndLineCap = PenLineCap.Round;
            }
            else { p.Fill = Brushes.White; }
            r.Children.Add(p);
            return r;
        }

        /// <summary>
        /// Like Circulo, but returns the bare path with no circle behind it, painted in the given
        /// colour at tam by tam. Here tam has no default.
        /// </summary>
        public static FrameworkElement Simbolo(string geometria, string color, double tam, bool trazo = false)
        {
            Path p = new Path();
            p.Data = Geometry.Parse(geometria);
            p.Stretch = Stretch.Uniform;
            p.Width = tam;
            p.Height = tam;
            if (trazo)
            {
                p.Stroke = Pincel(color);
                p.StrokeThickness = 2.0;
                p.StrokeLineJoin = PenLineJoin.Round;
                p.StrokeStartLineCap = PenLineCap.Round;
                p.StrokeEndLineCap = PenLineCap.Round;
            }
            else { p.Fill = Pincel(color); }
            return p;
        }

        /// <summary>
        /// Freeze makes the brush unmodifiable, which lets WPF skip change tracking and lets the
        /// brush be shared across threads. Each call parses the string and creates a new brush,
        /// including once per bar on every MarcarPaso call.
        /// </summary>
        public static SolidColorBrush Pincel(string color)
        {
            SolidColorBrush b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            b.Freeze();
            return b;
        }
    }

    /// <summary>
    /// Callers work on the parsed window through these public fields: they set texts, put pages
    /// into Pagina with Mostrar, and attach their own Click handlers to the buttons.
    /// </summary>
    public class Ventana
    {
        public Window W;
        public Border Lateral;
        public StackPanel Pasos;
        public ContentControl Pagina;
        public Button Primario;
        public Button Secundario;
        public Button Enlace;
        public TextBlock Subtitulo;
        public TextBlock PieLateral;
        public TextBlock MarcaTxt;
        /// <summary>
        /// The step caption is kept private because only MarcarPaso writes it.
        /// </summary>
        private TextBlock pasoTxt;
        /// <summary>
        /// Starts as an empty array rather than null, so the loop in MarcarPaso can always read
        /// Length.
        /// </summary>
        private string[] nombresPasos = new string[0];

        // Ventana sin bordes del sistema: barra propia con los botones de
        // minimizar y cerrar, y arrastre desde la parte superior.
        public Ventana(string titulo, string subtitulo, string[] pasos)
        {
            // The title goes through Esc because it lands inside a single-quoted attribute. The
            // subtitle is assigned to Text later and needs no escaping. The first row is 56 high,
            // matching CaptionHeight, so that strip drags the window through WindowChrome. The
            // caption buttons set IsHitTestVisibleInChrome; otherwise their clicks would go to the
            // caption. Styles are referenced with DynamicResource because the dictionary is merged
            // only after Parse; StaticResource would fail while parsing.
            string marco =
              "<Window " + Tema.NS + " Title='" + Esc(titulo) + "' Width='760' Height='600' WindowStartupLocation='CenterScreen'" +
              "\n   ResizeMode='CanMinimize' Background='White' FontFamily='Segoe UI' FontSize='14' UseLayoutRounding='True' SnapsToDevicePixels='True'" +
              "\n   TextOptions.TextFormattingMode='Display'>" +
              "\n  <WindowChrome.WindowChrome>" +
              "\n    <WindowChrome CaptionHeight='56' GlassFrameThickness='0,0,0,1' ResizeBorderThickness='0' CornerRadius='0' UseAeroCaptionButtons='False'/>" +
              "\n  </WindowChrome.WindowChrome>" +
              "\n  <Border BorderBrush='#DDE2E8' BorderThickness='1'>" +
              "\n  <Grid>" +
              "\n    <Grid.RowDefinitions><RowDefinition Height='56'/><RowDefinition Height='Auto'/><RowDefinition/><RowDefinition Height='80'/></Grid.RowDefinitions>" +
              "\n    <Border x:Name='Lateral' Visibility='Collapsed'/>" +
              "\n    <StackPanel Orientation='Horizontal' VerticalAlignment='Center' Margin='24,0,0,0'>" +
              "\n      <Image x:Name='Logo' Height='24' RenderOptions.BitmapScalingMode='HighQuality' VerticalAlignment='Center'/>" +
              "\n      <TextBlock x:Name='Marca' Margin='10,0,0,0' FontSize='15' FontWeight='SemiBold' VerticalAlignment='Center' Foreground='" + Tema.Tinta + "'/>" +
              "\n      <TextBlock x:Name='Subtitulo' Margin='8,0,0,0' FontSize='14' VerticalAlignment='Center' Foreground='" + Tema.Gris + "'/>" +
              "\n    </StackPanel>" +
              "\n    <StackPanel Orientation='Horizontal' HorizontalAlignment='Right' VerticalAlignment='Top'>" +
              "\n      <Button x:Name='BtnMin' Style='{DynamicResource BotonTitulo}' WindowChrome.IsHitTestVisibleInChrome='True' ToolTip='Minimizar'>" +
              "\n        <Path Data='M0,0 L10,0' Stroke='{Binding Foreground, RelativeSource={RelativeSource AncestorType=Button}}' StrokeThickness='1' Width='10' Height='1'/>" +
              "\n      </Button>" +
              "\n      <Button x:Name='BtnCerrar' Style='{DynamicResource BotonCerrar}' WindowChrome.IsHitTestVisibleInChrome='True' ToolTip='Cerrar'>" +
              "\n        <Path Data='M0,0 L10,10 M10,0 L0,10' Stroke='{Binding Foreground, RelativeSource={RelativeSource AncestorType=Button}}' StrokeThickness='1' Width='10' Height='10'/>" +
              "\n      </Button>" +
              "\n    </StackPanel>" +
              "\n    <StackPanel Grid.Row='1' Margin='64,18,64,0'>" +
              "\n      <StackPanel x:Name='Pasos' Orientation='Horizontal'/>" +
              "\n      <TextBlock x:Name='PasoTxt' Margin='0,8,0,0' FontSize='12' Foreground='" + Tema.Gris + "'/>" +
              "\n    </StackPanel>" +
              "\n    <ContentControl x:Name='Pagina' Grid.Row='2' Margin='64,22,64,0' Focusable='False'/>" +
              "\n    <Grid Grid.Row='3' Margin='64,0,48,0'>" +
              "\n      <Button x:Name='BtnEnlace' Style='{DynamicResource Enlace}' HorizontalAlignment='Left' VerticalAlignment='Center' Visibility='Collapsed'/>" +
              "\n      <TextBlock x:Name='PieLateral' HorizontalAlignment='Left' VerticalAlignment='Center' FontSize='12' Foreground='#A3ADBA'/>" +
              "\n      <StackPanel Orientation='Horizontal' HorizontalAlignment='Right' VerticalAlignment='Center'>" +
              "\n        <Button x:Name='BtnSecundario' Style='{DynamicResource Secundario}'/>" +
              "\n        <Button x:Name='BtnPrimario' Style='{DynamicResource Primario}' IsDefault='True'/>" +
              "\n      </StackPanel>" +
              "\n    </Grid>" +
              "\n  </Grid>" +
              "\n  </Border>" +
              "\n</Window>";

            // The order is required: parse first, then merge. The DynamicResource styles and the
            // keyless styles take effect only once the merged dictionary is in W.Resources.
            W = (Window)XamlReader.Parse(marco);
            W.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Parse(Tema.Recursos()));

            // If a name is renamed in the markup, FindName returns null and the next member access
            // throws. If its element type changes, the cast throws.
            Lateral = (Border)W.FindName("Lateral");
            Pasos = (StackPanel)W.FindName("Pasos");
            Pagina = (ContentControl)W.FindName("Pagina");
            Primario = (Button)W.FindName("BtnPrimario");
            Secundario = (Button)W.FindName("BtnSecundario");
            Enlace = (Button)W.FindName("BtnEnlace");
            Subtitulo = (TextBlock)W.FindName("Subtitulo");
            PieLateral = (TextBlock)W.FindName("PieLateral");
            Subtitulo.Text = subtitulo;
            // The footer's left area shows this company text only while no link is set; Botones
            // switches between the two.
            PieLateral.Text = Marca.Empresa;
            ((Image)W.FindName("Logo")).Source = Recursos.Imagen(Marca.Simbolo);
            MarcaTxt = (TextBlock)W.FindName("Marca");
            MarcaTxt.Text = Marca.Programa;
            pasoTxt = (TextBlock)W.FindName("PasoTxt");
            // Recursos.Icono may return null, in which case the window keeps WPF's default icon.
            ImageSource icono = Recursos.Icono();
            if (icono != null) { W.Icon = icono; }

            ((Button)W.FindName("BtnMin")).Click += delegate { W.WindowState = WindowState.Minimized; };
            ((Button)W.FindName("BtnCerrar")).Click += delegate { W.Close(); };
            // MouseLeftButtonDown reaches the window from any click a child leaves unhandled, so
            // dragging works from empty areas and not just the caption. DragMove throws
            // InvalidOperationException when the left button is not down at call time; the state
            // check and the empty catch keep that from escaping the handler.
            W.MouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e)
            {
                if (e.ButtonState == MouseButtonState.Pressed && !(e.OriginalSource is TextBox))
                {
                    try { W.DragMove(); } catch { }
                }
            };

            // A null step list becomes empty. MarcarPaso(0) then draws no bars, and the caption
            // reads "Terminado" because 0 < 0 is false.
            nombresPasos = pasos ?? new string[0];
            MarcarPaso(0);
        }

        /// <summary>
        /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, " and ' with XML entities. Escaping
        /// the apostrophe matters here, because the markup's attributes are single-quoted.
        /// </summary>
        static string Esc(string s) { return System.Security.SecurityElement.Escape(s); }

        // Marca el paso actual: las rayas se pintan del color de acento.
        public void MarcarPaso(int actual)
        {
            // Every call rebuilds all the bars from scratch. For example, with 4 steps and actual
            // = 1, bars 0 and 1 get the accent, bars 2 and 3 get Linea, and the caption reads
            // "Paso 2 de 4 · " followed by the name at index 1. Any actual of 4 or more colours
            // all bars and shows "Terminado". The method expects actual ≥ 0, because a negative
            // value reaches nombresPasos[actual].
            Pasos.Children.Clear();
            for (int i = 0; i < nombresPasos.Length; i++)
            {
                Border l = new Border();
                l.Width = 36;
                l.Height = 3;
                l.CornerRadius = new CornerRadius(1.5);
                l.Margin = new Thickness(0, 0, 6, 0);
                l.Background = Iconos.Pincel(i <= actual ? Marca.Acento : Tema.Linea);
                Pasos.Children.Add(l);
            }
            // The constructor assigns pasoTxt before its own call to MarcarPaso, so this check
            // skips the caption only when FindName returned null.
            if (pasoTxt != null)
            {
                pasoTxt.Text = actual < nombresPasos.Length
                    ? "Paso " + (actual + 1) + " de " + nombresPasos.Length + "  ·  " + nombresPasos[actual]
                    : "Terminado";
            }
        }

        /// <summary>
        /// The XAML text must declare Tema.NS on its root element. While parsing, the text is not
        /// yet inside the window, so a StaticResource to a window style fails. DynamicResource and
        /// the keyless styles resolve once the result is placed into Pagina.
        /// </summary>
        public FrameworkElement Cargar(string xamlInterior)
        {
            return (FrameworkElement)XamlReader.Parse(xamlInterior);
        }

        // Cambio de pantalla: la página nueva aparece desvaneciéndose y deslizándose.
        public void Mostrar(FrameworkElement pagina)
        {
            // The start state is set before the page becomes Content, so the first rendered frame
            // is not the finished page. The slide uses RenderTransform so it does not disturb
            // layout.
            pagina.Opacity = 0;
            pagina.RenderTransform = new TranslateTransform(14, 0);
            // Replacing Content removes the previous page at once, without an exit animation.
            Pagina.Content = pagina;
            Duration d = new Duration(TimeSpan.FromMilliseconds(220));
            CubicEase e = new CubicEase();
            e.EasingMode = EasingMode.EaseOut;
            // The animations keep holding their final values while the local Opacity stays 0
            // underneath, so removing the opacity animation later would hide the page again. Over
            // 220 ms with ease-out, opacity goes from 0 to 1 and X goes from 14 to 0.
            pagina.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, d) { EasingFunction = e });
            pagina.RenderTransform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(14, 0, d) { EasingFunction = e });
        }

        /// <summary>
        /// A null text hides its button. Both buttons are re-enabled on every call, so a button a
        /// page disabled comes back on the next call. Click handlers are left untouched, so callers
        /// manage their own subscriptions. The link and PieLateral share the footer's left spot,
        /// and exactly one of them is visible.
        /// </summary>
        public void Botones(string primario, string secundario, string enlace = null)
        {
            Primario.Content = primario;
            Primario.Visibility = primario == null ? Visibility.Collapsed : Visibility.Visible;
            Primario.IsEnabled = true;
            Secundario.Content = secundario;
            Secundario.Visibility = secundario == null ? Visibility.Collapsed : Visibility.Visible;
            Secundario.IsEnabled = true;
            Enlace.Content = enlace;
            Enlace.Visibility = enlace == null ? Visibility.Collapsed : Visibility.Visible;
            PieLateral.Visibility = enlace == null ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    // Barra de progreso del programa. Se llena hasta el valor indicado o, mientras
    // no hay un avance medible, recorre una franja de lado a lado para que se vea
    // que está trabajando.
    public class Barra
    {
        /// <summary>
        /// Callers add Raiz to their layout. The bar measures itself from Raiz.ActualWidth, so
        /// nothing is sized until the first layout pass.
        /// </summary>
        public Grid Raiz;
        /// <summary>
        /// relleno is the fill for known progress, franja is the sweeping band, animando marks band
        /// mode, and valor keeps the last fraction so the fill can be resized when the width
        /// changes.
        /// </summary>
        Border relleno;
        Border franja;
        bool animando;
        double valor;

        /// <summary>
        /// The track, the fill and the band share the single Grid cell and are stacked in that
        /// order. A corner radius of alto / 2 rounds the ends fully; for example, a height of 6
        /// gives a radius of 3. ClipToBounds hides the band while it is outside the track.
        /// </summary>
        public Barra(double alto = 6)
        {
            Raiz = new Grid();
            Raiz.Height = alto;
            Raiz.ClipToBounds = true;
            Raiz.Children.Add(new Border { CornerRadius = new CornerRadius(alto / 2), Background = Iconos.Pincel("#E3E8EF") });
            relleno = new Border();
            relleno.CornerRadius = new CornerRadius(alto / 2);
            relleno.Background = Iconos.Pincel(Marca.Acento);
            relleno.HorizontalAlignment = HorizontalAlignment.Left;
            relleno.Width = 0;
            Raiz.Children.Add(relleno);
            franja = new Border();
            franja.CornerRadius = new CornerRadius(alto / 2);
            franja.Background = Iconos.Pincel(Marca.Acento);
            franja.HorizontalAlignment = HorizontalAlignment.Left;
            franja.Width = 120;
            // Oculta por defecto: solo se muestra en modo "trabajando".
            franja.Visibility = Visibility.Collapsed;
            franja.RenderTransform = new TranslateTransform();
            Raiz.Children.Add(franja);
            // The first layout pass changes the width from 0, so this handler also applies the
            // first real size.
            Raiz.SizeChanged += delegate
            {
                // Si estaba trabajando sola, con la medida se despliega para su tamaño.
                if (animando) { Animar(); }
                else
                {
                    // Sin animación en curso, el relleno se ajusta al nuevo ancho.
                    relleno.BeginAnimation(FrameworkElement.WidthProperty, null);
                    // An active animation overrides a local Width, which is why the line above
                    // clears it first. For example, at a width of 400 and a valor of 0.25, the
                    // fill becomes 100 wide.
                    relleno.Width = Raiz.ActualWidth * valor;
                }
            };
        }

        // Llena la barra al porcentaje indicado (0 a 1), con animación.
        public void Valor(double v)
        {
            // The value is clamped to 0..1; for example, 1.3 becomes 1 and −0.2 becomes 0. Leaving
            // band mode stops the band's animation by passing null and shows the fill again.
            v = Math.Max(0, Math.Min(1, v));
            if (animando)
            {
                animando = false;
                franja.Visibility = Visibility.Collapsed;
                franja.RenderTransform.BeginAnimation(TranslateTransform.XProperty, null);
                relleno.Visibility = Visibility.Visible;
            }
            // The start is read from the fill's ActualWidth, so a call during an earlier animation
            // continues from where the fill is drawn instead of jumping. Before the first layout
            // both widths are 0, and the SizeChanged handler later applies valor.
            double desde = relleno.ActualWidth;
            valor = v;
            relleno.BeginAnimation(FrameworkElement.WidthProperty,
                new DoubleAnimation(desde, Raiz.ActualWidth * v, new Duration(TimeSpan.FromMilliseconds(300)))
                    { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }

        // Avance continuo: se usa mientras no hay un valor de progreso conocido.
        public void Trabajando()
        {
            // Repeated calls return here, so the band does not restart while it is already
            // sweeping. valor is left as it was.
            if (animando) { return; }
            animando = true;
            relleno.BeginAnimation(FrameworkElement.WidthProperty, null);
            relleno.Visibility = Visibility.Collapsed;
            franja.Visibility = Visibility.Visible;
            Animar();
        }

        void Animar()
        {
            // Before layout the width is taken as 200, so the band can move right away;
            // SizeChanged calls Animar again once the real width is known. For example, at a width
            // of 500 the band is 150 wide and X goes from −150 (fully off the left) to 500 (fully
            // off the right). Each run takes 1.4 seconds and repeats forever.
            double total = Math.Max(Raiz.ActualWidth, 200);
            franja.Width = total * 0.30;
            DoubleAnimation viaje = new DoubleAnimation(-total * 0.30, total, new Duration(TimeSpan.FromMilliseconds(1400)));
            viaje.RepeatBehavior = RepeatBehavior.Forever;
            viaje.EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut };
            // Starting a new animation on X replaces the running one, so restarting from
            // SizeChanged does not stack animations.
            franja.RenderTransform.BeginAnimation(TranslateTransform.XProperty, viaje);
        }
    }
}
