namespace Oblelor.App.Moduller;

/// <summary>Kişisel kitaplık klasöründeki bir belge.</summary>
public sealed record KitaplikDosyasi(string Ad, string AltKlasor, string Tur, string Boyut, string Yol);
