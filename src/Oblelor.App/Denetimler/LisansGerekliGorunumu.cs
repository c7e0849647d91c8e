/*
 * Builds a centred lock panel in code for a module that needs a licence. The panel stacks an icon,
 * a title made from the module name, an explanation and a button in one StackPanel. The button
 * only invokes the callback supplied by the caller, so opening the licence screen stays the
 * caller's job.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Oblelor.App.Denetimler;

/// <summary>
/// Serbest sürümde lisans gerektiren bir modülün yerine gösterilen kilit ekranı.
/// </summary>
public sealed class LisansGerekliGorunumu : UserControl
{
    public LisansGerekliGorunumu(string modulAdi, Action lisansEkraniniAc)
    {
        // The font family lists two fonts, and WPF falls back to the second when the first is not
        // installed.
        var simge = new TextBlock
        {
            Text = "\uE72E", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 40, HorizontalAlignment = HorizontalAlignment.Center,
        };
        // SetResourceReference works like a dynamic resource, so brushes and the button style
        // follow later changes to those resources, such as a theme switch.
        simge.SetResourceReference(TextBlock.ForegroundProperty, "CokSolukMetinFircasi");
        var baslik = new TextBlock
        {
            Text = modulAdi + " lisansla açılır", FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 14, 0, 6), HorizontalAlignment = HorizontalAlignment.Center,
        };
        baslik.SetResourceReference(TextBlock.ForegroundProperty, "MetinFircasi");
        var aciklama = new TextBlock
        {
            Text = "Serbest sürümde içtihat ve mevzuat araması açıktır. UYAP işlemleri, dosya analizi, " +
                   "dilekçe üretimi ve hukuki danışma için bir lisans dosyası yükleyin. Yapay zekâ modülleri " +
                   "kendi Claude, GPT ya da Gemini hesabınızla çalışır.",
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            MaxWidth = 460, FontSize = 12.5,
        };
        aciklama.SetResourceReference(TextBlock.ForegroundProperty, "SolukMetinFircasi");
        var dugme = new Button
        {
            Content = "Lisans Yükle…", Padding = new Thickness(18, 6, 18, 6),
            Margin = new Thickness(0, 18, 0, 0), HorizontalAlignment = HorizontalAlignment.Center,
        };
        dugme.SetResourceReference(StyleProperty, "BirincilDugme");
        // The callback is invoked on every click, with no check that a licence was actually
        // loaded.
        dugme.Click += (_, _) => lisansEkraniniAc();
        var sagda = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(24),
            Children = { simge, baslik, aciklama, dugme },
        };
        // The stacked panel becomes the control's whole content.
        Content = sagda;
    }
}
