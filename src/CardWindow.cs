/*
 * Builds a topmost, borderless, transparent WPF window whose whole content is a card parsed from
 * the inline CardXaml string in the constructor. SetText, SetBody, SetLink and AddButtons then
 * fill that card's named elements by looking them up with FindName. Callers construct the window,
 * fill it, then show it, and read Confirmed once it closes; only the action button sets it. The
 * button template is parsed once and kept in a static field shared by every instance. Handlers
 * added to Loaded run the entrance animation and focus the default button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace LockSee
{
    // A borderless dark card window with title, text and buttons.
    internal sealed class CardWindow : Window
    {
        /// <summary>
        /// The x:Name values here are what FindName and the casts below depend on, so renaming an
        /// element breaks them. Because the window sizes to its content, the 28 margin keeps the
        /// drop shadow inside the transparent window area.
        /// </summary>
        private const string CardXaml =
@"<Border xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Width='300' Margin='28' CornerRadius='14' Background='#FF262628' BorderBrush='#38FFFFFF' BorderThickness='1'
        Padding='24,26,24,20' TextElement.FontFamily='Segoe UI' TextElement.Foreground='#F2FFFFFF'
        TextOptions.TextFormattingMode='Display' SnapsToDevicePixels='True' UseLayoutRounding='True'>
  <Border.Effect><DropShadowEffect BlurRadius='30' ShadowDepth='8' Direction='270' Opacity='0.45'/></Border.Effect>
  <StackPanel>
    <Image x:Name='Icon' Width='64' Height='64' Margin='0,0,0,14' RenderOptions.BitmapScalingMode='HighQuality'/>
    <TextBlock x:Name='Title' HorizontalAlignment='Center' TextAlignment='Center' TextWrapping='Wrap' FontSize='17' FontWeight='SemiBold'/>
    <TextBlock x:Name='Sub' HorizontalAlignment='Center' FontSize='12' Foreground='#99FFFFFF' Margin='0,3,0,0'/>
    <TextBlock x:Name='Link' HorizontalAlignment='Center' FontSize='12' Margin='0,6,0,0' Visibility='Collapsed'/>
    <TextBlock x:Name='Body' TextWrapping='Wrap' TextAlignment='Center' FontSize='12.5' LineHeight='18' Foreground='#B8FFFFFF' Margin='0,14,0,0'/>
    <TextBlock x:Name='Fine' TextWrapping='Wrap' TextAlignment='Center' FontSize='11' Foreground='#70FFFFFF' Margin='0,14,0,0'/>
    <Grid x:Name='Buttons' Margin='0,22,0,0'>
      <Grid.ColumnDefinitions><ColumnDefinition/><ColumnDefinition Width='10'/><ColumnDefinition/></Grid.ColumnDefinitions>
    </Grid>
  </StackPanel>
</Border>";

        /// <summary>
        /// TemplateBinding on Background lets each button keep its own colour. The triggers dim the
        /// border on hover and press, and outline it on keyboard focus.
        /// </summary>
        private const string ButtonTemplateXaml =
@"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                 xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>
  <Border x:Name='B' CornerRadius='7' Background='{TemplateBinding Background}' Padding='0,7,0,8'
          BorderThickness='1' BorderBrush='Transparent'>
    <ContentPresenter HorizontalAlignment='Center' RecognizesAccessKey='True'/>
  </Border>
  <ControlTemplate.Triggers>
    <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Opacity' Value='0.86'/></Trigger>
    <Trigger Property='IsPressed' Value='True'><Setter TargetName='B' Property='Opacity' Value='0.72'/></Trigger>
    <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='B' Property='BorderBrush' Value='#99FFFFFF'/></Trigger>
  </ControlTemplate.Triggers>
</ControlTemplate>";

        /// <summary>
        /// Stays null until the first AddButtons call parses it; after that, every window reuses
        /// it.
        /// </summary>
        private static ControlTemplate buttonTemplate;
        private readonly Border card;
        private readonly ScaleTransform cardScale;
        /// <summary>
        /// Becomes true only through the action button's Click; closing by Escape, deactivation or
        /// the cancel button leaves it false.
        /// </summary>
        public bool Confirmed;
        /// <summary>
        /// When set, the window closes itself as soon as it loses activation.
        /// </summary>
        public bool CloseOnDeactivate;

        public CardWindow(string title, bool showInTaskbar)
        {
            Title = title;
            cardScale = new ScaleTransform(1, 1);
            WindowStyle = WindowStyle.None;
            // WPF throws InvalidOperationException if AllowsTransparency is enabled while
            // WindowStyle is anything but None, so WindowStyle must be set first.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = showInTaskbar;
            Topmost = true;

            card = (Border)XamlReader.Parse(CardXaml);
            // Centring the transform origin makes the entrance scale grow from the card's middle
            // rather than its corner.
            card.RenderTransformOrigin = new Point(0.5, 0.5);
            card.RenderTransform = cardScale;
            Content = card;
            var icon = (Image)card.FindName("Icon");
            icon.Source = LoadIcon();
            // With no embedded icon, collapsing the Image keeps it from reserving 64 pixels of
            // empty space.
            if (icon.Source == null) { icon.Visibility = Visibility.Collapsed; }

            // DragMove throws when the left button is not actually down, and the empty catch
            // ignores that.
            MouseLeftButtonDown += (s, e) => { if (!(e.OriginalSource is Button)) { try { DragMove(); } catch { } } };
            KeyDown += (s, e) => { if (e.Key == Key.Escape) { Close(); } };
            // The IsLoaded check keeps a deactivation that arrives before the window has loaded
            // from closing it.
            Deactivated += (s, e) => { if (CloseOnDeactivate && IsLoaded) { Close(); } };

            // A brief fade-up entrance.
            Loaded += (s, e) =>
            {
                // When animation is off, the window simply appears at full opacity and scale.
                if (!Anim.Enabled) { return; }
                Opacity = 0;
                // The card starts transparent at 96% size. The fade runs for 160 and the scale for
                // 220, so the fade finishes first.
                cardScale.ScaleX = cardScale.ScaleY = 0.96;
                Anim.Double(this, OpacityProperty, 1, 160, null, null);
                Anim.Double(cardScale, ScaleTransform.ScaleXProperty, 1, 220, null, null);
                Anim.Double(cardScale, ScaleTransform.ScaleYProperty, 1, 220, null, null);
            };
        }

        /// <summary>
        /// A null or empty argument collapses its element; for example SetText("Quit?", null,
        /// "Unsaved work", "") shows only Title and Body.
        /// </summary>
        public void SetText(string title, string sub, string body, string fine)
        {
            Set("Title", title);
            Set("Sub", sub);
            Set("Body", body);
            Set("Fine", fine);
        }

        // Replaces the body with rich-text inlines (e.g. links).
        public void SetBody(Inline[] inlines)
        {
            // Set assigns Text, which replaces any inlines, so call SetText before SetBody or the
            // inlines are lost. Body becomes visible even when the array is empty.
            var body = (TextBlock)card.FindName("Body");
            body.Inlines.Clear();
            foreach (var i in inlines) { body.Inlines.Add(i); }
            body.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// new Uri throws for a null or relative url string.
        /// </summary>
        public void SetLink(string text, string url)
        {
            var tb = (TextBlock)card.FindName("Link");
            var link = new Hyperlink(new Run(text)) { NavigateUri = new Uri(url),
                Foreground = new SolidColorBrush(Color.FromRgb(0x4D, 0xA3, 0xFF)), TextDecorations = null, Cursor = Cursors.Hand };
            // Outside a navigation host a Hyperlink opens nothing by itself, so the URI is handed
            // to Process.Start here; any failure goes to Log.Write, and the event is marked
            // handled either way.
            link.RequestNavigate += (s, e) => { try { System.Diagnostics.Process.Start(e.Uri.AbsoluteUri); } catch (Exception ex) { Log.Write(ex); } e.Handled = true; };
            tb.Inlines.Clear();
            tb.Inlines.Add(link);
            tb.Visibility = Visibility.Visible;
        }

        private void Set(string name, string text)
        {
            var tb = (TextBlock)card.FindName(name);
            // Null becomes "" so the TextBlock never holds null text.
            tb.Text = text ?? "";
            tb.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        public void AddButtons(string cancel, string action, bool destructive)
        {
            if (buttonTemplate == null) { buttonTemplate = (ControlTemplate)XamlReader.Parse(ButtonTemplateXaml); }
            var grid = (Grid)card.FindName("Buttons");
            // The destructive flag chooses only the action button's colour; its behaviour is the
            // same.
            var act = MakeButton(action, destructive ? Color.FromRgb(0xFF, 0x45, 0x3A) : Color.FromRgb(0x3A, 0x3A, 0x3C));
            act.Click += (s, e) => { Confirmed = true; Close(); };

            // With no cancel text, the single action button spans all three columns and is both
            // default and cancel, so Enter or Escape triggers it.
            if (cancel == null) { // single button
                Grid.SetColumnSpan(act, 3);
                act.IsDefault = true; act.IsCancel = true;
                grid.Children.Add(act);
                Loaded += (s, e) => act.Focus();
                return;
            }
            var no = MakeButton(cancel, Color.FromRgb(0x3A, 0x3A, 0x3C));
            // With two buttons, both Enter and Escape go to cancel, so confirming takes a
            // deliberate activation of the action button.
            no.IsDefault = true; no.IsCancel = true;
            no.Click += (s, e) => Close();
            Grid.SetColumn(no, 0); Grid.SetColumn(act, 2);
            grid.Children.Add(no);
            grid.Children.Add(act);
            Loaded += (s, e) => no.Focus();   // safe default: Cancel
        }

        /// <summary>
        /// This relies on buttonTemplate having already been parsed, which AddButtons does before
        /// calling it.
        /// </summary>
        private static Button MakeButton(string text, Color bg)
        {
            return new Button {
                Template = buttonTemplate,
                Content = text,
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(bg),
                Cursor = Cursors.Arrow
            };
        }

        private static ImageSource LoadIcon()
        {
            try
            {
                // The manifest name must match the embedded resource exactly; a mismatch returns a
                // null stream and therefore no icon.
                using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("LockSee.icon.png"))
                {
                    if (s == null) { return null; }
                    var img = new System.Windows.Media.Imaging.BitmapImage();
                    img.BeginInit();
                    img.StreamSource = s;
                    // OnLoad decodes the whole image during EndInit, so the stream can be disposed
                    // when the using block ends.
                    img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    img.EndInit();
                    // Freezing makes the image immutable, so it can be shared across threads.
                    img.Freeze();
                    return img;
                }
            }
            catch (Exception e) { Log.Write(e); return null; }
        }
    }
}
