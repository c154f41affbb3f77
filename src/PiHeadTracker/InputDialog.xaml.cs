/*
 * Shows a prompt with its starting text preselected. It sets a true result only when the trimmed
 * text is non-empty and the optional validator returns null. Otherwise the error is shown and the
 * dialog stays open.
 */
using App.Security;

namespace PiHeadTracker;

// A small modal text prompt.
public partial class InputDialog
{
    private readonly Func<string, string?>? _validate;

    // validate returns an error message, or null when the value is acceptable.
    public InputDialog(string prompt, string initial, Func<string, string?>? validate = null)
    {
        InitializeComponent();
        Localizer.Localize(this);
        _validate = validate;
        Prompt.Text = prompt;
        Input.Text = initial;
        Loaded += (_, _) =>
        {
            Input.Focus();
            Input.SelectAll();
        };
    }

    public string Value => Input.Text.Trim();

    private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The empty check comes first, so the validator never receives empty text.
        string? error = Value.Length == 0 ? Localizer.Translate("Type something first") : _validate?.Invoke(Value);
        if (error is not null)
        {
            Error.Text = error;
            Error.Visibility = System.Windows.Visibility.Visible;
            return;
        }
        DialogResult = true;
    }
}
