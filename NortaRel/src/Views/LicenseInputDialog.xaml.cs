/*
 * Modal WPF dialog that collects a license key. OK and Buy both close with DialogResult true, so
 * callers tell them apart only by whether LicenseKey is empty.
 */
using System.Windows;
using System.Windows.Controls;

namespace NortaRel.Views;

public partial class LicenseInputDialog : Window
{
    public string LicenseKey { get; private set; }

    public LicenseInputDialog()
    {
        InitializeComponent();
        NortaRel.Services.WindowIconService.Apply(this);
        Loaded += (_, _) => KeyBox.Focus();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Surrounding whitespace is trimmed, so a blank entry yields the same empty key as Buy.
        LicenseKey = KeyBox.Text?.Trim() ?? "";
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Usuário sem licença quer comprar: fecha o dialog com resultado "vazio".
    /// </summary>
    private void OnBuy(object sender, RoutedEventArgs e)
    {
        LicenseKey = "";
        DialogResult = true;
        Close();
    }
}
