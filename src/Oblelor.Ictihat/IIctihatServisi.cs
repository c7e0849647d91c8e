/*
 * Declares the asynchronous contract for searching court decisions and legislation, fetching their
 * full texts, and listing courts, legislation types, sources and semantic index status.
 * MevzuatKapsami supplies the scope strings accepted by MevzuatAraAsync.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblelor.Ictihat;

/// <summary>
/// İçtihat ve mevzuat arama servisinin sözleşmesi.
/// </summary>
public interface IIctihatServisi
{
    Task<IReadOnlyList<KararOzeti>> KararAraAsync(string sorgu, string kaynak = "tumu", int limit = 20, CancellationToken ct = default);
    Task<IReadOnlyList<KararOzeti>> SemantikAraAsync(string sorgu, string kaynak = "tumu", int limit = 20, string mahkeme = "", IReadOnlyList<string>? mahkemeler = null, CancellationToken ct = default);
    /// <summary>
    /// Filters and limit come from KararSorgusu, whose Limit defaults to 50 rather than the 20 used
    /// by the other searches.
    /// </summary>
    Task<IReadOnlyList<KararOzeti>> SuzgecliAraAsync(KararSorgusu sorgu, CancellationToken ct = default);
    Task<IReadOnlyDictionary<string, IReadOnlyList<MahkemeOzeti>>> MahkemeleriGetirAsync(string kaynak = "tumu", CancellationToken ct = default);
    Task<IReadOnlyList<MevzuatTuru>> MevzuatTurleriGetirAsync(CancellationToken ct = default);
    Task<IndeksDurumu> IndeksDurumuGetirAsync(CancellationToken ct = default);
    /// <summary>
    /// The return type allows null, so callers must handle a missing text.
    /// </summary>
    Task<string?> KararGetirAsync(string kaynak, string esasNo, string kararNo, CancellationToken ct = default);
    /// <summary>
    /// The kapsam parameter takes one of the MevzuatKapsami constants and defaults to title search.
    /// </summary>
    Task<IReadOnlyList<MevzuatOzeti>> MevzuatAraAsync(string sorgu, int limit = 20, string kapsam = MevzuatKapsami.Baslik, string tur = "", CancellationToken ct = default);
    Task<string?> MevzuatGetirAsync(string dosyaYolu, CancellationToken ct = default);
    Task<IReadOnlyDictionary<string, string>> KaynaklariGetirAsync(CancellationToken ct = default);
}

/// <summary>Mevzuat aramasının kapsam değerleri.</summary>
public static class MevzuatKapsami
{
    public const string Baslik = "baslik";
    public const string Metin = "metin";
    public const string Otomatik = "otomatik";
}
