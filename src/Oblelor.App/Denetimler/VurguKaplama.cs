/*
 * This adorner paints rectangles over a TextBox's text for a list of character ranges. Ayarla
 * stores a copy of the ranges and the index of the current one, then asks for a redraw. OnRender
 * finds the character span of the visible lines and skips ranges outside it. It measures each
 * remaining character's leading and trailing edge and fills the box between them. The two brushes
 * default to transparent, so nothing shows until a caller sets them.
 */
using System.Windows.Documents;
using System.Windows.Media;

namespace Oblelor.App.Denetimler;

/// <summary>
/// Bir TextBox'ın üzerine arama eşleşmelerini boyayan katman: bütün eşleşmeler
/// <see cref="TumFirca"/>, gezilen eşleşme <see cref="GecerliFirca"/> ile. Yalnız görünen satırlar çizilir.
/// </summary>
public sealed class VurguKaplama : Adorner
{
    private readonly TextBox _metin;
    /// <summary>
    /// Ranges are character indices into the TextBox's Text; starting empty means a render before
    /// Ayarla draws nothing.
    /// </summary>
    private IReadOnlyList<(int bas, int uzunluk)> _eslesmeler = [];
    /// <summary>
    /// -1 matches no index, so every range is drawn with TumFirca.
    /// </summary>
    private int _gecerli = -1;

    public VurguKaplama(TextBox metin) : base(metin)
    {
        _metin = metin;
        // Mouse input passes through to the text box underneath.
        IsHitTestVisible = false;
    }

    public Brush TumFirca { get; set; } = Brushes.Transparent;
    public Brush GecerliFirca { get; set; } = Brushes.Transparent;

    /// <summary>Eşleşmeleri (özgün metindeki başlangıç ve uzunluk) ve gezilenin sırasını verir, yeniden çizer.</summary>
    public void Ayarla(IReadOnlyList<(int bas, int uzunluk)> eslesmeler, int gecerli)
    {
        // Copied into a new list, so later changes to the caller's collection do not change what
        // is drawn.
        _eslesmeler = eslesmeler.ToList();
        _gecerli = gecerli;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext cizim)
    {
        var ilk = _metin.GetFirstVisibleLineIndex();
        var son = _metin.GetLastVisibleLineIndex();
        // A negative index means the lines are not laid out yet, so nothing is drawn.
        if (ilk < 0) return;
        var gorunenBas = _metin.GetCharacterIndexFromLineIndex(ilk);
        var gorunenSon = son < 0 ? _metin.Text.Length : _metin.GetCharacterIndexFromLineIndex(son) + _metin.GetLineLength(son);
        for (var i = 0; i < _eslesmeler.Count; i++)
        {
            var (bas, uzunluk) = _eslesmeler[i];
            // Overlap test: a range at 10 with length 5 ends at 15, which is below a visible start
            // of 20, so it is skipped.
            if (bas + uzunluk < gorunenBas || bas > gorunenSon) continue;
            var firca = i == _gecerli ? GecerliFirca : TumFirca;
            // Drawn one character at a time, so a range that wraps across lines gets a box on each
            // line.
            for (var k = bas; k < bas + uzunluk; k++)
            {
                var kutu = _metin.GetRectFromCharacterIndex(k);
                var sonraki = _metin.GetRectFromCharacterIndex(k, trailingEdge: true);
                // Characters with no computable box, or whose trailing edge is not to the right of
                // the leading edge, are not painted.
                if (!kutu.IsEmpty && !sonraki.IsEmpty && sonraki.X > kutu.X)
                    cizim.DrawRectangle(firca, null, new Rect(kutu.TopLeft, new Point(sonraki.X, kutu.Bottom)));
            }
        }
    }
}
