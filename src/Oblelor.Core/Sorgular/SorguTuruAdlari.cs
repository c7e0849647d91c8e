/*
 * Maps SorguTuru values to the labels shown to users.
 */
namespace Oblelor.Core.Sorgular;

public static class SorguTuruAdlari
{
    /// <summary>
    /// Any value without its own case falls back to ToString, which gives the enum member's name.
    /// </summary>
    public static string Ad(SorguTuru tur) => tur switch
    {
        SorguTuru.Mernis => "MERNİS",
        SorguTuru.Sgk => "SGK SSK Çalışanı",
        SorguTuru.Egm => "EGM Araç",
        SorguTuru.Takbis => "TAKBİS Taşınmaz",
        SorguTuru.Banka => "Banka Hesabı",
        _ => tur.ToString(),
    };
}
