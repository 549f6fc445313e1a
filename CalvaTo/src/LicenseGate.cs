/*
 * Shows the activation dialog only when the stored license is not OK, and records whether it ended
 * in activation.
 */
using System.Windows.Forms;
using CalvaTo.Licensing;
using DropFlip.Domain;

namespace CalvaTo;

internal static class LicenseGate
{
    public static bool JustActivated { get; private set; }

    public static bool Ensure()
    {
        var initial = LicenseStore.CurrentStatus();
        if (initial.Ok) return true;
        using var form = new ActivationForm(initial);
        JustActivated = form.ShowDialog() == DialogResult.OK;
        return JustActivated;
    }
}
