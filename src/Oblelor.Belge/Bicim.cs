namespace Oblelor.Belge;

/// <summary>Dosyanın içerikten saptanan biçimi.</summary>
public enum Bicim { Bilinmiyor, Pdf, Rtf, Goruntu, Ole2, Udf, Odt, Docx, Xlsx, Paket, Html, Eml, Txt }
