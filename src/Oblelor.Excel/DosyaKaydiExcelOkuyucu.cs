/*
 * Reads the first worksheet of an Excel workbook into a list of DosyaKaydi, one per used row after
 * the header, taking columns 1 to 8 in the order listed in the summary.
 */
using ClosedXML.Excel;
using Oblelor.Core.Dosyalar;

namespace Oblelor.Excel;

/// <summary>
/// Excel kaynağı. Sütunlar: IcraDairesi | DosyaNo | Alacakli | Borclu | TakipId | Infaz | Talimat | Il
/// </summary>
public static class DosyaKaydiExcelOkuyucu
{
    public static IReadOnlyList<DosyaKaydi> Oku(string dosyaYolu)
    {
        using var wb = new XLWorkbook(dosyaYolu);
        var ws = wb.Worksheets.First();
        var sonuc = new List<DosyaKaydi>();
        // The first used row is taken as the header, whatever row number it sits on.
        foreach (var satir in ws.RowsUsed().Skip(1))
        {
            var no = satir.Cell(2).GetString().Trim();
            // Rows whose file number is blank are skipped, so the result can be shorter than the
            // sheet.
            if (string.IsNullOrWhiteSpace(no)) continue;
            // Only IcraDairesi and DosyaNo are trimmed. Infaz is true only for exactly "1",
            // "true", "True" or "TRUE", so " 1" or "yes" give false.
            sonuc.Add(new DosyaKaydi
            {
                IcraDairesi = satir.Cell(1).GetString().Trim(),
                DosyaNo = no,
                Alacakli = satir.Cell(3).GetString(),
                Borclu = satir.Cell(4).GetString(),
                TakipId = satir.Cell(5).GetString(),
                Infaz = satir.Cell(6).GetString() is "1" or "true" or "True" or "TRUE",
                Talimat = satir.Cell(7).GetString(),
                Il = satir.Cell(8).GetString(),
            });
        }
        return sonuc;
    }
}
