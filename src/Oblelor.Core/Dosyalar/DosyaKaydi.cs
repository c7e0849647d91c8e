/*
 * Holds two data shapes for case records: DosyaKaydi, whose IcraDairesi and DosyaNo are required,
 * and Durusma, whose text fields default to empty strings and which derives two display strings
 * from its stored values; all properties are init-only, so values are fixed once the object
 * initializer finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblelor.Core.Dosyalar;

/// <summary>UYAP'taki bir takip dosyası kaydı.</summary>
public sealed class DosyaKaydi
{
    /// <summary>
    /// Because of required, an object initializer that omits IcraDairesi or DosyaNo fails to
    /// compile.
    /// </summary>
    public required string IcraDairesi { get; init; }
    public required string DosyaNo { get; init; }
    public string? Alacakli { get; init; }
    public string? Borclu { get; init; }
    public string? TakipId { get; init; }
    public bool Infaz { get; init; }
    public string? Talimat { get; init; }
    public string? Il { get; init; }
    public string? BirimId { get; init; }
}

/// <summary>Bir duruşma takvimi satırı.</summary>
public sealed class Durusma
{
    /// <summary>Duruşmanın bulunduğu mahkeme/dairenin adı.</summary>
    public string Birim { get; init; } = "";
    public string DosyaNo { get; init; } = "";
    public string DosyaId { get; init; } = "";
    public string DosyaTuru { get; init; } = "";
    public string DosyaTurKod { get; init; } = "";
    public string Islem { get; init; } = "";
    public string Sonuc { get; init; } = "";
    public DateTime? TarihSaati { get; init; }
    /// <summary>Tarafların " · " ile birleştirilmiş metni.</summary>
    public string Taraflar => string.Join(" · ", TarafListesi);
    /// <summary>
    /// Defaults to an empty list so that Taraflar gives "" instead of throwing; entries "A" and "B"
    /// give "A · B".
    /// </summary>
    public IReadOnlyList<string> TarafListesi { get; init; } = [];
    public string IzinliHakim { get; init; } = "";
    /// <summary>
    /// When TarihSaati is null this gives ""; otherwise a two-digit day and month and a 24-hour
    /// time, so 9:05 in the evening shows as "21:05".
    /// </summary>
    public string TarihSaatMetni => TarihSaati is { } t ? t.ToString("dd.MM.yyyy HH:mm") : "";
    /// <summary>Satırın ham alan haritası.</summary>
    public IReadOnlyDictionary<string, string> HamAlanlar { get; init; } = new Dictionary<string, string>();
}
