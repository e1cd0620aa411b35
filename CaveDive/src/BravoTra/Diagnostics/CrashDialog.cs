/*
 * Shows the crash or feedback prompt as a modal window and returns what the user chose, or null.
 * Show moves onto the application's UI thread when called from another one and returns null if
 * there is no application or anything throws, so a crash handler can call it without failing a
 * second time. ShowHere picks the wording from the mode, builds the window in code and blocks in
 * ShowDialog; a button's click handler fills a captured answer and closes the window.
 * CrashAlreadySent only informs: no note, email or checkbox, and a single OK.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CaveDive;

namespace BravoTra.Diagnostics;

/// <summary>
/// What the dialog shown after a crash or from the feedback button needs:
/// which situation it is, the app's name, the text about to be sent and
/// whether reports are already sent automatically.
/// </summary>
public sealed record CrashPrompt(CrashPromptMode Mode, string AppName, string Preview, bool AutoSend);

/// <summary>The dialog itself, built in code in the app's colours: a short
/// explanation, an optional note and email, a preview of what is sent and
/// the buttons.</summary>
public static class CrashDialog
{
    static readonly Brush Navy = Freeze(new SolidColorBrush(Color.FromRgb(12, 43, 82)));
    static readonly Brush Field = Freeze(new SolidColorBrush(Color.FromRgb(8, 31, 60)));
    static readonly Brush Edge = Freeze(new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)));
    static readonly Brush Soft = Freeze(new SolidColorBrush(Color.FromRgb(230, 244, 248)));
    static readonly Brush Teal = Freeze(new SolidColorBrush(Color.FromRgb(30, 123, 138)));
    static readonly Brush Plain = Freeze(new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)));

    public static CrashAnswer? Show(CrashPrompt prompt)
    {
        try
        {
            var app = Application.Current;
            if (app is null) return null;
            // Invoke blocks the calling thread until the dialog closes, so a background caller
            // still gets the answer.
            return app.Dispatcher.CheckAccess() ? ShowHere(prompt) : app.Dispatcher.Invoke(() => ShowHere(prompt));
        }
        catch (Exception) { return null; }
    }

    static CrashAnswer? ShowHere(CrashPrompt p)
    {
        // The fallback arm covers SendLogs and any other mode, giving the feedback-button wording.
        var (head, message, detail) = p.Mode switch
        {
            CrashPromptMode.Crash => ($"{p.AppName} has to close", $"Sorry, {p.AppName} ran into a problem and has to close.",
                "Sending us the details helps us fix it quickly. Nothing else on your PC is sent."),
            CrashPromptMode.CrashAlreadySent => ($"{p.AppName} has to close", $"Sorry, {p.AppName} ran into a problem and has to close.",
                "The details were sent to us automatically so we can fix it. You can turn this off in Settings, under Help."),
            CrashPromptMode.Pending => ($"{p.AppName} ran into a problem", $"{p.AppName} ran into a problem last time.",
                "Would you like to send us the details so we can fix it? Nothing else on your PC is sent."),
            _ => ("Send logs to support", "Tell us what went wrong and we'll take a look.",
                "Your recent log is sent with your note, so we can see what happened. Nothing else on your PC is sent."),
        };
        // Height sizes to content, so opening the preview grows the window; Topmost and a taskbar
        // entry keep a crash dialog findable even without a visible main window.
        var window = new Window
        {
            Title = head, Width = 540, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen, ShowInTaskbar = true, Topmost = true,
            Background = Navy, Foreground = Brushes.White, FontSize = Art.T(12.5),
        };
        try
        {
            // Only a visible main window becomes the owner; any failure here leaves the dialog
            // unowned rather than unshown.
            var owner = Application.Current.MainWindow;
            if (owner is not null && owner != window && owner.IsVisible) window.Owner = owner;
        }
        catch (Exception) { }

        var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
        panel.Children.Add(new TextBlock { Text = message, FontSize = Art.T(15), FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = detail, Foreground = Soft, Margin = new Thickness(0, 6, 0, 12), TextWrapping = TextWrapping.Wrap });
        // False only for CrashAlreadySent; then note and email are never shown and come back
        // empty.
        var asking = p.Mode != CrashPromptMode.CrashAlreadySent;
        var note = Box();
        note.AcceptsReturn = true; note.TextWrapping = TextWrapping.Wrap; note.Height = 64;
        note.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        var contact = Box();
        // Created in every mode because the click handler reads it; where it is not added, the
        // answer returns the incoming AutoSend value unchanged.
        var always = new CheckBox { Content = "Always send reports automatically", IsChecked = p.AutoSend,
            Foreground = Brushes.White, Margin = new Thickness(0, 12, 0, 0) };
        if (asking)
        {
            panel.Children.Add(new TextBlock { Text = p.Mode == CrashPromptMode.SendLogs ? "What happened?" : "What were you doing? (optional)",
                Margin = new Thickness(0, 0, 0, 3) });
            panel.Children.Add(note);
            panel.Children.Add(new TextBlock { Text = "Your email, if you'd like a reply (optional)", Margin = new Thickness(0, 10, 0, 3) });
            panel.Children.Add(contact);
        }
        var preview = Box();
        preview.Text = p.Preview; preview.IsReadOnly = true;
        preview.FontFamily = new FontFamily("Consolas"); preview.FontSize = 11;
        preview.Height = 180;
        preview.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        preview.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // Starts collapsed; the link below toggles it.
        preview.Visibility = Visibility.Collapsed;
        preview.Margin = new Thickness(0, 4, 0, 0);
        var showLabel = asking ? "What will be sent" : "What was sent";
        var show = new TextBlock
        {
            Text = "▸ " + showLabel, Foreground = Soft, Cursor = Cursors.Hand, Margin = new Thickness(0, 12, 0, 0),
            TextDecorations = TextDecorations.Underline, HorizontalAlignment = HorizontalAlignment.Left,
        };
        show.MouseLeftButtonUp += (_, _) =>
        {
            // The toggle follows the current state, and the arrow glyph changes with it so the
            // link shows whether the preview is open.
            var open = preview.Visibility != Visibility.Visible;
            preview.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            show.Text = (open ? "▾ " : "▸ ") + showLabel;
        };
        panel.Children.Add(show);
        panel.Children.Add(preview);
        // Not offered when the user is sending logs from the feedback button.
        if (asking && p.Mode != CrashPromptMode.SendLogs) panel.Children.Add(always);

        // Stays null when the window is closed from its title bar, and Show passes that null on;
        // Escape instead presses the cancel button and does give an answer.
        CrashAnswer? answer = null;
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        if (asking)
        {
            buttons.Children.Add(B("Send", send: true, isDefault: true));
            buttons.Children.Add(B(p.Mode == CrashPromptMode.SendLogs ? "Cancel" : "Don't send", send: false, isDefault: false));
        }
        else buttons.Children.Add(B("OK", send: false, isDefault: true));
        panel.Children.Add(buttons);
        window.Content = panel;
        // Focus waits for Loaded, since nothing can take focus before the window is shown; the
        // note gets it when asking, otherwise OK.
        window.Loaded += (_, _) => (asking ? note : buttons.Children[0]).Focus();
        window.ShowDialog();
        return answer;

        Button B(string text, bool send, bool isDefault)
        {
            // Every non-send button is the cancel button, so Escape answers as Don't send, Cancel
            // or OK; the default button is the teal one, which Enter presses.
            var button = new Button
            {
                Content = text, MinWidth = 96, Margin = new Thickness(8, 0, 0, 0),
                IsDefault = isDefault, IsCancel = !send,
                Background = isDefault ? Teal : Plain, Template = RoundButton(),
            };
            button.Click += (_, _) =>
            {
                // Send is true only for the Send button and only while asking; note and email are
                // trimmed, and stay empty when they were not shown.
                answer = new CrashAnswer(send && asking, note.Text.Trim(), contact.Text.Trim(), always.IsChecked == true);
                window.Close();
            };
            return button;
        }
    }

    /// <summary>
    /// All three text fields share these colours; callers then set size, wrapping and scrolling.
    /// </summary>
    static TextBox Box()
    {
        // CaretBrush, or WPF draws the cursor in its own colour and it
        // vanishes the instant it is put on the navy.
        return new TextBox { Background = Field, Foreground = Brushes.White, CaretBrush = Brushes.White,
            BorderBrush = Edge, Padding = new Thickness(4, 3, 4, 3), SelectionBrush = Teal };
    }

    /// <summary>WPF's own buttons are squares that cannot be recoloured
    /// properly, so a rounded one of its own, the way the app itself is
    /// drawn, dimming a little when the pointer is over it.</summary>
    static ControlTemplate RoundButton()
    {
        // Named so the triggers' setters can reach the border.
        var surface = new FrameworkElementFactory(typeof(Border), "pill");
        surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
        surface.SetValue(Border.PaddingProperty, new Thickness(14, 4, 14, 5));
        // Bound to the button's own Background, so the Teal or Plain brush set per button shows
        // through the template.
        surface.SetBinding(Border.BackgroundProperty,
            new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var label = new FrameworkElementFactory(typeof(ContentPresenter));
        label.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        label.SetValue(TextElement.FontWeightProperty, FontWeights.SemiBold);
        label.SetValue(TextElement.ForegroundProperty, Brushes.White);
        surface.AppendChild(label);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = surface };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85, "pill"));
        var focus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        // A thin white edge shows which button has keyboard focus.
        focus.Setters.Add(new Setter(Border.BorderBrushProperty, Brushes.White, "pill"));
        focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1), "pill"));
        template.Triggers.Add(hover);
        template.Triggers.Add(focus);
        return template;
    }
    /// <summary>
    /// A frozen brush cannot change, which lets these shared static brushes serve every dialog on
    /// any thread.
    /// </summary>
    static Brush Freeze(Brush b) { b.Freeze(); return b; }
}
