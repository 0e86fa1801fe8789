/*
 * Builds frozen WPF brushes and bitmap images and applies a shared button look to a window. Frozen
 * objects cannot be changed later and can be shared between threads. `Install` parses the style
 * markup, merges it into the window's resources, and loads the window icon through `Image` from an
 * embedded resource.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxdaDor
{
    internal static class BrandTheme
    {
        internal static Brush Brush(string hex)
        {
            // `ColorConverter` takes "#RRGGBB", "#AARRGGBB" or named colours and throws on text it
            // cannot parse.
            SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
        internal static LinearGradientBrush Gradient(string start, string end)
        {
            // The gradient runs from `start` to `end` along a 35-degree angle.
            LinearGradientBrush brush = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(start), (Color)ColorConverter.ConvertFromString(end), 35);
            brush.Freeze();
            return brush;
        }

        internal static ImageSource Image(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null) throw new InvalidDataException("Missing GARMEREL artwork resource: " + name);
                // `OnLoad` decodes the pixels at once. Without it, the frame would depend on the
                // stream that the `using` block disposes.
                BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                // Only the first frame is kept, so an icon file with several sizes contributes
                // just its first image.
                BitmapFrame frame = decoder.Frames[0];
                frame.Freeze();
                return frame;
            }
        }

        // Adds the shared themed button style and GARMEREL window icon.
        internal static void Install(Window window)
        {
            // The unkeyed style at the end, based on `RmButton`, makes every `Button` in the
            // window use this look. The `StaticResource` lookup needs `RmButton` defined above it.
            // When several triggers are true, the later one wins: keyboard focus overrides the
            // hover border, and disabled is applied last.
            const string xaml = @"
<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
 xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <Style x:Key='RmButton' TargetType='{x:Type Button}'>
    <Setter Property='FocusVisualStyle'><Setter.Value>
      <Style><Setter Property='Control.Template'><Setter.Value><ControlTemplate>
        <Border BorderBrush='#184CBE' BorderThickness='2' CornerRadius='11' Margin='-3'/>
      </ControlTemplate></Setter.Value></Setter></Style>
    </Setter.Value></Setter>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='Template'><Setter.Value>
      <ControlTemplate TargetType='{x:Type Button}'>
        <Border x:Name='Shell' Background='{TemplateBinding Background}'
          BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}'
          CornerRadius='12' Padding='{TemplateBinding Padding}' SnapsToDevicePixels='True'>
          <ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}'
            VerticalAlignment='{TemplateBinding VerticalContentAlignment}' RecognizesAccessKey='True'/>
        </Border>
        <ControlTemplate.Triggers>
          <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Shell' Property='BorderBrush' Value='#3078D7'/></Trigger>
          <Trigger Property='IsPressed' Value='True'><Setter TargetName='Shell' Property='Opacity' Value='0.82'/></Trigger>
          <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Shell' Property='BorderBrush' Value='#184CBE'/></Trigger>
          <Trigger Property='IsEnabled' Value='False'><Setter TargetName='Shell' Property='Opacity' Value='0.58'/><Setter Property='Cursor' Value='Arrow'/></Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value></Setter>
  </Style>
  <Style TargetType='{x:Type Button}' BasedOn='{StaticResource RmButton}'/>
</ResourceDictionary>";
            ResourceDictionary theme = (ResourceDictionary)XamlReader.Parse(xaml);
            // Each call adds another merged dictionary, so the same window should be installed
            // once.
            window.Resources.MergedDictionaries.Add(theme);
            window.Icon = Image("GARMEREL.BrandIcon.ico");
            window.UseLayoutRounding = true;
            window.SnapsToDevicePixels = true;
        }
    }
}
