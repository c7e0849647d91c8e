/*
 * Shows a long text in a read-only view with an empty-state placeholder, in-text search with
 * highlighted matches, and two copy modes. Search runs over the simplified copy `_sadeMetin`,
 * rebuilt whenever `MetinIcerigi` is set. Each hit is mapped back through its position array into
 * `_eslesmeler`, and `_gecerliEslesme` marks the current one. Every change to those two fields
 * ends in `VurgulariYenile`, which hands them to the `VurguKaplama` adorner. The adorner only
 * exists after `Loaded` finds an adorner layer. Until then, matches are kept and applied once it
 * is built.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

using Oblelor.Core.Metin;

using Kals = Oblelor.Core.Metin.TurkceMetin;

namespace Oblelor.App.Denetimler;

/// <summary>
/// Uzun bir karar metnini derli toplu gösteren, aranabilir ve kaynağı alıntılanabilir hale getiren kontrol.
///
/// Arama, göründüğü gibi düz metin (<see cref="TextBox.Text"/>) üzerinde değil, önce
/// <see cref="Kals.Sadelestir"/> ile sadeleştirilmiş hali üzerinde yapılır. Sadeleştirme sırasında
/// her karakterin özgün metindeki konumu da kaydedilir; bulunan eşleşme bu konumlarla
/// <see cref="TextBox.Text"/> üzerindeki karşılık gelen aralığa geri çevrilip vurgulanır.
/// </summary>
public partial class MetinGoruntuleyici : UserControl
{
    /// <summary>Alıntı işareti açılışı.</summary>
    private const char TirnakAc = '“';

    /// <summary>Alıntı işareti kapanışı.</summary>
    private const char TirnakKapa = '”';

    /// <summary>Bulunan eşleşmelerin özgün metindeki başlangıç ve uzunlukları.</summary>
    private readonly List<(int bas, int uzunluk)> _eslesmeler = [];

    /// <summary>
    /// Gezilen eşleşme.
    /// </summary>
    private int _gecerliEslesme = -1;

    /// <summary>
    /// Stays null until `KaplamayiKur` succeeds, so every use goes through `?.` or a null check.
    /// </summary>
    private VurguKaplama? _kaplama;

    /// <summary>Son yüklenen metnin sadeleştirilmiş hali ile konum dizisi.</summary>
    private Kals.SadeMetin _sadeMetin = new("", []);

    /// <summary>
    /// Alıntının başına kopyalanan künye ("18. HD, E. 2021/...").
    /// </summary>
    public string Kunye { get; set; } = "";

    public MetinGoruntuleyici()
    {
        InitializeComponent();
        // The adorner layer can only be looked up once the control is in the visual tree, so setup
        // waits for Loaded; the theme subscription is paired with the Unloaded removal so each
        // load/unload cycle adds and removes exactly one handler.
        Loaded += (_, _) =>
        {
            KaplamayiKur();
            TemaYoneticisi.Degisti += TemaDegisti;
        };
        Unloaded += (_, _) => TemaYoneticisi.Degisti -= TemaDegisti;
        // Runs after `InitializeComponent` because it writes to named elements that only exist
        // from then on.
        BosDurumuGuncelle();
    }

    /// <summary>
    /// Each of the three empty-state properties uses the same change callback, so setting any of
    /// them in XAML immediately refreshes the placeholder texts.
    /// </summary>
    public static readonly DependencyProperty BosBaslikProperty = DependencyProperty.Register(
        nameof(BosBaslik), typeof(string), typeof(MetinGoruntuleyici),
        new PropertyMetadata("Henüz bir kayıt seçilmedi", (d, _) => ((MetinGoruntuleyici)d).BosDurumuGuncelle()));

    public static readonly DependencyProperty BosAciklamaProperty = DependencyProperty.Register(
        nameof(BosAciklama), typeof(string), typeof(MetinGoruntuleyici),
        new PropertyMetadata("Listeden bir kayıt seçin; metni burada görünür.", (d, _) => ((MetinGoruntuleyici)d).BosDurumuGuncelle()));

    public static readonly DependencyProperty BosSimgeProperty = DependencyProperty.Register(
        nameof(BosSimge), typeof(string), typeof(MetinGoruntuleyici),
        new PropertyMetadata("\uE8A5", (d, _) => ((MetinGoruntuleyici)d).BosDurumuGuncelle()));

    public string BosBaslik
    {
        get => (string)GetValue(BosBaslikProperty);
        set => SetValue(BosBaslikProperty, value);
    }

    public string BosAciklama
    {
        get => (string)GetValue(BosAciklamaProperty);
        set => SetValue(BosAciklamaProperty, value);
    }

    public string BosSimge
    {
        get => (string)GetValue(BosSimgeProperty);
        set => SetValue(BosSimgeProperty, value);
    }

    private void Metin_TextChanged(object sender, TextChangedEventArgs e) => BosDurumuGuncelle();

    private void BosDurumuGuncelle()
    {
        BosBaslikMetni.Text = BosBaslik;
        BosAciklamaMetni.Text = BosAciklama;
        BosSimgeMetni.Text = BosSimge;
        // The placeholder is shown whenever the text is empty or whitespace only;
        // `Metin_TextChanged` re-evaluates this on every edit.
        BosDurum.Visibility = string.IsNullOrWhiteSpace(Metin.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Vurgu katmanını bir kez kurar; tema değişikliğini <see cref="TemaDegisti"/> izler.
    /// </summary>
    private void KaplamayiKur()
    {
        // Loaded can fire again after the control is re-parented; building twice would stack a
        // second adorner and duplicate the scroll and size handlers.
        if (_kaplama is not null)
        {
            return;
        }

        AdornerLayer? katman = AdornerLayer.GetAdornerLayer(Metin);
        // With no adorner layer above the text box, nothing is built and highlighting stays off; a
        // later Loaded tries again.
        if (katman is null)
        {
            return;
        }

        _kaplama = new VurguKaplama(Metin)
        {
            TumFirca = Firca("TumEslesmeFircasi"),
            GecerliFirca = Firca("GecerliEslesmeFircasi"),
        };
        katman.Add(_kaplama);

        // Kaydırma ve boyutlanmada kaplama yeniden çizilir.
        Metin.AddHandler(ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler((_, _) => _kaplama?.InvalidateVisual()));
        Metin.SizeChanged += (_, _) => _kaplama?.InvalidateVisual();

        // Applies matches found before the adorner existed, for example when `MetinIcerigi` or
        // `Vurgula` was called before the control loaded.
        VurgulariYenile();
    }

    /// <summary>Tema değiştiğinde fırçaları yeniler; denetim görünürken bağlıdır.</summary>
    private void TemaDegisti(object? sender, EventArgs e)
    {
        if (_kaplama is null)
        {
            return;
        }

        _kaplama.TumFirca = Firca("TumEslesmeFircasi");
        _kaplama.GecerliFirca = Firca("GecerliEslesmeFircasi");
        _kaplama.InvalidateVisual();
    }

    /// <summary>
    /// A missing resource or one that is not a Brush yields Transparent, so highlights become
    /// invisible instead of throwing.
    /// </summary>
    private static Brush Firca(string anahtar)
        => Application.Current?.TryFindResource(anahtar) as Brush ?? Brushes.Transparent;

    private void VurgulariYenile() => _kaplama?.Ayarla(_eslesmeler, _gecerliEslesme);

    /// <summary>
    /// Gösterilen metin ve bütün ondan türetilen şeyler birlikte değişir.
    /// </summary>
    public string MetinIcerigi
    {
        get => Metin.Text;
        set
        {
            Metin.Text = value;
            // Must precede `EslesmeleriBul`, which reads `_sadeMetin`; old matches are dropped
            // because their offsets belong to the previous text.
            _sadeMetin = Kals.Sadelestir(value);
            _eslesmeler.Clear();
            _gecerliEslesme = -1;
            EslesmeSayaci.Text = "";
            // An open search strip with a query is re-run against the new text so highlights and
            // the counter stay valid; otherwise the cleared state is pushed to the adorner.
            if (AramaSeridi.Visibility == Visibility.Visible && AramaKutusu.Text.Length > 0)
            {
                EslesmeleriBul();
            }
            else
            {
                VurgulariYenile();
            }
        }
    }

    // Arama

    private void AramayiAc_Click(object sender, RoutedEventArgs e) => AramayiAc();

    private void AramayiAc()
    {
        AramaSeridi.Visibility = Visibility.Visible;
        string secili = Metin.SelectedText;
        // The selection pre-fills the query only if it is 1 to 80 characters and contains no line
        // feed; otherwise the box keeps its previous query.
        if (secili.Length is > 0 and <= 80 && !secili.Contains('\n'))
        {
            AramaKutusu.Text = secili;
        }

        AramaKutusu.Focus();
        AramaKutusu.SelectAll();
    }

    /// <summary>
    /// The query text is left in the box; only matches, the current index and the highlights are
    /// cleared.
    /// </summary>
    private void AramayiKapat()
    {
        AramaSeridi.Visibility = Visibility.Collapsed;
        _eslesmeler.Clear();
        _gecerliEslesme = -1;
        VurgulariYenile();
        Metin.Focus();
    }

    private void AramayiKapatButonu_Click(object sender, RoutedEventArgs e) => AramayiKapat();

    private void AramaKutusu_TextChanged(object sender, TextChangedEventArgs e) => EslesmeleriBul();

    /// <summary>
    /// Verilen aralığı tek eşleşme olarak vurgular ve metni oraya kaydırır.
    /// </summary>
    public void Vurgula(int bas, int uzunluk)
    {
        if (bas < 0 || bas >= Metin.Text.Length)
        {
            return;
        }

        // Clamps the length to the text end and to at least 1: with a 100-character text, (95, 20)
        // becomes (95, 5) and (10, 0) becomes (10, 1).
        uzunluk = Math.Max(Math.Min(uzunluk, Metin.Text.Length - bas), 1);
        _eslesmeler.Clear();
        _eslesmeler.Add((bas, uzunluk));
        _gecerliEslesme = 0;
        VurgulariYenile();
        // Scrolls so the target sits three lines below the top of the view, clamped at the first
        // line; the match counter is left untouched.
        Metin.ScrollToLine(Math.Max(0, Metin.GetLineIndexFromCharacterIndex(bas) - 3));
    }

    /// <summary>
    /// Sorguyu da aynı ölçüye getirip (<see cref="Oblelor.Core.Metin.TurkceMetin.SorguyuSadelestir"/>)
    /// sadeleştirilmiş metin üzerinde arar; bulunan her yer özgün metindeki gerçek aralığa geri çevrilir.
    /// </summary>
    private void EslesmeleriBul()
    {
        _eslesmeler.Clear();
        _gecerliEslesme = -1;

        string sorgu = AramaKutusu.Text;
        if (sorgu.Length == 0)
        {
            EslesmeSayaci.Text = "";
            VurgulariYenile();
            return;
        }

        string aranan = Kals.SorguyuSadelestir(sorgu);
        // The query may simplify to nothing, for example when it has only characters the
        // simplifier drops, and is then treated like an empty query.
        if (aranan.Length == 0)
        {
            EslesmeSayaci.Text = "";
            VurgulariYenile();
            return;
        }

        foreach (int mevki in Kals.TumKonumlar(_sadeMetin.Metin, aranan))
        {
            // `mevki` indexes the simplified text; `Konumlar` turns it back into an offset in the
            // shown text.
            int baslangic = _sadeMetin.Konumlar[mevki];
            // The last simplified character of the hit is mapped separately, so the original range
            // also spans any characters dropped between them: if `mevki` is 4, the query is 3
            // long, `Konumlar[4]` is 10 and `Konumlar[6]` is 14, the range is (10, 5).
            int sonDizin = Math.Min(mevki + aranan.Length - 1, _sadeMetin.Konumlar.Length - 1);
            _eslesmeler.Add((baslangic, _sadeMetin.Konumlar[sonDizin] - baslangic + 1));
        }

        if (_eslesmeler.Count == 0)
        {
            EslesmeSayaci.Text = "eşleşme yok";
            VurgulariYenile();
            return;
        }

        // A successful search always starts at the first match.
        _gecerliEslesme = 0;
        EslesmeyiGoster();
    }

    private void EslesmeyiGoster()
    {
        // Runs before the range check so even an empty or reset list reaches the adorner.
        VurgulariYenile();
        if (_gecerliEslesme < 0 || _gecerliEslesme >= _eslesmeler.Count)
        {
            return;
        }

        int bas = _eslesmeler[_gecerliEslesme].bas;
        Metin.ScrollToLine(Math.Max(0, Metin.GetLineIndexFromCharacterIndex(bas) - 3));
        EslesmeSayaci.Text = $"{_gecerliEslesme + 1} / {_eslesmeler.Count}";
    }

    private void SonrakiEslesme(int yon)
    {
        if (_eslesmeler.Count == 0)
        {
            return;
        }

        // Adding the count before the modulo keeps the index non-negative: with 3 matches,
        // stepping back from 0 gives (0 - 1 + 3) % 3 = 2.
        _gecerliEslesme = (_gecerliEslesme + yon + _eslesmeler.Count) % _eslesmeler.Count;
        EslesmeyiGoster();
    }

    private void SonrakiButonu_Click(object sender, RoutedEventArgs e) => SonrakiEslesme(1);

    private void OncekiButonu_Click(object sender, RoutedEventArgs e) => SonrakiEslesme(-1);

    /// <summary>
    /// Inside the query box, F3 and Enter both step through matches, and Shift reverses the
    /// direction; Escape closes the search.
    /// </summary>
    private void AramaKutusu_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.F3:
                SonrakiEslesme(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1);
                e.Handled = true;
                break;
            case Key.Escape:
                AramayiKapat();
                e.Handled = true;
                break;
            case Key.Enter:
                SonrakiEslesme(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Ctrl+F aramayı açar, Ctrl+C künyeyle, Ctrl+Shift+C düz kopyalar; F3 arama açıksa sonraki
    /// eşleşmeye gider, değilse aramayı açar; arama açıkken Enter aramayı kapatır.
    /// </summary>
    private void Metin_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Modifiers are read from the keyboard state at the time of the key event, not from the
        // event arguments.
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        if (ctrl && e.Key == Key.F)
        {
            AramayiAc();
            e.Handled = true;
        }
        else if (ctrl && shift && e.Key == Key.C)
        {
            DuzKopyala();
            e.Handled = true;
        }
        else if (ctrl && e.Key == Key.C)
        {
            KunyeyleKopyala();
            e.Handled = true;
        }
        else if (e.Key == Key.F3)
        {
            if (AramaSeridi.Visibility == Visibility.Visible)
            {
                SonrakiEslesme(shift ? -1 : 1);
            }
            else
            {
                AramayiAc();
            }

            e.Handled = true;
        }
        else if (e.Key == Key.Enter && AramaSeridi.Visibility == Visibility.Visible)
        {
            AramayiKapat();
            e.Handled = true;
        }
    }

    // Kopyalama

    /// <summary>
    /// Seçili metni, künyesiyle birlikte tırnak içinde kopyalar:
    /// <c>18. HD, E. 2021/...: “…”</c>.
    /// Satır sonları ve art arda boşluklar tek boşluğa indirilir.
    /// </summary>
    private void KunyeyleKopyala_Click(object sender, RoutedEventArgs e) => KunyeyleKopyala();

    private void DuzKopyala_Click(object sender, RoutedEventArgs e) => DuzKopyala();

    /// <summary>
    /// Whitespace-only selections are ignored. With `Kunye` "A" and a selection "x\n  y", the
    /// clipboard gets `A: “x y”`; an empty `Kunye` leaves only the quoted part.
    /// </summary>
    private void KunyeyleKopyala()
    {
        string secili = Metin.SelectedText;
        if (string.IsNullOrWhiteSpace(secili))
        {
            return;
        }

        string temiz = SatirlariBirlestir(secili);
        string onEk = string.IsNullOrWhiteSpace(Kunye) ? "" : Kunye.Trim() + ": ";
        Clipboard.SetText($"{onEk}{TirnakAc}{temiz}{TirnakKapa}");
    }

    /// <summary>
    /// Copies the selection unchanged, whitespace-only selections included.
    /// </summary>
    private void DuzKopyala()
    {
        if (string.IsNullOrEmpty(Metin.SelectedText))
        {
            return;
        }

        Clipboard.SetText(Metin.SelectedText);
    }

    /// <summary>
    /// Satır sonlarını ve art arda boşlukları tek boşluğa indirir, baştaki ve sondaki boşlukları atar.
    /// </summary>
    private static string SatirlariBirlestir(string metin)
        => Regex.Replace(metin, @"\s+", " ").Trim();
}
