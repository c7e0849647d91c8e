/*
 * Models one request as sent to UYAP and downloads a single document that combines several
 * requests. Callers build TalepBilgisi values, usually through AracHacziKur or MaasHacziKur, and
 * pass the list to EvrakIndirAsync. That method serializes the list to a JSON string, embeds the
 * string in an outer body with the case ids, and posts it to receive the document bytes and file
 * name. Null properties are dropped when serializing, so each request carries only the optional
 * fields its type sets, while non-nullable fields are always written.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblelor.Uyap;

/// <summary>
/// Talep taslağındaki bir talebin UYAP'a giden temsili — PDF'te "Talep Bilgileri" olarak basılan şey.
/// Web bir talebi (webTalep): { talepKodu, talepAdi, masraf, id, className, dosyaDurum, fields }.
/// </summary>
public sealed class TalepBilgisi
{
    /// <summary>
    /// Neither builder sets GrupKodu, so it is written as 0 unless a caller sets it.
    /// </summary>
    [JsonPropertyName("grupKodu")] public int GrupKodu { get; init; }
    [JsonPropertyName("talepKodu")] public int TalepKodu { get; init; }
    [JsonPropertyName("talepMasrafi")] public decimal TalepMasrafi { get; init; }
    [JsonPropertyName("postaMasrafId")] public int PostaMasrafId { get; init; }
    /// <summary>
    /// Nullable properties here and below are left out of the JSON when null; the vehicle builder
    /// sets SorguId to 0, so it is sent.
    /// </summary>
    [JsonPropertyName("sorguId")] public int? SorguId { get; init; }

    /// <summary>
    /// Plaka holds the value passed as plakaJetonu, and PlakaYildizli holds the masked plate; only
    /// the masked one is listed in the vehicle request's fields.
    /// </summary>
    [JsonPropertyName("plaka")] public string? Plaka { get; init; }
    [JsonPropertyName("plakaYildizli")] public string? PlakaYildizli { get; init; }
    /// <summary>
    /// The vehicle builder always sends HacizSerhi 0 together with the text "Haciz".
    /// </summary>
    [JsonPropertyName("hacizSerhi")] public int? HacizSerhi { get; init; }
    [JsonPropertyName("hacizSerhiText")] public string? HacizSerhiText { get; init; }

    [JsonPropertyName("kurumAdi")] public string? KurumAdi { get; init; }
    /// <summary>
    /// The salary builder sets this together with KurumAdi from the institution the caller passes
    /// in.
    /// </summary>
    [JsonPropertyName("kurumId")] public long? KurumId { get; init; }
    [JsonPropertyName("calismaDurumu")] public int? CalismaDurumu { get; init; }
    [JsonPropertyName("calismaDurumuText")] public string? CalismaDurumuText { get; init; }
    /// <summary>
    /// The C# name differs from the JSON name, which is maasininBirBoluDordu; the salary builder
    /// defaults this flag and the next three to true.
    /// </summary>
    [JsonPropertyName("maasininBirBoluDordu")] public bool? MaasininDortteBiri { get; init; }
    [JsonPropertyName("alacaklarininTamami")] public bool? AlacaklarinTamami { get; init; }
    [JsonPropertyName("emekliIkramiyeHaczi")] public bool? EmekliIkramiyesi { get; init; }
    [JsonPropertyName("nafaka")] public bool? Nafaka { get; init; }
    [JsonPropertyName("aciklama")] public string? Aciklama { get; init; }

    /// <summary>
    /// The salary builder copies the same fee into both TalepMasrafi and Masraf; the vehicle
    /// builder sets neither, so both go out as 0.
    /// </summary>
    [JsonPropertyName("masraf")] public decimal Masraf { get; init; }
    /// <summary>
    /// Neither builder sets this, so it is written as 0.
    /// </summary>
    [JsonPropertyName("id")] public int Id { get; init; }

    [JsonPropertyName("talepAdi")] public string TalepAdi { get; init; } = "";
    [JsonPropertyName("talepKisaAdi")] public string TalepKisaAdi { get; init; } = "";
    [JsonPropertyName("className")] public string ClassName { get; init; } = "";
    /// <summary>
    /// Defaults to "A", and neither builder changes it.
    /// </summary>
    [JsonPropertyName("dosyaDurum")] public string DosyaDurum { get; init; } = "A";

    /// <summary>
    /// Each entry names a JSON property of the request by its id and gives the label printed next
    /// to it.
    /// </summary>
    [JsonPropertyName("fields")]
    public IReadOnlyList<TalepAlani> Fields { get; init; } = Array.Empty<TalepAlani>();
}

/// <summary>
/// One entry of a request's fields list: Id is a JSON property name such as "kurumAdi", and Title
/// is its label.
/// </summary>
public sealed class TalepAlani
{
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("title")] public string Title { get; init; } = "";
}

/// <summary>
/// Talep evrakı indirme — verilen taleplerin hepsini tek evrakta toplar.
///   POST getIcraTalepEvrakHazirla.uyap   (düz JSON gövde, cevap PDF)
/// </summary>
public sealed class UyapTalepEvrakiServisi(UyapHttpIstemcisi istemci)
{
    /// <summary>
    /// Only null values are omitted; property names come from the JsonPropertyName attributes.
    /// </summary>
    private static readonly JsonSerializerOptions Ayarlar = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Verilen talepleri, web'in ürettiği gibi iç içe JSON dizgesi yapar.</summary>
    public static string TalepBilgileriJson(IReadOnlyList<TalepBilgisi> talepler) =>
        JsonSerializer.Serialize(talepler, Ayarlar);

    /// <summary>Verilen taleplerin evrakını hazırlatıp indirir.</summary>
    /// <param name="kisiKurumId">Taraf id'si (sayıysa sayı olarak gönderilir).</param>
    /// <returns>PDF baytları + dosya adı.</returns>
    public async Task<(byte[] Pdf, string DosyaAdi)> EvrakIndirAsync(
        string dosyaId, string dosyaNo, string kisiKurumId,
        IReadOnlyList<TalepBilgisi> talepler, CancellationToken ct = default)
    {
        // An empty list is rejected before any request is made.
        if (talepler.Count == 0) throw new ArgumentException("En az bir talep gerekiyor.", nameof(talepler));

        // A numeric id such as "12345" is sent as the number 12345; anything long.TryParse
        // rejects, such as a quoted or non-numeric value, is sent as the original string.
        object istemciKurumId = long.TryParse(kisiKurumId, out var s) ? s : kisiKurumId;
        // talepBilgileri is a string, so the requests travel as escaped JSON text inside the body
        // rather than as a nested array.
        var govde = new
        {
            dosyaId,
            dosyaNo,
            kisiKurumId = istemciKurumId,
            talepBilgileri = TalepBilgileriJson(talepler),  // dizge olarak gider (web öyle yapar)
        };
        // The caller receives the document bytes and file name exactly as PostBytesAsync returns
        // them.
        return await istemci.PostBytesAsync(UyapEndpoints.TalepEvrakHazirla, govde, ct);
    }

    /// <summary>
    /// Araç haczi talep bilgisi — web webTalep'ini çoğaltır:
    /// { talepKodu:0, talepAdi:"Araç Haczi Talebi", className:"AvukatTalepAracHacziDVO",
    ///   talepKisaAdi:"Araç Haczi Talebi", fields:[plakaYildizli, hacizSerhiText] }
    /// </summary>
    public static TalepBilgisi AracHacziKur(string plakaJetonu, string maskeliPlaka) => new()
    {
        TalepKodu = 0,
        TalepAdi = "Araç Haczi Talebi",
        TalepKisaAdi = "Araç Haczi Talebi",
        ClassName = "AvukatTalepAracHacziDVO",
        SorguId = 0,
        Plaka = plakaJetonu,
        PlakaYildizli = maskeliPlaka,
        HacizSerhi = 0,
        HacizSerhiText = "Haciz",
        Fields = new[]
        {
            new TalepAlani { Id = "plakaYildizli", Title = "Plaka" },
            new TalepAlani { Id = "hacizSerhiText", Title = "Şerh Tipi" },
        },
    };

    /// <summary>
    /// Maaş haczi talep bilgisi (webTalep şekli):
    ///   { talepKodu:1, talepAdi:"Maaş Haczi Talebi", talepKisaAdi:"Maaş Haczi Talebi",
    ///     className:"AvukatTalepMaasHacziDVO", talepMasrafi, masraf, postaMasrafId,
    ///     kurumAdi, kurumId, calismaDurumu, calismaDurumuText, maasininBirBoluDordu,
    ///     alacaklarininTamami, emekliIkramiyeHaczi, nafaka, aciklama,
    ///     fields:[kurumAdi, calismaDurumuText, maasininBirBoluDordu, alacaklarininTamami,
    ///             emekliIkramiyeHaczi, nafakaTutari, aciklama] }
    /// </summary>
    public static TalepBilgisi MaasHacziKur(
        string kurumAdi, long kurumId, int calismaDurumu, string calismaDurumuText,
        decimal masraf, int postaMasrafId,
        bool maasinDortteBiri = true, bool alacaklarinTamami = true,
        bool emekliIkramiyesi = true, bool nafaka = true,
        string aciklama = "") => new()
        {
            TalepKodu = 1,
            TalepAdi = "Maaş Haczi Talebi",
            TalepKisaAdi = "Maaş Haczi Talebi",
            ClassName = "AvukatTalepMaasHacziDVO",
            TalepMasrafi = masraf,
            Masraf = masraf,
            PostaMasrafId = postaMasrafId,
            KurumAdi = kurumAdi,
            KurumId = kurumId,
            CalismaDurumu = calismaDurumu,
            CalismaDurumuText = calismaDurumuText,
            MaasininDortteBiri = maasinDortteBiri,
            AlacaklarinTamami = alacaklarinTamami,
            EmekliIkramiyesi = emekliIkramiyesi,
            Nafaka = nafaka,
            Aciklama = aciklama,
            Fields = new[]
            {
                new TalepAlani { Id = "kurumAdi", Title = "Kurum Adı" },
                new TalepAlani { Id = "calismaDurumuText", Title = "Çalışma Durumu" },
                new TalepAlani { Id = "maasininBirBoluDordu", Title = "Maaşının 1/4 ü" },
                new TalepAlani { Id = "alacaklarininTamami", Title = "Tazminatlarının, Sosyal Hak ve Alacaklarının Tamamı" },
                new TalepAlani { Id = "emekliIkramiyeHaczi", Title = "Emekli İkramiyesinin Haczi" },
                new TalepAlani { Id = "nafakaTutari", Title = "Nafaka İse Aylık Nafaka Tutarı" },
                new TalepAlani { Id = "aciklama", Title = "Açıklama" },
            },
        };
}
