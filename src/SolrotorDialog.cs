/*
 * Builds a modal dialog with a read-only text body and one or two action buttons, on top of the
 * ModDialog base. Callers reach it only through the static helpers, because the constructor is
 * private. Show has a single close button, while Confirm and ConfirmDataDeletion return whether OK
 * was pressed. BuildPreview returns the form unshown. The three showing helpers dispose their
 * dialog after ShowDialog; BuildPreview leaves disposal to its caller.
 */
namespace SolmeDor;

/// <summary>The client's message and confirmation dialog, in the ModDialog look.</summary>
internal sealed class SolrotorDialog : ModDialog
{
    private SolrotorDialog(string title, string message, string confirmText, string? cancelText, int bodyHeight) : base(title)
    {
        // The height follows bodyHeight but never drops below 160, and a fixed 220 is added: the
        // default 240 gives 460, and 100 still gives 380.
        ClientSize = new Size(720, Math.Max(160, bodyHeight) + 220);
        MinimumSize = new Size(520, 320);
        // The scroll bar appears only when splitting on '\n' gives more than 14 lines; wrapped
        // long lines do not count toward that limit.
        var text = new TextBox
        {
            Text = message, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, Dock = DockStyle.Fill,
            BackColor = UiTheme.Surface, ForeColor = UiTheme.TextSecondary, Font = UiTheme.CreateFont(UiFontRole.Body, 12),
            ScrollBars = message.Split('\n').Length > 14 ? ScrollBars.Vertical : ScrollBars.None, TabStop = false
        };
        Body.Controls.Add(text);
        // DialogResult must be set before Close, because that value is what ShowDialog returns to
        // Confirm and ConfirmDataDeletion.
        var confirm = Button(confirmText, () => { DialogResult = DialogResult.OK; Close(); }, 220);
        Actions.Controls.Add(confirm);
        AcceptButton = confirm;
        // With no cancel text, Escape is routed to the confirm button, so a one-button message
        // closes on either Enter or Escape.
        if (cancelText != null)
        {
            var cancel = Button(cancelText, () => { DialogResult = DialogResult.Cancel; Close(); }, 160);
            Actions.Controls.Add(cancel);
            CancelButton = cancel;
        }
        else CancelButton = confirm;
    }

    internal static void Show(IWin32Window? owner, string title, string message, int bodyHeight = 240)
    {
        using var dialog = new SolrotorDialog(title, message, "ЗАКРЫТЬ", null, bodyHeight);
        dialog.ShowDialog(owner);
    }

    internal static bool Confirm(IWin32Window? owner, string title, string message, string confirmText)
    {
        using var dialog = new SolrotorDialog(title, message, confirmText, "ОТМЕНА", 240);
        return dialog.ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>Confirmation for an irreversible deletion; the safe choice is the default.</summary>
    internal static bool ConfirmDataDeletion(IWin32Window? owner, string message)
    {
        using var dialog = new SolrotorDialog("Удаление данных", message, "УДАЛИТЬ", "ОТМЕНА", 300);
        // Pressing Enter now triggers the cancel button, so the deletion only goes ahead through
        // the УДАЛИТЬ button itself.
        dialog.AcceptButton = dialog.CancelButton;
        return dialog.ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>A message dialog built but not shown, for screenshots.</summary>
    internal static Form BuildPreview(string title, string message, string buttonText, int bodyHeight) =>
        new SolrotorDialog(title, message, buttonText, null, bodyHeight) { StartPosition = FormStartPosition.CenterScreen };
}
