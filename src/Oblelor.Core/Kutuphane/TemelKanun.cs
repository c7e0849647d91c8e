namespace Oblelor.Core.Kutuphane;

/// <summary>Kataloğdaki temel kanun; mevzuat araması adıyla yapılır.</summary>
public sealed record TemelKanun(string Kisaltma, string Ad, int No)
{
    /// <summary>
    /// Searches use the full name only; Kisaltma and No are not part of the query.
    /// </summary>
    public string AramaIfadesi => Ad;
}

/// <summary>Başlık altında toplanmış resmî kaynak bağlantıları.</summary>
public sealed record KaynakGrubu(string Baslik, IReadOnlyList<KaynakBaglantisi> Kaynaklar);

public sealed record KaynakBaglantisi(string Ad, string Adres);
