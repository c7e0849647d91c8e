/*
 * Runs batches of debtor queries for enforcement files against the portal. For each file,
 * TopluSorguCalistirAsync first parses the 'year/sequence' file number. It then resolves the unit
 * id, taken from the record or looked up by office name through the unit service, and finds the
 * file id through the search service. Next it fetches the file's debtors and posts each selected
 * query type for each debtor via SorguCalistirAsync. A failure at any resolution step adds a
 * single error result for that file and moves on, while failures of individual queries become
 * per-debtor results. OzetCikar turns each response's sorguSonucDVO into a short summary text.
 */
using Oblelor.Core.Dosyalar;
using Oblelor.Core.Sorgular;

namespace Oblelor.Uyap;

/// <summary>
/// UYAP Avukat Portalı'ndan dosya/borçlu verisi sorgular.
/// Birim ve dosya çözümlendikten sonra her borçlu için seçilen sorgular UyapHttpIstemcisi üzerinden çalıştırılır:
///   dosya ara (icraBirimId)   → search_phrase_detayli.ajx
///   borçlu listesi            → dosya_borclu_list.ajx
///   borçlu sorguları          → borclu_bilgileri_goruntule_*.ajx
/// </summary>
public sealed class UyapDosyaSorgulayici : ISorguServisi
{
    /// <summary>
    /// Only this client is used directly, for the per-debtor query posts; the other three services
    /// do the unit, file and debtor resolution.
    /// </summary>
    private readonly UyapHttpIstemcisi _istemci;
    private readonly UyapDosyaAramaServisi _aramaServisi;
    private readonly UyapBorcluServisi _borcluServisi;
    private readonly UyapBirimServisi _birimServisi;

    public UyapDosyaSorgulayici(UyapHttpIstemcisi istemci, UyapDosyaAramaServisi aramaServisi,
        UyapBorcluServisi borcluServisi, UyapBirimServisi birimServisi)
    {
        _istemci = istemci;
        _aramaServisi = aramaServisi;
        _borcluServisi = borcluServisi;
        _birimServisi = birimServisi;
    }

    /// <summary>
    /// Results come back in one flat list ordered by file, then debtor, then query type. Example:
    /// two resolved files with 3 and 1 debtors and 2 query types give 6 + 2 = 8 results.
    /// Cancellation is checked before each file and before each query, and it throws rather than
    /// returning partial results.
    /// </summary>
    public async Task<IReadOnlyList<SorguSonucu>> TopluSorguCalistirAsync(
        IReadOnlyCollection<DosyaKaydi> dosyalar,
        IReadOnlyCollection<SorguTuru> sorguTurleri,
        IProgress<SorguIlerleme>? ilerleme = null,
        CancellationToken ct = default)
    {
        var sonuclar = new List<SorguSonucu>();
        // Counts finished files, successful or not, for progress reports; each path through the
        // loop increments it once.
        var tamamlanan = 0;

        foreach (var dosya in dosyalar)
        {
            ct.ThrowIfCancellationRequested();
            // Reported before the file is processed, so the caller can show which file is in
            // progress; the report with the incremented count at the end of the loop is made only
            // on the success path.
            ilerleme?.Report(new SorguIlerleme(tamamlanan, dosyalar.Count, dosya.DosyaNo));

            // '2023/45' gives year 2023 and sequence 45; anything that does not split into exactly
            // two integers is rejected here.
            if (!DosyaNoAyristir(dosya.DosyaNo, out var yil, out var sira))
            {
                sonuclar.Add(Hata(dosya, sorguTurleri, "Dosya No formatı 'YIL/SIRA' değil."));
                tamamlanan++;
                continue;
            }

            // BirimId: kullanıcı yapıştırmış olabilir; yoksa İcra Dairesi adından bul.
            var birimId = dosya.BirimId;
            if (string.IsNullOrWhiteSpace(birimId) && !string.IsNullOrWhiteSpace(dosya.IcraDairesi))
            {
                // Lookup exceptions are caught, so one unresolvable office does not abort the rest
                // of the batch.
                try { birimId = await _birimServisi.BirimIdBulAsync(dosya.IcraDairesi, ct); }
                catch (Exception ex) { sonuclar.Add(Hata(dosya, sorguTurleri, "Birim çözümlenirken hata: " + ex.Message)); tamamlanan++; continue; }
            }
            // Reached both when neither a pasted id nor an office name was given and when the
            // lookup returned nothing.
            if (string.IsNullOrWhiteSpace(birimId))
            {
                sonuclar.Add(Hata(dosya, sorguTurleri, $"'{dosya.IcraDairesi}' için birim bulunamadı."));
                tamamlanan++;
                continue;
            }

            // dosyaId, (birimId, dosyaNo)'dan aranarak bulunur.
            string dosyaId;
            try
            {
                dosyaId = await _aramaServisi.DosyaIdBulAsync(birimId, yil, sira, "1101", "2", ct);
            }
            catch (Exception ex)
            {
                sonuclar.Add(Hata(dosya, sorguTurleri, "Dosya aranırken hata: " + ex.Message, birimId));
                tamamlanan++;
                continue;
            }
            // A null id from the search means no matching file, which is reported separately from
            // a search exception.
            if (dosyaId == null)
            {
                sonuclar.Add(Hata(dosya, sorguTurleri, "Dosya bulunamadı.", birimId));
                tamamlanan++;
                continue;
            }

            IReadOnlyList<BorcluKaydi> borclular;
            try
            {
                borclular = await _borcluServisi.BorculariGetirAsync(dosyaId, ct);
            }
            catch (Exception ex)
            {
                sonuclar.Add(Hata(dosya, sorguTurleri, "Borçlu listesi alınırken hata: " + ex.Message, birimId));
                tamamlanan++;
                continue;
            }

            // A file with no debtors adds no results, only the final progress report.
            foreach (var borclu in borclular)
            {
                foreach (var tur in sorguTurleri)
                {
                    ct.ThrowIfCancellationRequested();
                    sonuclar.Add(await SorguCalistirAsync(dosya.DosyaNo, dosya.IcraDairesi, birimId, dosyaId, borclu, tur, ct));
                }
            }

            tamamlanan++;
            ilerleme?.Report(new SorguIlerleme(tamamlanan, dosyalar.Count, dosya.DosyaNo));
        }

        return sonuclar;
    }

    /// <summary>
    /// Always returns a result instead of throwing. Any exception from resolving the path, posting,
    /// reading hasError or summarising becomes a failed result carrying the debtor's name and the
    /// exception message. DosyaId and KisiKurumId are filled only on the success path.
    /// </summary>
    private async Task<SorguSonucu> SorguCalistirAsync(string dosyaNo, string icraDairesi, string birimId, string dosyaId, BorcluKaydi borclu, SorguTuru tur, CancellationToken ct)
    {
        // EGM ve diğer sorguların payload'ı aynı model — EGM'de yalnızca üçüncü alan ekli.
        object istek = tur switch
        {
            SorguTuru.Egm => new { d = dosyaId, kkid = borclu.KisiKurumId, aracPlakaStr = 0 },
            _ => new { d = dosyaId, kkid = borclu.KisiKurumId },
        };

        try
        {
            using var doc = await _istemci.PostAsync(UyapEndpoints.SorguYolu(tur), istek, ct);
            var kok = doc.RootElement;

            // A missing hasError counts as success, while a non-boolean value makes GetBoolean
            // throw into the catch below. A missing sorguSonucDVO becomes a default element whose
            // kind is Undefined.
            var uygulamaHatasi = kok.TryGetProperty("hasError", out var he) && he.GetBoolean();
            var dvo = kok.TryGetProperty("sorguSonucDVO", out var d) ? d : default;

            // When hasError is true, the same summary text is used both in OzetSonuc and as the
            // error message. HamVeri keeps the whole raw response as a string.
            return new SorguSonucu
            {
                DosyaNo = dosyaNo,
                SorguTuru = tur,
                SorguTarihi = DateTimeOffset.Now,
                Basarili = !uygulamaHatasi,
                OzetSonuc = borclu.AdSoyad + ": " + OzetCikar(tur, dvo),
                HamVeri = kok.GetRawText(),
                HataMesaji = uygulamaHatasi ? OzetCikar(tur, dvo) : null,
                Borclu = borclu.AdSoyad,
                BorcluTcVn = borclu.TcKimlikNo,
                KisiKurumId = borclu.KisiKurumId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                DosyaId = dosyaId,
                IcraDairesi = icraDairesi,
                BirimId = birimId,
            };
        }
        catch (Exception ex)
        {
            return new SorguSonucu
            {
                DosyaNo = dosyaNo,
                SorguTuru = tur,
                SorguTarihi = DateTimeOffset.Now,
                Basarili = false,
                HataMesaji = borclu.AdSoyad + ": " + ex.Message,
                Borclu = borclu.AdSoyad,
                BorcluTcVn = borclu.TcKimlikNo,
                IcraDairesi = icraDairesi,
                BirimId = birimId,
            };
        }
    }

    /// <summary>
    /// Her sorgu türüne özel yanıt biçiminden kısa bir özet çıkarır;
    /// eksik alanlarda HamVeri'ye bakılmasını öğütleyen bir mesaj döner.</summary>
    private static string OzetCikar(SorguTuru tur, System.Text.Json.JsonElement sorguSonucDVO)
    {
        // A plain string DVO is returned as it is for every query type, before any type-specific
        // parsing.
        if (sorguSonucDVO.ValueKind == System.Text.Json.JsonValueKind.String)
            return sorguSonucDVO.GetString() ?? "";

        if (tur == SorguTuru.Banka)
        {
            // A missing or non-array DVO counts as no accounts. Example:
            // [{bankaAdi:'A'},{bankaAdi:'B'},{}] yields '2 banka: A, B', because entries without a
            // bank name are dropped from both the count and the list.
            if (sorguSonucDVO.ValueKind != System.Text.Json.JsonValueKind.Array || sorguSonucDVO.GetArrayLength() == 0)
                return "Banka hesap kaydı yok.";
            var bankalar = sorguSonucDVO.EnumerateArray()
                .Select(b => b.TryGetProperty("bankaAdi", out var bn) ? bn.GetString() ?? "" : "")
                .Where(s => s.Length > 0)
                .ToArray();
            return $"{bankalar.Length} banka: {string.Join(", ", bankalar)}";
        }

        // From here on only object DVOs are parsed; for non-bank types a missing, null or array
        // DVO yields '(sonuç boş)'.
        if (sorguSonucDVO.ValueKind != System.Text.Json.JsonValueKind.Object)
            return "(sonuç boş)";

        try
        {
            switch (tur)
            {
                case SorguTuru.Mernis:
                    // Only the first address is summarised. An adresler value that is not an array
                    // makes GetArrayLength throw InvalidOperationException, which the catch at the
                    // end handles.
                    if (!sorguSonucDVO.TryGetProperty("mernisAdres", out var mernis) ||
                        !mernis.TryGetProperty("adresler", out var adresler) ||
                        adresler.GetArrayLength() == 0)
                        return "Mernis'e kayıtlı adres bulunamadı.";

                    var adres = adresler[0];
                    // If AdresTipi is also missing, GetProperty throws KeyNotFoundException, which
                    // is handled below.
                    if (!adres.TryGetProperty("ilIlceMerkeziAdresi", out var ilIlce))
                        return $"Adres kaydı var ({adres.GetProperty("AdresTipi").GetString()}), tip henüz ayrıştırılmadı.";

                    // mahalle is optional but ilce and il are required; a null mahalle leaves the
                    // text starting with ', '.
                    var mahalle = ilIlce.TryGetProperty("mahalle", out var m) ? m.GetString() : null;
                    var ilce = ilIlce.GetProperty("ilce").GetString();
                    var il = ilIlce.GetProperty("il").GetString();
                    return $"{mahalle}, {ilce}/{il}";

                case SorguTuru.Egm:
                    var arac = sorguSonucDVO.GetProperty("aracBilgileri");
                    var araclar = arac.GetProperty("aracList");
                    // A vehicle without a plaka property sends the whole summary to the fallback
                    // message in the catch.
                    var plakalar = araclar.EnumerateArray().Select(a => a.GetProperty("plaka").GetString()).ToArray();
                    return plakalar.Length == 0 ? "Araç kaydı yok." : $"{plakalar.Length} araç: {string.Join(", ", plakalar)}";

                case SorguTuru.Sgk:
                    var sskBilgi = sorguSonucDVO.GetProperty("sskBilgi");
                    var data = sskBilgi.GetProperty("data");
                    var tescilListesi = data.GetProperty("tescilListesi");
                    return (tescilListesi.TryGetProperty("islemSonucAciklama", out var im) ? im.GetString() : null) ?? "(SGK sonucu ayrıştırılamadı)";

                // Types without a parser here, such as Takbis, end up in this branch.
                default:
                    return "Veri alındı (özet ayrıştırıcı henüz yazılmadı — HamVeri'ye bakın).";
            }
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException)
        {
            // Only missing-property and wrong-kind errors are caught here; any other exception
            // reaches the caller's catch and turns the query into a failed result.
            return "Veri alındı ama beklenen alanlar bulunamadı (HamVeri'ye bakın).";
        }
    }

    /// <summary>
    /// Builds one error result for a whole file, tagged with the first requested query type, so at
    /// least one type must be given or First() throws.
    /// </summary>
    private static SorguSonucu Hata(DosyaKaydi dosya, IEnumerable<SorguTuru> turler, string mesaj, string? birimId = null)
    {
        return new SorguSonucu
        {
            DosyaNo = dosya.DosyaNo,
            SorguTuru = turler.First(),
            SorguTarihi = DateTimeOffset.Now,
            Basarili = false,
            HataMesaji = mesaj,
            IcraDairesi = dosya.IcraDairesi,
            Borclu = string.IsNullOrWhiteSpace(dosya.Borclu) ? null : dosya.Borclu,
            // Çözümlenmiş birimId varsa o, yoksa dosyada yazılı BirimId kullanılır.
            BirimId = birimId ?? (string.IsNullOrWhiteSpace(dosya.BirimId) ? null : dosya.BirimId),
        };
    }

    /// <summary>
    /// Example: '2023/45' returns true with 2023 and 45; '2023/4/5' and '2023-45' return false.
    /// </summary>
    private static bool DosyaNoAyristir(string dosyaNo, out int yil, out int sira)
    {
        // The out values must be assigned even when the length check short-circuits before either
        // TryParse runs.
        yil = sira = 0;
        var parca = dosyaNo.Split('/');
        return parca.Length == 2 && int.TryParse(parca[0], out yil) && int.TryParse(parca[1], out sira);
    }
}
